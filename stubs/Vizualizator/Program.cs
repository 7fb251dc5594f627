/*
 * STAND-IN: vizualizatorul tehnicianului în linie de comandă.
 *   bilet  --crm URL --agent AGENTID_SAU_ID [--vizualizare] [--asteapta-stop]
 *   cerere --crm URL --id ID [--parola P] [--vizualizare] [--asteapta-stop]
 * Fișiere, în ambele feluri de sesiune: --trimite CALE[,CALE] (oferă agentului), --primire DOSAR
 * (salvează ce trimite agentul), --cere-clipboard, --tragere, --anuleaza (primul transfer).
 */
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Stubs;

string? Opt(string nume) => Array.IndexOf(args, nume) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var crm = Opt("--crm") ?? "http://127.0.0.1:5080";
var drepturi = args.Contains("--vizualizare") ? DrepturiSesiune.Vizualizare : DrepturiSesiune.Control;
var opt = new OptiuniSesiune
{
    AsteaptaStop = args.Contains("--asteapta-stop"), Trimite = Opt("--trimite")?.Split(','), DosarPrimire = Opt("--primire"),
    CereClipboard = args.Contains("--cere-clipboard"), Tragere = args.Contains("--tragere"), Anuleaza = args.Contains("--anuleaza"),
};
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
var viz = new Vizualizator(crm, Console.WriteLine);

RaportSesiune raport;
if (args.FirstOrDefault() == "cerere")
{
    var cfg = new ConfigAgent { AdresaReleu = "ws" + crm[4..], PermiteFaraTls = crm.StartsWith("http://") };
    using var identitate = new IdentitateAgent(Chei.GenereazaEcdsa());
    var instanta = Solicitant.Instanta(cfg, identitate, Console.WriteLine);
    var rulare = instanta.RuleazaAsync(cts.Token);
    await Solicitant.AsteaptaConectareaAsync(instanta, cts.Token);
    Console.WriteLine("ID-ul vizualizatorului: " + IdInstanta.FormateazaId(instanta.Id));
    raport = await viz.CerereV2Async(instanta, IdInstanta.NormalizeazaId(Opt("--id")), drepturi, Opt("--parola"), opt, cts.Token);
    cts.Cancel();
    try { await rulare; } catch (OperationCanceledException) { }
}
else
{
    raport = await viz.SesiuneBiletAsync(Opt("--agent") ?? throw new ArgumentException("--agent"), drepturi, opt, cts.Token);
}
Console.WriteLine($"sfarsit: refuz={raport.Refuz ?? "-"} cadre={raport.Cadre} placi={raport.Placi} octeti={raport.Octeti} " +
    $"cursor={raport.Cursoare} pong={raport.Pong} stop={raport.Stop ?? "-"} inchis={raport.Inchis ?? "-"}");
