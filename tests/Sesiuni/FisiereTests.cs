/*
 * Tests file transfer inside sessions in two ways. The first class runs whole sessions over a
 * Mediu: an in-process ServerReleuCrm, a v2 target and a requesting viewer. It builds a source
 * tree with Sursa, sets OptiuniSesiune to send, receive, cancel or be refused, and checks the
 * returned transfer states, the files on disk and the lines printed into Mediu.Iesire. The second
 * class drives a single FisiereSesiune directly. The test captures every frame the endpoint sends
 * and plays the other end by passing control messages to TrateazaAsync.
 */
using System.Text.Json;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;
using ClearViewer.Stubs;

namespace ClearViewer.Core.Tests.Sesiuni;

public class FisiereInSesiuneTests
{
    /// <summary>
    /// Builds a tree with a 3,000,000-byte random file at the root, "salut" in dosar/a.txt and a
    /// zero-length file in dosar/sub, so transfers cover a large file, nested directories and an
    /// empty file. Returns the absolute path of the tree.
    /// </summary>
    private static string Sursa(Mediu m)
    {
        var sursa = Directory.CreateDirectory(Path.Combine(m.Dosar, "sursa")).FullName;
        // Directory.CreateDirectory also creates missing parents, so this one call makes both
        // dosar and dosar/sub.
        Directory.CreateDirectory(Path.Combine(sursa, "dosar", "sub"));
        File.WriteAllBytes(Path.Combine(sursa, "mare.bin"), Octeti.Aleator(3_000_000));
        File.WriteAllText(Path.Combine(sursa, "dosar", "a.txt"), "salut");
        File.WriteAllText(Path.Combine(sursa, "dosar", "sub", "gol.txt"), "");
        return sursa;
    }

    [Fact]
    public async Task FisiereleTehnicianuluiAjungInDosarulAlesCuArborele()
    {
        await using var m = await Mediu.PornesteAsync();
        var sursa = Sursa(m);
        var tinta = await m.PornesteV2Async(m.Ui(RaspunsConsimtamant.Control));
        var r = await m.Vizualizator.CerereV2Async(await m.SolicitantAsync(), tinta.Id!, DrepturiSesiune.Control, null,
            new OptiuniSesiune { Trimite = [Path.Combine(sursa, "mare.bin"), Path.Combine(sursa, "dosar")] }, m.Ct);

        // The file and the directory are both sent through a single Trimite option, so they are
        // expected as exactly one transfer entry.
        Assert.Equal(StareTransfer.Gata, Assert.Single(r.Transferuri).Stare);
        Assert.Equal(File.ReadAllBytes(Path.Combine(sursa, "mare.bin")), File.ReadAllBytes(Path.Combine(m.Primite, "mare.bin")));
        Assert.Equal("salut", File.ReadAllText(Path.Combine(m.Primite, "dosar", "a.txt")));
        // The empty file is checked only for existence, which shows that zero-length files are
        // still created on the receiving side.
        Assert.True(File.Exists(Path.Combine(m.Primite, "dosar", "sub", "gol.txt")));
        Assert.True(m.A("[fisiere] primite in"));
    }

