/*
 * Tests for the local service side: the access password proof and its strength rules, the
 * persisted password manager with lockouts and a session guard, enrolment address and response
 * handling, and the local helper link and desktop switcher. ExecutorTest answers with fixed values
 * and records input; Porneste serves it with ServerBirou over a loopback TCP pair and hands back a
 * ClientBirou. BirouComutatTests give BirouComutat a local capture and input plus a source whose
 * secured flag the test flips, then poll until the switcher follows.
 */
using System.Net;
using System.Net.Sockets;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Serviciu;
using ClearViewer.Exemplu;

namespace ClearViewer.Core.Tests;

public class ParolaAccesTests
{
    [Fact]
    public void DovadaSeVerificaDoarCuParolaEi()
    {
        var sare = Octeti.Aleator(16);
        var mesaj = Octeti.Utf8("transcript");
        // The proof is computed from a key derived from password, salt and iteration count; a key
        // from a password differing in one character fails verification.
        var dovada = ParolaAcces.Dovada(ParolaAcces.Cheie("Cal-Verde-Sare-42", sare, 1000), mesaj);
        Assert.True(ParolaAcces.Verifica(ParolaAcces.Cheie("Cal-Verde-Sare-42", sare, 1000), mesaj, dovada));
        Assert.False(ParolaAcces.Verifica(ParolaAcces.Cheie("Cal-Verde-Sare-43", sare, 1000), mesaj, dovada));
    }

    [Theory]
    [InlineData("scurta", "cel puțin")]
    [InlineData("Parola1234", "ușor de ghicit")]
    [InlineData("abababababab", "ușor de ghicit")]
    [InlineData("x123456789-pc", "ID-ul calculatorului")]
    public void ParoleleSlabeSuntRefuzateCuMotiv(string parola, string motiv) =>
        Assert.Contains(motiv, ParolaAcces.MotivParolaSlaba(parola, "123456789"));
}

public class GestiuneParolaTests : IDisposable
{
    private const string Parola = "Cal-Verde-Sare-42";
    /// <summary>
    /// Temporary file behind StocareParolaJson; Dispose deletes it after each test.
    /// </summary>
    private readonly string _fisier = Path.GetTempFileName();
    /// <summary>
    /// Mutable clock read through the delegate in Noua, so tests move time without waiting.
    /// </summary>
    private DateTimeOffset _acum = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly byte[] _mesaj = Octeti.Utf8("mesaj");

    public void Dispose() => File.Delete(_fisier);

    /// <summary>
    /// Each call builds a new manager over the same file, so state written by an earlier instance
    /// must be read back from it.
    /// </summary>
    private GestiuneParola Noua() => new(new StocareParolaJson(_fisier), () => _acum, 100_000);

    private static RezultatParola Incearca(GestiuneParola g, string parola, byte[] mesaj)
    {
        var s = g.Stare();
        // Client side of a proof: uses the salt and iterations reported by Stare, with fallbacks
        // when none are stored, then asks the manager to verify.
        return g.Verifica(mesaj, ParolaAcces.Dovada(ParolaAcces.Cheie(parola, s.Sare ?? new byte[16], Math.Max(1, s.Iteratii)), mesaj));
    }

    [Fact]
    public void SeteazaVerificaSiCitesteInapoiDinStocare()
    {
        var g = Noua();
        Assert.Equal(RezultatSetareParola.Ok, g.Seteaza(true, Parola, "ana", null, out _));
        Assert.Equal(RezultatParola.Ok, Incearca(g, Parola, _mesaj));
        Assert.Equal(RezultatParola.Gresita, Incearca(g, "Alta-Parola-99", _mesaj));
        var citita = Noua();
        Assert.True(citita.Stare().Utilizabil);
        Assert.Equal(RezultatParola.Ok, Incearca(citita, Parola, _mesaj));
        // A weak password returns ParolaSlaba with a non-null reason.
        Assert.Equal(RezultatSetareParola.ParolaSlaba, g.Seteaza(true, "scurta", "ana", null, out var motiv));
        Assert.NotNull(motiv);
    }

