/*
 * Runs enrollment and sessions end to end over a Mediu: enrollment with the right and wrong token,
 * v1 and v2 sessions opened by CRM ticket, v2 requests by id with consent or password, and
 * requests that are withdrawn or aimed at an offline id. Each test starts its own Mediu, chooses
 * the answer the console UI will give, runs a session through Vizualizator and checks the result
 * fields and the printed lines.
 */
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Exemplu;
using ClearViewer.Stubs;

namespace ClearViewer.Core.Tests.Sesiuni;

public class InrolareTests
{
    [Fact]
    public async Task AgentulSeInroleazaIarUnTokenGresitERefuzat()
    {
        await using var m = await Mediu.PornesteAsync();
        var cfg = await m.InroleazaAsync();
        Assert.Equal(m.Server.AdresaReleu, cfg.AdresaReleu);
        // The enrolled configuration must yield exactly one CRM key, which is disposed at the end
        // of the test.
        using var cheie = Assert.Single(Gazda.CheiCrm(cfg));
        // A wrong token makes enrollment throw InvalidDataException whose message carries
        // "token-invalid".
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Gazda.InroleazaAsync(m.Dosar, m.Server.Adresa, "gresit", m.Ct));
        Assert.Contains("token-invalid", e.Message);
    }
}

public class SesiuniV1Tests
{
    [Fact]
    public async Task CuControlCadreleAjungSiInputulLaPlatforma()
    {
        await using var m = await Mediu.PornesteAsync();
        await m.PornesteV1Async(m.Ui(RaspunsConsimtamant.Control));
        var r = await m.Vizualizator.SesiuneBiletAsync(Gazda.Config(m.Dosar).AgentId, DrepturiSesiune.Control, new OptiuniSesiune(), m.Ct);

        Assert.True(r.Cadre >= 2 && r.Octeti > 0 && r.Monitoare == 2);
        Assert.Equal(("control", "tehnician"), (r.DrepturiAgent, r.Inchis));
        // These lines are printed by the platform, so they show that mouse, key, text and
        // clipboard input were all forwarded under Control consent.
        Assert.True(m.A("[input] mouse Apasare Stanga 10,20 pe ecranul 1") && m.A("[input] tasta 1e") && m.A("[input] text \"salut\"")
            && m.A("[input] clipboard \"din clipboard\""));
        // Waits for the agent to log the end of the first session before opening the second, so
        // the two do not overlap.
        await m.AsteaptaAsync(() => m.A("terminata: tehnician"));

        var vedere = await m.Vizualizator.SesiuneBiletAsync(Gazda.Config(m.Dosar).AgentId, DrepturiSesiune.Vizualizare, new OptiuniSesiune(), m.Ct);
        Assert.Equal("vizualizare", vedere.DrepturiAgent);   // acordul deplin nu trece de biletul doar pentru vizualizare
    }

    [Fact]
    public async Task DoarVizualizareaLasaInputulDeoparte()
    {
        await using var m = await Mediu.PornesteAsync();
        await m.PornesteV1Async(m.Ui(RaspunsConsimtamant.Vizualizare));
        var r = await m.Vizualizator.SesiuneBiletAsync(Gazda.Config(m.Dosar).AgentId, DrepturiSesiune.Control, new OptiuniSesiune(), m.Ct);

        Assert.Equal(("vizualizare", 1), (r.DrepturiAgent, r.Pong));
        // Under view-only consent no input line may reach the platform.
        Assert.False(m.A("[input] mouse") || m.A("[input] text") || m.A("[input] clipboard"));
    }
}

public class SesiuniV2Tests
{
    [Fact]
    public async Task CerereCuIdSiAcordAcelasiCodPeAmbeleParti()
    {
        await using var m = await Mediu.PornesteAsync();
        var tinta = await m.PornesteV2Async(m.Ui(RaspunsConsimtamant.Control));
        var solicitant = await m.SolicitantAsync();
        var r = await m.Vizualizator.CerereV2Async(solicitant, tinta.Id!, DrepturiSesiune.Control, null, new OptiuniSesiune(), m.Ct);

        Assert.True(r.Cadre >= 2);
        // The viewer's code, formatted, must appear in the target's prompt, which shows both sides
        // derived the same code.
        Assert.True(m.A("Cod de verificare: " + HandshakeV2.FormateazaCod(r.Cod!)));
        Assert.True(m.A("[input] text \"salut\""));
        Assert.Equal("control", r.DrepturiAgent);

        // Reuses the same requester; a request for Vizualizare limits the granted rights even
        // though the UI would consent to Control.
        var vedere = await m.Vizualizator.CerereV2Async(solicitant, tinta.Id!, DrepturiSesiune.Vizualizare, null, new OptiuniSesiune(), m.Ct);
        Assert.Equal("vizualizare", vedere.DrepturiAgent);
    }

