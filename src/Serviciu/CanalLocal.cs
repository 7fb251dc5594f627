using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using Ecran = ClearViewer.Core.Protocol.InfoMonitor;

namespace ClearViewer.Core.Serviciu;

/// <summary>
/// Protocolul local dintre aplicație, serviciu și ajutorul de pe desktopul protejat:
/// fiecare cadru are lungimea pe 4 octeți big-endian, apoi tipul și datele.
/// </summary>
public static class CanalLocal
{
    public const int CadruMaxim = 8 * 1024 * 1024;

    public const byte PornesteAjutor = 0x01;
    public const byte CtrlAltDel = 0x02;
    public const byte Stare = 0x03;
    public const byte RaspunsAjutor = 0x81;
    public const byte RaspunsCtrlAltDel = 0x82;
    public const byte RaspunsStare = 0x83;

    /// <summary>Cererile despre parolă și sesiunea țintă.</summary>
    public const byte ParolaStare = 0x04;
    public const byte ParolaVerifica = 0x05;
    public const byte ParolaSeteaza = 0x06;
    public const byte ParolaBlocheaza = 0x07;
    public const byte SesiuneTinta = 0x08;
    public const byte RaspunsParolaStare = 0x84;
    public const byte RaspunsParolaVerifica = 0x85;
    public const byte RaspunsParolaSeteaza = 0x86;
    public const byte RaspunsParolaBlocheaza = 0x87;
    public const byte RaspunsSesiuneTinta = 0x88;

    // Cererile către ajutorul de pe desktopul protejat.
    public const byte Desktop = 0x10;       // → 1 bool winlogon
    public const byte Monitoare = 0x11;     // → lista, ca în protocol
    public const byte Captura = 0x12;       // ecran, chei, calitate → cadrele
    public const byte Cursor = 0x13;        // ecran → 1 bool, poz
    public const byte Input = 0x14;         // un mesaj al protocolului
    public const byte Elibereaza = 0x15;    // eliberează tastele și butoanele
    public const byte Banner = 0x16;        // 1 control + text → 1 bool afișat
    public const byte RaspunsOk = 0x90;
    public const byte Eroare = 0xFF;

    /// <summary>Numele canalului serviciului.</summary>
    public const string NumePipeServiciu = "ClearViewer.Serviciu";

    /// <summary>Prefixul numelui canalului ajutorului.</summary>
    public const string PrefixPipeAjutor = "ClearViewer.Birou.";

    public static async Task ScrieAsync(Stream s, byte tip, ReadOnlyMemory<byte> date, CancellationToken ct)
    {
        if (date.Length + 1 > CadruMaxim)
            throw new EroareProtocol("prea-mare", "cadru local prea mare");

        var antet = new byte[5];
        BinaryPrimitives.WriteUInt32BigEndian(antet, (uint)date.Length + 1);
        antet[4] = tip;
        await s.WriteAsync(antet, ct).ConfigureAwait(false);
        if (date.Length > 0) await s.WriteAsync(date, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<(byte Tip, byte[] Date)?> CitesteAsync(Stream s, CancellationToken ct)
    {
        var antet = new byte[5];
        if (!await CitesteExactAsync(s, antet, ct).ConfigureAwait(false))
            return null;
        uint n = BinaryPrimitives.ReadUInt32BigEndian(antet);
        // Lungimea include octetul de tip.
        if (n < 1 || n > CadruMaxim) throw new EroareProtocol("prea-mare", "cadru local invalid");
        var date = new byte[n - 1];
        if (date.Length > 0 && !await CitesteExactAsync(s, date, ct).ConfigureAwait(false))
            return null;
        return (antet[4], date);
    }

    private static async Task<bool> CitesteExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int citit = 0;
        while (citit < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(citit), ct).ConfigureAwait(false);
            if (n == 0) return false;
            citit += n;
        }
        return true;
    }

    /// <summary>UTF-8 ca peste tot în protocol: stări cu diacritice.</summary>
    public static string Text(byte[] date) => Encoding.UTF8.GetString(date);
}

