/*
 * Wraps a client WebSocket to the relay and proves the agent's key before the connection is
 * returned. Two static openers connect, wait for a challenge, sign a context bound to the relay
 * name, the nonce, the scope and, for data connections, the sid, and then require an
 * "autentificat" reply. The older opener signs with the agent id; the v2 opener uses the raw
 * public key and checks the id the relay returns. Afterwards PrimesteAsync reassembles incoming
 * fragments under size caps, and all three send methods share one semaphore so only one SendAsync
 * runs at a time. If a handshake fails, the connection is disposed before the exception is
 * rethrown.
 */
using ClearViewer.Core.Protocol;
using System.Net.WebSockets;

namespace ClearViewer.Core.Agent;

/// <summary>Mesajele primite de pe canal: text sau binar (purtator de date).</summary>
public sealed record MesajPrimit(string? Text, byte[]? Binar) {
    /// <summary>
    /// True for text messages, in which case Binar is null.
    /// </summary>
    public bool EText => Text is not null;
}

/// <summary>Conexiune agent↔releu: WebSocket + demonstrarea cheii.
/// Imediat dupa conectare urmeaza autentificarea: nimic sensibil nu trece
/// inainte de dovada identitatii.</summary>
public sealed partial class ConexiuneReleu : IAsyncDisposable {
    private readonly ClientWebSocket _ws;
    public ScopConexiuneAgent Scop { get; }
    /// <summary>
    /// Bound into the signed context only for Date scope.
    /// </summary>
    public string? Sid { get; }
    /// <summary>ID-ul confirmat de releu la autentificarea v2.</summary>
    public string? IdAutentificat { get; private set; }
    /// <summary>
    /// A count of 1 lets only one SendAsync run at a time, whether the message is text, binary or
    /// encrypted.
    /// </summary>
    private readonly SemaphoreSlim _trimitere = new(1, 1);

    private ConexiuneReleu(ClientWebSocket ws, ScopConexiuneAgent scop, string? sid) {
        _ws = ws; Scop = scop; Sid = sid;
    }

    public bool Deschisa => _ws.State == WebSocketState.Open;

    public static Uri AdresaCv(ConfigAgent cfg) {
        // Trailing slashes are trimmed first, so an address ending in "/" does not yield a double
        // slash before "cv".
        var u = new Uri(cfg.AdresaReleu.TrimEnd('/') + "/cv");
        // wss is always accepted; plain ws only when PermiteFaraTls is set; any other scheme is
        // rejected.
        if (u.Scheme != "wss" && !(u.Scheme == "ws" && cfg.PermiteFaraTls))
            throw new InvalidOperationException("releul cere wss://");
        return u;
    }

