/*
 * Sends synchronous requests to the helper over a stream and decodes the replies. Each public
 * method encodes its request, and Cere writes it, reads one reply, strips the leading flag byte
 * and returns the rest. A lock keeps one request and reply in flight at a time, and one 5-second
 * token bounds both the write and the read. Transport, timeout and protocol failures mark the link
 * broken for good, while an error reported by the helper does not. Dispose also marks it broken.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Serviciu;

/// <summary>Clientul care trimite cereri ajutorului din sesiunea utilizatorului, pe un canal local.</summary>
public sealed class ClientBirou : IDisposable
{
    /// <summary>Timpul maxim pentru o cerere; după el legătura e considerată stricată.</summary>
    public static readonly TimeSpan Limita = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The stream is owned by this client and closed in Dispose.
    /// </summary>
    private readonly Stream _s;
    /// <summary>
    /// The lock keeps a reply from being read by a different request than the one that sent it.
    /// </summary>
    private readonly object _lacat = new();
    private bool _stricat;

    public ClientBirou(Stream s) => _s = s;

    /// <summary>Ajutorul a cerut oprirea (bitul 0 din primul octet al unui răspuns).</summary>
    public bool OprireCeruta { get; private set; }

    /// <summary>Legătura nu mai poate fi folosită. O eroare raportată de ajutor nu o strică.</summary>
    public bool Stricat => _stricat;

    private byte[] Cere(byte tip, byte[] date)
    {
        lock (_lacat)
        {
            if (_stricat) throw new IOException("legatura cu ajutorul s-a pierdut");
            try
            {
                // One token covers both the write and the read, so the whole round trip gets 5
                // seconds.
                using var cs = new CancellationTokenSource(Limita);
                CanalLocal.ScrieAsync(_s, tip, date, cs.Token).GetAwaiter().GetResult();
                var r = CanalLocal.CitesteAsync(_s, cs.Token).GetAwaiter().GetResult()
                        ?? throw new IOException("ajutorul a inchis legatura");
                if (r.Date.Length < 1) throw new IOException("raspuns gol");
                // The stop flag is sticky: once any reply sets bit 0 it stays true.
                OprireCeruta |= (r.Date[0] & 0x01) is not 0;
                // For an error reply, the bytes after the flag byte are the helper's UTF-8
                // message.
                if (r.Tip == CanalLocal.Eroare)
                    throw new IOException("ajutorul: " + Encoding.UTF8.GetString(r.Date, 1, r.Date.Length - 1));
                return r.Date[1..];
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or EroareProtocol or ObjectDisposedException)
            {
                // Only a helper error, recognised by its "ajutorul: " prefix, leaves the link
                // usable. Any other failure, including a timeout, marks it broken.
                _stricat = ex is not IOException io || !io.Message.StartsWith("ajutorul: ", StringComparison.Ordinal);
                // Non-IO exceptions are wrapped, so callers only need to catch IOException.
                throw ex as IOException ?? new IOException(ex.Message, ex);
            }
        }
    }

    /// <summary>Întreabă ajutorul dacă desktopul de intrare e cel securizat.</summary>
    public bool DesktopSecurizat() => Cere(CanalLocal.Desktop, []) is { Length: 1 } r && r[0] == 1;

    public IReadOnlyList<InfoMonitor> Monitoare()
    {
        var r = Cere(CanalLocal.Monitoare, []);
        // An empty payload means no monitors.
        if (r.Length == 0) return [];
        var m = (MesajControl)Mesaje.Decodeaza(r, Expeditor.Agent);
        var lista = new List<InfoMonitor>();
        foreach (var el in m.Campuri["lista"].EnumerateArray())
        {
            var o = JsonJs.Obiect(el);
            JsonJs.Intreg(o, "ecran", 0, 255, out var idx);
            JsonJs.Intreg(o, "x", -65535, 65535, out var x);
            JsonJs.Intreg(o, "y", -65535, 65535, out var y);
            JsonJs.Intreg(o, "w", 1, 65535, out var w);
            JsonJs.Intreg(o, "h", 1, 65535, out var h);
            o.TryGetValue("scala", out var scala);
            JsonJs.Numar(scala, out var sc);
            lista.Add(new((int)idx, (int)x, (int)y, (int)w, (int)h,
                o["principal"].ValueKind == System.Text.Json.JsonValueKind.True, sc, JsonJs.SirSauNull(o, "nume")));
        }
        return lista;
    }

    public IReadOnlyList<PlacaCapturata> Captureaza(int ecran, bool cheie, int jpeg)
    {
        // The request is three bytes: screen, key flag and JPEG quality clamped to 10..95, so 100
        // becomes 95.
        var r = Cere(CanalLocal.Captura, [(byte)ecran, cheie ? (byte)1 : (byte)0, (byte)Math.Clamp(jpeg, 10, 95)]);
        if (r.Length < 2) throw new IOException("captura: raspuns scurt");
        // The layout is a 2-byte big-endian tile count, then per tile a 12-byte header (x, y, w, h
        // as uint16 and length as uint32) followed by that many image bytes. For one tile of 500
        // bytes the reply is 514 bytes.
        var n = BinaryPrimitives.ReadUInt16BigEndian(r);
        var placi = new List<PlacaCapturata>(n);
        var pos = 2;
        for (var i = 0; i < n; i++)
        {
            if (pos + 12 > r.Length) throw new IOException("captura: raspuns trunchiat");
            var x = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos));
            var y = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos + 2));
            var w = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos + 4));
            var h = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos + 6));
            var lungime = (int)BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(pos + 8));
            pos += 12;
            // Zero-length or overrunning tiles and zero-sized tiles fail the whole capture.
            if (lungime < 1 || pos + lungime > r.Length || w == 0 || h == 0) throw new IOException("captura: placa invalida");
            placi.Add(new PlacaCapturata(x, y, w, h, r.AsSpan(pos, lungime).ToArray()));
            pos += lungime;
        }
        return placi;
    }

    public bool PozitieCursor(int ecran, out int x, out int y)
    {
        var r = Cere(CanalLocal.Cursor, [(byte)ecran]);
        // The reply must be exactly 9 bytes: a flag byte, then x and y as big-endian int32. The
        // method returns true only when the flag is 1.
        if (r.Length != 9) throw new IOException("cursor: raspuns invalid");
        x = BinaryPrimitives.ReadInt32BigEndian(r.AsSpan(1));
        y = BinaryPrimitives.ReadInt32BigEndian(r.AsSpan(5));
        return r[0] == 1;
    }

    /// <summary>
    /// The inner message is forwarded unchanged and the reply payload is ignored.
    /// </summary>
    public void Input(byte[] mesajInterior) => Cere(CanalLocal.Input, mesajInterior);

    public void ElibereazaTot() => Cere(CanalLocal.Elibereaza, []);

    /// <summary>Cere afișarea bannerului cu numele dat; <c>control</c> e trimis ca primul octet.
    /// Numele e tăiat la 120 de caractere și curățat înainte de trimitere.</summary>
    public bool Banner(string nume, bool control)
    {
        // The name is cut to 120 characters before cleaning and UTF-8 encoding, so the byte length
        // can exceed 120.
        var b = Encoding.UTF8.GetBytes(TextAfisat.Curata(nume.Length > 120 ? nume[..120] : nume));
        var m = new byte[b.Length + 1];
        m[0] = control ? (byte)1 : (byte)0;
        b.CopyTo(m, 1);
        var r = Cere(CanalLocal.Banner, m);
        // The method returns true only when the reply payload is the single byte 1.
        return r is { Length: 1 } && r[0] == 1;
    }

    public void Dispose()
    {
        // Marking the link broken under the lock lets a running request finish first; later calls
        // then throw IOException.
        lock (_lacat) { _stricat = true; _s.Dispose(); }
    }
}
