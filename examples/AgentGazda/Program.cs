/*
 * Exemplu de gazdă a agentului:
 *   inroleaza --crm URL --token T   cheia în <dosar>/identitate.jwk, configurația în <dosar>/config.json
 *   v1 | v2 [--raspuns c|v|n]       AgentControl sau InstantaReleu din configurație
 *       [--primire DOSAR]           unde ajung fișierele tehnicianului (implicit <dosar>/primite)
 *       [--clipboard CALE[,CALE]]   fișierele „copiate” în clipboard (și date la o tragere)
 *       pe stdin: „trimite CALE...” trimite fișiere în sesiunea v2, „stop” o oprește
 *   parola PAROLA                   parola de acces pentru v2 (<dosar>/parola.json)
 * Opțiunea --dosar D alege dosarul (implicit agent-date).
 */
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;
using ClearViewer.Exemplu;

string? Opt(string nume) => Array.IndexOf(args, nume) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var dosar = Opt("--dosar") ?? "agent-date";
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

switch (args.FirstOrDefault())
{
    case "inroleaza":
        try
        {
            var cfgNou = await Gazda.InroleazaAsync(dosar, Opt("--crm") ?? "http://127.0.0.1:5080", Opt("--token") ?? "", cts.Token);
            Console.WriteLine($"inrolat ca {cfgNou.AgentId}, releu {cfgNou.AdresaReleu}");
            return 0;
        }
        catch (Exception e) when (e is InvalidDataException or HttpRequestException)
        {
            Console.WriteLine("inrolarea a esuat: " + e.Message);
            return 1;
        }
    case "parola":
        var rez = Gazda.Parola(dosar).Seteaza(true, args.ElementAtOrDefault(1), Environment.UserName, null, out var motiv);
        Console.WriteLine(rez == ClearViewer.Core.Serviciu.RezultatSetareParola.Ok ? "parola a fost setata" : $"{rez}: {motiv}");
        return rez == ClearViewer.Core.Serviciu.RezultatSetareParola.Ok ? 0 : 1;
    case "v1" or "v2":
        var cfg = Gazda.Config(dosar);
        using (var identitate = Gazda.Identitate(dosar))
        {
            var raspuns = Opt("--raspuns") switch
            {
                "c" => RaspunsConsimtamant.Control, "v" => RaspunsConsimtamant.Vizualizare, "n" => RaspunsConsimtamant.Refuz,
                _ => (RaspunsConsimtamant?)null,
            };
            var ui = new UiConsola(raspuns);
            var jurnal = new JurnalConsola();
            Task rulare;
            InstantaReleu? instanta = null;
            var platforma = new PlatformaExemplu(null, Opt("--primire") ?? Path.Combine(dosar, "primite"), Opt("--clipboard")?.Split(','));
            if (args[0] == "v1")
            {
                rulare = new AgentControl(cfg, identitate, Gazda.CheiCrm(cfg), platforma, ui, jurnal, Gazda.Versiune)
                    .RuleazaAsync(cts.Token);
            }
            else
            {
                instanta = new InstantaReleu(cfg, identitate, Gazda.CheiCrm(cfg), platforma, ui, jurnal, Gazda.Versiune)
                {
                    Parola = new VerificareParolaLocala(Gazda.Parola(dosar)),
                };
                instanta.IdPrimit += id => Console.WriteLine("ID-ul acestui calculator: " + IdInstanta.FormateazaId(id));
                rulare = instanta.RuleazaAsync(cts.Token);
            }
            _ = Task.Run(async () =>
            {
                while (await Console.In.ReadLineAsync(cts.Token) is { } linie)
                {
                    if (!linie.StartsWith("trimite ")) { ui.Linie(linie); continue; }
                    try
                    {
                        var info = await (instanta ?? throw new InvalidOperationException("trimiterea e doar in v2"))
                            .TrimiteFisiereSesiuniiAsync(linie[8..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
                        Console.WriteLine($"[fisiere] transferul {info.Tid}: {info.Stare} {info.Motiv}");
                    }
                    catch (Exception e) when (e is InvalidOperationException or EroareFisiere or IOException) { Console.WriteLine("trimite: " + e.Message); }
                }
            });
            try { await rulare; } catch (OperationCanceledException) { }
        }
        return 0;
    default:
        Console.WriteLine("comenzi: inroleaza --crm URL --token T | v1 | v2 [--raspuns c|v|n] | parola PAROLA  [--dosar D]");
        return 2;
}
