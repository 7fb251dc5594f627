/*
 * Unit tests for the protocol layer: signed Bilet payloads checked against verification options,
 * derived instance IDs, key encodings and fingerprints, encrypted frame channels, both handshake
 * versions and relay challenge signatures. Each test generates fresh keys through Chei, so no
 * fixed key material is involved. BiletTests shares one signing key and one expected agent
 * fingerprint through static fields, and Semnat and Optiuni agree on every default so a test
 * changes exactly one input. Rejection tests compare the Cod of the thrown EroareProtocol, so
 * those code strings are what these tests hold the protocol to.
 */
using System.Security.Cryptography;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Tests;

public class BiletTests
{
    /// <summary>
    /// Signing key for every Bilet built by Semnat. Optiuni trusts it by default, so passing a
    /// different key is enough to force a signature refusal.
    /// </summary>
    private static readonly ECDsa Crm = Chei.GenereazaEcdsa();
    /// <summary>
    /// Fingerprint of a generated key whose private half is thrown away; it is only compared as a
    /// string, embedded by Semnat and expected by Optiuni unless overridden.
    /// </summary>
    private static readonly string Amprenta = Chei.Amprenta(Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa()));
    /// <summary>
    /// Fixed clock value shared by signing and verification so time checks are deterministic; every
    /// offset in the rejection test is relative to it.
    /// </summary>
    private const long Acum = 1_800_000_000;

    /// <summary>
    /// Builds and signs a payload whose default lifetime is exp − iat = 60 seconds; the random
    /// 16-byte base64url value makes every call produce a distinct payload.
    /// </summary>
    private static string Semnat(long iat = Acum, long exp = Acum + 60) => Bilet.SemneazaPayload(Bilet.PayloadJson(new BiletDate(
        "sid-1", "agent-1", Amprenta, Octeti.B64u(Chei.ExportaPublicaRaw(Chei.GenereazaEcdhEfemer())), "Ana",
        TipSesiune.Cerere, DrepturiSesiune.Control, iat, exp, Octeti.B64u(Octeti.Aleator(16)), "imprimanta")), Crm);

    /// <summary>
    /// Options matching Semnat's defaults, where each parameter overrides one check so a test can
    /// trigger one refusal at a time.
    /// </summary>
    private static OptiuniVerificareBilet Optiuni(long acum = Acum, ECDsa? cheie = null, string agentId = "agent-1",
        string? amprenta = null, TipSesiune mod = TipSesiune.Cerere, RegistruJti? registru = null) => new()
    {
        CheiCrm = [cheie ?? Crm], Acum = acum, AgentId = agentId, AmprentaAgent = amprenta ?? Amprenta,
        ModuriPermise = [mod], RegistruJti = registru,
    };

    [Fact]
    public void BiletulSemnatSeVerifica()
    {
        // The accepted result exposes the signed fields unchanged.
        var b = Bilet.Verifica(Semnat(), Optiuni());
        Assert.Equal(("sid-1", "Ana", DrepturiSesiune.Control, "imprimanta"), (b.Sid, b.NumeTehnician, b.Drepturi, b.Motiv));
    }

    [Fact]
    public void FiecareRefuzArePropriulCod()
    {
        // Returns the Cod of the EroareProtocol thrown; Assert.Throws fails the test if
        // verification succeeds or throws any other exception type.
        string Cod(string bilet, OptiuniVerificareBilet o) => Assert.Throws<EroareProtocol>(() => Bilet.Verifica(bilet, o)).Cod;
        var registru = new RegistruJti();
        var folosit = Semnat();
        // This first verification records the payload in the registry; the last assert presents
        // the same payload to the same registry again.
        Bilet.Verifica(folosit, Optiuni(registru: registru));

        Assert.Equal("bilet-semnatura", Cod(Semnat(), Optiuni(cheie: Chei.GenereazaEcdsa())));
        Assert.Equal("bilet-format", Cod("cv2.e30.AA", Optiuni()));
        // A 61-second lifetime is refused while the default 60 seconds passes, so the allowed span
        // is 60 seconds.
        Assert.Equal("bilet-durata", Cod(Semnat(exp: Acum + 61), Optiuni()));
        // The clock is moved 31 seconds past exp here and 31 seconds before iat next; the two give
        // different codes, so expiry and not-yet-valid are checked separately.
        Assert.Equal("bilet-expirat", Cod(Semnat(), Optiuni(acum: Acum + 60 + 31)));
        Assert.Equal("bilet-din-viitor", Cod(Semnat(), Optiuni(acum: Acum - 31)));
        Assert.Equal("bilet-alt-agent", Cod(Semnat(), Optiuni(agentId: "agent-2")));
        // Any fingerprint other than the one inside the payload is refused.
        Assert.Equal("bilet-alta-amprenta", Cod(Semnat(), Optiuni(amprenta: new string('0', 64))));
        // The payload was signed for TipSesiune.Cerere, so allowing only Rapid rejects it.
        Assert.Equal("bilet-mod-refuzat", Cod(Semnat(), Optiuni(mod: TipSesiune.Rapid)));
        Assert.Equal("bilet-refolosit", Cod(folosit, Optiuni(registru: registru)));
    }
}

