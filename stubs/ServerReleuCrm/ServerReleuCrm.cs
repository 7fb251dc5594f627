/*
 * STAND-IN pentru releul ClearViewer (v1: /agent și /viz; v2: /cv, toate WebSocket) și pentru CRM
 * (înrolarea pe Inrolare.Cale și semnarea biletelor), într-un singur server de test pe 127.0.0.1.
 * Nu e releul și nici CRM-ul real: ține totul în memorie, citește ce trimite biblioteca cu propriile
 * ei clase de protocol și scrie ce acceptă parserele ei.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ClearViewer.Stubs;

/// <summary>Setările serverului: portul (0 = unul liber) și tokenul de înrolare așteptat.</summary>
public sealed class SetariServer
{
    public int Port { get; init; }
    public string TokenInrolare { get; init; } = "token-dev";
}

public sealed class ServerReleuCrm : IAsyncDisposable
{
    public const string CaleBilet = "/api/v1/clearviewer/bilet";

    private readonly WebApplication _app;
    private readonly SetariServer _setari;
    private readonly ECDsa _cheieCrm = Chei.GenereazaEcdsa();
    private readonly object _lacat = new();
    private readonly Dictionary<string, byte[]> _agentiV1 = [];          // agentId → cheia înrolată
    private readonly Dictionary<string, byte[]> _iduri = [];             // ID v2 → cheia
    private readonly Dictionary<string, Capat> _controlV1 = [];
    private readonly Dictionary<string, Capat> _controlV2 = [];
    private readonly ConcurrentDictionary<string, Sesiune> _sesiuni = new();

    /// <summary>Adresa HTTP a serverului (CRM); releul e aceeași adresă cu ws://.</summary>
    public string Adresa { get; private set; } = "";
    public string AdresaReleu => "ws" + Adresa[4..];
    private string NumeReleu => new Uri(Adresa).Host;

    private ServerReleuCrm(SetariServer setari)
    {
        _setari = setari;
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls($"http://127.0.0.1:{setari.Port}");
        b.Logging.ClearProviders();
        _app = b.Build();
        _app.UseWebSockets();
        _app.MapPost(Inrolare.Cale, InroleazaAsync);
        _app.MapPost(CaleBilet, BiletAsync);
        _app.Map(Releu.CaleAgent, ctx => WebSocketAsync(ctx, AgentV1Async));
        _app.Map(Releu.CaleVizualizator, ctx => WebSocketAsync(ctx, VizualizatorAsync));
        _app.Map(ReleuV2.Cale, ctx => WebSocketAsync(ctx, InstantaV2Async));
    }

    public static async Task<ServerReleuCrm> PornesteAsync(SetariServer setari)
    {
        var s = new ServerReleuCrm(setari);
        await s._app.StartAsync().ConfigureAwait(false);
        s.Adresa = s._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return s;
    }

    public Task AsteaptaOprireaAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        _cheieCrm.Dispose();
    }

    // ---------------- CRM ----------------

    private static IResult Eroare(string cod, int status = 400) => Results.Json(new Dictionary<string, string> { ["eroare"] = cod }, statusCode: status);

    private async Task<IResult> InroleazaAsync(HttpRequest cerere)
    {
        var corp = await cerere.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
        if (!corp.TryGetProperty("token", out var t) || t.GetString() != _setari.TokenInrolare) return Eroare("token-invalid", 401);
        byte[] cheie;
        try
        {
            cheie = Octeti.DinB64u(corp.GetProperty("cheiePublica").GetString()!);
            Chei.ImportaEcdsaPublica(cheie).Dispose();
        }
        catch (Exception e) when (e is EroareProtocol or KeyNotFoundException or InvalidOperationException) { return Eroare("cheie-invalida"); }
        var agentId = "ag-" + Octeti.B64u(Octeti.Aleator(12));
        lock (_lacat) _agentiV1[agentId] = cheie;
        return Results.Json(new Dictionary<string, object>
        {
            ["agentId"] = agentId, ["amprenta"] = Chei.Amprenta(cheie), ["releu"] = AdresaReleu,
            ["cheiCrm"] = new[] { Convert.ToBase64String(_cheieCrm.ExportSubjectPublicKeyInfo()) },
        });
    }

    /// <summary>Biletul semnat de CRM pentru un agentId v1 sau un ID v2: {agentId, cheieTehnician,
    /// numeTehnician, mod?, drepturi?, motiv?} → {bilet, sid, cheieAgent}.</summary>
    private async Task<IResult> BiletAsync(HttpRequest cerere)
    {
        var o = JsonJs.Obiect(await cerere.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false)) ?? [];
        var agentId = JsonJs.SirSauNull(o, "agentId") ?? "";
        byte[]? cheieAgent;
        lock (_lacat) cheieAgent = _agentiV1.GetValueOrDefault(agentId) ?? _iduri.GetValueOrDefault(agentId);
        if (cheieAgent is null) return Eroare("agent-necunoscut", 404);
        var acum = Bilet.AcumSec();
        var date = new BiletDate(Octeti.B64u(Octeti.Aleator(12)), agentId, Chei.Amprenta(cheieAgent),
            JsonJs.SirSauNull(o, "cheieTehnician") ?? "", JsonJs.SirSauNull(o, "numeTehnician") ?? "Tehnician",
            JsonJs.SirSauNull(o, "mod") switch { "rapid" => TipSesiune.Rapid, "direct" => TipSesiune.Direct, _ => TipSesiune.Cerere },
            Bilet.DrepturiDinText(JsonJs.SirSauNull(o, "drepturi")) ?? DrepturiSesiune.Control,
            acum, acum + Bilet.DurataMaximaBiletSec, Octeti.B64u(Octeti.Aleator(16)), JsonJs.SirSauNull(o, "motiv"));
        try { Bilet.ValideazaContinut(JsonJs.Parseaza(Octeti.DinUtf8(Bilet.PayloadJson(date)))); }
        catch (EroareProtocol e) { return Eroare(e.Cod); }
        return Results.Json(new Dictionary<string, string>
        {
            ["bilet"] = Bilet.SemneazaPayload(Bilet.PayloadJson(date), _cheieCrm), ["sid"] = date.Sid,
            ["cheieAgent"] = Octeti.B64u(cheieAgent),
        });
    }

    // ---------------- releu: legături ----------------

    /// <summary>Un capăt WebSocket: trimiterile sunt serializate, mesajele reasamblate.</summary>
    private sealed class Capat(WebSocket ws)
    {
        private readonly SemaphoreSlim _trimitere = new(1, 1);

        public async Task TrimiteAsync(object mesaj)
        {
            await _trimitere.WaitAsync().ConfigureAwait(false);
            try
            {
                if (ws.State != WebSocketState.Open) return;
                if (mesaj is string s) await ws.SendAsync(Octeti.Utf8(s), WebSocketMessageType.Text, true, default).ConfigureAwait(false);
                else await ws.SendAsync((byte[])mesaj, WebSocketMessageType.Binary, true, default).ConfigureAwait(false);
            }
            catch (WebSocketException) { }
            finally { _trimitere.Release(); }
        }

        /// <summary>Textul sau octeții următorului mesaj; null la închidere.</summary>
        public async Task<object?> PrimesteAsync()
        {
            var buf = new byte[64 * 1024];
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            try
            {
                do
                {
                    r = await ws.ReceiveAsync(buf, default).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
            }
            catch (WebSocketException) { return null; }
            return r.MessageType == WebSocketMessageType.Text ? Octeti.DinUtf8(ms.ToArray()) : ms.ToArray();
        }

        public async Task<string?> PrimesteTextAsync() => await PrimesteAsync().ConfigureAwait(false) as string;

        public async Task InchideAsync()
        {
            await _trimitere.WaitAsync().ConfigureAwait(false);
            try { if (ws.State == WebSocketState.Open) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default).ConfigureAwait(false); }
            catch (WebSocketException) { }
            finally { _trimitere.Release(); }
        }
    }

    /// <summary>O sesiune: capătul agentului (ținta) și al tehnicianului (vizualizatorul v1 sau
    /// solicitantul v2); ce pleacă spre un capăt încă absent așteaptă în coadă.</summary>
    private sealed class Sesiune(string sid, bool v2, string agent)
    {
        public string Sid { get; } = sid;
        public bool V2 { get; } = v2;
        public string Agent { get; } = agent;           // agentId v1 sau ID-ul țintei v2
        public string? Solicitant { get; init; }         // ID-ul solicitantului v2
        public Capat? Viz { get; init; }
        public Capat? DateAgent { get; set; }
        public Capat? DateSolicitant { get; set; }
        public List<object> SpreAgent { get; } = [];
        public List<object> SpreTehnician { get; } = [];
        public Capat? Tehnician => Viz ?? DateSolicitant;
    }

    private static async Task WebSocketAsync(HttpContext ctx, Func<Capat, Task> rulare)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var capat = new Capat(ws);
        try { await rulare(capat).ConfigureAwait(false); }
        catch (EroareProtocol e) { await capat.TrimiteAsync(Text(("t", "eroare"), ("cod", e.Cod))).ConfigureAwait(false); }
        await capat.InchideAsync().ConfigureAwait(false);
    }

    private static string Text(params (string Cheie, object? Valoare)[] campuri) =>
        Octeti.DinUtf8(JsonJs.Scrie(campuri.Select(c => new KeyValuePair<string, object?>(c.Cheie, c.Valoare))));

    private static string Nonce() => Octeti.B64u(Octeti.Aleator(32));

    private Capat? Control(Sesiune s)
    {
        lock (_lacat) return (s.V2 ? _controlV2 : _controlV1).GetValueOrDefault(s.Agent);
    }

    private Capat? ControlV2(string? id)
    {
        lock (_lacat) return id is null ? null : _controlV2.GetValueOrDefault(id);
    }

    /// <summary>Trimite spre un capăt al sesiunii sau îl pune în coadă până sosește.</summary>
    private Task TreceAsync(Sesiune s, bool spreAgent, object mesaj)
    {
        Capat? c;
        lock (s)
        {
            c = spreAgent ? s.DateAgent : s.Tehnician;
            if (c is null) { (spreAgent ? s.SpreAgent : s.SpreTehnician).Add(mesaj); return Task.CompletedTask; }
        }
        return c.TrimiteAsync(mesaj);
    }

    private async Task AtaseazaAsync(Sesiune s, bool agent, Capat c)
    {
        object[] coada;
        lock (s)
        {
            if (agent) s.DateAgent = c; else s.DateSolicitant = c;
            var l = agent ? s.SpreAgent : s.SpreTehnician;
            coada = [.. l];
            l.Clear();
        }
        foreach (var m in coada) await c.TrimiteAsync(m).ConfigureAwait(false);
    }

    /// <summary>Capătul agentului a închis sesiunea (sau a căzut): tehnicianul află cu „inchide” pe /viz sau „inchis” pe v2.</summary>
    private async Task InchisDeAgentAsync(Sesiune s, string motiv)
    {
        if (!_sesiuni.TryRemove(s.Sid, out _)) return;
        var inchis = Text(("t", "inchis"), ("sid", s.Sid), ("motiv", motiv));
        if (s.Tehnician is { } t) { await t.TrimiteAsync(s.Viz is null ? inchis : Releu.Inchide(s.Sid, motiv)).ConfigureAwait(false); await t.InchideAsync().ConfigureAwait(false); }
        if (ControlV2(s.Solicitant) is { } cs) await cs.TrimiteAsync(inchis).ConfigureAwait(false);
    }

    /// <summary>Capătul tehnicianului a închis sesiunea: agentul află pe conexiunea de date sau, înainte
    /// de ea, pe cea de control; solicitantul v2 primește ecoul.</summary>
    private async Task InchisDeTehnicianAsync(Sesiune s, string motiv)
    {
        if (!_sesiuni.TryRemove(s.Sid, out _)) return;
        var mesaj = Text(("t", s.V2 ? "inchis" : "inchide"), ("sid", s.Sid), ("motiv", motiv));
        if (s.DateAgent is { } d) { await d.TrimiteAsync(mesaj).ConfigureAwait(false); await d.InchideAsync().ConfigureAwait(false); }
        else if (Control(s) is { } c) await c.TrimiteAsync(mesaj).ConfigureAwait(false);
        if (s.DateSolicitant is { } ds) await ds.InchideAsync().ConfigureAwait(false);
        if (ControlV2(s.Solicitant) is { } cs) await cs.TrimiteAsync(Text(("t", "inchis"), ("sid", s.Sid), ("motiv", motiv))).ConfigureAwait(false);
    }

    private async Task RefuzDeAgentAsync(string sid, string motiv)
    {
        if (!_sesiuni.TryRemove(sid, out var s)) return;
        var refuz = Text(("t", "refuz"), ("sid", sid), ("motiv", motiv));
        if (s.Viz is { } v) { await v.TrimiteAsync(refuz).ConfigureAwait(false); await v.InchideAsync().ConfigureAwait(false); }
        if (ControlV2(s.Solicitant) is { } cs) await cs.TrimiteAsync(refuz).ConfigureAwait(false);
    }

    /// <summary>După handshake, conexiunea de date trece totul spre celălalt capăt; „inchide” îl închide.</summary>
    private async Task DateAsync(Sesiune s, Capat c, bool agent, Func<string, MesajReleu> parseaza)
    {
        await AtaseazaAsync(s, agent, c).ConfigureAwait(false);
        while (await c.PrimesteAsync().ConfigureAwait(false) is { } m)
        {
            if (m is string text && parseaza(text) is { T: "inchide" } r)
            {
                if (agent) await InchisDeAgentAsync(s, r.Sir("motiv")).ConfigureAwait(false);
                else await InchisDeTehnicianAsync(s, r.Sir("motiv")).ConfigureAwait(false);
                return;
            }
            await TreceAsync(s, !agent, m).ConfigureAwait(false);
        }
        if (agent) await InchisDeAgentAsync(s, "retea").ConfigureAwait(false);
        else await InchisDeTehnicianAsync(s, "retea").ConfigureAwait(false);
    }

    // ---------------- releu v1 ----------------

    private async Task AgentV1Async(Capat c)
    {
        var nonce = Nonce();
        await c.TrimiteAsync(Text(("t", "provocare"), ("v", 1), ("releu", NumeReleu), ("nonce", nonce))).ConfigureAwait(false);
        var a = Releu.Parseaza(await c.PrimesteTextAsync().ConfigureAwait(false) ?? "", CanalReleu.AgentSpreReleu);
        var agentId = a.Sir("agentId");
        var scop = a.Sir("scop") == "date" ? ScopConexiuneAgent.Date : ScopConexiuneAgent.Control;
        var sid = scop == ScopConexiuneAgent.Date ? a.Sir("sid") : null;
        byte[]? cheie;
        lock (_lacat) cheie = _agentiV1.GetValueOrDefault(agentId);
        if (a.T != "autentificare" || cheie is null) throw new EroareProtocol("autentificare");
        using (var k = Chei.ImportaEcdsaPublica(cheie))
            if (!Provocare.Verifica(new ContextProvocare(NumeReleu, nonce, agentId, scop, sid), Octeti.DinB64u(a.Sir("semnatura")), k))
                throw new EroareProtocol("autentificare");
        await c.TrimiteAsync(Text(("t", "autentificat"))).ConfigureAwait(false);

        if (sid is not null)
        {
            if (!_sesiuni.TryGetValue(sid, out var s) || s.V2 || s.Agent != agentId) throw new EroareProtocol("sesiune-necunoscuta");
            await DateAsync(s, c, true, t => Releu.Parseaza(t, CanalReleu.AgentSpreReleu)).ConfigureAwait(false);
            return;
        }
        lock (_lacat) _controlV1[agentId] = c;
        try
        {
            while (await c.PrimesteTextAsync().ConfigureAwait(false) is { } text)
            {
                var m = Releu.Parseaza(text, CanalReleu.AgentSpreReleu);
                if (!_sesiuni.TryGetValue(m.Sir("sid"), out var s) || s.Agent != agentId) continue;
                if (m.T == "refuz") await RefuzDeAgentAsync(s.Sid, m.Sir("motiv")).ConfigureAwait(false);
                else if (m.T == "inchide") await InchisDeAgentAsync(s, m.Sir("motiv")).ConfigureAwait(false);
            }
        }
        finally { lock (_lacat) if (_controlV1.GetValueOrDefault(agentId) == c) _controlV1.Remove(agentId); }
    }

    /// <summary>Vizualizatorul trimite biletul; releul îl duce agentului (v1) sau instanței (ID v2),
    /// după agentId-ul din bilet, și răspunde „asteapta”.</summary>
    private async Task VizualizatorAsync(Capat c)
    {
        var m = Releu.Parseaza(await c.PrimesteTextAsync().ConfigureAwait(false) ?? "", CanalReleu.VizSpreReleu);
        if (m.T != "bilet") throw new EroareProtocol("bilet");
        var b = Bilet.CitesteNeverificat(m.Sir("bilet"));
        var s = new Sesiune(b.Sid, IdInstanta.EId(b.AgentId), b.AgentId) { Viz = c };
        var control = Control(s) ?? throw new EroareProtocol("agent-offline");
        if (!_sesiuni.TryAdd(s.Sid, s)) throw new EroareProtocol("bilet");
        await c.TrimiteAsync(Text(("t", "asteapta"), ("sid", s.Sid))).ConfigureAwait(false);
        await control.TrimiteAsync(Text(("t", "bilet"), ("sid", s.Sid), ("bilet", m.Sir("bilet")))).ConfigureAwait(false);
        while (await c.PrimesteAsync().ConfigureAwait(false) is { } mesaj)
        {
            if (mesaj is string text && Releu.Parseaza(text, CanalReleu.VizSpreReleu) is { T: "inchide" } r)
            {
                await InchisDeTehnicianAsync(s, r.Sir("motiv")).ConfigureAwait(false);
                return;
            }
            await TreceAsync(s, true, mesaj).ConfigureAwait(false);
        }
        await InchisDeTehnicianAsync(s, "retea").ConfigureAwait(false);
    }

    // ---------------- releu v2 ----------------

    private async Task InstantaV2Async(Capat c)
    {
        var nonce = Nonce();
        await c.TrimiteAsync(Text(("t", "provocare"), ("v", 2), ("releu", NumeReleu), ("nonce", nonce))).ConfigureAwait(false);
        var a = ReleuV2.Parseaza(await c.PrimesteTextAsync().ConfigureAwait(false) ?? "", CanalReleuV2.InstantaSpreReleu);
        if (a.T != "autentificare") throw new EroareProtocol("autentificare");
        var cheie = Octeti.DinB64u(a.Sir("cheie"));
        var scop = a.Sir("scop") == "date" ? ScopConexiuneAgent.Date : ScopConexiuneAgent.Control;
        var sid = scop == ScopConexiuneAgent.Date ? a.Sir("sid") : null;
        if (!ProvocareV2.Verifica(new ContextProvocareV2(NumeReleu, nonce, cheie, scop, sid), Octeti.DinB64u(a.Sir("semnatura"))))
            throw new EroareProtocol("autentificare");
        string id;
        lock (_lacat)
        {
            var atribuit = IdInstanta.AtribuieId(cheie, x => _iduri.TryGetValue(x, out var k) ? Chei.Amprenta(k) : null)
                ?? throw new EroareProtocol("id-indisponibil");
            id = atribuit.Item1;
            _iduri[id] = cheie;
        }
        await c.TrimiteAsync(Text(("t", "autentificat"), ("id", id))).ConfigureAwait(false);

        if (sid is not null)
        {
            if (!_sesiuni.TryGetValue(sid, out var s) || !s.V2 || (s.Agent != id && s.Solicitant != id))
                throw new EroareProtocol("sesiune-necunoscuta");
            var agent = s.Agent == id;
            if (agent && ControlV2(s.Solicitant) is { } cs)
                await cs.TrimiteAsync(Text(("t", "acceptat"), ("sid", sid))).ConfigureAwait(false);
            await DateAsync(s, c, agent, t => ReleuV2.Parseaza(t, CanalReleuV2.InstantaSpreReleu)).ConfigureAwait(false);
            return;
        }
        lock (_lacat) _controlV2[id] = c;
        try
        {
            while (await c.PrimesteTextAsync().ConfigureAwait(false) is { } text)
                await ControlV2Async(c, id, cheie, ReleuV2.Parseaza(text, CanalReleuV2.InstantaSpreReleu)).ConfigureAwait(false);
        }
        finally { lock (_lacat) if (_controlV2.GetValueOrDefault(id) == c) _controlV2.Remove(id); }
    }

    private async Task ControlV2Async(Capat c, string id, byte[] cheie, MesajReleu m)
    {
        switch (m.T)
        {
            case "inregistrare":
                break;
            case "cerere":
            {
                var tinta = ControlV2(m.Sir("tinta"));
                if (tinta is null || m.Sir("tinta") == id)
                {
                    await c.TrimiteAsync(Text(("t", "cerere-esuata"), ("cid", m.Sir("cid")), ("cod", "offline"))).ConfigureAwait(false);
                    return;
                }
                var s = new Sesiune(Octeti.B64u(Octeti.Aleator(12)), true, m.Sir("tinta")) { Solicitant = id };
                _sesiuni[s.Sid] = s;
                var campuri = new List<(string, object?)>
                {
                    ("t", "cerere-primita"), ("sid", s.Sid), ("de", id), ("cheie", Octeti.B64u(cheie)), ("nume", m.Sir("nume")),
                    ("drepturi", m.Sir("drepturi")), ("angajament", m.Sir("angajament")),
                };
                if (m.Campuri.ContainsKey("motiv")) campuri.Add(("motiv", m.Sir("motiv")));
                if (m.Campuri.ContainsKey("acces")) campuri.Add(("acces", m.Sir("acces")));
                await c.TrimiteAsync(Text(("t", "cerere-trimisa"), ("cid", m.Sir("cid")), ("sid", s.Sid))).ConfigureAwait(false);
                await tinta.TrimiteAsync(Text([.. campuri])).ConfigureAwait(false);
                break;
            }
            case "refuz":
                if (_sesiuni.TryGetValue(m.Sir("sid"), out var r) && r.Agent == id)
                    await RefuzDeAgentAsync(r.Sid, m.Sir("motiv")).ConfigureAwait(false);
                break;
            case "inchide":
                if (!_sesiuni.TryGetValue(m.Sir("sid"), out var s2)) break;
                if (s2.Agent == id) await InchisDeAgentAsync(s2, m.Sir("motiv")).ConfigureAwait(false);
                else if (s2.Solicitant == id) await InchisDeTehnicianAsync(s2, m.Sir("motiv")).ConfigureAwait(false);
                break;
        }
    }
}