/// <summary>
/// Serverul ajutorului: execută cererile primite pe canal.
/// </summary>
public static class ServerBirou
{
    public static async Task RuleazaAsync(Stream s, IExecutorBirou ex, IJurnal jurnal, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var cerere = await CanalLocal.CitesteAsync(s, ct).ConfigureAwait(false);
            if (cerere is null) return;   // celălalt capăt a dispărut

            byte tip = cerere.Value.Tip, raspuns = CanalLocal.RaspunsOk;
            byte[] date;
            try { date = Executa(tip, cerere.Value.Date, ex); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                jurnal.Scrie($"ajutor: cererea {tip:x2}: {e.Message}");
                raspuns = CanalLocal.Eroare; date = Encoding.UTF8.GetBytes("eroare");
            }

            // Fiecare răspuns poartă și dacă sesiunea lor a cerut oprirea.
            var complet = new byte[date.Length + 1];
            complet[0] = ex.OprireCeruta ? (byte)1 : (byte)0;
            date.CopyTo(complet, 1);
            await CanalLocal.ScrieAsync(s, raspuns, complet, ct).ConfigureAwait(false);
        }
    }

    private static byte[] Executa(byte tip, byte[] d, IExecutorBirou ex)
    {
        switch (tip)
        {
            case CanalLocal.Desktop:
                return new[] { ex.DesktopSecurizat() ? (byte)1 : (byte)0 };

            case CanalLocal.Monitoare:
                var monitoare = ex.Monitoare();
                return monitoare.Count == 0
                    ? Array.Empty<byte>()
                    : Mesaje.ControlMonitoare(monitoare, 0);

            case CanalLocal.Captura:
            {
                if (d.Length != 3) throw new EroareProtocol("mesaj-invalid", "captura");
                var placi = ex.Captureaza(d[0], d[1] == 1,
                    Math.Clamp((int)d[2], 10, 95));
                using var f = new MemoryStream();
                var n = new byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(n, (ushort)placi.Count);
                f.Write(n);
                var antet = new byte[12];
                foreach (var p in placi)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(antet.AsSpan(0), (ushort)p.X);
                    BinaryPrimitives.WriteUInt16BigEndian(antet.AsSpan(2), (ushort)p.Y);
                    BinaryPrimitives.WriteUInt16BigEndian(antet.AsSpan(4), (ushort)p.W);
                    BinaryPrimitives.WriteUInt16BigEndian(antet.AsSpan(6), (ushort)p.H);
                    BinaryPrimitives.WriteUInt32BigEndian(antet.AsSpan(8), (uint)p.Jpeg.Length);
                    f.Write(antet);
                    f.Write(p.Jpeg);
                }
                return f.ToArray();
            }

            case CanalLocal.Cursor:
            {
                if (d.Length != 1) throw new EroareProtocol("mesaj-invalid", "cursor");
                bool afisat = ex.PozitieCursor(d[0], out int x, out int y);
                var o = new byte[9];
                o[0] = afisat ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteInt32BigEndian(o.AsSpan(1), x);
                BinaryPrimitives.WriteInt32BigEndian(o.AsSpan(5), y);
                return o;
            }

            case CanalLocal.Input:
            {
                // Același mesaj ca în protocolul principal.
                var m = Mesaje.Decodeaza(d, Expeditor.Tehnician);
                switch (m)
                {
                    case Mouse mouse: ex.Mouse(mouse); break;
                    case Tasta tasta: ex.Tasta(tasta); break;
                    case TextUnicode txt: ex.Text(txt.Text); break;
                    default: throw new EroareProtocol("mesaj-invalid", "input");
                }
                return Array.Empty<byte>();
            }

            case CanalLocal.Elibereaza:
                ex.ElibereazaTot();
                return Array.Empty<byte>();

            case CanalLocal.Banner:
                if (d.Length < 1) throw new EroareProtocol("mesaj-invalid", "banner");
                return new[] { ex.Banner(
                    TextAfisat.Curata(Encoding.UTF8.GetString(d, 1, d.Length - 1)),
                    d[0] == 1) ? (byte)1 : (byte)0 };

            default:
                throw new EroareProtocol("mesaj-invalid", $"cerere necunoscuta {tip:x2}");
        }
    }
}