public class IdInstantaTests
{
    [Fact]
    public void IdulDerivatSeVerificaDoarCuCheiaLui()
    {
        var cheie = Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa());
        // Candidate IDs are indexed; index 0 is the first candidate, and AtribuieId moves to later
        // indices when one is taken.
        var id = IdInstanta.DerivaIdCandidat(cheie, 0);
        Assert.True(IdInstanta.EId(id));
        Assert.True(IdInstanta.VerificaIdCheie(id, cheie));
        Assert.False(IdInstanta.VerificaIdCheie(id, Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa())));
    }

    [Fact]
    public void AtribuireaTreceDeIdulLuatDeAltaCheie()
    {
        var cheie = Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa());
        var primul = IdInstanta.DerivaIdCandidat(cheie, 0);
        // The callback returns the fingerprint owning an ID, or null when free. Index 0 is owned
        // by "alta", so the index-1 ID is chosen and returned together with its index.
        Assert.Equal((IdInstanta.DerivaIdCandidat(cheie, 1), 1), IdInstanta.AtribuieId(cheie, id => id == primul ? "alta" : null));
        // An ID owned by this key's own fingerprint counts as available, so index 0 is kept.
        Assert.Equal((primul, 0), IdInstanta.AtribuieId(cheie, _ => Chei.Amprenta(cheie)));
        // When every candidate the callback is asked about belongs to another owner, AtribuieId
        // returns null.
        Assert.Null(IdInstanta.AtribuieId(cheie, _ => "alta"));
    }

    [Fact]
    public void NormalizareSiFormatare()
    {
        // Spaces, hyphens, dots and a non-breaking space are stripped, leaving the nine digits.
        Assert.Equal("123456789", IdInstanta.NormalizeazaId(" 123-456.789\u00A0"));
        // An ID starting with 0 is refused.
        Assert.False(IdInstanta.IncearcaNormalizare("023 456 789", out _));
        Assert.Equal("123 456 789", IdInstanta.FormateazaId("123456789"));
        // A five-digit input comes back unchanged.
        Assert.Equal("12345", IdInstanta.FormateazaId("12345"));
    }
}

