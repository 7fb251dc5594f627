/*
 * Parses and builds the JSON messages of the v2 relay protocol. Parseaza caps the length, requires
 * one JSON object, reads its t tag and checks it against a closed field set for that type. refuz,
 * handshake and handshake-solicitant are accepted on either channel, the other types only in the
 * direction given by CanalReleuV2, and everything else throws. The serializers build ordered
 * key/value lists, cut free text to the maximum lengths the parser checks, and hand the lists to
 * Releu.Text.
 */
using System.Text.Json;

namespace ClearViewer.Core.Protocol;

/// <summary>
/// Mesajele JSON ale releului v2 (calea <see cref="Cale"/>), cu seturi de câmpuri închise, ca la
/// <see cref="Releu"/>. Câmpurile cu ? sunt opționale; cheile și semnăturile sunt base64url.
/// <para>Instanța spre releu:
/// <c>autentificare{v:2, scop, sid (doar la date), cheie, versiune, semnatura}</c> — semnătura
/// <see cref="ProvocareV2"/>;
/// <c>inregistrare{id, cheie, amprenta, versiune, numeAfisat?, numeCalculator, pid}</c>;
/// <c>cerere{cid, tinta, drepturi, nume, angajament, motiv?, acces?}</c> — cererea spre un ID de 9 cifre;
/// <c>refuz{sid, motiv}</c>; <c>inchide{sid, motiv}</c>.</para>
/// <para>Releul spre instanță:
/// <c>provocare{v:2, releu, nonce}</c>; <c>autentificat{id}</c>;
/// <c>cerere-primita{sid, de, cheie, nume, drepturi, angajament, motiv?, acces?}</c> la țintă;
/// <c>bilet{sid, bilet}</c>; <c>cerere-trimisa{cid, sid}</c> sau <c>cerere-esuata{cid, cod}</c> la
/// solicitant; <c>acceptat{sid}</c> când a sosit conexiunea de date a țintei;
/// <c>refuz{sid, motiv}</c>; <c>inchis{sid, motiv}</c>; <c>eroare{cod}</c>.</para>
/// <para>Pe conexiunile de date, trecute de releu neschimbate de la un capăt la celălalt:
/// <c>handshake{sid, identitate, cheie, semnatura, sare?, iteratii?}</c> de la țintă (IB, A_pub,
/// semnătura <see cref="HandshakeV2.SemneazaTinta"/>; sarea și iterațiile la accesul cu parolă) și
/// <c>handshake-solicitant{sid, cheie, semnatura}</c> de la solicitant (T_pub, semnătura
/// <see cref="HandshakeV2.SemneazaSolicitant"/>); apoi numai cadre binare criptate.</para>
/// </summary>
public static class ReleuV2
{
    /// <summary>
    /// Versiune is compared as a double in V2(), and the same number is written by Autentificare.
    /// </summary>
    public const string Cale = "/cv";
    public const int Versiune = 2;

    /// <summary>
    /// The only rights values a cerere or cerere-primita may carry; any other string, or a missing
    /// drepturi (IndexOf of null gives -1), fails with drepturi.
    /// </summary>
    private static readonly string[] ValoriDrepturi = ["control", "vizualizare"];

    /// <summary>
    /// Unknown keys are checked before missing ones, so {t, sid, x} fails with camp-necunoscut-x
    /// even when required keys are absent; then each key in obligatorii must exist, otherwise
    /// camp-lipsa-&lt;key&gt;.
    /// </summary>
    private static void Doar(Dictionary<string, JsonElement> o, string[] obligatorii, params string[] optionale)
    {
        foreach (var k in o.Keys)
            if (Array.IndexOf(obligatorii, k) < 0 && Array.IndexOf(optionale, k) < 0) throw Releu.Rau("camp-necunoscut-" + k);
        foreach (var c in obligatorii) if (!o.ContainsKey(c)) throw Releu.Rau("camp-lipsa-" + c);
    }

    /// <summary>
    /// The error code is the field name itself, e.g. tinta or de.
    /// </summary>
    private static void IdV2(Dictionary<string, JsonElement> o, string camp)
    {
        if (!IdInstanta.EId(JsonJs.SirSauNull(o, camp))) throw Releu.Rau(camp);
    }

