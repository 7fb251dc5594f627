/*
 * Builds, signs, splits and checks session tickets of the form cv1.<payload>.<signature>. On the
 * issuing side, PayloadJson writes the fields in a fixed order and SemneazaPayload signs them. On
 * the reading side, Desfa splits and decodes the text, ParseazaPayload turns the payload bytes
 * into JSON, and ValideazaContinut checks each field's shape. Verifica first checks the signature,
 * then lifetime, clock window, agent binding, allowed mode and one-time use of the jti. Every
 * rejection is an EroareProtocol whose code names the failed check.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ClearViewer.Core.Protocol;

/// <summary>Biletul de sesiune al CRM-ului: o declaratie semnata privind modul si drepturile unei sesiuni.
/// Formatul: <c>cv1.&lt;B64URL(JSON)&gt;.&lt;B64URL(r||s)&gt;</c>, cu semnatura ECDSA peste <c>cv1.&lt;payload&gt;</c>.</summary>
public static partial class Bilet
{
    /// <summary>Prefixul formatului biletului.</summary>
    public const string PrefixBilet = "cv1";
    /// <summary>Valoarea acceptata a campului <c>aud</c>.</summary>
    public const string AudientaBilet = "clearviewer";
    /// <summary>Versiunea numerica a continutului (camp <c>v</c>).</summary>
    public const int VersiuneBilet = 1;
    /// <summary>Durata de viata maxima acceptata pentru <c>exp - iat</c>, in secunde.</summary>
    public const long DurataMaximaBiletSec = 60;
    /// <summary>Toleranta de ceas, in secunde.</summary>
    public const long ToleranteCeasSec = 30;
    /// <summary>Lungimea maxima (in caractere) a unui bilet serializat.</summary>
    public const int LungimeMaximaBilet = 4096;
    /// <summary>Lungimea maxima a motivului.</summary>
    public const int MotivMaxim = 500;

    /// <summary>
    /// Only lowercase hex is accepted. \z is used instead of $ because $ would also match before a
    /// trailing newline.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}\\z")]
    private static partial Regex RegexHex64();

    /// <summary>
    /// A jti is 22 to 64 characters drawn from the Base64url alphabet, and nothing else.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{22,64}\\z")]
    private static partial Regex RegexJti();

    /// <summary>Secundele Unix curente.</summary>
    public static long AcumSec() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Mapeaza modul la sirul biletului.</summary>
    public static string TextMod(TipSesiune m) => m switch
    {
        TipSesiune.Cerere => "cerere",
        TipSesiune.Rapid => "rapid",
        _ => "direct",
    };

    /// <summary>Mapeaza drepturile la sirul biletului.</summary>
    public static string TextDrepturi(DrepturiSesiune d) => d == DrepturiSesiune.Control ? "control" : "vizualizare";

    /// <summary>Invers; null daca sirul nu e un drept cunoscut.</summary>
    public static DrepturiSesiune? DrepturiDinText(string? s) => s switch
    {
        "control" => DrepturiSesiune.Control,
        "vizualizare" => DrepturiSesiune.Vizualizare,
        _ => null,
    };

    /// <summary>
    /// Reverse of TextMod for reading. TextMod writes "direct" for any unlisted enum value, but
    /// here an unknown string yields null, which the caller rejects.
    /// </summary>
    private static TipSesiune? ModDinText(string? s) => s switch
    {
        "cerere" => TipSesiune.Cerere,
        "rapid" => TipSesiune.Rapid,
        "direct" => TipSesiune.Direct,
        _ => null,
    };

    /// <summary>Valideaza campurile continutului (forma, domenii; expirarea NU se valideaza aici).</summary>
    public static BiletDate ValideazaContinut(JsonElement p)
    {
        // Every field failure has code "bilet-continut" with the field name as detail, so the
        // caller learns which field was wrong.
        EroareProtocol Rau(string camp) => new("bilet-continut", camp);
        var obj = JsonJs.Obiect(p) ?? throw Rau("payload");
        // A wrong or missing version gets its own code. The detail is the raw JSON of v, or
        // "undefined" when absent; for example "v":2 gives detail "2".
        if (!obj.TryGetValue("v", out var v) || !JsonJs.Numar(v, out var vn) || vn != VersiuneBilet)
            throw new EroareProtocol("bilet-versiune", obj.TryGetValue("v", out var vraw) ? vraw.GetRawText() : "undefined");
        if (!JsonJs.EgalCuSir(obj, "aud", AudientaBilet)) throw Rau("aud");
        var sid = JsonJs.SirSauNull(obj, "sid");
        if (!Octeti.EId(sid)) throw Rau("sid");
        var agentId = JsonJs.SirSauNull(obj, "agentId");
        if (!Octeti.EId(agentId)) throw Rau("agentId");
        var amp = JsonJs.SirSauNull(obj, "amprentaAgent");
        if (amp is null || !RegexHex64().IsMatch(amp)) throw Rau("amprentaAgent");
        // The key must be Base64url text that decodes to exactly LungimeCheiePublica bytes
        // starting with 0x04, the SEC1 uncompressed-point prefix. Decode errors are reported as
        // this field.
        var chei = JsonJs.SirSauNull(obj, "cheieTehnician") ?? throw Rau("cheieTehnician");
        byte[] octetiCheie;
        try { octetiCheie = Octeti.DinB64u(chei); }
        catch (EroareProtocol) { throw Rau("cheieTehnician"); }
        if (octetiCheie.Length != Chei.LungimeCheiePublica || octetiCheie[0] != 4) throw Rau("cheieTehnician");
        if (!JsonJs.Sir(obj, "numeTehnician", 1, 100, out var nume)) throw Rau("numeTehnician");
        var mod = ModDinText(JsonJs.SirSauNull(obj, "mod"));
        if (mod is null) throw Rau("mod");
        var drepturi = DrepturiDinText(JsonJs.SirSauNull(obj, "drepturi"));
        if (drepturi is null) throw Rau("drepturi");
        // Only the range is checked here; the order of iat and exp and the lifetime are enforced
        // in Verifica.
        if (!JsonJs.Intreg(obj, "iat", 0, 9007199254740991d, out var iat)) throw Rau("iat");
        if (!JsonJs.Intreg(obj, "exp", 0, 9007199254740991d, out var exp)) throw Rau("exp");
        var jti = JsonJs.SirSauNull(obj, "jti");
        if (jti is null || !RegexJti().IsMatch(jti)) throw Rau("jti");
        string? motiv = null;
        // motiv is optional. When the key is absent it stays null, which matches CampuriPayload
        // omitting it when null.
        if (obj.ContainsKey("motiv") && !JsonJs.Sir(obj, "motiv", 0, MotivMaxim, out motiv)) throw Rau("motiv");
        return new BiletDate(sid, agentId, amp, chei, nume, mod.Value, drepturi.Value, iat, exp, jti, motiv);
    }

    /// <summary>
    /// Semnat keeps the exact "cv1.&lt;payload&gt;" text, because the signature covers those
    /// characters and not the decoded JSON.
    /// </summary>
    private readonly record struct BiletDesfacut(string Semnat, byte[] Payload, byte[] Semnatura);

    /// <summary>Separa <c>cv1.&lt;payload&gt;.&lt;sig&gt;</c> si decodeaza b64url-ul partilor; octetii-semnatura sunt
    /// <c>r||s</c> brut (IEEE P-1363).</summary>
    private static BiletDesfacut Desfa(string? bilet)
    {
        var t = bilet ?? throw new EroareProtocol("bilet-format", null);
        // The length cap is applied before splitting, so oversized input is never split or
        // decoded.
        if (t.Length > LungimeMaximaBilet) throw new EroareProtocol("bilet-format", null);
        var p = t.Split('.');
        // Exactly three parts are required: "cv1.a.b.c" or "cv1.a" are rejected, as is a different
        // prefix.
        if (p.Length != 3 || p[0] != PrefixBilet) throw new EroareProtocol("bilet-format", null);
        try
        {
            // Any Base64url failure in either part is collapsed into "bilet-format".
            return new BiletDesfacut(p[0] + "." + p[1], Octeti.DinB64u(p[1]), Octeti.DinB64u(p[2]));
        }
        catch (EroareProtocol) { throw new EroareProtocol("bilet-format", null); }
    }

    /// <summary>
    /// The caller picks the error code, so an unverified read reports a format problem while a
    /// verified one reports bad content.
    /// </summary>
    private static JsonElement ParseazaPayload(byte[] payload, string codEroare)
    {
        try
        {
            return JsonJs.Parseaza(Octeti.DinUtf8(payload));
        }
        catch (Exception ex) when (ex is JsonException || ex is EroareProtocol)
        {
            throw new EroareProtocol(codEroare, "JSON");
        }
    }

    /// <summary>Doar citire, fara verificarea semnaturii si a expirarii: decodeaza si valideaza continutul.</summary>
    public static BiletDate CitesteNeverificat(string bilet)
    {
        // The signature part is discarded; nothing here proves who issued the ticket.
        var (_, payload, _) = Desfa(bilet);
        return ValideazaContinut(ParseazaPayload(payload, "bilet-format"));
    }

    /// <summary>Verificarea completa. Semnatura este incercata pe rand cu fiecare cheie CRM din lista.</summary>
    public static BiletDate Verifica(string bilet, OptiuniVerificareBilet opt)
    {
        var (semnat, payload, semnatura) = Desfa(bilet);
        // The bytes checked are the UTF-8 text of prefix, dot and encoded payload, the same bytes
        // SemneazaPayload signs.
        var semnatOcteti = Octeti.Utf8(semnat);

        var ok = false;
        // The first matching key wins. An empty key list means no key can match, so the ticket is
        // rejected.
        foreach (var cheie in opt.CheiCrm)
        {
            if (Chei.VerificaSemnatura(cheie, semnatura, semnatOcteti)) { ok = true; break; }
        }
        if (!ok) throw new EroareProtocol("bilet-semnatura", null);

        // The payload JSON is parsed only after a signature matched.
        var d = ValideazaContinut(ParseazaPayload(payload, "bilet-continut"));

        // The lifetime must be 1 to 60 seconds. For example, iat 1000 with exp 1060 passes, while
        // exp 1061 or exp 1000 fail.
        if (d.Exp <= d.Iat || d.Exp - d.Iat > DurataMaximaBiletSec)
            throw new EroareProtocol("bilet-durata", null);
        // Acum in the options replaces the real clock when set.
        var acum = opt.Acum ?? AcumSec();
        // With Toleranta 30 and exp 1060, now 1090 still passes and 1091 is expired. The same
        // margin applies before iat.
        if (acum > d.Exp + opt.Toleranta) throw new EroareProtocol("bilet-expirat", null);
        if (acum < d.Iat - opt.Toleranta) throw new EroareProtocol("bilet-din-viitor", null);
        if (opt.AgentId is not null && d.AgentId != opt.AgentId) throw new EroareProtocol("bilet-alt-agent", null);
        // The expected fingerprint is lowercased because the ticket field only ever holds
        // lowercase hex.
        if (opt.AmprentaAgent is not null && d.AmprentaAgent != opt.AmprentaAgent.ToLowerInvariant())
            throw new EroareProtocol("bilet-alta-amprenta", null);
        if (opt.ModuriPermise is not null && !opt.ModuriPermise.Contains(d.Mod))
            throw new EroareProtocol("bilet-mod-refuzat", null);
        // The jti is registered last, so a ticket rejected by an earlier check does not use up its
        // jti. exp plus tolerance is passed as how long the entry matters.
        if (opt.RegistruJti is not null && !opt.RegistruJti.Foloseste(d.Jti, d.Exp + opt.Toleranta, acum))
            throw new EroareProtocol("bilet-refolosit", null);
        return d;
    }

    /// <summary>Semneaza un payload JSON cu cheia privata a CRM-ului si intoarce biletul serializat
    /// <c>cv1.&lt;payload&gt;.&lt;sig&gt;</c>.</summary>
    public static string SemneazaPayload(byte[] payload, ECDsa cheiePrivataCrm)
    {
        // The signed text is built exactly as Desfa rebuilds it, so Verifica checks the same
        // characters.
        var semnat = PrefixBilet + "." + Octeti.B64u(payload);
        var semn = Chei.Semneaza(cheiePrivataCrm, Octeti.Utf8(semnat));
        return semnat + "." + Octeti.B64u(semn);
    }

    private static List<KeyValuePair<string, object?>> CampuriPayload(BiletDate b)
    {
        var campuri = new List<KeyValuePair<string, object?>>
        {
            new("v", VersiuneBilet),
            new("aud", AudientaBilet),
            new("sid", b.Sid),
            new("agentId", b.AgentId),
            new("amprentaAgent", b.AmprentaAgent),
            new("cheieTehnician", b.CheieTehnician),
            new("numeTehnician", b.NumeTehnician),
            new("mod", TextMod(b.Mod)),
            new("drepturi", TextDrepturi(b.Drepturi)),
            new("iat", b.Iat),
            new("exp", b.Exp),
            new("jti", b.Jti),
        };
        // motiv is appended after jti only when present, keeping the other fields in fixed order.
        if (b.Motiv is not null) campuri.Add(new("motiv", b.Motiv));
        return campuri;
    }

    /// <summary>JSON-ul payloadului, in ordinea canonica a campurilor; motivul numai cand e prezent.</summary>
    public static byte[] PayloadJson(BiletDate b) => JsonJs.Scrie(CampuriPayload(b));
}