public class CheiTests
{
    [Fact]
    public void FormeleRawSiSpkiSuntAceeasiCheie()
    {
        using var k = Chei.GenereazaEcdsa();
        var raw = Chei.ExportaPublicaRaw(k);
        // Raw and SPKI encodings convert back to identical bytes.
        Assert.Equal(raw, Chei.RawDinSpki(Chei.SpkiDinRaw(raw)));
        using var publica = Chei.ImportaEcdsaPublicaSpki(k.ExportSubjectPublicKeyInfo());
        Assert.True(Chei.VerificaSemnatura(publica, Chei.Semneaza(k, [1, 2, 3]), new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void PunctulInAfaraCurbeiEsteRefuzat()
    {
        var raw = Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa());
        // Flipping one bit of the final coordinate byte gives a point that PeCurba rejects and
        // that import refuses with cheie-invalida.
        raw[64] ^= 1;
        Assert.False(Chei.PeCurba(raw));
        Assert.Equal("cheie-invalida", Assert.Throws<EroareProtocol>(() => Chei.ImportaEcdsaPublica(raw)).Cod);
        Assert.Throws<EroareProtocol>(() => Chei.ImportaEcdsaPublicaSpki(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void Amprentele()
    {
        var raw = Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa());
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(raw)), Chei.Amprenta(raw));
        // The short fingerprint is six characters from an alphabet without I, L, O and U.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{6}$", Chei.AmprentaScurta(raw));
        // A key cut to 64 bytes is refused instead of being hashed.
        Assert.Throws<EroareProtocol>(() => Chei.Amprenta(raw[..64]));
    }
}

public class CadreTests
{
    /// <summary>
    /// Both ends are built from the same random 32-byte key and the same direction constant.
    /// </summary>
    private static (CanalTrimitere, CanalPrimire) Canal()
    {
        var cheie = Octeti.Aleator(32);
        return (new CanalTrimitere(cheie, Cadre.DirectieAgentSpreTehnician), new CanalPrimire(cheie, Cadre.DirectieAgentSpreTehnician));
    }

    [Fact]
    public void DusIntors()
    {
        var (t, p) = Canal();
        Assert.Equal(new byte[] { 7, 8 }, p.Decripteaza(t.Cripteaza(new byte[] { 7, 8 })));
        // A second frame on the same pair also decrypts, so the receiver accepts frames in the
        // order they were sent.
        Assert.Equal(new byte[] { 9 }, p.Decripteaza(t.Cripteaza(new byte[] { 9 })));
    }

    [Theory]
    [InlineData("reluat", "cadru-contor")]
    [InlineData("sarit", "cadru-contor")]
    [InlineData("alterat", "cadru-autentificare")]
    public void CadrulRefuzatInchideCanalulDePrimire(string caz, string cod)
    {
        var (t, p) = Canal();
        var primul = t.Cripteaza(new byte[] { 1 });
        var alDoilea = t.Cripteaza(new byte[] { 2 });
        p.Decripteaza(primul);
        // reluat resends the already accepted first frame; sarit sends a third frame while the
        // second is still expected; alterat copies the second frame and flips a bit of its last
        // byte, leaving alDoilea intact for the final check.
        var rau = caz switch { "reluat" => primul, "sarit" => t.Cripteaza(new byte[] { 3 }), _ => alDoilea.ToArray() };
        if (caz == "alterat") rau[^1] ^= 1;

        Assert.Equal(cod, Assert.Throws<EroareProtocol>(() => p.Decripteaza(rau)).Cod);
        // Any refusal closes the receiver for good: even the genuine second frame is then refused
        // with canal-inchis.
        Assert.True(p.Inchis);
        Assert.Equal("canal-inchis", Assert.Throws<EroareProtocol>(() => p.Decripteaza(alDoilea)).Cod);
    }
}

public class HandshakeTests
{
    /// <summary>
    /// Checks both directions: each side's sending channel must pair with the other side's
    /// receiving channel.
    /// </summary>
    private static void Pereche(CanaleSesiune a, CanaleSesiune b)
    {
        Assert.Equal(new byte[] { 1 }, b.Primire.Decripteaza(a.Trimitere.Cripteaza(new byte[] { 1 })));
        Assert.Equal(new byte[] { 2 }, a.Primire.Decripteaza(b.Trimitere.Cripteaza(new byte[] { 2 })));
    }

    [Fact]
    public void V1CanalePotriviteSiSemnaturaGresitaRefuzata()
    {
        using var identitate = Chei.GenereazaEcdsa();
        using var tehnician = Chei.GenereazaEcdhEfemer();
        using var agent = Chei.GenereazaEcdhEfemer();
        var ctx = new ContextHandshake("sid-1", "agent-1", "jti-1", Chei.ExportaPublicaRaw(tehnician), Chei.ExportaPublicaRaw(agent));
        // The agent's identity key signs the context; changing only Sid at the end is enough to
        // make verification throw.
        var semn = Handshake.SemneazaCheieAgent(ctx, identitate);
        Handshake.VerificaCheieAgent(ctx, semn, Chei.ExportaPublicaRaw(identitate));
        // Each side combines its own ephemeral private key with the shared context and its Rol,
        // and Pereche checks that the two Rol values give mirrored channels.
        Pereche(Handshake.DeschideCanale(agent, ctx, Rol.Agent), Handshake.DeschideCanale(tehnician, ctx, Rol.Tehnician));
        Assert.Throws<EroareProtocol>(() => Handshake.VerificaCheieAgent(ctx with { Sid = "sid-2" }, semn, Chei.ExportaPublicaRaw(identitate)));
    }

    [Fact]
    public void V2CanaleSiCodPotrivite()
    {
        using var ia = Chei.GenereazaEcdsa();
        using var ib = Chei.GenereazaEcdsa();
        using var t = Chei.GenereazaEcdhEfemer();
        using var a = Chei.GenereazaEcdhEfemer();
        byte[] iaPub = Chei.ExportaPublicaRaw(ia), ibPub = Chei.ExportaPublicaRaw(ib), tPub = Chei.ExportaPublicaRaw(t), aPub = Chei.ExportaPublicaRaw(a);
        // The commitment is derived from tPub; VerificaAngajament later checks that tPub matches
        // it.
        var angajament = HandshakeV2.Angajament(tPub);
        // The target signs with ib over ia's key, the commitment and the agent key; the requester
        // signs with ia over ib's key, aPub and tPub. Each check is given the other signer's
        // public key.
        HandshakeV2.VerificaTinta("s", "111111111", "222222222", iaPub, angajament, aPub, ibPub,
            HandshakeV2.SemneazaTinta("s", "111111111", "222222222", iaPub, angajament, aPub, ib));
        HandshakeV2.VerificaSolicitant("s", "111111111", "222222222", ibPub, aPub, tPub, iaPub,
            HandshakeV2.SemneazaSolicitant("s", "111111111", "222222222", ibPub, aPub, tPub, ia));
        HandshakeV2.VerificaAngajament(tPub, angajament);

        var ctx = new ContextCheiV2("s", "111111111", "222222222", tPub, aPub);
        var laAgent = HandshakeV2.DeschideCanale(a, ctx, Rol.Agent, out var codAgent);
        var laTehnician = HandshakeV2.DeschideCanale(t, ctx, Rol.Tehnician, out var codTehnician);
        Pereche(laAgent, laTehnician);
        // Both sides derive the same six-digit code along with the channels.
        Assert.Equal(codAgent, codTehnician);
        Assert.Matches("^[0-9]{6}$", codAgent);
    }

    [Fact]
    public void V2SemnaturaSauAngajamentulGresitRefuzate()
    {
        using var ia = Chei.GenereazaEcdsa();
        byte[] iaPub = Chei.ExportaPublicaRaw(ia), tPub = Chei.ExportaPublicaRaw(Chei.GenereazaEcdhEfemer());
        byte[] aPub = Chei.ExportaPublicaRaw(Chei.GenereazaEcdhEfemer()), ibPub = Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa());
        var semn = HandshakeV2.SemneazaSolicitant("s", "111111111", "222222222", ibPub, aPub, tPub, ia);
        // aPub is passed where tPub was signed, so the signed fields no longer match.
        Assert.Equal("handshake-semnatura", Assert.Throws<EroareProtocol>(() =>
            HandshakeV2.VerificaSolicitant("s", "111111111", "222222222", ibPub, aPub, aPub, iaPub, semn)).Cod);
        // Checking a different key against tPub's commitment fails with angajament.
        Assert.Equal("angajament", Assert.Throws<EroareProtocol>(() =>
            HandshakeV2.VerificaAngajament(aPub, HandshakeV2.Angajament(tPub))).Cod);
    }
}

public class ProvocareTests
{
    /// <summary>
    /// One random 32-byte nonce, base64url-encoded, shared by both tests.
    /// </summary>
    private static readonly string Nonce = Octeti.B64u(Octeti.Aleator(32));

