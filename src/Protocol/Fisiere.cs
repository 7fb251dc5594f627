/*
 * Builds and checks the file-transfer messages exchanged between agent and technician. Binary data
 * chunks are packed by CodeazaDate into a 16-byte header plus payload and unpacked by
 * DecodeazaDate. JSON controls are assembled by the builder methods and checked by
 * ValideazaControl, which relies on Doar for the allowed key set and on ValideazaLista and
 * NumeValid for the offered entries. The limits declared at the top are shared by encoding,
 * decoding and validation, so changing one changes what both sides accept. ListaDin and NumeDin
 * read back controls that have already passed ValideazaControl, and the Stie helpers decide from a
 * peer's capability string or version whether these features can be used.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ClearViewer.Core.Protocol;

/// <summary>Transferul de fișiere: constantele, controalele și regulile pe care le verifică amândoi capetele.</summary>
public static class Fisiere
{
    /// <summary>Tipul rezervat bucății de date.</summary>
    public const byte TipFisierDate = 0x40;

    /// <summary>
    /// Header layout: byte 0 holds the type and byte 1 stays zero. The index goes at offset 2, tid
    /// at offset 4 and the 64-bit big-endian offset at 8, so data starts at byte 16.
    /// </summary>
    public const int AntetFisierDate = 16;
    public const int BucataMaxima = 256 * 1024;
    public const long Fereastra = 1048576L;

    public const int FisiereMaximeOferta = 500;
    public const int FisiereMaximeTransfer = 20000;
    public const int NumeMaxim = 260;
    public const int ComponentaMaxima = 255;
    public const int NumeClipboardMaxime = 20;
    /// <summary>
    /// TidMaxim equals int.MaxValue. MarimeMaxima is 2^53−1, the largest integer a double
    /// represents exactly.
    /// </summary>
    public const long TidMaxim = 2147483647;
    public const long MarimeMaxima = 9007199254740991;

    public static readonly string[] Scopuri = { "lipire", "plasare", "trimitere", "tragere" };
    public static readonly string[] MotiveRaspuns = { "drepturi", "spatiu", "ocupat", "nume", "eroare" };
    public static readonly string[] MotiveAnulare = { "utilizator", "eroare", "drepturi", "sesiune" };
    /// <summary>
    /// Only these exact base names are listed, so "com10" or "con1" still pass.
    /// </summary>
    private static readonly string[] Rezervate =
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };

    /// <summary>„fisiere” anunță transferul de fișiere; „fisiere2” anunță partea adăugată ulterior.</summary>
    public const string Capabilitate = "fisiere";
    public const string Capabilitate2 = "fisiere2";

    private static EroareProtocol Rau(string ce) => new("mesaj-invalid", ce);

    public static byte[] CodeazaDate(FisierDate f)
    {
        // Index must stay below 20000 and tid within 1..int.MaxValue. The nonnegative check on
        // Offset keeps the later cast to ulong lossless.
        if (f.Index < 0 || f.Index >= FisiereMaximeTransfer
            || f.Tid < 1 || f.Tid > TidMaxim
            || f.Offset < 0 || f.Offset > MarimeMaxima)
            throw Rau("fisierDate");
        // A chunk holds 1 to 262144 bytes. Empty data is refused, matching DecodeazaDate's demand
        // for at least one payload byte.
        if (f.Date.Length < 1 || f.Date.Length > BucataMaxima) throw Rau("fisierDate");

        // The new array is zero-filled, which leaves byte 1 at zero as DecodeazaDate requires.
        // Example: a 100-byte chunk yields a 116-byte message.
        var b = new byte[AntetFisierDate + f.Date.Length];
        b[0] = TipFisierDate;
        Octeti.ScrieU16(b, 2, f.Index);
        Octeti.ScrieU32(b, 4, f.Tid);
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(8), (ulong)f.Offset);
        Buffer.BlockCopy(f.Date, 0, b, AntetFisierDate, f.Date.Length);
        return b;
    }

    /// <remarks>Varianta care primește datele direct ca span, fără un <see cref="FisierDate"/> intermediar.</remarks>
    public static byte[] CodeazaDate(int index, uint tid, long offset, ReadOnlySpan<byte> date)
    {
        // Same checks and layout as the FisierDate overload, but the caller can encode straight
        // from a span without building a FisierDate.
        if (index < 0 || index >= FisiereMaximeTransfer || tid < 1 || tid > TidMaxim || offset < 0 || offset > MarimeMaxima)
            throw Rau("fisierDate");
        if (date.Length < 1 || date.Length > BucataMaxima) throw Rau("fisierDate");

        var b = new byte[AntetFisierDate + date.Length];
        b[0] = TipFisierDate;
        Octeti.ScrieU16(b, 2, index);
        Octeti.ScrieU32(b, 4, tid);
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(8), (ulong)offset);
        date.CopyTo(b.AsSpan(AntetFisierDate));
        return b;
    }

    public static FisierDate DecodeazaDate(ReadOnlySpan<byte> b)
    {
        // Antet plus cel puțin un octet, niciodată o bucată prea lungă.
        if (b.Length <= AntetFisierDate || b.Length > AntetFisierDate + BucataMaxima || b[1] != 0)
            throw Rau("fisierDate");

        var index = Octeti.CitesteU16(b, 2);
        var tid = Octeti.CitesteU32(b, 4);
        var offset = BinaryPrimitives.ReadUInt64BigEndian(b[8..]);
        // Besides each field's own range, offset plus payload length must not exceed MarimeMaxima,
        // so a chunk never reaches past the largest allowed size. For example, offset
        // 9007199254740990 with a 2-byte payload gives 9007199254740992 and is rejected. Offset is
        // range-checked first, so its cast to long stays nonnegative.
        if (index >= FisiereMaximeTransfer || tid < 1 || tid > TidMaxim || offset > MarimeMaxima
            || (long)offset + (b.Length - AntetFisierDate) > MarimeMaxima) throw Rau("fisierDate");
        // ToArray copies the payload, so the result does not depend on the caller's buffer staying
        // unchanged.
        return new FisierDate(index, tid, (long)offset, b[AntetFisierDate..].ToArray());
    }

    /// <summary>În forward-slash, relativ, fără „.” și „..”, fără « : * ? " < > | \ », fără caractere de control, fără componente rezervate sistemului.</summary>
    public static bool NumeValid(string nume)
    {
        // Null, empty or over-260-character names fail before splitting. The 260 limit covers the
        // whole relative path, while each component is capped separately at 255.
        if (nume == null || nume.Length < 1 || nume.Length > NumeMaxim) return false;

        // Fiecare componentă e verificată singură: cu «:» în mijloc se poate ascunde un flux de date alternativ
        // pe volumele cu NTFS. Cu « \ » în mijloc componentele trec, iar rescrierea cu separatori proprii transformă
        // fișierul unic cerut într-un arbore în afara rădăcinii.
        foreach (var c in nume.Split('/'))
        {
            // Split keeps empty pieces, so a leading, trailing or doubled slash (as in "/etc" or
            // "a//b") produces an empty component and fails here.
            if (c.Length < 1 || c.Length > ComponentaMaxima || c is "." or ".." ||
                c.IndexOfAny(['<', '>', ':', '"', '\\', '|', '?', '*']) >= 0 ||
                !TextAfisat.EAfisabil(c))
                return false;

            // Sistemul de fișiere renunță singur la spațiul sau punctul final.
            if (c.EndsWith(' ') || c.EndsWith('.'))
                return false;

            // Numele rezervat e recunoscut și cu extensie (CON.txt), nu numai singur.
            if (Array.IndexOf(Rezervate, c.Split('.')[0].ToLowerInvariant()) >= 0) return false;
        }
        return true;
    }

    /// <summary>
    /// The capability string is a space-separated token list matched by exact token. A peer
    /// announcing only "fisiere2" therefore fails this check, and one announcing only "fisiere"
    /// fails AplicatieStie2.
    /// </summary>
    public static bool AplicatieStie(string? aplicatie) => aplicatie != null && aplicatie.Split(' ').Contains(Capabilitate);

    public static bool AplicatieStie2(string? aplicatie) => aplicatie != null && aplicatie.Split(' ').Contains(Capabilitate2);

    public static bool VersiuneStie2(string? versiune)
    {
        if (versiune == null) return false;
        // Only the leading major.minor.patch digits matter. A suffix such as "-beta" is ignored,
        // and a string without three numeric parts yields false.
        var m = Regex.Match(versiune, @"^(\d+)\.(\d+)\.(\d+)");
        if (!m.Success) return false;
        long major = long.Parse(m.Groups[1].Value), minor = long.Parse(m.Groups[2].Value), patch = long.Parse(m.Groups[3].Value);
        // Any major above zero or minor above 4 qualifies; otherwise 0.4.1 or later is required.
        // "0.4.0" gives false, while "0.4.1" and "0.5.0" give true.
        return major > 0 || minor > 4 || (minor == 4 && patch >= 1);
    }

    public static bool VersiuneStieTragere(string? versiune)
    {
        if (versiune == null) return false;
        var m = Regex.Match(versiune, @"^(\d+)\.(\d+)\.(\d+)");
        if (!m.Success) return false;
        long major = long.Parse(m.Groups[1].Value), minor = long.Parse(m.Groups[2].Value), patch = long.Parse(m.Groups[3].Value);
        // Same scheme with threshold 0.4.2, so "0.4.1" passes VersiuneStie2 but not this check.
        return major > 0 || minor > 4 || (minor == 4 && patch >= 2);
    }

    public static bool VersiuneStie(string? versiune)
    {
        if (versiune == null) return false;
        var m = Regex.Match(versiune, @"^(\d+)\.(\d+)\.(\d+)");
        if (!m.Success) return false;
        long major = long.Parse(m.Groups[1].Value), minor = long.Parse(m.Groups[2].Value);
        // Patch is ignored here: any 0.4.x qualifies, while "0.3.9" does not.
        return major > 0 || minor >= 4;
    }

    // ----------------- Controlurile verificate strict -----------------

    private static void Doar(Dictionary<string, JsonElement> o, string[] obligatorii, params string[] optionale)
    {
        // Unknown keys are reported before missing ones, and the error name carries the offending
        // key. Every required list passed in includes "t", so the type key itself is always
        // allowed.
        foreach (var k in o.Keys) if (Array.IndexOf(obligatorii, k) < 0 && Array.IndexOf(optionale, k) < 0) throw Rau("camp-necunoscut-" + k);
        foreach (var k in obligatorii) if (!o.ContainsKey(k)) throw Rau("camp-lipsa-" + k);
    }

    /// <summary>Verifică strict un control de fișiere după tipul și direcția lui.</summary>
    public static void ValideazaControl(Dictionary<string, JsonElement> m, string t, bool deLaTinta)
    {
        void Tid()
        {
            // Local helper sharing m and t. A tid that is missing or outside 1..TidMaxim raises an
            // error named after the control type.
            if (!JsonJs.Intreg(m, "tid", 1, TidMaxim, out _)) throw Rau(t);
        }

        switch (t)
        {
            case "fisiere-oferta":
                Doar(m, new[] { "t", "tid", "scop", "lista" }, "ecran", "x", "y", "numar", "octeti");
                Tid();
                var scop = JsonJs.SirSauNull(m, "scop");
                if (Array.IndexOf(Scopuri, scop) < 0) throw Rau(t);
                // „plasare” vine numai de la tehnician, „trimitere” și „tragere” numai de la agent.
                if ((scop == "plasare" && deLaTinta) || ((scop == "trimitere" || scop == "tragere") && !deLaTinta)) throw Rau(t);
                // Position keys must come as the full trio for "plasare" and be wholly absent for
                // other scopes, so a stray "x" on a "lipire" offer fails.
                bool pl = m.ContainsKey("ecran") || m.ContainsKey("x") || m.ContainsKey("y");
                if (scop == "plasare")
                {
                    if (!JsonJs.Intreg(m, "ecran", 0, 255, out _) || !JsonJs.Intreg(m, "x", 0, 65535, out _)
                        || !JsonJs.Intreg(m, "y", 0, 65535, out _)) throw Rau(t);
                }
                else if (pl) throw Rau(t);
                // The list is checked before numar and octeti so that m["lista"] is known to be an
                // array when its length is read below.
                ValideazaLista(m, t);
                // If either total key is present, both must be valid. numar may exceed the listed
                // entries (the list holds at most 500, while the count may reach 20000) but never
                // fall below them.
                if (m.ContainsKey("numar") || m.ContainsKey("octeti"))
                {
                    if (!JsonJs.Intreg(m, "numar", m["lista"].GetArrayLength(), FisiereMaximeTransfer, out _)
                        || !JsonJs.Intreg(m, "octeti", 0, MarimeMaxima, out _)) throw Rau(t);
                }
                break;

            case "fisiere-lista":
                Doar(m, new[] { "t", "tid", "lista" });
                Tid();
                ValideazaLista(m, t);
                break;

            case "fisiere-raspuns":
                // "accept" must be a JSON boolean. True forbids "motiv", while false requires one
                // drawn from MotiveRaspuns.
                if (!m.TryGetValue("accept", out var acc)) throw Rau(t);
                if (acc.ValueKind == JsonValueKind.True) Doar(m, new[] { "t", "tid", "accept" });
                else if (acc.ValueKind == JsonValueKind.False)
                {
                    Doar(m, new[] { "t", "tid", "accept", "motiv" });
                    if (Array.IndexOf(MotiveRaspuns, JsonJs.SirSauNull(m, "motiv")) < 0) throw Rau(t);
                }
                else throw Rau(t);
                // tid is checked after the key set, so an unknown or missing key is reported
                // first.
                Tid();
                break;

            case "fisiere-confirmare":
                Doar(m, new[] { "t", "tid", "octeti" });
                Tid();
                if (!JsonJs.Intreg(m, "octeti", 0, MarimeMaxima, out _)) throw Rau(t);
                break;

            case "fisiere-gata":
                Doar(m, new[] { "t", "tid" });
                Tid();
                break;

            case "fisiere-anulare":
                Doar(m, new[] { "t", "tid", "de", "motiv" });
                Tid();
                // "de" must be exactly "expeditor" or "destinatar", and motiv must be one of
                // MotiveAnulare.
                var de = JsonJs.SirSauNull(m, "de");
                if (de != "expeditor" && de != "destinatar") throw Rau(t);
                if (Array.IndexOf(MotiveAnulare, JsonJs.SirSauNull(m, "motiv")) < 0) throw Rau(t);
                break;

            case "fisiere-clipboard":
                // Apare numai de la agent.
                if (!deLaTinta) throw Rau("directie");
                // This control carries cid rather than tid. numar is at least 1, while the name
                // list may be shorter or empty but holds at most 20 entries.
                Doar(m, new[] { "t", "cid", "numar", "total", "nume" });
                if (!JsonJs.Intreg(m, "cid", 1, TidMaxim, out _)
                    || !JsonJs.Intreg(m, "numar", 1, FisiereMaximeTransfer, out _)
                    || !JsonJs.Intreg(m, "total", 0, MarimeMaxima, out _)) throw Rau(t);
                if (!m.TryGetValue("nume", out var nm) || nm.ValueKind != JsonValueKind.Array || nm.GetArrayLength() > NumeClipboardMaxime)
                    throw Rau(t);
                foreach (var e in nm.EnumerateArray())
                {
                    // Each name must pass NumeValid as a single component with no slash, so
                    // clipboard names never describe subfolders.
                    if (!JsonJs.Sir(e, 1, NumeMaxim, out var n) || !NumeValid(n) || n.Contains('/')) throw Rau(t);
                }
                break;

            case "fisiere-tragere":
            case "fisiere-cere":
                // These two requests are accepted only when deLaTinta is false, the opposite
                // direction to fisiere-clipboard.
                if (deLaTinta) throw Rau("directie");
                Doar(m, new[] { "t", "cid" });
                if (!JsonJs.Intreg(m, "cid", 1, TidMaxim, out _)) throw Rau(t);
                break;

            default:
                throw Rau("control-necunoscut-" + t);
        }
    }

    private static void ValideazaLista(Dictionary<string, JsonElement> m, string t)
    {
        // The list must be a JSON array of 1 to 500 entries.
        if (!m.TryGetValue("lista", out var li) || li.ValueKind != JsonValueKind.Array || li.GetArrayLength() < 1
            || li.GetArrayLength() > FisiereMaximeOferta) throw Rau(t);

        var vazute = new HashSet<string>(StringComparer.Ordinal);
        double total = 0;
        foreach (var e in li.EnumerateArray())
        {
            // Each entry must be an object holding nume and marime, with dosar optional.
            var r = JsonJs.Obiect(e) ?? throw Rau(t);
            Doar(r, new[] { "nume", "marime" }, "dosar");
            if (!NumeValid(JsonJs.SirSauNull(r, "nume")) || !JsonJs.Intreg(r, "marime", 0, MarimeMaxima, out var mr))
                throw Rau(t);
            // A dosar key may only be literal true, and then marime must be 0, matching what
            // Intrari emits for folders.
            if (r.TryGetValue("dosar", out var d) && (d.ValueKind != JsonValueKind.True || mr != 0)) throw Rau(t);
            // Names are compared after ToLowerInvariant, so "A.txt" and "a.txt" in one offer are
            // rejected. The name is non-null here because NumeValid has already accepted it.
            if (!vazute.Add(JsonJs.SirSauNull(r, "nume")!.ToLowerInvariant())) throw Rau(t);
            total += mr;
            // The running sum of all sizes must stay within MarimeMaxima.
            if (total > MarimeMaxima) throw Rau(t);
        }
    }

    // ----------------- Construcții, nu maschete repetate -----------------

    private static byte[] C(params KeyValuePair<string, object>[] campuri) => Mesaje.CodeazaControl(campuri);

    private static KeyValuePair<string, object> P(string k, object v) => new(k, v);

    /// <summary>
    /// Folders are always written with marime 0 and dosar true, and files without dosar: the two
    /// shapes ValideazaLista accepts.
    /// </summary>
    private static List<object> Intrari(IEnumerable<FisierOferit> lista)
        => lista.Select<FisierOferit, object>(f => f.Dosar
                ? new[] { P("nume", f.Nume), P("marime", 0), P("dosar", true) }
                : new[] { P("nume", f.Nume), P("marime", f.Marime) }).ToList();

    public static byte[] Oferta(uint tid, string scop, IReadOnlyList<FisierOferit> lista,
        (int ecran, int x, int y)? punct = null, (int numar, long octeti)? total = null)
    {
        // Builds the fields in order, and optional punct and total add their keys only when
        // supplied. No validation happens here, so callers must pass values within the limits
        // ValideazaControl checks.
        var campuri = new List<KeyValuePair<string, object>>
        {
            P("t", "fisiere-oferta"), P("tid", tid), P("scop", scop), P("lista", Intrari(lista)),
        };
        if (punct != null) { campuri.Add(P("ecran", punct.Value.ecran)); campuri.Add(P("x", punct.Value.x)); campuri.Add(P("y", punct.Value.y)); }
        if (total != null) { campuri.Add(P("numar", total.Value.numar)); campuri.Add(P("octeti", total.Value.octeti)); }
        return Mesaje.CodeazaControl(campuri);
    }

    public static byte[] Lista(uint tid, IReadOnlyList<FisierOferit> lista)
        => Mesaje.CodeazaControl(new[] { P("t", "fisiere-lista"), P("tid", tid), P("lista", Intrari(lista)) });

    public static byte[] RaspunsAccept(uint tid) => C(P("t", "fisiere-raspuns"), P("tid", tid), P("accept", true));
    public static byte[] RaspunsRefuz(uint tid, string motiv) => C(P("t", "fisiere-raspuns"), P("tid", tid), P("accept", false), P("motiv", motiv));
    public static byte[] ControlConfirmare(uint tid, long octeti) => C(P("t", "fisiere-confirmare"), P("tid", tid), P("octeti", octeti));
    public static byte[] Gata(uint tid) => C(P("t", "fisiere-gata"), P("tid", tid));
    public static byte[] Anulare(uint tid, bool deLaExpeditor, string motiv) => C(P("t", "fisiere-anulare"), P("tid", tid), P("de", deLaExpeditor ? "expeditor" : "destinatar"), P("motiv", motiv));
    /// <summary>
    /// Names beyond NumeClipboardMaxime are dropped while numar and total are sent as given. The
    /// message can therefore state a count larger than the names it lists.
    /// </summary>
    public static byte[] Clipboard(uint cid, int numar, long total, IReadOnlyList<string> nume)
        => C(P("t", "fisiere-clipboard"), P("cid", cid), P("numar", numar), P("total", total), P("nume", nume.Take(NumeClipboardMaxime).ToList()));
    public static byte[] Cere(uint cid) => C(P("t", "fisiere-cere"), P("cid", cid));
    public static byte[] Tragere(uint cid) => C(P("t", "fisiere-tragere"), P("cid", cid));

    // ----------------- Dintr-un control întors -----------------

    public static List<FisierOferit> ListaDin(MesajControl oferta)
    {
        // Relies on the control having passed ValideazaControl: lookups use the null-forgiving
        // operator and the result of JsonJs.Intreg is ignored.
        var l = new List<FisierOferit>();
        foreach (var e in oferta.Campuri["lista"].EnumerateArray())
        {
            var r = JsonJs.Obiect(e)!;
            JsonJs.Intreg(r, "marime", 0, MarimeMaxima, out var mr);
            l.Add(new FisierOferit(JsonJs.SirSauNull(r, "nume")!, mr, r.TryGetValue("dosar", out var d) && d.ValueKind == JsonValueKind.True));
        }
        return l;
    }

    /// <summary>
    /// A null string element becomes an empty string.
    /// </summary>
    public static List<string> NumeDin(MesajControl clipboard)
        => clipboard.Campuri["nume"].EnumerateArray().Select(e => e.GetString() ?? "").ToList();
}