    /// <summary>Deschidere v2: provocarea include numele releului, autentificarea se face cu cheia publica.
    /// Raspunsul 'autentificat' poarta ID-ul, acceptat doar daca rezolva la cheia proprie.</summary>
    public static async Task<ConexiuneReleu> DeschideV2Async(
        ConfigAgent cfg, IdentitateAgent identitate, ScopConexiuneAgent scop, string? sid,
        string versiune, CancellationToken ct) {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(Releu.KeepaliveSec);   // ping la 30 s
        var con = new ConexiuneReleu(ws, scop, sid);
        try {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20 s cap covers the whole handshake, meaning the connect, challenge and reply,
            // on top of the caller's ct.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            await ws.ConnectAsync(AdresaCv(cfg), cts.Token).ConfigureAwait(false);
            var provocare = await con.PrimesteTextV2Async(cts.Token).ConfigureAwait(false);
            // The relay may refuse before ever sending a challenge.
            if (provocare.T == "eroare")
                throw new EroareProtocol(provocare.Sir("cod"), "refuzat de releu");
            if (provocare.T != "provocare") throw new EroareProtocol("mesaj-releu-invalid", "astept provocare, am primit " + provocare.T);
            var ctx = new ContextProvocareV2(cfg.NumeReleuEfectiv, provocare.Sir("nonce"), identitate.PublicaRaw, scop,
                scop == ScopConexiuneAgent.Date ? sid : null);   // v2: cu numele releului
            var semn = ProvocareV2.Semneaza(ctx, identitate.Cheie);
            await con.TrimiteTextAsync(ReleuV2.Autentificare(scop, ctx.Sid, identitate.PublicaRaw, versiune, semn), cts.Token).ConfigureAwait(false);
            var ack = await con.PrimesteTextV2Async(cts.Token).ConfigureAwait(false);
            if (ack.T == "eroare") throw new EroareProtocol(ack.Sir("cod"), "refuzat de releu");
            if (ack.T != "autentificat") throw new EroareProtocol("mesaj-releu-invalid", "astept autentificat, am primit " + ack.T);
            var id = ack.Sir("id");   // ID-ul confirmat de releu trebuie sa corespunda cheii proprii
            // Accepted only if IdInstanta confirms the id derives from this agent's own public
            // key.
            if (!IdInstanta.VerificaIdCheie(id, identitate.PublicaRaw))
                throw new EroareProtocol("id-cheie", "ID-ul primit nu corespunde cheii");
            con.IdAutentificat = id;
        } catch {
            // Disposal closes the socket and releases the semaphore, so a failed handshake leaves
            // nothing open.
            await con.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return con;
    }

    /// <summary>Urmatorul mesaj text v2 de la releu; null la inchidere curata.</summary>
    public async Task<MesajReleu?> PrimesteMesajV2Async(CancellationToken ct) {
        var m = await PrimesteAsync(ct).ConfigureAwait(false);
        if (m is null) return null;
        if (!m.EText) throw new EroareProtocol("mesaj-releu-invalid", "binar in loc de text");
        // Parsed with the v2 relay-to-instance direction.
        return ReleuV2.Parseaza(m.Text!, CanalReleuV2.ReleuSpreInstanta);
    }

    /// <summary>
    /// A clean close during the handshake turns into a WebSocketException, so a missing reply can
    /// never pass as null.
    /// </summary>
    private async Task<MesajReleu> PrimesteTextV2Async(CancellationToken ct)
        => await PrimesteMesajV2Async(ct).ConfigureAwait(false)
           ?? throw new WebSocketException("conexiune inchisa de releu");

    public static Uri AdresaAgent(ConfigAgent cfg) {
        // The older handshake uses the relay's agent path instead of "/cv".
        var u = new Uri(cfg.AdresaReleu.TrimEnd('/') + Releu.CaleAgent);
        if (u.Scheme != "wss" && !(u.Scheme == "ws" && cfg.PermiteFaraTls))
            throw new InvalidOperationException("releul cere wss://");
        return u;
    }

    public static async Task<ConexiuneReleu> DeschideAsync(
        ConfigAgent cfg, IdentitateAgent identitate, ScopConexiuneAgent scop, string? sid,
        string versiuneAgent, CancellationToken ct) {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(Releu.KeepaliveSec);   // ping la 30 s
        var con = new ConexiuneReleu(ws, scop, sid);
        try {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            await ws.ConnectAsync(AdresaAgent(cfg), cts.Token).ConfigureAwait(false);
            var provocare = await con.PrimesteTextAsync(cts.Token).ConfigureAwait(false);
            if (provocare.T != "provocare") throw new EroareProtocol("mesaj-releu-invalid", $"astept provocare, am primit {provocare.T}");
            // Here the context carries the configured AgentId, not the public key; the reply's id
            // is not checked.
            var ctx = new ContextProvocare(cfg.NumeReleuEfectiv, provocare.Sir("nonce"), cfg.AgentId, scop,
                                           scop == ScopConexiuneAgent.Date ? sid : null);
            var semn = Provocare.Semneaza(ctx, identitate.Cheie);
            await con.TrimiteTextAsync(Releu.Autentificare(scop, cfg.AgentId, ctx.Sid, versiuneAgent, semn),
                                       cts.Token).ConfigureAwait(false);
            var raspuns = await con.PrimesteTextAsync(cts.Token).ConfigureAwait(false);
            if (raspuns.T == "eroare") throw new EroareProtocol(raspuns.Sir("cod"), "refuzat de releu");
            if (raspuns.T != "autentificat") throw new EroareProtocol("mesaj-releu-invalid", $"astept autentificat, am primit {raspuns.T}");
        } catch {
            await con.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return con;
    }

    private async Task<MesajReleu> PrimesteTextAsync(CancellationToken ct) {
        var m = await PrimesteAsync(ct).ConfigureAwait(false)
                ?? throw new WebSocketException("conexiune inchisa de releu");
        if (!m.EText) throw new EroareProtocol("mesaj-releu-invalid", "binar in loc de text");
        return Releu.Parseaza(m.Text!, CanalReleu.ReleuSpreAgent);
    }

    public async Task TrimiteTextAsync(string text, CancellationToken ct = default) {
        var octeti = Octeti.Utf8(text);
        // The length checked is the count of characters in the string, measured against
        // Releu.MesajMaxim.
        if (text.Length > Releu.MesajMaxim) throw new EroareProtocol("prea-mare");
        // Waiting for the semaphore honours the caller's ct, so a blocked send can be abandoned.
        await _trimitere.WaitAsync(ct).ConfigureAwait(false);
        try { await _ws.SendAsync(octeti, WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { _trimitere.Release(); }
    }

    public async Task TrimiteBinarAsync(byte[] date, CancellationToken ct) {
        await _trimitere.WaitAsync(ct).ConfigureAwait(false);
        try { await _ws.SendAsync(date, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
        finally { _trimitere.Release(); }
    }

    /// <summary>Cripteaza mesajul pe canal si il trimite ca binar.</summary>
    public async Task TrimiteCriptatAsync(CanalTrimitere canal, byte[] text, CancellationToken ct) {
        await _trimitere.WaitAsync(ct).ConfigureAwait(false);
        try {
            // Encrypting inside the semaphore makes messages reach the wire in the same order they
            // were encrypted.
            var cript = canal.Cripteaza(text);
            await _ws.SendAsync(cript, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
        } finally { _trimitere.Release(); }
    }

    /// <summary>Urmatorul mesaj (reasamblat); null la inchidere curata. Protectia de reasamblare:
    /// orice mesaj peste plafon inchide conexiunea.</summary>
    public async Task<MesajPrimit?> PrimesteAsync(CancellationToken ct) {
        // One 64 KiB buffer is reused for every fragment; the MemoryStream collects the whole
        // message.
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult rez;
        do {
            rez = await _ws.ReceiveAsync(buf, ct).ConfigureAwait(false);
            // A close frame at any point yields null, which callers treat as a clean end.
            if (rez.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, rez.Count);
            // The cap follows the latest fragment's type: 64 KiB in bytes for text,
            // Cadre.CadruMaxim for binary.
            var limita = rez.MessageType == WebSocketMessageType.Text ? 64 * 1024
                         : Cadre.CadruMaxim;
            // Checked after every fragment, so an oversized message is stopped early: with a 64
            // KiB first fragment, the length is 65536, which is not over the cap; the next
            // fragment pushes it past, closes with MessageTooBig and throws.
            if (ms.Length > limita) {
                await InchideAsync(WebSocketCloseStatus.MessageTooBig, "prea-mare").ConfigureAwait(false);
                throw new EroareProtocol("prea-mare");
            }
        } while (!rez.EndOfMessage);
        if (rez.MessageType == WebSocketMessageType.Text) {
            var text = Octeti.DinUtf8(ms.ToArray());
            // After decoding, the text is checked a second time, against Releu.MesajMaxim in
            // characters.
            if (text.Length > Releu.MesajMaxim) throw new EroareProtocol("prea-mare");
            return new MesajPrimit(text, null);
        }
        return new MesajPrimit(null, ms.ToArray());
    }

    /// <summary>Inchide socketul daca mai e deschis; erorile de inchidere sunt ignorate.</summary>
    public async Task InchideAsync(WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure, string? descriere = null) {
        // Only Open or CloseReceived sockets are closed; any other state returns without doing
        // anything.
        if (_ws.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // CloseOutputAsync sends the close frame without waiting for the peer's own close, bounded
        // by the 5 s token.
        try { await _ws.CloseOutputAsync(status, descriere, cts.Token).ConfigureAwait(false); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException) { }
    }

    public async ValueTask DisposeAsync() {
        // Close first, then dispose the socket and the semaphore; a send still waiting on the
        // semaphore may then fail.
        await InchideAsync().ConfigureAwait(false);
        _ws.Dispose();
        _trimitere.Dispose();
    }
}