    public static MesajReleu Parseaza(string text, CanalReleuV2 canal)
    {
        // Null or oversize text is rejected before any JSON parsing, which bounds parser work by
        // Releu.MesajMaxim characters.
        if (text is null || text.Length > Releu.MesajMaxim) throw Releu.Rau("lungime");
        JsonElement e;
        // Only JsonException becomes json; valid JSON that is not an object fails next, with
        // obiect.
        try { e = JsonJs.Parseaza(text); } catch (JsonException) { throw Releu.Rau("json"); }
        var o = JsonJs.Obiect(e) ?? throw Releu.Rau("obiect");
        // t may be null; such a message matches no case and ends in tip-necunoscut- with nothing
        // after the dash.
        string? t = JsonJs.SirSauNull(o, "t");
        // Ok is returned only after a case's checks pass, and every case lists t among its fields,
        // so t is non-null there.
        MesajReleu Ok() => new(t!, o);

        // v must be present and numerically equal to Versiune; the detail quotes the raw JSON,
        // e.g. {"v":3} gives versiune with v=3, and a missing v gives v=undefined.
        void V2()
        {
            if (!o.TryGetValue("v", out var v) || !JsonJs.Numar(v, out double n) || n != Versiune)
                throw new EroareProtocol("versiune", o.TryGetValue("v", out var vv) ? $"v={vv.GetRawText()}" : "v=undefined");
        }

        // sid follows the generic Releu.Id rule, not the v2 instance ID rule used by IdV2.
        void Sid() => Releu.Id(o, "sid");

        // Shared checks for cerere and cerere-primita. The caller passes the required list because
        // the two differ (cid and tinta against sid, de and cheie); motiv and acces are optional
        // in both. nume is 1 to 100 chars, angajament must decode to HandshakeV2.LungimeAngajament
        // bytes, and acces may only be parola.
        void Cerere(string[] obligatorii)
        {
            Doar(o, obligatorii, "motiv", "acces");
            if (Array.IndexOf(ValoriDrepturi, JsonJs.SirSauNull(o, "drepturi")) < 0) throw Releu.Rau("drepturi");
            Releu.Sir(o, "nume", 1, 100);
            Releu.OctetiB64u(o, "angajament", HandshakeV2.LungimeAngajament);
            if (o.ContainsKey("motiv")) Releu.Sir(o, "motiv", 0, Bilet.MotivMaxim);
            if (o.ContainsKey("acces") && !JsonJs.EgalCuSir(o, "acces", "parola")) throw Releu.Rau("acces");
        }

        // Mesajele care trec prin releu în ambele direcții.
        switch (t)
        {
            // refuz has the same shape in both directions, so it is handled before the channel
            // split; motiv must be one of Releu.MotiveRefuz.
            case "refuz":
                Releu.Doar(o, "t", "sid", "motiv"); Sid(); Releu.Motiv(o, Releu.MotiveRefuz); return Ok();
            case "handshake":
                Doar(o, ["t", "sid", "identitate", "cheie", "semnatura"], "sare", "iteratii");
                // Identity and session keys must both be public-key length and the signature must
                // be signature length; only sizes are checked, not the signature itself.
                Sid(); Releu.OctetiB64u(o, "identitate", Chei.LungimeCheiePublica); Releu.OctetiB64u(o, "cheie", Chei.LungimeCheiePublica); Releu.OctetiB64u(o, "semnatura", Chei.LungimeSemnatura);
                // sare and iteratii come together or not at all: a message with exactly one of
                // them fails with sare.
                if (o.ContainsKey("sare") != o.ContainsKey("iteratii")) throw Releu.Rau("sare");
                if (o.ContainsKey("sare"))
                {
                    Releu.OctetiB64u(o, "sare", ParolaAcces.LungimeSare);
                    // iteratii must be an integer from 1 to int.MaxValue, so 0 fails.
                    if (!JsonJs.Intreg(o, "iteratii", 1, int.MaxValue, out _)) throw Releu.Rau("iteratii");
                }
                return Ok();
            case "handshake-solicitant":
                Releu.Doar(o, "t", "sid", "cheie", "semnatura");
                Sid(); Releu.OctetiB64u(o, "cheie", Chei.LungimeCheiePublica); Releu.OctetiB64u(o, "semnatura", Chei.LungimeSemnatura);
                return Ok();
        }

        // From here the direction matters: InstantaSpreReleu accepts only the instance-to-relay
        // types, and any other channel value gets the relay-to-instance set.
        if (canal == CanalReleuV2.InstantaSpreReleu)
        {
            switch (t)
            {
                case "autentificare":
                    // The field set depends on scop: control forbids sid, date requires it, and
                    // any other scop throws scop. The key and signature are checked for length
                    // only.
                    V2();
                    var scop = JsonJs.SirSauNull(o, "scop");
                    if (scop == "control") Releu.Doar(o, "t", "v", "scop", "cheie", "versiune", "semnatura");
                    else if (scop == "date") { Releu.Doar(o, "t", "v", "scop", "sid", "cheie", "versiune", "semnatura"); Sid(); }
                    else throw Releu.Rau("scop");
                    Releu.OctetiB64u(o, "cheie", Chei.LungimeCheiePublica); Releu.Sir(o, "versiune", 1, 32); Releu.OctetiB64u(o, "semnatura", Chei.LungimeSemnatura);
                    return Ok();
                case "inregistrare":
                    // numeAfisat is the only optional field and is length-checked only when
                    // present; amprenta must be exactly 64 characters and pid an integer from 0 to
                    // int.MaxValue.
                    Doar(o, ["t", "id", "cheie", "amprenta", "versiune", "numeCalculator", "pid"], "numeAfisat");
                    IdV2(o, "id"); Releu.OctetiB64u(o, "cheie", Chei.LungimeCheiePublica); Releu.Sir(o, "amprenta", 64, 64);
                    Releu.Sir(o, "versiune", 1, 32); Releu.Sir(o, "numeCalculator", 0, 100);
                    if (o.ContainsKey("numeAfisat")) Releu.Sir(o, "numeAfisat", 0, 100);
                    if (!JsonJs.Intreg(o, "pid", 0, int.MaxValue, out _)) throw Releu.Rau("pid");
                    return Ok();
                case "cerere":
                    Cerere(["t", "cid", "tinta", "drepturi", "nume", "angajament"]);
                    // The requester's own cid follows the generic ID rule, while tinta must be a
                    // v2 instance ID.
                    Releu.Id(o, "cid"); IdV2(o, "tinta");
                    return Ok();
                case "inchide":
                    // Reasons come from Releu.MotiveInchidere, the same list checked for inchis in
                    // the other direction.
                    Releu.Doar(o, "t", "sid", "motiv"); Sid(); Releu.Motiv(o, Releu.MotiveInchidere); return Ok();
            }
        }
        else
        {
            switch (t)
            {
                case "provocare":
                    V2();
                    Releu.Doar(o, "t", "v", "releu", "nonce");
                    // releu is 1 to 253 characters and nonce must decode to exactly
                    // Provocare.LungimeNonce bytes.
                    Releu.Sir(o, "releu", 1, 253); Releu.OctetiB64u(o, "nonce", Provocare.LungimeNonce);
                    return Ok();
                case "autentificat":
                    Releu.Doar(o, "t", "id"); IdV2(o, "id"); return Ok();
                case "cerere-primita":
                    // On top of the shared checks, the target gets de (the requester's v2 ID) and
                    // cheie (its public key).
                    Cerere(["t", "sid", "de", "cheie", "nume", "drepturi", "angajament"]);
                    Sid(); IdV2(o, "de"); Releu.OctetiB64u(o, "cheie", Chei.LungimeCheiePublica);
                    return Ok();
                case "bilet":
                    // Only the ticket's length is checked here (1 to Bilet.LungimeMaximaBilet);
                    // its content and signature are not.
                    Releu.Doar(o, "t", "sid", "bilet"); Sid(); Releu.Sir(o, "bilet", 1, Bilet.LungimeMaximaBilet); return Ok();
                case "cerere-trimisa":
                    Releu.Doar(o, "t", "cid", "sid"); Releu.Id(o, "cid"); Sid(); return Ok();
                case "cerere-esuata":
                    // cerere-esuata is matched to its request by cid; cod is any 1 to 64 character
                    // string, not a closed list.
                    Releu.Doar(o, "t", "cid", "cod"); Releu.Id(o, "cid"); Releu.Sir(o, "cod", 1, 64); return Ok();
                case "acceptat":
                    Releu.Doar(o, "t", "sid"); Sid(); return Ok();
                case "inchis":
                    Releu.Doar(o, "t", "sid", "motiv"); Sid(); Releu.Motiv(o, Releu.MotiveInchidere); return Ok();
                case "eroare":
                    Releu.Doar(o, "t", "cod"); Releu.Sir(o, "cod", 1, 64); return Ok();
            }
        }
        // Reached for a null t, an unknown type, or a type valid only in the other direction, e.g.
        // provocare received on InstantaSpreReleu.
        throw Releu.Rau($"tip-necunoscut-{t}");
    }