    [Fact]
    public async Task FisiereleAgentuluiAjungLaVizualizator()
    {
        await using var m = await Mediu.PornesteAsync();
        var sursa = Sursa(m);
        var ui = m.Ui(RaspunsConsimtamant.Control);
        // The target's platform is given the dosar directory as its clipboard content, which the
        // viewer requests through CereClipboard and Tragere.
        var tinta = await m.PornesteV2Async(ui, [Path.Combine(sursa, "dosar")]);
        var primite = Path.Combine(m.Dosar, "la-vizualizator");
        var sesiune = m.Vizualizator.CerereV2Async(await m.SolicitantAsync(), tinta.Id!, DrepturiSesiune.Control, null,
            new OptiuniSesiune { AsteaptaStop = true, DosarPrimire = primite, CereClipboard = true, Tragere = true }, m.Ct);
        // Waits until the target reports FisiereInSesiune, so the send below is issued only once
        // the session has files enabled.
        await m.AsteaptaAsync(() => tinta.FisiereInSesiune);

        var info = await tinta.TrimiteFisiereSesiuniiAsync([Path.Combine(sursa, "mare.bin")]);
        Assert.Equal((StareTransfer.Gata, 3_000_000L), (info.Stare, info.Curent));
        // The same directory arrives twice into one receive directory, so the second copy is
        // renamed with a "(2)" suffix. Its logged empty file marks that copy as received.
        await m.AsteaptaAsync(() => m.A("(2)/sub/gol.txt"));   // clipboardul, apoi tragerea aceluiași dosar
        ui.Linie("stop");
        var r = await sesiune;
        Assert.Equal(File.ReadAllBytes(Path.Combine(sursa, "mare.bin")), File.ReadAllBytes(Path.Combine(primite, "mare.bin")));
        // Sorting the purposes makes the comparison independent of the order in which the three
        // transfers finished.
        Assert.Equal(["lipire", "tragere", "trimitere"], r.Transferuri.Select(t => t.Scop).Order());
        Assert.Equal("salut", File.ReadAllText(Path.Combine(primite, "dosar (2)", "a.txt")));
    }

    [Fact]
    public async Task AnulareaOpresteTransferulLaAmbeleCapete()
    {
        await using var m = await Mediu.PornesteAsync();
        var sursa = Sursa(m);
        var tinta = await m.PornesteV2Async(m.Ui(RaspunsConsimtamant.Control));
        var r = await m.Vizualizator.CerereV2Async(await m.SolicitantAsync(), tinta.Id!, DrepturiSesiune.Control, null,
            new OptiuniSesiune { Trimite = [Path.Combine(sursa, "mare.bin")], Anuleaza = true }, m.Ct);

        Assert.Equal((StareTransfer.Anulat, "utilizator"), (r.Transferuri[0].Stare, r.Transferuri[0].Motiv));
        // The sender's result alone does not show the receiving end, so the test waits for the
        // receiver to log its own cancelled state.
        await m.AsteaptaAsync(() => m.A("(primit, lipire): Anulat"));
        // A cancelled transfer must leave no partial file in Primite.
        Assert.False(File.Exists(Path.Combine(m.Primite, "mare.bin")));
    }

    [Fact]
    public async Task RefuzulAjungeLaExpeditor()
    {
        await using var m = await Mediu.PornesteAsync();
        var sursa = Sursa(m);
        // The target consents only to Vizualizare while the viewer asks for Control, so the send
        // is refused with reason "drepturi".
        var tinta = await m.PornesteV2Async(m.Ui(RaspunsConsimtamant.Vizualizare));
        var r = await m.Vizualizator.CerereV2Async(await m.SolicitantAsync(), tinta.Id!, DrepturiSesiune.Control, null,
            new OptiuniSesiune { Trimite = [Path.Combine(sursa, "dosar")] }, m.Ct);

        Assert.Equal((StareTransfer.Refuzat, "drepturi"), (r.Transferuri[0].Stare, r.Transferuri[0].Motiv));
        // On refusal the receive directory is never even created.
        Assert.False(Directory.Exists(m.Primite));
    }
}

/// <summary>Regulile transferului, pe un capăt <see cref="FisiereSesiune"/> cu celălalt jucat de test.</summary>
public class FisiereSesiuneTests
{
    /// <summary>
    /// Collects every message the endpoint sends, decoded as coming from the agent. It is locked
    /// because TrimiteAsync sends from its own task while the test reads the list.
    /// </summary>
    private readonly List<MesajInterior> _trimise = [];

    /// <summary>
    /// The endpoint's send callback decodes each frame into _trimise, and its receive provider
    /// returns primire. A null primire gives an endpoint that only sends.
    /// </summary>
    private FisiereSesiune Capat(IPrimireFisiere? primire) => new((b, _) =>
    {
        lock (_trimise) _trimise.Add(Mesaje.Decodeaza(b, Expeditor.Agent));
        return Task.CompletedTask;
    }, () => primire, _ => { }, true);