    [Fact]
    public void BlocareaDupaGreseliSeDubleaza()
    {
        var g = Noua();
        g.Seteaza(true, Parola, "ana", null, out _);
        // The first EsecuriPermise − 1 wrong attempts give Gresita and the next one locks; if
        // EsecuriPermise were 5, attempts 1 to 4 return Gresita and attempt 5 returns Blocat.
        for (int i = 1; i < GestiuneParola.EsecuriPermise; i++) Assert.Equal(RezultatParola.Gresita, Incearca(g, "Alta-Parola-99", _mesaj));
        Assert.Equal(RezultatParola.Blocat, Incearca(g, "Alta-Parola-99", _mesaj));
        // The first lock lasts PrimaBlocare from the time of the failing attempt.
        Assert.Equal(_acum + GestiuneParola.PrimaBlocare, g.Stare().BlocatPana);
        // While locked, even the right password gets Blocat.
        Assert.Equal(RezultatParola.Blocat, Incearca(g, Parola, _mesaj));

        _acum += GestiuneParola.PrimaBlocare;
        // Once that lock has run out, a single new failure locks again for twice PrimaBlocare, and
        // a fresh manager reads the new deadline from the file.
        Assert.Equal(RezultatParola.Blocat, Incearca(g, "Alta-Parola-99", _mesaj));   // după o blocare, o greșeală ajunge
        Assert.Equal(_acum + 2 * GestiuneParola.PrimaBlocare, Noua().Stare().BlocatPana);
    }

    [Fact]
    public void BlocareaCerutaNuScurteazaUnaMaiLunga()
    {
        var g = Noua();
        g.Seteaza(true, Parola, "ana", null, out _);
        // Requesting a shorter lock after a longer one keeps the longer deadline, and the reason
        // is recorded as oprit-de-utilizator.
        g.Blocheaza(TimeSpan.FromHours(2));
        g.Blocheaza(TimeSpan.FromHours(1));
        Assert.Equal(_acum + TimeSpan.FromHours(2), g.Stare().BlocatPana);
        Assert.Equal("oprit-de-utilizator", g.MotivBlocare);
    }

    [Fact]
    public void NicioSchimbareCatTraiesteOSesiune()
    {
        var g = Noua();
        var traieste = true;
        // Registers a session whose liveness is read through the callback; setting the password is
        // refused while it returns true.
        g.Sesiune(42, true, () => traieste);
        Assert.Equal(RezultatSetareParola.SesiuneActiva, g.Seteaza(true, Parola, "ana", null, out _));
        traieste = false;
        Assert.Equal(RezultatSetareParola.Ok, g.Seteaza(true, Parola, "ana", null, out _));
    }
}

public class InrolareUnitTests
{
    [Fact]
    public void RegulileAdresei()
    {
        // The path is replaced by the fixed enrolment path, surrounding spaces are trimmed, and
        // plain http is refused unless the second argument allows it.
        Assert.Equal("https://crm.exemplu/api/v1/clearviewer/inrolare", Inrolare.AdresaInrolare(" https://crm.exemplu/alt/drum/ ").ToString());
        Assert.Throws<InvalidDataException>(() => Inrolare.AdresaInrolare("http://crm.exemplu"));
        Assert.Equal("http://127.0.0.1:5080/api/v1/clearviewer/inrolare", Inrolare.AdresaInrolare("http://127.0.0.1:5080", true).ToString());
        Assert.Throws<InvalidDataException>(() => Inrolare.AdresaInrolare("nu e adresa"));
    }

    [Fact]
    public void RaspunsulPentruAltaCheieERefuzat()
    {
        using var id = new IdentitateAgent(Chei.GenereazaEcdsa());
        var alta = Chei.Amprenta(Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa()));
        var raspuns = System.Text.Json.JsonDocument.Parse($"{{\"agentId\":\"a1\",\"amprenta\":\"{alta}\",\"releu\":\"wss://r\"}}").RootElement;
        // A response naming a fingerprint other than the local identity's is refused.
        Assert.Contains("alta cheie", Assert.Throws<InvalidDataException>(() => Inrolare.CitesteRaspuns(raspuns, id)).Message);
    }

    [Fact]
    public void ConfiguratiaRescrisaPastreazaCheileNecunoscute()
    {
        var r = new RezultatInrolare("a2", "x", null, "wss://releu", []);
        // The input contains a comment and a trailing comma and is still read; agentId and the
        // relay address are overwritten while unknown keys keep their values.
        var json = Inrolare.ConfigDupaInrolare("{ // comentariu\n \"agentId\": \"a1\", \"altceva\": [1], }", r);
        var o = System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject();
        Assert.Equal(("a2", "wss://releu", "[1]"), ((string)o["agentId"]!, (string)o["adresaReleu"]!, o["altceva"]!.ToJsonString()));
        // Without the TLS exception, permiteFaraTls is not written at all.
        Assert.False(o.ContainsKey("permiteFaraTls"));
    }
}

