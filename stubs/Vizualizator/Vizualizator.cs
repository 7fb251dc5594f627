/*
 * STAND-IN pentru vizualizatorul tehnicianului: celălalt capăt al unei sesiuni, scris cu clasele de
 * protocol ale bibliotecii. v1: bilet CRM pe calea /viz; v2: cerere cu ID printr-o InstantaReleu
 * proprie, sau bilet CRM pentru un ID. Nu e vizualizatorul real: nu desenează nimic, doar numără și
 * tipărește ce sosește și trimite câteva comenzi.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Stubs;

/// <summary>Ce a văzut vizualizatorul într-o sesiune.</summary>
public sealed class RaportSesiune
{
    public string? Refuz { get; set; }
    public string? Cod { get; set; }
    public string? DrepturiAgent { get; set; }
    public int Monitoare { get; set; }
    public int EcranActiv { get; set; }
    public string? Desktop { get; set; }
    public int Cadre { get; set; }
    public int Placi { get; set; }
    public long Octeti { get; set; }
    public int Cursoare { get; set; }
    public int Pong { get; set; }
    public string? Stop { get; set; }
    public string? Inchis { get; set; }
    public List<string> Erori { get; } = [];
    /// <summary>Starea finală a fiecărui transfer de fișiere, în ambele direcții.</summary>
    public List<InfoTransfer> Transferuri { get; } = [];
}

/// <summary>Cum se poartă vizualizatorul în sesiune.</summary>
public sealed class OptiuniSesiune
{
    /// <summary>Nu închide el sesiunea: așteaptă stopul agentului.</summary>
    public bool AsteaptaStop { get; init; }
    /// <summary>Cadrele primite înainte de comenzi (monitor, mouse, tastă, text, clipboard, ping).</summary>
    public int CadreInainteDeComenzi { get; init; } = 2;
    public string NumeTehnician { get; init; } = "Tehnician Test";
    /// <summary>Fișierele oferite agentului („lipire”) odată cu comenzile; sesiunea se închide după ele.</summary>
    public IReadOnlyList<string>? Trimite { get; init; }
    /// <summary>Dosarul în care se salvează ce trimite agentul; fără el ofertele sunt refuzate.</summary>
    public string? DosarPrimire { get; init; }
    /// <summary>Cere fișierele anunțate din clipboardul agentului.</summary>
    public bool CereClipboard { get; init; }
    /// <summary>Cere agentului o tragere de fișiere.</summary>
    public bool Tragere { get; init; }
    /// <summary>Anulează primul transfer la primul lui progres.</summary>
    public bool Anuleaza { get; init; }
}

/// <summary>Primirea vizualizatorului: acceptă în dosarul ales și tipărește căile finale.</summary>
public sealed class PrimireDosar(string? dosar, Action<string> scrie) : IPrimireFisiere
{
    public DecizieOferta Decide(OfertaPrimita oferta) => dosar is null ? DecizieOferta.Refuz("eroare") : DecizieOferta.Accept(dosar);
    public void Terminat(OfertaPrimita oferta, string dosar, IReadOnlyList<string> caiFinale) =>
        scrie($"primit ({oferta.Scop}): {string.Join(", ", caiFinale)}");
}

/// <summary>Transportul unei sesiuni: WebSocket-ul de pe /viz sau conexiunea de date v2.</summary>
public sealed record Legatura(
    Func<string, CancellationToken, Task> TrimiteText,
    Func<byte[], CancellationToken, Task> TrimiteBinar,
    Func<CancellationToken, Task<MesajPrimit?>> Primeste,
    Func<string, MesajReleu> ParseazaText);

public sealed class Vizualizator
{
    public const string Aplicatie = "vizualizator-stub fisiere fisiere2";

    private readonly string _crm;
    private readonly Action<string> _scrie;

    public Vizualizator(string adresaCrm, Action<string> scrie)
    {
        _crm = adresaCrm.TrimEnd('/');
        _scrie = scrie;
    }

    private string AdresaReleu => "ws" + _crm[4..];

    /// <summary>Biletul CRM: {bilet, sid, cheieAgent}.</summary>
    public async Task<(string Bilet, string Sid, byte[] CheieAgent)> CereBiletAsync(string agentId, byte[] cheieTehnician,
        DrepturiSesiune drepturi, string nume, CancellationToken ct)
    {
        using var http = new HttpClient();
        using var r = await http.PostAsJsonAsync(_crm + "/api/v1/clearviewer/bilet", new Dictionary<string, string>
        {
            ["agentId"] = agentId, ["cheieTehnician"] = Octeti.B64u(cheieTehnician), ["numeTehnician"] = nume,
            ["drepturi"] = Bilet.TextDrepturi(drepturi), ["motiv"] = "asistenta",
        }, ct);
        var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException("CRM: " + j.GetProperty("eroare").GetString());
        return (j.GetProperty("bilet").GetString()!, j.GetProperty("sid").GetString()!, Octeti.DinB64u(j.GetProperty("cheieAgent").GetString()!));
    }

    /// <summary>Sesiune pe bilet: v1 pentru un agentId, v2 pentru un ID de 9 cifre.</summary>
    public async Task<RaportSesiune> SesiuneBiletAsync(string agentId, DrepturiSesiune drepturi, OptiuniSesiune opt, CancellationToken ct)
    {
        var raport = new RaportSesiune();
        bool v2 = IdInstanta.EId(agentId);
        using var efemer = Chei.GenereazaEcdhEfemer();
        var tPub = Chei.ExportaPublicaRaw(efemer);
        var (bilet, sid, cheieAgent) = await CereBiletAsync(agentId, tPub, drepturi, opt.NumeTehnician, ct);
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(AdresaReleu + Releu.CaleVizualizator), ct);
        var leg = LegaturaWs(ws, v2);
        await leg.TrimiteText(Releu.BiletVizualizator(bilet), ct);
        while (true)
        {
            var m = await leg.Primeste(ct);
            if (m is null) { raport.Inchis = "retea"; return raport; }
            var r = leg.ParseazaText(m.Text ?? throw new EroareProtocol("mesaj-releu-invalid", "binar inainte de handshake"));
            if (r.T == "asteapta") { _scrie($"astept acordul agentului (sid {sid})"); continue; }
            if (r.T != "handshake") { raport.Refuz = r.T == "eroare" ? r.Sir("cod") : r.Sir("motiv"); _scrie("refuzat: " + raport.Refuz); return raport; }
            var aPub = Octeti.DinB64u(r.Sir(v2 ? "cheie" : "cheieAgent"));
            CanaleSesiune canale;
            if (!v2)
            {
                var ctx = new ContextHandshake(sid, agentId, Bilet.CitesteNeverificat(bilet).Jti, tPub, aPub);
                Handshake.VerificaCheieAgent(ctx, Octeti.DinB64u(r.Sir("semnatura")), cheieAgent);
                canale = Handshake.DeschideCanale(efemer, ctx, Rol.Tehnician);
            }
            else
            {
                var ib = Octeti.DinB64u(r.Sir("identitate"));
                if (!ib.AsSpan().SequenceEqual(cheieAgent)) throw new EroareProtocol("handshake-semnatura", "alta identitate");
                HandshakeV2.VerificaTinta(sid, HandshakeV2.IdSolicitantBilet, agentId, tPub, HandshakeV2.Angajament(tPub), aPub, ib,
                    Octeti.DinB64u(r.Sir("semnatura")));
                canale = HandshakeV2.DeschideCanale(efemer, new ContextCheiV2(sid, HandshakeV2.IdSolicitantBilet, agentId, tPub, aPub),
                    Rol.Tehnician, out var cod);
                raport.Cod = cod;
            }
            using (canale) await RuleazaAsync(leg, canale, null, opt, raport, ct);
            return raport;
        }
    }

    /// <summary>Cererea cu ID (v2), ca solicitant: angajamentul cheii efemere, acordul, conexiunea de
    /// date, jumătatea solicitantului din handshake, apoi sesiunea; cu parolă, dovada merge în salut.</summary>
    public async Task<RaportSesiune> CerereV2Async(InstantaReleu instanta, string tinta, DrepturiSesiune drepturi,
        string? parola, OptiuniSesiune opt, CancellationToken ct)
    {
        var raport = new RaportSesiune();
        using var efemer = Chei.GenereazaEcdhEfemer();
        var tPub = Chei.ExportaPublicaRaw(efemer);
        var angajament = HandshakeV2.Angajament(tPub);
        using var cerere = await instanta.CereAsync(tinta, drepturi, opt.NumeTehnician, "asistenta", angajament, ct, parola is not null);
        if (cerere is null) { raport.Refuz = "ocupat"; return raport; }
        var acord = await cerere.Acord.WaitAsync(ct);
        if (!acord.Acceptat) { raport.Refuz = acord.Motiv; _scrie("refuzat: " + acord.Motiv); return raport; }

        await using var con = await ConexiuneReleu.DeschideV2Async(instanta.Config, instanta.Identitate, ScopConexiuneAgent.Date,
            cerere.Sid, instanta.Versiune, ct);
        var hs = await con.PrimesteMesajV2Async(ct);
        if (hs?.T != "handshake") { raport.Inchis = hs?.Sir("motiv") ?? "retea"; return raport; }
        string sid = cerere.Sid!, idA = instanta.Id!, idB = tinta;
        byte[] ia = instanta.Identitate.PublicaRaw, ib = Octeti.DinB64u(hs.Sir("identitate")), aPub = Octeti.DinB64u(hs.Sir("cheie"));
        if (!IdInstanta.VerificaIdCheie(idB, ib)) throw new EroareProtocol("id-cheie", "identitatea nu e a tintei");
        HandshakeV2.VerificaTinta(sid, idA, idB, ia, angajament, aPub, ib, Octeti.DinB64u(hs.Sir("semnatura")));
        await con.TrimiteTextAsync(ReleuV2.HandshakeSolicitant(sid, tPub,
            HandshakeV2.SemneazaSolicitant(sid, idA, idB, ib, aPub, tPub, instanta.Identitate.Cheie)), ct);
        using var canale = HandshakeV2.DeschideCanale(efemer, new ContextCheiV2(sid, idA, idB, tPub, aPub), Rol.Tehnician, out var cod);
        raport.Cod = cod;
        _scrie("cod de verificare: " + HandshakeV2.FormateazaCod(cod));
        byte[]? dovada = null;
        if (parola is not null && hs.Campuri.ContainsKey("sare"))
        {
            JsonJs.Intreg(hs.Campuri, "iteratii", 1, int.MaxValue, out var iteratii);
            var cheie = ParolaAcces.Cheie(parola, Octeti.DinB64u(hs.Sir("sare")), (int)iteratii);
            dovada = ParolaAcces.Dovada(cheie, ParolaAcces.Mesaj(sid, idA, idB, ia, ib, tPub, aPub));
        }
        var leg = new Legatura(con.TrimiteTextAsync, con.TrimiteBinarAsync, con.PrimesteAsync,
            t => ReleuV2.Parseaza(t, CanalReleuV2.ReleuSpreInstanta));
        await RuleazaAsync(leg, canale, dovada, opt, raport, ct);
        return raport;
    }

    private static Legatura LegaturaWs(ClientWebSocket ws, bool v2) => new(
        (t, ct) => ws.SendAsync(Octeti.Utf8(t), WebSocketMessageType.Text, true, ct),
        (b, ct) => ws.SendAsync(b, WebSocketMessageType.Binary, true, ct),
        async ct =>
        {
            var buf = new byte[64 * 1024];
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return r.MessageType == WebSocketMessageType.Text ? new MesajPrimit(Octeti.DinUtf8(ms.ToArray()), null) : new MesajPrimit(null, ms.ToArray());
        },
        t => v2 && JsonJs.SirSauNull(JsonJs.Obiect(JsonJs.Parseaza(t)) ?? [], "t") == "handshake"
            ? ReleuV2.Parseaza(t, CanalReleuV2.ReleuSpreInstanta) : Releu.Parseaza(t, CanalReleu.ReleuSpreViz));

    /// <summary>Sesiunea propriu-zisă: salut, calitate, credite, confirmarea fiecărui cadru, apoi
    /// comenzile și închiderea (sau stopul agentului).</summary>
    private async Task RuleazaAsync(Legatura leg, CanaleSesiune canale, byte[]? dovada, OptiuniSesiune opt,
        RaportSesiune raport, CancellationToken ct)
    {
        var lacat = new SemaphoreSlim(1, 1);
        async Task Trimite(byte[] mesaj)
        {
            await lacat.WaitAsync(ct);
            try { await leg.TrimiteBinar(canale.Trimitere.Cripteaza(mesaj), ct); }
            finally { lacat.Release(); }
        }
        Task trimitereFisiere = Task.CompletedTask;
        bool anulat = false;
        FisiereSesiune? fisiere = null;
        fisiere = new FisiereSesiune((m, _) => Trimite(m), () => new PrimireDosar(opt.DosarPrimire, _scrie), info =>
        {
            _scrie($"transfer {info.Tid} ({(info.Iesire ? "trimis" : "primit")}, {info.Scop}): {info.Stare} {info.Procent}% {info.Motiv}");
            if (info.Final) lock (raport) raport.Transferuri.Add(info);
            else if (opt.Anuleaza && info.Curent > 0 && !anulat) { anulat = true; _ = fisiere!.AnuleazaAsync(info.Tid, info.Iesire); }
        }, true);
        await Trimite(Mesaje.ControlSalutTehnician(Aplicatie, dovada));
        await Trimite(Mesaje.ControlCalitate(60, 20));
        await Trimite(Mesaje.ControlCredite(4));
        bool comenziTrimise = false;
        while (true)
        {
            var m = await leg.Primeste(ct);
            if (m is null) { raport.Inchis ??= "retea"; return; }
            if (m.EText)
            {
                var r = leg.ParseazaText(m.Text!);
                raport.Inchis = r.T == "eroare" ? r.Sir("cod") : r.Sir("motiv");
                _scrie($"releul: {r.T} {raport.Inchis}");
                return;
            }
            var mesaj = Mesaje.Decodeaza(canale.Primire.Decripteaza(m.Binar), Expeditor.Agent);
            switch (mesaj)
            {
                case MesajControl { T: "salut" } c:
                    raport.DrepturiAgent = c.Sir("drepturi");
                    _scrie($"salut de la agent: utilizator {c.Sir("utilizatorWindows")}, drepturi {raport.DrepturiAgent}");
                    break;
                case MesajControl { T: "monitoare" } c:
                    raport.Monitoare = c.Campuri["lista"].GetArrayLength();
                    raport.EcranActiv = (int)c.Intreg("activ");
                    _scrie($"monitoare: {raport.Monitoare}, activ {raport.EcranActiv}");
                    break;
                case MesajControl { T: "desktop" } c:
                    raport.Desktop = c.Sir("tip");
                    _scrie("desktop: " + raport.Desktop);
                    break;
                case MesajControl { T: "pong" }:
                    raport.Pong++;
                    _scrie("pong");
                    if (!opt.AsteaptaStop)
                    {
                        _ = trimitereFisiere.ContinueWith(async _ =>
                        {
                            await Trimite(Mesaje.ControlInchideTehnician());
                            _scrie("am trimis inchide");
                        }, TaskScheduler.Default);
                    }
                    break;
                case MesajControl { T: "stop" } c:
                    raport.Stop = c.Sir("motiv");
                    _scrie("stop de la agent: " + raport.Stop);
                    return;
                case MesajControl { T: "eroare" } c:
                    raport.Erori.Add(c.Sir("cod"));
                    _scrie($"eroare de la agent: {c.Sir("cod")} {c.Sir("mesaj")}");
                    break;
                case Placa p:
                    raport.Placi++;
                    raport.Octeti += p.Date.Length;
                    if (!p.SfarsitCadru) break;
                    raport.Cadre++;
                    _scrie($"cadrul {p.Cadru} (ecran {p.Ecran}{(p.Cheie ? ", cheie" : "")}): {raport.Placi} placi, {raport.Octeti} octeti in total");
                    await Trimite(Mesaje.CodeazaConfirmare(new Confirmare(p.Cadru, 5)));
                    if (!comenziTrimise && raport.Cadre >= opt.CadreInainteDeComenzi)
                    {
                        comenziTrimise = true;
                        await ComenziAsync(Trimite, raport);
                        if (opt.Trimite is { } cai) trimitereFisiere = fisiere.TrimiteAsync(cai, "lipire", ct);
                        if (opt.Tragere) await Trimite(Fisiere.Tragere(1));
                    }
                    break;
                case MesajControl { T: "fisiere-clipboard" } c:
                    _scrie($"clipboardul agentului: {string.Join(", ", Fisiere.NumeDin(c))}");
                    if (opt.CereClipboard) await Trimite(Fisiere.Cere((uint)c.Intreg("cid")));
                    break;
                case FisierDate:
                case MesajControl c2 when c2.T.StartsWith("fisiere-", StringComparison.Ordinal):
                    await fisiere.TrateazaAsync(mesaj, ct);
                    break;
                case CursorPozitie c:
                    raport.Cursoare++;
                    _scrie($"cursor: ecran {c.Ecran} {c.X},{c.Y}{(c.Vizibil ? "" : " (ascuns)")}");
                    break;
            }
        }
    }

    private async Task ComenziAsync(Func<byte[], Task> trimite, RaportSesiune raport)
    {
        if (raport.Monitoare > 1) await trimite(Mesaje.ControlMonitor(1));
        int ecran = raport.Monitoare > 1 ? 1 : raport.EcranActiv;
        await trimite(Mesaje.CodeazaMouse(new Mouse(ecran, ActiuneMouse.Miscare, ButonMouse.Stanga, 10, 20, 0)));
        await trimite(Mesaje.CodeazaMouse(new Mouse(ecran, ActiuneMouse.Apasare, ButonMouse.Stanga, 10, 20, 0)));
        await trimite(Mesaje.CodeazaTasta(new Tasta(true, 0x1E, false)));
        await trimite(Mesaje.CodeazaTasta(new Tasta(false, 0x1E, false)));
        await trimite(Mesaje.CodeazaText("salut"));
        await trimite(Mesaje.ControlClipboard("din clipboard"));
        await trimite(Mesaje.ControlPing(1, Bilet.AcumSec()));
        _scrie("am trimis monitor, mouse, tasta, text, clipboard si ping");
    }
}