    /// <summary>
    /// Skips the frame's first byte and parses the rest as UTF-8 JSON into a MesajControl keyed by
    /// its "t" field. This bypasses Mesaje.Decodeaza, so the test can inject messages that decoding
    /// would reject.
    /// </summary>
    private static MesajControl Control(byte[] cadru)
    {
        var json = JsonJs.Parseaza(Octeti.DinUtf8(cadru.AsSpan(1)));
        return new MesajControl(JsonJs.Obiect(json)!["t"].GetString()!, JsonJs.Obiect(json)!, json);
    }

    [Fact]
    public async Task UnNumeRefuzatDeNumeValidNuAjungePeDisc()
    {
        var dosar = Directory.CreateTempSubdirectory("cv-fisiere-").FullName;
        var oferta = Fisiere.Oferta(1, "lipire", [new FisierOferit("../afara.txt", 3)]);
        // Decoding refuses the "../afara.txt" name, so the offer is handed to the endpoint through
        // Control to test the endpoint's own check.
        Assert.Throws<EroareProtocol>(() => Mesaje.Decodeaza(oferta, Expeditor.Tehnician));

        var capat = Capat(new PrimireDosar(Path.Combine(dosar, "aici"), _ => { }));
        await capat.TrateazaAsync(Control(oferta), default);
        // Data bytes follow the refused offer and must not be written anywhere.
        await capat.TrateazaAsync(new FisierDate(0, 1, 0, [1, 2, 3]), default);

        // The only reply is a fisiere-raspuns with reason "nume", and afara.txt must not appear
        // beside the "aici" receive directory.
        var raspuns = Assert.IsType<MesajControl>(Assert.Single(_trimise));
        Assert.Equal(("fisiere-raspuns", "nume"), (raspuns.T, raspuns.Sir("motiv")));
        Assert.False(File.Exists(Path.Combine(dosar, "afara.txt")));
        Directory.Delete(dosar, true);
    }

    [Fact]
    public async Task ExpeditorulTineFereastraDeOctetiNeconfirmati()
    {
        var fisier = Path.GetTempFileName();
        // Uses a file three windows long, so the sender has to stop at the window limit at least
        // once.
        File.WriteAllBytes(fisier, new byte[3 * Fisiere.Fereastra]);
        var capat = Capat(null);
        long Trimisi() { lock (_trimise) return _trimise.OfType<FisierDate>().Sum(d => (long)d.Date.Length); }
        // Polls up to 500 times at 20 ms until the expected total is reached, then waits 200 ms
        // more so that any byte sent past the window would be counted.
        async Task<long> Ajunge(long asteptat)   // apoi încă puțin: nimic nu trece de fereastră
        {
            for (int i = 0; i < 500 && Trimisi() < asteptat; i++) await Task.Delay(20);
            await Task.Delay(200);
            return Trimisi();
        }

        // The send is started but not awaited; it progresses only as the test feeds it an accept
        // and confirmations.
        var transfer = capat.TrimiteAsync([fisier], "trimitere", default);
        await capat.TrateazaAsync(Control(Fisiere.RaspunsAccept(1)), default);
        // Before any confirmation, exactly one window of bytes is sent.
        Assert.Equal(Fisiere.Fereastra, await Ajunge(Fisiere.Fereastra));
        // Confirming half a window moves the limit to 0.5 + 1 = 1.5 windows of bytes in total.
        await capat.TrateazaAsync(Control(Fisiere.ControlConfirmare(1, Fisiere.Fereastra / 2)), default);
        Assert.Equal(Fisiere.Fereastra * 3 / 2, await Ajunge(Fisiere.Fereastra * 3 / 2));
        // Confirming all 3 windows of bytes lets the transfer finish as Gata.
        await capat.TrateazaAsync(Control(Fisiere.ControlConfirmare(1, 3 * Fisiere.Fereastra)), default);
        Assert.Equal(StareTransfer.Gata, (await transfer).Stare);
        File.Delete(fisier);
    }
}