/// <summary>Executorul de test al ajutorului: răspunsuri fixe, inputul notat.</summary>
internal sealed class ExecutorTest : IExecutorBirou
{
    public List<string> Primite { get; } = [];
    public bool OprireCeruta { get; set; }
    public bool DesktopSecurizat() => true;
    public IReadOnlyList<InfoMonitor> Monitoare() => [new InfoMonitor(0, 0, 0, 800, 600, true, 1.0, "M")];
    public IReadOnlyList<PlacaCapturata> Captureaza(int ecran, bool cheie, int jpeg) =>
        ecran == 9 ? throw new InvalidOperationException("fara ecran") : [new PlacaCapturata(0, 0, 64, 64, [1, 2, 3])];
    public bool PozitieCursor(int ecran, out int x, out int y) { (x, y) = (5, 6); return true; }
    public void Mouse(Mouse m) => Primite.Add($"mouse {m.Ecran}");
    public void Tasta(Tasta t) => Primite.Add($"tasta {t.Scancode:x}");
    public void Text(string text) => Primite.Add("text " + text);
    public void ElibereazaTot() => Primite.Add("elibereaza");
    public bool Banner(string nume, bool control) { Primite.Add($"banner {nume} {control}"); return true; }

    /// <summary>Un ajutor pe o pereche de socketuri loopback, servit de <see cref="ServerBirou"/>.</summary>
    public (ClientBirou Client, Stream Server) Porneste()
    {
        // Port 0 lets the system pick a free port; the listener accepts one socket and is disposed
        // on return, while the accepted connection stays open.
        using var ascultator = new TcpListener(IPAddress.Loopback, 0);
        ascultator.Start();
        var client = new TcpClient();
        client.Connect((IPEndPoint)ascultator.LocalEndpoint);
        var server = new NetworkStream(ascultator.AcceptSocket(), true);
        // The server loop runs in the background without being awaited; the returned server stream
        // lets a test cut the link.
        _ = ServerBirou.RuleazaAsync(server, this, new JurnalConsola(), CancellationToken.None);
        return (new ClientBirou(client.GetStream()), server);
    }
}

public class CanalLocalTests
{
    [Fact]
    public void FiecareCerereAreRaspuns()
    {
        var ex = new ExecutorTest();
        var (c, _) = ex.Porneste();
        Assert.True(c.DesktopSecurizat());
        Assert.Equal(ex.Monitoare(), c.Monitoare());
        Assert.Equivalent(ex.Captureaza(0, true, 50), c.Captureaza(0, true, 50));
        Assert.Equal((true, 5, 6), (c.PozitieCursor(0, out var x, out var y), x, y));
        c.Input(Mesaje.CodeazaMouse(new Mouse(0, ActiuneMouse.Miscare, ButonMouse.Stanga, 1, 1, 0)));
        c.Input(Mesaje.CodeazaText("ok"));
        // The right-to-left override character does not reach the executor, which records the name
        // without it.
        Assert.True(c.Banner("Ana\u202E", true));
        c.ElibereazaTot();
        Assert.Equal(["mouse 0", "text ok", "banner Ana True", "elibereaza"], ex.Primite);
        Assert.False(c.OprireCeruta);
        // The client's OprireCeruta changes only after a later call, so one is made after the
        // executor sets the flag.
        ex.OprireCeruta = true;
        c.DesktopSecurizat();
        Assert.True(c.OprireCeruta);
    }

    [Fact]
    public void EroareaAjutoruluiNuRupeLegaturaDarUnCanalInchisDa()
    {
        var (c, server) = new ExecutorTest().Porneste();
        // An executor exception comes back as an IOException starting with "ajutorul: ", and the
        // link stays usable afterwards.
        Assert.StartsWith("ajutorul: ", Assert.Throws<IOException>(() => c.Captureaza(9, true, 50)).Message);
        Assert.False(c.Stricat);
        Assert.True(c.DesktopSecurizat());
        // Closing the server stream breaks the link: the next call throws and Stricat becomes
        // true.
        server.Dispose();
        Assert.Throws<IOException>(() => c.DesktopSecurizat());
        Assert.True(c.Stricat);
    }
}

public class BirouComutatTests
{
    private sealed class Local : ICaptura, IInput
    {
        public List<string> Primite { get; } = [];
        public IReadOnlyList<InfoMonitor> Monitoare() => [new InfoMonitor(0, 0, 0, 1920, 1080, true, 1.0)];
        public IReadOnlyList<PlacaCapturata> Captureaza(int ecran, bool cadruCheie, int calitateJpeg) => [new PlacaCapturata(0, 0, 1, 1, [42])];
        public bool PozitieCursor(int ecran, out int x, out int y) { x = y = 0; return false; }
        public void Dispose() { }
        public void Mouse(Mouse m, InfoMonitor monitor) => Primite.Add("mouse");
        public void Tasta(Tasta t) => Primite.Add("tasta");
        public void Text(string text) => Primite.Add("text");
        public void Clipboard(string text) => Primite.Add("clipboard");
        public void ElibereazaTot() { }
    }