    // ---- serializare ----

    public static string Autentificare(ScopConexiuneAgent scop, string? sid, byte[] cheiePublica, string versiune, byte[] semnatura)
    {
        // Fields are written in the order t, v, scop, then sid only for the Date scope, matching
        // the parser's rule that control carries no sid.
        var c = new List<KeyValuePair<string, object?>> { new("t", "autentificare"), new("v", Versiune), new("scop", Provocare.TextScop(scop)) };
        if (scop == ScopConexiuneAgent.Date) c.Add(new("sid", sid));
        c.Add(new("cheie", Octeti.B64u(cheiePublica)));
        c.Add(new("versiune", versiune));
        c.Add(new("semnatura", Octeti.B64u(semnatura)));
        return Releu.Text(c);
    }

    /// <summary>
    /// cheie and amprenta arrive already encoded; only the two names are cut to 100 characters, and
    /// numeAfisat is left out when null rather than sent as null.
    /// </summary>
    public static string Inregistrare(string id, string cheie, string amprenta, string versiune,
        string? numeAfisat, string numeCalculator, int pid)
    {
        var c = new List<KeyValuePair<string, object?>>
        {
            new("t", "inregistrare"), new("id", id), new("cheie", cheie), new("amprenta", amprenta), new("versiune", versiune),
        };
        if (numeAfisat is not null) c.Add(new("numeAfisat", Taie(numeAfisat, 100)));
        c.Add(new("numeCalculator", Taie(numeCalculator, 100)));
        c.Add(new("pid", pid));
        return Releu.Text(c);
    }

