/*
 * Tests for the version-2 relay message builders and ReleuV2.Parseaza, which validates JSON text
 * against the channel it travels on. Built messages are accepted on the instance-to-relay channel
 * and refused on the reverse, while the handshake message passes both ways. Unknown or missing
 * fields, an invalid ID, an unknown reason and a wrong version all raise EroareProtocol. The file
 * also covers base64url and UTF-8 helpers, length-prefixed fields, and reading an agent config
 * written by enrolment.
 */
using System.Text.Json.Nodes;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Tests;

public class ReleuV2Tests
{
    /// <summary>
    /// One public key reused for every key field of the built messages.
    /// </summary>
    private static readonly byte[] Cheie = Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa());

    [Fact]
    public void MesajeleConstruiteTrecPeCanalulLorSiNuPeCelalalt()
    {
        var sid = "sesiune-1";
        var mesaje = new[]
        {
            ReleuV2.Autentificare(ScopConexiuneAgent.Date, sid, Cheie, "1.0.0", new byte[64]),
            ReleuV2.Inregistrare("123456789", Octeti.B64u(Cheie), Chei.Amprenta(Cheie), "1.0.0", null, "pc", 42),
            ReleuV2.CerereTrimisa("cid1", "123456789", DrepturiSesiune.Control, "Ana", new byte[32], "motiv", true),
        };
        // Each message built for the instance-to-relay direction parses there and must throw on
        // the opposite channel.
        foreach (var m in mesaje)
        {
            ReleuV2.Parseaza(m, CanalReleuV2.InstantaSpreReleu);
            Assert.Throws<EroareProtocol>(() => ReleuV2.Parseaza(m, CanalReleuV2.ReleuSpreInstanta));
        }
        // handshake-urile trec prin releu in ambele directii
        var hs = ReleuV2.HandshakeTinta(sid, Cheie, Cheie, new byte[64], new byte[16], 1000);
        Assert.Equal("handshake", ReleuV2.Parseaza(hs, CanalReleuV2.ReleuSpreInstanta).T);
        Assert.Equal("handshake", ReleuV2.Parseaza(hs, CanalReleuV2.InstantaSpreReleu).T);
    }

    [Theory]
    [InlineData("{\"t\":\"acceptat\",\"sid\":\"s1\",\"x\":1}")]             // camp necunoscut
    [InlineData("{\"t\":\"cerere-trimisa\",\"cid\":\"c1\"}")]                // camp lipsa
    [InlineData("{\"t\":\"autentificat\",\"id\":\"012345678\"}")]            // ID v2 invalid
    [InlineData("{\"t\":\"refuz\",\"sid\":\"s1\",\"motiv\":\"oricare\"}")]   // motiv necunoscut
    [InlineData("{\"t\":\"provocare\",\"v\":1,\"releu\":\"r\",\"nonce\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\"}")] // versiune
    public void SetulDeCampuriEInchis(string text)
    {
        // Each case breaks one rule of the closed field set and is refused on the
        // relay-to-instance channel.
        Assert.Throws<EroareProtocol>(() => ReleuV2.Parseaza(text, CanalReleuV2.ReleuSpreInstanta));
    }

    [Fact]
    public void CerereaPrimitaCuCampurileOptionale()
    {
        var text = new JsonObject
        {
            ["t"] = "cerere-primita", ["sid"] = "s1", ["de"] = "123456789", ["cheie"] = Octeti.B64u(Cheie),
            ["nume"] = "Ana", ["drepturi"] = "vizualizare", ["angajament"] = Octeti.B64u(new byte[32]), ["acces"] = "parola",
        };
        // The message with every optional field set to a known value parses.
        Assert.Equal("cerere-primita", ReleuV2.Parseaza(text.ToJsonString(), CanalReleuV2.ReleuSpreInstanta).T);
        // Changing only acces to an unknown value makes the same message fail.
        text["acces"] = "altceva";
        Assert.Throws<EroareProtocol>(() => ReleuV2.Parseaza(text.ToJsonString(), CanalReleuV2.ReleuSpreInstanta));
    }
}

public class OctetiTests
{
    [Theory]
    [InlineData("AB=")]      // padding
    [InlineData("A")]        // lungime imposibila
    [InlineData("AB+/")]     // alfabet base64, nu base64url
    [InlineData("AB")]       // biti finali nenuli: forma necanonica
    public void Base64urlInvalidAruncaEroareProtocol(string s)
    {
        // Only the canonical unpadded base64url form is accepted: padding, a one-character length,
        // the + and / alphabet and nonzero trailing bits all throw.
        Assert.Throws<EroareProtocol>(() => Octeti.DinB64u(s));
    }

    [Fact]
    public void Utf8InvalidSiIdInvalidAruncaEroareProtocol()
    {
        // A lead byte without its continuation byte is refused instead of being replaced.
        Assert.Throws<EroareProtocol>(() => Octeti.DinUtf8(new byte[] { 0xC3, 0x28 }));
        // A space makes an identifier invalid, while a nine-digit one is returned unchanged.
        Assert.Equal("camp-invalid", Assert.Throws<EroareProtocol>(() => Octeti.VerificaId("a b", "sid")).Cod);
        Assert.Equal("123456789", Octeti.VerificaId("123456789", "agentId"));
    }

    [Fact]
    public void CampuriLpNuConfundaImpartireaCampurilor()
    {
        // Length prefixes keep field boundaries in the bytes, so moving a character between fields
        // changes the result.
        Assert.NotEqual(Octeti.CampuriLp("ab", "c"), Octeti.CampuriLp("a", "bc"));
    }
}

public class ConfigAgentTests
{
    [Fact]
    public void CitesteCeAScrisInrolarea()
    {
        using var crm = Chei.GenereazaEcdsa();
        var spki = Convert.ToBase64String(crm.ExportSubjectPublicKeyInfo());
        using var id = new IdentitateAgent(Chei.GenereazaEcdsa());
        var r = new RezultatInrolare("agent-1", id.Amprenta, null, "ws://127.0.0.1:5000", [spki]);
        var json = Inrolare.ConfigDupaInrolare("{\"numeAfisat\":\"Birou\",\"altceva\":1}", r, permiteFaraTls: true);

        var cfg = ConfigAgent.Citeste(json);

        // NumeReleuEfectiv is the host part of the relay address.
        Assert.Equal(("agent-1", "ws://127.0.0.1:5000", true, "Birou", "127.0.0.1"),
            (cfg.AgentId, cfg.AdresaReleu, cfg.PermiteFaraTls, cfg.NumeAfisat, cfg.NumeReleuEfectiv));
        using var cheie = ConfigAgent.ImportaCheieCrm(Assert.Single(cfg.CheiCrm));
        // A text that is not a key throws InvalidDataException, not EroareProtocol.
        Assert.Throws<InvalidDataException>(() => ConfigAgent.ImportaCheieCrm("nu-e-cheie"));
    }
}