    /// <summary>
    /// Source with a settable secured flag; PornesteAjutor starts the given executor over loopback,
    /// or returns null with a reason when none was supplied.
    /// </summary>
    private sealed class Sursa(ExecutorTest? ajutor) : ISursaBirou
    {
        public bool Securizat { get; set; }
        public Stream? Server { get; private set; }
        public int CtrlAltDelTrimise { get; private set; }
        public bool DesktopSecurizat() => Securizat;
        public bool CtrlAltDel() { CtrlAltDelTrimise++; return true; }
        public ClientBirou? PornesteAjutor(out string motiv)
        {
            motiv = "serviciul lipseste";
            if (ajutor is null) return null;
            var (c, s) = ajutor.Porneste();
            Server = s;
            return c;
        }
    }

    private static async Task AsteaptaAsync(Func<bool> conditie)
    {
        // Polls every 20 ms for up to 250 tries, about five seconds, then asserts the condition so
        // a timeout fails the test.
        for (int i = 0; i < 250 && !conditie(); i++) await Task.Delay(20);
        Assert.True(conditie());
    }

    [Fact]
    public async Task LocalPeDesktopulNormalPrinAjutorPeCelSecurizat()
    {
        var local = new Local();
        var ajutor = new ExecutorTest();
        var sursa = new Sursa(ajutor);
        using var b = new BirouComutat(local, local, sursa, new JurnalConsola());
        // On the normal desktop, capture and input go to Local.
        Assert.Equal([42], Assert.Single(b.Captura.Captureaza(0, true, 50)).Jpeg);
        b.Input.Tasta(new Tasta(true, 0x1E, false));
        Assert.Equal(["tasta"], local.Primite);

        sursa.Securizat = true;
        // The banner set when switching to the secured desktop reaches the helper once it is
        // running.
        b.SeteazaBanner("Ana", true);
        // The switcher notices the secured flag on its own, so the test waits until it reports
        // winlogon and is available.
        await AsteaptaAsync(() => b.TipDesktop == "winlogon" && !b.DesktopIndisponibil);
        Assert.Equal([1, 2, 3], Assert.Single(b.Captura.Captureaza(0, true, 50)).Jpeg);
        b.Input.Tasta(new Tasta(true, 0x1E, false));
        Assert.Equal(["banner Ana True", "tasta 1e"], ajutor.Primite);
        // Ctrl+Alt+Del goes to the source, not the helper.
        Assert.True(((ICtrlAltDel)b.Input).TrimiteCtrlAltDel());
        Assert.Equal(1, sursa.CtrlAltDelTrimise);
    }

    [Fact]
    public async Task AjutorulCareCadeLasaSesiuneaFaraCadreNuOOpreste()
    {
        var local = new Local();
        var sursa = new Sursa(new ExecutorTest()) { Securizat = true };
        using var b = new BirouComutat(local, local, sursa, new JurnalConsola());
        await AsteaptaAsync(() => !b.DesktopIndisponibil);
        // After the helper link breaks, capture returns no tiles and input is dropped instead of
        // going to Local, while the switcher keeps running.
        sursa.Server!.Dispose();
        Assert.Empty(b.Captura.Captureaza(0, true, 50));
        Assert.True(b.DesktopIndisponibil);
        b.Input.Tasta(new Tasta(true, 0x1E, false));
        Assert.Empty(local.Primite);
        sursa.Securizat = false;
        // Returning to the normal desktop brings local capture back.
        await AsteaptaAsync(() => b.TipDesktop == "utilizator");
        Assert.Equal([42], Assert.Single(b.Captura.Captureaza(0, true, 50)).Jpeg);
    }

    [Fact]
    public async Task FaraAjutorDesktopulSecurizatRamaneIndisponibilCuMotiv()
    {
        var local = new Local();
        using var b = new BirouComutat(local, local, new Sursa(null) { Securizat = true }, new JurnalConsola());
        // Without a helper the secured desktop stays unavailable with the source's reason, and
        // capture is empty.
        await AsteaptaAsync(() => b.DesktopIndisponibil && b.MotivIndisponibil == "serviciul lipseste");
        Assert.Empty(b.Captura.Captureaza(0, true, 50));
    }
}
