/*
 * Builds and checks the JSON messages exchanged with the relay, and the challenge transcript that
 * agents sign. Provocare validates a challenge context, packs it into a byte transcript, and signs
 * or verifies that transcript with ECDsa. Releu.Parseaza checks the length and JSON syntax, then
 * hands off to Valideaza. Valideaza chooses the allowed message types by channel direction, then
 * by the "t" field, and rejects any message whose field set is not exactly the expected one. The
 * serializers build ordered key/value lists and pass them through Text, reusing the same reason
 * allow-lists that the parser checks.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ClearViewer.Core.Protocol;

/// <summary>
/// Transcriptul semnat de agent la provocarea releului: eticheta + releu + nonce + agentId
/// + scop + sid, fiecare câmp cu prefix de lungime.
/// </summary>
public sealed record ContextProvocare(
    string Releu,
    string Nonce,
    string AgentId,
    ScopConexiuneAgent Scop,
    /// <summary>Obligatoriu doar pentru canalul date; pe cel de control trebuie să lipsească.</summary>
    string? Sid = null);

/// <summary>
/// Both signing and verification go through Transcript, so the agent and the relay apply the same
/// field checks before any bytes are signed or compared.
/// </summary>
public static class Provocare
{
    public const string Eticheta = "clearviewer v1 releu-provocare";
    public const int LungimeNonce = 32;

    public static string TextScop(ScopConexiuneAgent s) => s is ScopConexiuneAgent.Date ? "date" : "control";

    public static byte[] Transcript(ContextProvocare ctx)
    {
        // The 253-character cap matches the range Valideaza accepts for the "releu" field of a
        // challenge, so any relay name that parses can also be transcribed.
        if (string.IsNullOrEmpty(ctx.Releu) || ctx.Releu.Length > 253)
            throw new EroareProtocol("camp-invalid", "releu");
        // The decoded 32 raw bytes go into the transcript, not the base64url text the nonce
        // arrived in.
        byte[] nonce = Octeti.DinB64u(ctx.Nonce);
        if (nonce.Length != LungimeNonce) throw new EroareProtocol("camp-invalid", "nonce");
        Octeti.VerificaId(ctx.AgentId, "agentId");
        // A data connection needs a valid sid. A control connection must have a null Sid, so even
        // an empty string is rejected. Control transcripts then carry an empty string in the sid
        // slot, which keeps the field count at six.
        if (ctx.Scop == ScopConexiuneAgent.Date) Octeti.VerificaId(ctx.Sid, "sid");
        else if (ctx.Sid is not null) throw new EroareProtocol("camp-invalid", "sid");
        return Octeti.CampuriLp(Eticheta, ctx.Releu, nonce, ctx.AgentId, TextScop(ctx.Scop), ctx.Sid ?? "");
    }

    public static byte[] Semneaza(ContextProvocare ctx, System.Security.Cryptography.ECDsa identitate) =>
        Chei.Semneaza(identitate, Transcript(ctx));

    public static bool Verifica(ContextProvocare ctx, ReadOnlySpan<byte> semnatura, System.Security.Cryptography.ECDsa cheieAgent)
    {
        byte[] msg;
        // A malformed context yields false instead of an exception, so callers handle bad fields
        // the same way as a bad signature.
        try { msg = Transcript(ctx); } catch (EroareProtocol) { return false; }
        return Chei.VerificaSemnatura(cheieAgent, semnatura, msg);
    }
}

/// <summary>Mesaj JSON al canalelor către releu. Setul de câmpuri e închis — orice
/// câmp în plus aruncă eroarea respectivă. Normativ: protocol-releu.md.</summary>
public sealed record MesajReleu(string T, Dictionary<string, JsonElement> Campuri)
{
    /// <summary>
    /// Turns the null from SirSauNull into an empty string, so lookups of absent fields never
    /// return null.
    /// </summary>
    public string Sir(string camp) => JsonJs.SirSauNull(Campuri, camp) ?? "";
}

public static partial class Releu
{
    /// <summary>
    /// Parseaza compares this limit with the string's Length, which counts UTF-16 characters, not
    /// UTF-8 bytes.
    /// </summary>
    public const int MesajMaxim = 16384;
    public const string CaleAgent = "/agent";
    public const string CaleVizualizator = "/viz";
    public const int KeepaliveSec = 30;
    public const int OfflineDupaSec = 75;
    public const int AsteptareHandshakeSec = 75;

    /// <summary>
    /// Used as an allow-list when parsing "refuz" messages and when building them in RefuzAgent.
    /// </summary>
    public static readonly string[] MotiveRefuz = { "utilizator", "timeout", "absent", "ocupat", "bilet", "mod-refuzat", "eroare" };
    /// <summary>
    /// Shared by Valideaza's Inchide check and by InchideAgent, so outgoing close reasons are
    /// always ones the parser accepts.
    /// </summary>
    public static readonly string[] MotiveInchidere = { "tehnician", "utilizator", "inactivitate", "durata-maxima", "revocare", "retea", "eroare", "protocol" };

    /// <summary>
    /// Lowercase ASCII letters, digits and hyphens, 1 to 64 of them. The \z anchor, unlike $, also
    /// rejects a trailing newline.
    /// </summary>
    [GeneratedRegex("^[a-z0-9-]{1,64}\\z")]
    private static partial Regex RegexCodEroare();

    // ---- parse ----

    internal static EroareProtocol Rau(string ce) => new("mesaj-releu-invalid", ce);

    /// <summary>
    /// Unknown keys are checked before missing ones. For example, {"t":"x","extra":1} with "sid"
    /// required fails as camp-necunoscut-extra, not camp-lipsa-sid.
    /// </summary>
    internal static void Doar(Dictionary<string, JsonElement> o, params string[] campuri)
    {
        foreach (string k in o.Keys) if (Array.IndexOf(campuri, k) < 0) throw Rau($"camp-necunoscut-{k}");
        foreach (string c in campuri) if (!o.ContainsKey(c)) throw Rau($"camp-lipsa-{c}");
    }

    internal static void Id(Dictionary<string, JsonElement> o, string camp)
    {
        if (!Octeti.EId(JsonJs.SirSauNull(o, camp))) throw Rau(camp);
    }

    internal static void Sir(Dictionary<string, JsonElement> o, string camp, int min, int max)
    {
        if (!JsonJs.Sir(o, camp, min, max, out _)) throw Rau(camp);
    }

    internal static void OctetiB64u(Dictionary<string, JsonElement> o, string camp, int lungime)
    {
        // A non-string or absent field and a failed decode all surface as the same error, naming
        // only the field.
        string s = JsonJs.SirSauNull(o, camp) ?? throw Rau(camp);
        byte[] b;
        try { b = Octeti.DinB64u(s); } catch (EroareProtocol) { throw Rau(camp); }
        if (b.Length != lungime) throw Rau(camp);
    }

    internal static void Motiv(Dictionary<string, JsonElement> o, string[] permise)
    {
        // An absent "motiv" looks up null, which finds no match in the list, so it is rejected
        // like an unlisted reason.
        if (Array.IndexOf(permise, JsonJs.SirSauNull(o, "motiv")) < 0) throw Rau("motiv");
    }

    public static MesajReleu Parseaza(string text, CanalReleu canal)
    {
        if (text is null || text.Length > MesajMaxim) throw Rau("lungime");
        JsonElement e;
        try { e = JsonJs.Parseaza(text); } catch (JsonException) { throw Rau("json"); }
        return Valideaza(e, canal);
    }

    /// <summary>Validare semantică a mesajului (tipuri, câmpuri, valori). Ordinea
    /// erorilor urmează citirea câmp-cu-câmp din spec.</summary>
    public static MesajReleu Valideaza(JsonElement e, CanalReleu canal)
    {
        // Arrays, strings and other non-object roots fail here, before any field is read.
        var o = JsonJs.Obiect(e) ?? throw Rau("obiect");
        // If "t" is missing, no case matches and the final throw reports "tip-necunoscut-".
        string? t = JsonJs.SirSauNull(o, "t");

        MesajReleu Ok() => new(t!, o);

        void V1()
        {
            // Accepts any JSON number equal to 1, so 1.0 passes but the string "1" does not. This
            // check uses its own "versiune" error code and reports the raw value or "v=undefined".
            if (!o.TryGetValue("v", out var v) || !JsonJs.Numar(v, out double n) || n != 1)
                throw new EroareProtocol("versiune", o.TryGetValue("v", out var vv) ? $"v={vv.GetRawText()}" : "v=undefined");
        }

        MesajReleu Inchide()
        {
            Doar(o, "t", "sid", "motiv"); Id(o, "sid"); Motiv(o, MotiveInchidere); return Ok();
        }

        MesajReleu Refuz()
        {
            Doar(o, "t", "sid", "motiv"); Id(o, "sid"); Motiv(o, MotiveRefuz); return Ok();
        }

        MesajReleu HandshakeR()
        {
            Doar(o, "t", "sid", "cheieAgent", "semnatura", "utilizatorWindows");
            Id(o, "sid"); OctetiB64u(o, "cheieAgent", Chei.LungimeCheiePublica); OctetiB64u(o, "semnatura", Chei.LungimeSemnatura); Sir(o, "utilizatorWindows", 0, 256);
            return Ok();
        }

        MesajReleu Eroare()
        {
            Doar(o, "t", "cod");
            string? cod = JsonJs.SirSauNull(o, "cod");
            if (cod is null || !RegexCodEroare().IsMatch(cod)) throw Rau("cod");
            return Ok();
        }

        // Each direction has its own list of types. The same "t", such as "bilet" or "handshake",
        // can need different fields depending on the channel.
        switch (canal)
        {
            case CanalReleu.ReleuSpreAgent:
                switch (t)
                {
                    case "provocare":
                        // The version is checked before the field set, so a wrong "v" is reported
                        // even when other fields are also wrong.
                        V1();
                        Doar(o, "t", "v", "releu", "nonce");
                        Sir(o, "releu", 1, 253); OctetiB64u(o, "nonce", Provocare.LungimeNonce);
                        return Ok();
                    case "autentificat": Doar(o, "t"); return Ok();
                    case "bilet":
                        Doar(o, "t", "sid", "bilet");
                        Id(o, "sid"); Sir(o, "bilet", 1, Bilet.LungimeMaximaBilet);
                        return Ok();
                    case "inchide": return Inchide();
                    case "eroare": return Eroare();
                }
                break;
            case CanalReleu.AgentSpreReleu:
                switch (t)
                {
                    case "autentificare":
                        V1();
                        // The value of scop decides which field set is required. Any other value,
                        // including a missing one, fails as "scop".
                        string scop = JsonJs.SirSauNull(o, "scop") ?? "";
                        if (scop == "control")
                            Doar(o, "t", "v", "scop", "agentId", "versiuneAgent", "semnatura");
                        else if (scop == "date")
                            Doar(o, "t", "v", "scop", "agentId", "sid", "versiuneAgent", "semnatura");
                        else throw Rau("scop");
                        if (scop == "date") Id(o, "sid");
                        // Signatures are fixed-length. For example, a value whose decoded length
                        // differs from Chei.LungimeSemnatura fails with "semnatura".
                        Id(o, "agentId"); Sir(o, "versiuneAgent", 1, 32); OctetiB64u(o, "semnatura", Chei.LungimeSemnatura);
                        return Ok();
                    case "refuz": return Refuz();
                    case "handshake": return HandshakeR();
                    case "inchide": return Inchide();
                }
                break;
            case CanalReleu.VizSpreReleu:
                switch (t)
                {
                    case "bilet":
                        V1();
                        Doar(o, "t", "v", "bilet");
                        Sir(o, "bilet", 1, Bilet.LungimeMaximaBilet);
                        return Ok();
                    case "inchide": return Inchide();
                }
                break;
            case CanalReleu.ReleuSpreViz:
                switch (t)
                {
                    case "asteapta":
                        Doar(o, "t", "sid"); Id(o, "sid"); return Ok();
                    case "refuz": return Refuz();
                    case "handshake": return HandshakeR();
                    case "inchide": return Inchide();
                    case "eroare": return Eroare();
                }
                break;
        }

        // Reached for an unknown type on any channel, and for a CanalReleu value with no case.
        throw Rau($"tip-necunoscut-{t}");
    }

    // ---- serializare ----

    internal static string Text(IEnumerable<KeyValuePair<string, object?>> campuri) => Octeti.DinUtf8(JsonJs.Scrie(campuri));

    /// <summary>
    /// Fields are written in the same order Valideaza lists them. A sid passed with control scope
    /// is dropped, keeping the message within the control field set.
    /// </summary>
    public static string Autentificare(ScopConexiuneAgent scop, string agentId, string? sid, string versiuneAgent, byte[] semnatura)
    {
        var c = new List<KeyValuePair<string, object?>>
        {
            new("t", "autentificare"), new("v", 1), new("scop", Provocare.TextScop(scop)), new("agentId", agentId),
        };
        if (scop == ScopConexiuneAgent.Date) c.Add(new("sid", sid));
        c.Add(new("versiuneAgent", versiuneAgent));
        c.Add(new("semnatura", Octeti.B64u(semnatura)));
        return Text(c);
    }

    public static string RefuzAgent(string sid, string motiv)
    {
        // Throws ArgumentException for a reason outside MotiveRefuz, so the receiver's Motiv check
        // cannot fail on a message built here.
        if (Array.IndexOf(MotiveRefuz, motiv) < 0) throw new ArgumentException(motiv);
        return Text(new KeyValuePair<string, object?>[] { new("t", "refuz"), new("sid", sid), new("motiv", motiv) });
    }

    public static string HandshakeAgent(string sid, byte[] cheieAgent, byte[] semnatura, string utilizatorWindows)
        => Text(new KeyValuePair<string, object?>[]
        {
            new("t", "handshake"), new("sid", sid),
            new("cheieAgent", Octeti.B64u(cheieAgent)), new("semnatura", Octeti.B64u(semnatura)),
            new("utilizatorWindows", utilizatorWindows.Length > 256 ? utilizatorWindows[..256] : utilizatorWindows),
        });

    /// <summary>
    /// The ticket length is not checked here. Valideaza on the receiving side enforces 1 to
    /// Bilet.LungimeMaximaBilet.
    /// </summary>
    public static string BiletVizualizator(string bilet) => Text(new KeyValuePair<string, object?>[] { new("t", "bilet"), new("v", 1), new("bilet", bilet) });

    /// <summary>
    /// Same message and reason check as InchideAgent, under a general name for callers on any
    /// channel.
    /// </summary>
    public static string Inchide(string sid, string motiv) => InchideAgent(sid, motiv);

    public static string InchideAgent(string sid, string motiv)
    {
        if (Array.IndexOf(MotiveInchidere, motiv) < 0) throw new ArgumentException(motiv);
        return Text(new KeyValuePair<string, object?>[] { new("t", "inchide"), new("sid", sid), new("motiv", motiv) });
    }
}