    /// <summary>Cererea solicitantului spre ținta <paramref name="tinta"/>, cu cid-ul ei.</summary>
    public static string CerereTrimisa(string cid, string tinta, DrepturiSesiune drepturi, string nume,
        byte[]? angajament, string? motiv, bool accesParola)
    {
        // A null angajament throws ArgumentNullException before anything is written; motiv is cut
        // to Bilet.MotivMaxim, and acces:parola is added only when accesParola is true.
        var c = new List<KeyValuePair<string, object?>>
        {
            new("t", "cerere"), new("cid", cid), new("tinta", tinta), new("drepturi", Bilet.TextDrepturi(drepturi)),
            new("nume", Taie(nume, 100)),
            new("angajament", Octeti.B64u(angajament ?? throw new ArgumentNullException(nameof(angajament)))),
        };
        if (motiv is not null) c.Add(new("motiv", Taie(motiv, Bilet.MotivMaxim)));
        if (accesParola) c.Add(new("acces", "parola"));
        return Releu.Text(c);
    }

    public static string Refuz(string sid, string motiv) => Releu.RefuzAgent(sid, motiv);

    public static string Inchide(string sid, string motiv) => Releu.InchideAgent(sid, motiv);

    /// <summary>
    /// With a null sare, both sare and iteratii are left out, which satisfies the parser's
    /// all-or-nothing rule; with sare, the parser accepts iteratii only from 1 up.
    /// </summary>
    public static string HandshakeTinta(string sid, byte[] identitate, byte[] cheie, byte[] semnatura, byte[]? sare, int iteratii)
    {
        var c = new List<KeyValuePair<string, object?>>
        {
            new("t", "handshake"), new("sid", sid), new("identitate", Octeti.B64u(identitate)),
            new("cheie", Octeti.B64u(cheie)), new("semnatura", Octeti.B64u(semnatura)),
        };
        if (sare is not null) { c.Add(new("sare", Octeti.B64u(sare))); c.Add(new("iteratii", iteratii)); }
        return Releu.Text(c);
    }

    public static string HandshakeSolicitant(string sid, byte[] cheie, byte[] semnatura) =>
        Releu.Text(new KeyValuePair<string, object?>[]
        {
            new("t", "handshake-solicitant"), new("sid", sid), new("cheie", Octeti.B64u(cheie)), new("semnatura", Octeti.B64u(semnatura)),
        });

    /// <summary>
    /// Cuts by UTF-16 code units, e.g. max 3 turns "abcdef" into "abc"; shorter strings come back
    /// unchanged.
    /// </summary>
    private static string Taie(string s, int max) => s.Length <= max ? s : s[..max];
}