    [Fact]
    public void V1SemnataSeVerificaIarAltReleuERefuzat()
    {
        using var k = Chei.GenereazaEcdsa();
        var ctx = new ContextProvocare("releu.exemplu", Nonce, "agent-1", ScopConexiuneAgent.Date, "sid-1");
        var semn = Provocare.Semneaza(ctx, k);
        Assert.True(Provocare.Verifica(ctx, semn, k));
        // Changing the relay name, or dropping Sid on the next line, makes Verifica return false
        // rather than throw.
        Assert.False(Provocare.Verifica(ctx with { Releu = "alt.releu" }, semn, k));
        Assert.False(Provocare.Verifica(ctx with { Sid = null }, semn, k));
    }

    [Fact]
    public void V2SemnataSeVerificaIarAltReleuERefuzat()
    {
        using var k = Chei.GenereazaEcdsa();
        // The V2 context carries the signer's public key, so Verifica takes no separate key
        // argument.
        var ctx = new ContextProvocareV2("releu.exemplu", Nonce, Chei.ExportaPublicaRaw(k), ScopConexiuneAgent.Control);
        var semn = ProvocareV2.Semneaza(ctx, k);
        Assert.True(ProvocareV2.Verifica(ctx, semn));
        Assert.False(ProvocareV2.Verifica(ctx with { Releu = "alt.releu" }, semn));
    }
}