    [Fact]
    public async Task RefuzulAjungeLaSolicitant()
    {
        await using var m = await Mediu.PornesteAsync();
        var tinta = await m.PornesteV2Async(m.Ui(RaspunsConsimtamant.Refuz));
        var r = await m.Vizualizator.CerereV2Async(await m.SolicitantAsync(), tinta.Id!, DrepturiSesiune.Control, null, new OptiuniSesiune(), m.Ct);
        Assert.Equal("utilizator", r.Refuz);
    }

    [Fact]
    public async Task ParolaFaraAcordGresitaRefuzataIarOprireaBlocheazaOOra()
    {
        await using var m = await Mediu.PornesteAsync();
        Assert.Equal(ClearViewer.Core.Serviciu.RezultatSetareParola.Ok, Gazda.Parola(m.Dosar).Seteaza(true, "Cal-Verde-Sare-42", "test", null, out _));
        var ui = m.Ui(null);   // nimeni nu răspunde: accesul cu parolă nu cere acordul
        var tinta = await m.PornesteV2Async(ui);
        var solicitant = await m.SolicitantAsync();

        // A wrong password ends the request with no frames, stop reason "eroare" and
        // "parola-gresita" among the errors.
        var gresita = await m.Vizualizator.CerereV2Async(solicitant, tinta.Id!, DrepturiSesiune.Control, "alta-parola-99", new OptiuniSesiune(), m.Ct);
        Assert.Equal((0, "eroare"), (gresita.Cadre, gresita.Stop));
        Assert.Contains("parola-gresita", gresita.Erori);

        // Started but not awaited, so the test can stop the session from the target's console.
        var sesiune = m.Vizualizator.CerereV2Async(solicitant, tinta.Id!, DrepturiSesiune.Control, "Cal-Verde-Sare-42",
            new OptiuniSesiune { AsteaptaStop = true }, m.Ct);
        await m.AsteaptaAsync(() => m.A("[input] clipboard"));
        ui.Linie("stop");
        Assert.Equal("utilizator", (await sesiune).Stop);
        await m.AsteaptaAsync(() => Gazda.Parola(m.Dosar).Stare().BlocatPana is not null);
        // The lockout set by the stop must lie about one hour ahead, with a minute of tolerance
        // either way.
        Assert.InRange(Gazda.Parola(m.Dosar).Stare().BlocatPana!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
    }

    [Fact]
    public async Task SesiunePeBiletCrm()
    {
        await using var m = await Mediu.PornesteAsync();
        var tinta = await m.PornesteV2Async(m.Ui(RaspunsConsimtamant.Control));
        var r = await m.Vizualizator.SesiuneBiletAsync(tinta.Id!, DrepturiSesiune.Control, new OptiuniSesiune(), m.Ct);

        Assert.Equal(("control", "tehnician"), (r.DrepturiAgent, r.Inchis));
        Assert.True(r.Cadre >= 2 && m.A("Cod de verificare: " + HandshakeV2.FormateazaCod(r.Cod!)));
    }

    [Fact]
    public async Task DoarVizualizareaLaUnBiletCrmCuControl()
    {
        await using var m = await Mediu.PornesteAsync();
        var tinta = await m.PornesteV2Async(m.Ui(RaspunsConsimtamant.Vizualizare));
        var r = await m.Vizualizator.SesiuneBiletAsync(tinta.Id!, DrepturiSesiune.Control, new OptiuniSesiune(), m.Ct);

        Assert.Equal(("vizualizare", "tehnician"), (r.DrepturiAgent, r.Inchis));
        Assert.False(m.A("[input] mouse") || m.A("[input] text"));
    }

    [Fact]
    public async Task RetragereaSolicitantuluiSiUnIdOffline()
    {
        await using var m = await Mediu.PornesteAsync();
        // With no consent answer, the request stays pending, so it can be withdrawn before anyone
        // responds.
        var tinta = await m.PornesteV2Async(m.Ui(null));
        var solicitant = await m.SolicitantAsync();
        // The commitment comes from a fresh ephemeral key and is needed only to form the requests.
        var angajament = HandshakeV2.Angajament(Chei.ExportaPublicaRaw(Chei.GenereazaEcdhEfemer()));

        using (var cerere = await solicitant.CereAsync(tinta.Id!, DrepturiSesiune.Control, "Ana", null, angajament, m.Ct))
        {
            // Waits for the consent prompt, so the withdrawal happens while the request is still
            // pending.
            await m.AsteaptaAsync(() => m.A("Raspunde:"));
            await cerere!.RetrageAsync();
            // A withdrawn request resolves to a refusal with reason "tehnician", and the target
            // logs the withdrawal.
            Assert.Equal(new RezultatAcord(false, "tehnician"), await cerere.Acord.WaitAsync(m.Ct));
            await m.AsteaptaAsync(() => m.A("a fost retrasa inainte de raspuns"));
        }
        // The id "123456789" matches no enrolled agent in this Mediu, so the request resolves to a
        // refusal with reason "offline".
        using var offline = await solicitant.CereAsync("123456789", DrepturiSesiune.Control, "Ana", null, angajament, m.Ct);
        Assert.Equal(new RezultatAcord(false, "offline"), await offline!.Acord.WaitAsync(m.Ct));
    }
}
