/*
 * Runs the agent side of one screen session, from banner to teardown. RuleazaAsync opens the data
 * connection (v1 for a v1 ticket, v2 otherwise), runs the matching handshake, creates capture and
 * input, and sends the greeting and monitor list. It then runs a capture-and-send loop next to a
 * receive loop until either ends. Flow-control and quality state lives under _lacat: the receive
 * side writes it and the send loop reads it. Termina keeps only the first end reason and cancels;
 * InchideAsync then sends stop and close where allowed and releases everything.
 */
using System.Net.WebSockets;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Core.Agent;

/// <summary>
/// Partea agentului dintr-o sesiune de ecran: conexiunea de date spre releu, handshake-ul (v1 sau
/// v2), apoi numai cadre criptate: plăcile capturii, cursorul și controalele agentului într-un sens,
/// inputul și controalele tehnicianului în celălalt.
/// </summary>
public sealed class SesiuneAgent
{
    /// <summary>
    /// Starting JPEG quality and frame rate, used until a calitate message from the technician
    /// replaces them.
    /// </summary>
    public const int CalitateImplicita = 70;
    public const int FpsImplicit = 10;
    /// <summary>
    /// Time limit given to the code-confirmation UI during the v2 handshake.
    /// </summary>
    public static readonly TimeSpan TimpConfirmareCod = TimeSpan.FromSeconds(60);

    private readonly ConfigAgent _cfg;
    private readonly IdentitateAgent _identitate;
    private readonly ContextSesiuneAgent _context;
    private readonly DrepturiSesiune _drepturi;
    private readonly IPlatforma _platforma;
    private readonly IUiSesiune _ui;
    private readonly IJurnal _jurnal;
    private readonly string _versiune;

    /// <summary>
    /// Cancelled by Termina; RuleazaAsync links it with the caller's token, so a local stop ends
    /// the send loop.
    /// </summary>
    private readonly CancellationTokenSource _oprire = new();
    private readonly object _lacat = new();
    /// <summary>
    /// Set only by the first Termina call; once it is non-null the session counts as ending and
    /// later reasons are ignored.
    /// </summary>
    private string? _motiv;
    /// <summary>Releul sau conexiunea au închis sesiunea: nu mai e cui trimite stop și inchide.</summary>
    private bool _faraStop;

    private ConexiuneReleu? _con;
    private CanaleSesiune? _canale;
    private ICaptura? _captura;
    private IInput? _input;
    /// <summary>
    /// Message the password proof is checked against; it is built only for v2 password access, and
    /// its presence makes SalutAsync demand the proof.
    /// </summary>
    private byte[]? _mesajParola;
    private FisiereSesiune? _fisiere;
    private IDisposable? _clipboard;
    /// <summary>
    /// Id and paths of the latest clipboard announcement; a fisiere-cere is served only when its
    /// cid equals this one, so requests for older announcements are ignored.
    /// </summary>
    private uint _cidClipboard;
    private IReadOnlyList<string>? _fisiereClipboard;

    /// <summary>
    /// Until the technician's greeting arrives, no tiles are sent and every incoming message other
    /// than the greeting is dropped.
    /// </summary>
    private bool _salutPrimit;
    /// <summary>
    /// Flow control: a frame is captured only while _neconfirmate is below _credite; each sent
    /// frame adds one and each Confirmare removes one. With 3 credits, three unacknowledged frames
    /// pause capture until one is confirmed.
    /// </summary>
    private int _credite = Mesaje.CrediteImplicite;
    private int _neconfirmate;
    private int _jpeg = CalitateImplicita;
    private int _fps = FpsImplicit;
    private int _ecran;
    /// <summary>
    /// Forces the next capture to be a key frame; it starts true so the first frame is complete and
    /// is cleared once a key frame is sent.
    /// </summary>
    private bool _cheieCeruta = true;
    private uint _cadru;
    private IReadOnlyList<InfoMonitor> _monitoare = [];

    public SesiuneAgent(ConfigAgent cfg, IdentitateAgent identitate, ContextSesiuneAgent context,
        DrepturiSesiune drepturi, IPlatforma platforma, IUiSesiune ui, IJurnal jurnal, string versiune)
    {
        _cfg = cfg;
        _identitate = identitate;
        _context = context;
        _drepturi = drepturi;
        _platforma = platforma;
        _ui = ui;
        _jurnal = jurnal;
        _versiune = versiune;
    }

    /// <summary>Sesiunea v1 a unui bilet verificat de <see cref="AgentControl"/>.</summary>
    public SesiuneAgent(ConfigAgent cfg, IdentitateAgent identitate, BiletDate bilet,
        DrepturiSesiune drepturi, IPlatforma platforma, IUiSesiune ui, IJurnal jurnal, string versiune)
        : this(cfg, identitate, new ContextBiletV1(bilet), drepturi, platforma, ui, jurnal, versiune)
    {
    }

    public string Sid => _context.Sid;

    public string NumeCalculator { get; init; } = Environment.MachineName;

    /// <summary>Tehnicianul a dovedit parola de acces în salutul lui.</summary>
    public bool ParolaVerificata { get; private set; }

    /// <summary>Salutul tehnicianului a anunțat transferul de fișiere.</summary>
    public bool FisiereActive => _fisiere is not null;

    /// <summary>Trimite tehnicianului fișierele și dosarele alese (scopul „trimitere”).</summary>
    public Task<InfoTransfer> TrimiteFisiereAsync(IReadOnlyList<string> cai) =>
        _fisiere?.TrimiteAsync(cai, "trimitere", CancellationToken.None)
        ?? throw new InvalidOperationException("Transferul de fișiere nu e activ în această sesiune.");

    /// <summary>
    /// Fire-and-forget; does nothing when file transfer is not active.
    /// </summary>
    public void AnuleazaTransfer(uint tid, bool iesire) => _ = _fisiere?.AnuleazaAsync(tid, iesire);

    /// <summary>
    /// Name shown in the banner; the self-declared name from a v2 request goes through
    /// TextAfisat.Curata, while ticket names are used as given.
    /// </summary>
    private string NumeTehnician => _context switch
    {
        ContextCerereV2 c => TextAfisat.Curata(c.Cerere.Nume),
        ContextBiletV1 b => b.Bilet.NumeTehnician,
        ContextBiletV2 b => b.Bilet.NumeTehnician,
        _ => "",
    };

    /// <summary>Oprire locală (utilizatorul, bannerul, instanța); tehnicianul primește stop.</summary>
    public void Opreste(string motiv) => Termina(motiv, false);

    /// <summary>Releul a închis sesiunea: celălalt capăt nu mai așteaptă nimic.</summary>
    public void InchisDeReleu(string motiv) => Termina(motiv, true);

    /// <summary>
    /// Only the first call counts, so the recorded reason and faraStop belong to whichever side
    /// ended first; Cancel runs outside the lock and tolerates an already disposed source.
    /// </summary>
    private void Termina(string motiv, bool faraStop)
    {
        lock (_lacat)
        {
            if (_motiv is not null) return;
            _motiv = motiv;
            _faraStop = faraStop;
        }
        try { _oprire.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Rulează sesiunea până la capăt și întoarce motivul încheierii.</summary>
    public async Task<string> RuleazaAsync(CancellationToken ct)
    {
        // Without a banner nothing is opened and the session ends at once with
        // banner-indisponibil.
        if (!_ui.ArataBanner(NumeTehnician, () => Opreste("utilizator"))) return "banner-indisponibil";
        using var leg = CancellationTokenSource.CreateLinkedTokenSource(ct, _oprire.Token);
        var token = leg.Token;
        Task primire = Task.CompletedTask;
        try
        {
            // Only a v1 ticket uses the v1 connection and handshake; both v2 contexts use the v2
            // ones.
            _con = _context is ContextBiletV1
                ? await ConexiuneReleu.DeschideAsync(_cfg, _identitate, ScopConexiuneAgent.Date, Sid, _versiune, token).ConfigureAwait(false)
                : await ConexiuneReleu.DeschideV2Async(_cfg, _identitate, ScopConexiuneAgent.Date, Sid, _versiune, token).ConfigureAwait(false);
            _canale = _context is ContextBiletV1 ? await HandshakeV1Async(token).ConfigureAwait(false)
                : await HandshakeV2Async(token).ConfigureAwait(false);
            // Stops here when the relay refused or the user rejected the code during the
            // handshake; that reason stays, because Termina ignores the later eroare from the
            // catch below.
            token.ThrowIfCancellationRequested();

            (_captura, _input) = _platforma is IPlatformaSesiune ps
                ? ps.CreeazaPentruSesiune() : (_platforma.CreeazaCaptura(), _platforma.CreeazaInput());
            (_captura as IStareDesktop)?.SeteazaBanner(NumeTehnician, _drepturi == DrepturiSesiune.Control);
            // Initial screen is the primary monitor, else the first one, else 0 when capture
            // reports no monitors.
            lock (_lacat)
            {
                _monitoare = _captura.Monitoare();
                _ecran = (_monitoare.FirstOrDefault(m => m.Principal) ?? _monitoare.FirstOrDefault())?.Ecran ?? 0;
            }
            // Greeting and monitor list go out before either loop starts, so rights and screens
            // reach the technician before any tile.
            await TrimiteAsync(Mesaje.ControlSalutAgent(_versiune, _platforma.UtilizatorWindows, _drepturi), token).ConfigureAwait(false);
            await TrimiteMonitoareAsync(token).ConfigureAwait(false);

            // Primirea nu se anulează: o citire anulată ar rupe conexiunea înainte de stop și inchide.
            primire = PrimireAsync(ct);
            // The send loop takes the linked token, so a local stop ends it immediately.
            var trimitere = TrimitereAsync(token);
            // Whichever loop ends first cancels the other through leg; the sender's exceptions are
            // suppressed, and awaiting the first task rethrows its failure into the catches below.
            var primul = await Task.WhenAny(primire, trimitere).ConfigureAwait(false);
            leg.Cancel();
            await trimitere.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            await primul.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { Termina("eroare", true); }
        catch (EroareProtocol e) { _jurnal.Scrie($"sesiunea {Sid}: {e.Message}"); Termina("protocol", false); }
        catch (Exception e) when (e is WebSocketException or IOException or InvalidOperationException)
        {
            _jurnal.Scrie($"sesiunea {Sid}: {e.Message}");
            Termina("retea", true);
        }
        finally
        {
            await InchideAsync(primire).ConfigureAwait(false);
        }
        // Returns the first recorded reason, which may differ from the exception that ended the
        // run.
        return Final();
    }

    private string Final()
    {
        // Falls back to eroare if nothing recorded a reason.
        lock (_lacat) return _motiv ?? "eroare";
    }

    /// <summary>Stop spre tehnician și inchide spre releu (cât mai e cui), apoi, după ce primirea s-a
    /// oprit, eliberarea inputului, a capturii și a conexiunii.</summary>
    private async Task InchideAsync(Task primire)
    {
        string motiv; bool faraStop;
        // Snapshot under the lock, because Termina may still be called from another thread.
        lock (_lacat) { motiv = _motiv ?? "eroare"; faraStop = _faraStop; }
        // Clipboard watching and all transfers are stopped before any closing message is sent.
        _clipboard?.Dispose();
        if (_fisiere is not null) await _fisiere.AnuleazaToateAsync().ConfigureAwait(false);
        // Stop and close go out only for local endings and only while the connection is open; both
        // share one 5-second budget, and send failures are swallowed because the session is ending
        // anyway.
        if (!faraStop && _con is { Deschisa: true } con)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // No stop is sent back when the technician asked to close, nor when the handshake
                // produced no channels.
                if (_canale is not null && motiv != "tehnician")
                    await TrimiteAsync(Mesaje.ControlSimplu("stop", "motiv", MotivDin(motiv, Mesaje.MotiveStop)), cts.Token).ConfigureAwait(false);
                await con.TrimiteTextAsync(Releu.InchideAgent(Sid, MotivDin(motiv, Releu.MotiveInchidere)), cts.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException) { }
        }
        if (_con is not null) await _con.InchideAsync().ConfigureAwait(false);
        // The receive loop was not cancelled, so it gets up to 5 s to observe the closed
        // connection; a timeout or its failure is ignored.
        await primire.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        // A failed input release is only logged, so capture, connection and banner are still
        // disposed.
        try { _input?.ElibereazaTot(); } catch (Exception e) { _jurnal.Scrie("eliberarea inputului: " + e.Message); }
        (_input as IDisposable)?.Dispose();
        _captura?.Dispose();
        if (_con is not null) await _con.DisposeAsync().ConfigureAwait(false);
        _canale?.Dispose();
        _ui.AscundeBanner();
    }

    /// <summary>
    /// Maps a reason to one the protocol allows: a reason in the given set is kept, any other, such
    /// as banner-indisponibil if absent from the set, becomes eroare.
    /// </summary>
    private static string MotivDin(string motiv, IReadOnlyCollection<string> permise) => permise.Contains(motiv) ? motiv : "eroare";

    // ---- handshake ----

    private async Task<CanaleSesiune> HandshakeV1Async(CancellationToken ct)
    {
        // The v1 handshake sends only the agent's signed ephemeral key and derives channels
        // without waiting for a reply, since the technician key comes from the ticket.
        var b = ((ContextBiletV1)_context).Bilet;
        using var efemer = Chei.GenereazaEcdhEfemer();
        var ctx = new ContextHandshake(Sid, _cfg.AgentId, b.Jti, b.CheieTehnicianRaw(), Chei.ExportaPublicaRaw(efemer));
        var semn = Handshake.SemneazaCheieAgent(ctx, _identitate.Cheie);
        await _con!.TrimiteTextAsync(Releu.HandshakeAgent(Sid, ctx.CheieAgent, semn, _platforma.UtilizatorWindows), ct).ConfigureAwait(false);
        return Handshake.DeschideCanale(efemer, ctx, Rol.Agent);
    }

    /// <summary>Ținta trimite A_pub semnat; la o cerere cu ID așteaptă T_pub-ul solicitantului, semnat și
    /// potrivit cu angajamentul din cerere. La un bilet, cheia tehnicianului din bilet e T_pub și IA.</summary>
    private async Task<CanaleSesiune?> HandshakeV2Async(CancellationToken ct)
    {
        string idA, idB; byte[] ia, angajament; byte[]? tPub = null; AccesParolaSesiune? acces = null;
        // A request supplies both identities, the requester key IA, the commitment and optional
        // password access; for a ticket tPub is known up front, so the wait for the requester
        // below is skipped.
        if (_context is ContextCerereV2 c)
        {
            (idA, idB, ia, angajament, acces) = (c.Cerere.DeLa, c.IdPropriu, c.Cerere.CheieSolicitant, c.Cerere.Angajament, c.Acces);
        }
        else
        {
            var b = (ContextBiletV2)_context;
            (idA, idB, tPub) = (HandshakeV2.IdSolicitantBilet, b.IdPropriu, b.Bilet.CheieTehnicianRaw());
            (ia, angajament) = (tPub, HandshakeV2.Angajament(tPub));
        }
        var ib = _identitate.PublicaRaw;
        using var efemer = Chei.GenereazaEcdhEfemer();
        var aPub = Chei.ExportaPublicaRaw(efemer);
        var semn = HandshakeV2.SemneazaTinta(Sid, idA, idB, ia, angajament, aPub, _identitate.Cheie);
        // Salt and iteration count are included only for password access; otherwise iterations are
        // 0.
        await _con!.TrimiteTextAsync(ReleuV2.HandshakeTinta(Sid, ib, aPub, semn, acces?.Sare, acces?.Iteratii ?? 0), ct).ConfigureAwait(false);
        if (tPub is null)
        {
            var m = await _con.PrimesteMesajV2Async(ct).ConfigureAwait(false);
            // A missing message counts as retea; inchis or refuz end the session with the relay's
            // reason and with faraStop set, and null makes RuleazaAsync stop at its cancellation
            // check.
            if (m is null || m.T is "inchis" or "refuz") { Termina(m?.Sir("motiv") ?? "retea", true); return null; }
            if (m.T != "handshake-solicitant" || m.Sir("sid") != Sid)
                throw new EroareProtocol("mesaj-releu-invalid", "astept handshake-solicitant, am primit " + m.T);
            tPub = Octeti.DinB64u(m.Sir("cheie"));
            // Both checks on the received key, signature over sid, identities and both public
            // keys, then the commitment, run before any channel is derived from it.
            HandshakeV2.VerificaSolicitant(Sid, idA, idB, ib, aPub, tPub, ia, Octeti.DinB64u(m.Sir("semnatura")));
            HandshakeV2.VerificaAngajament(tPub, angajament);
        }
        // Binds the password proof to sid, both identities and all four keys.
        if (acces is not null) _mesajParola = ParolaAcces.Mesaj(Sid, idA, idB, ia, ib, tPub, aPub);
        // The cod produced with the channels is what the user confirms or is shown below.
        var canale = HandshakeV2.DeschideCanale(efemer, new ContextCheiV2(Sid, idA, idB, tPub, aPub), Rol.Agent, out var cod);
        if (_ui is IUiConfirmareCod uc)
        {
            // A false answer ends the session as utilizator, and RuleazaAsync stops at its
            // cancellation check.
            if (!await uc.ConfirmaCodAsync(Sid, cod, TimpConfirmareCod, ct).ConfigureAwait(false))
                Termina("utilizator", false);
        }
        else (_ui as IUiCodVerificare)?.ArataCodVerificare(Sid, cod);
        return canale;
    }

    // ---- trimitere ----

    private Task TrimiteAsync(byte[] mesaj, CancellationToken ct) => _con!.TrimiteCriptatAsync(_canale!.Trimitere, mesaj, ct);

    private async Task TrimiteMonitoareAsync(CancellationToken ct)
    {
        IReadOnlyList<InfoMonitor> m; int activ;
        lock (_lacat) { m = _monitoare; activ = _ecran; }
        // Nothing is sent when capture reports no monitors.
        if (m.Count > 0) await TrimiteAsync(Mesaje.ControlMonitoare(m, activ), ct).ConfigureAwait(false);
    }

    /// <summary>Bucla capturii: desktopul, avertizările, plăcile (în limita creditelor) și cursorul.</summary>
    private async Task TrimitereAsync(CancellationToken ct)
    {
        // A capture that also reports desktop state adds stop requests, desktop-type changes and
        // warnings; a plain capture skips these checks.
        var stare = _captura as IStareDesktop;
        string? tipDesktop = null;
        (int X, int Y, bool Vizibil)? cursor = null;
        while (!ct.IsCancellationRequested)
        {
            int fps;
            if (stare is not null)
            {
                if (stare.OprireCeruta) { Opreste("utilizator"); return; }
                var tip = stare.TipDesktop;
                // Desktop type is sent whenever it differs from the last value sent, starting from
                // null.
                if (tip != tipDesktop)
                {
                    tipDesktop = tip;
                    await TrimiteAsync(Mesaje.ControlSimplu("desktop", "tip", tip), ct).ConfigureAwait(false);
                }
                if (stare.PreiaAvertizare() is { } avertizare)
                    await TrimiteAsync(Mesaje.ControlEroare("fereastra-inaccesibila", avertizare), ct).ConfigureAwait(false);
            }
            bool poate; int ecran, jpeg; bool cheie;
            lock (_lacat)
            {
                // Capture needs the greeting and a free credit; settings are copied under the same
                // lock so one frame uses a consistent set.
                poate = _salutPrimit && _neconfirmate < _credite;
                (ecran, jpeg, cheie, fps) = (_ecran, _jpeg, _cheieCeruta, _fps);
            }
            // No capture while the desktop is reported unavailable; the loop still sleeps and
            // polls.
            if (poate && stare?.DesktopIndisponibil != true)
            {
                var placi = _captura!.Captureaza(ecran, cheie, jpeg);
                // An empty tile list uses no credit and no frame number.
                if (placi.Count > 0)
                {
                    uint nr;
                    // One frame number and one credit per capture, not per tile; the key-frame
                    // request is cleared only after a key frame was actually produced.
                    lock (_lacat) { nr = ++_cadru; _neconfirmate++; if (cheie) _cheieCeruta = false; }
                    for (int i = 0; i < placi.Count; i++)
                    {
                        var p = placi[i];
                        // Only the last tile carries the end-of-frame flag.
                        await TrimiteAsync(Mesaje.CodeazaPlaca(new Placa(ecran, i == placi.Count - 1, cheie, Mesaje.FormatJpeg,
                            nr, p.X, p.Y, p.W, p.H, p.Jpeg)), ct).ConfigureAwait(false);
                    }
                }
                var vizibil = _captura.PozitieCursor(ecran, out int x, out int y);
                // Cursor is sent only when position or visibility changed, and is checked even
                // when no tiles were produced.
                if (cursor != (x, y, vizibil))
                {
                    cursor = (x, y, vizibil);
                    await TrimiteAsync(Mesaje.CodeazaCursorPozitie(new CursorPozitie(ecran, vizibil, x, y)), ct).ConfigureAwait(false);
                }
            }
            // Integer pacing of 1000/fps ms: 10 fps gives 100 ms, 3 fps gives 333 ms.
            await Task.Delay(1000 / fps, ct).ConfigureAwait(false);
        }
    }

    // ---- primire ----

    private async Task PrimireAsync(CancellationToken ct)
    {
        // Uses only the caller's token, but also stops before the next read once Termina has
        // cancelled _oprire.
        while (!ct.IsCancellationRequested && !_oprire.IsCancellationRequested)
        {
            var m = await _con!.PrimesteAsync(ct).ConfigureAwait(false);
            // A null read means the connection ended; recorded as retea without stop.
            if (m is null) { Termina("retea", true); return; }
            // Text on the data connection is relay traffic only: close messages end the session
            // with the relay's reason, anything else is a protocol error.
            if (m.EText)
            {
                var r = _context is ContextBiletV1
                    ? Releu.Parseaza(m.Text!, CanalReleu.ReleuSpreAgent)
                    : ReleuV2.Parseaza(m.Text!, CanalReleuV2.ReleuSpreInstanta);
                if (r.T is "inchide" or "inchis") { Termina(r.Sir("motiv"), true); return; }
                throw new EroareProtocol(r.T == "eroare" ? r.Sir("cod") : "mesaj-releu-invalid", "pe conexiunea de date: " + r.T);
            }
            // Binary frames are decrypted with the receive channel and decoded as sent by the
            // technician.
            var mesaj = Mesaje.Decodeaza(_canale!.Primire.Decripteaza(m.Binar!), Expeditor.Tehnician);
            // A greeting is handled every time it arrives; other messages before the first one are
            // dropped.
            if (mesaj is MesajControl { T: "salut" } salut) { await SalutAsync(salut, ct).ConfigureAwait(false); continue; }
            bool salutPrimit;
            lock (_lacat) salutPrimit = _salutPrimit;
            if (salutPrimit) await TrateazaAsync(mesaj, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Salutul tehnicianului pornește fluxul; la accesul cu parolă poartă dovada.</summary>
    private async Task SalutAsync(MesajControl salut, CancellationToken ct)
    {
        // Proof is demanded only for password access and only until verified once; an empty proof
        // counts as wrong without calling the verifier.
        if (_mesajParola is not null && !ParolaVerificata)
        {
            var dovada = salut.Sir("parola");
            var acces = ((ContextCerereV2)_context).Acces!;
            var r = dovada.Length == 0 ? RezultatParola.Gresita
                : await acces.Verificare.VerificaAsync(_mesajParola, Octeti.DinB64u(dovada), ct).ConfigureAwait(false);
            if (r != RezultatParola.Ok)
            {
                _jurnal.Scrie($"sesiunea {Sid}: parola respinsa ({r})");
                // The error goes out before Termina so the technician sees the cause; Termina
                // without faraStop then also sends stop.
                await TrimiteAsync(Mesaje.ControlEroare(r == RezultatParola.Blocat ? "parola-blocata" : "parola-gresita"), ct).ConfigureAwait(false);
                Termina("parola", false);
                return;
            }
            ParolaVerificata = true;
        }
        var aplicatie = salut.Sir("aplicatie");
        // File transfer is set up once, and only when the technician's application announces
        // support.
        if (_fisiere is null && Fisiere.AplicatieStie(aplicatie))
        {
            var pf = _platforma as IPlatformaFisiere;
            // Receiving reads current rights and monitors through callbacks at use time, not at
            // setup.
            var primire = pf?.PrimireTinta(() => _drepturi == DrepturiSesiune.Control, () => { lock (_lacat) return _monitoare; });
            _fisiere = new FisiereSesiune(TrimiteAsync, () => primire,
                info => (_ui as IUiFisiere)?.TransferSchimbat(Sid, info), Fisiere.AplicatieStie2(aplicatie));
            // Clipboard announcements run in the background with errors logged, away from the
            // receive loop.
            _clipboard = pf?.UrmaresteClipboard(cai => _ = InFundalAsync(() => AnuntaClipboardAsync(cai, ct)));
        }
        // Setting _salutPrimit unblocks the send loop; _cheieCeruta makes its first frame a key
        // frame.
        lock (_lacat) { _salutPrimit = true; _cheieCeruta = true; }
    }

    /// <summary>Fișierele copiate de utilizator se anunță tehnicianului, care le poate cere („lipire”).</summary>
    private async Task AnuntaClipboardAsync(IReadOnlyList<string> cai, CancellationToken ct)
    {
        uint cid;
        // Each announcement gets a new cid and replaces the stored paths.
        lock (_lacat) { cid = ++_cidClipboard; _fisiereClipboard = cai; }
        // Trailing separators are trimmed so a folder keeps its name, e.g. C:\dir\ gives dir;
        // invalid names are dropped and nothing is sent if none remain, while count and size cover
        // all paths and folders add 0 bytes.
        var nume = cai.Select(c => Path.GetFileName(Path.TrimEndingDirectorySeparator(c))).Where(Fisiere.NumeValid).ToList();
        if (nume.Count > 0)
            await TrimiteAsync(Fisiere.Clipboard(cid, cai.Count, cai.Sum(c => File.Exists(c) ? new FileInfo(c).Length : 0), nume), ct).ConfigureAwait(false);
    }

    private async Task InFundalAsync(Func<Task> lucru)
    {
        // Background failures are only logged.
        try { await lucru().ConfigureAwait(false); }
        catch (Exception e) { _jurnal.Scrie($"sesiunea {Sid}: fisiere: {e.Message}"); }
    }

    /// <summary>Mesajele de fișiere: cererea fișierelor din clipboard și a unei trageri pornesc o
    /// trimitere; restul le tratează <see cref="FisiereSesiune"/>.</summary>
    private async Task FisiereAsync(MesajInterior mesaj, CancellationToken ct)
    {
        // Ignored when transfer was never set up.
        if (_fisiere is null) return;
        switch (mesaj)
        {
            case MesajControl { T: "fisiere-cere" } c:
                IReadOnlyList<string>? cai;
                // A request for an older cid finds no paths and is ignored.
                lock (_lacat) cai = c.Intreg("cid") == _cidClipboard ? _fisiereClipboard : null;
                // Sending runs in the background without cancellation so the receive loop is not
                // blocked.
                if (cai is not null) _ = InFundalAsync(() => _fisiere.TrimiteAsync(cai, "lipire", CancellationToken.None));
                break;
            // Drag capture only where the platform supports it; otherwise the message falls
            // through to FisiereSesiune.
            case MesajControl { T: "fisiere-tragere" } when _platforma is IPlatformaTragere pt:
                _ = InFundalAsync(async () =>
                {
                    var trase = await pt.CapteazaTragereAsync(ct).ConfigureAwait(false);
                    if (trase.Count > 0) await _fisiere.TrimiteAsync(trase, "tragere", CancellationToken.None).ConfigureAwait(false);
                });
                break;
            default:
                await _fisiere.TrateazaAsync(mesaj, ct).ConfigureAwait(false);
                break;
        }
    }

    private async Task TrateazaAsync(MesajInterior mesaj, CancellationToken ct)
    {
        // Input, clipboard and Ctrl+Alt+Del need control rights; in view-only sessions those
        // messages match no case and are dropped.
        bool control = _drepturi == DrepturiSesiune.Control;
        // Every file message, data or a fisiere- control, is routed to FisiereAsync before any
        // rights check.
        if (mesaj is FisierDate || mesaj is MesajControl mc && mc.T.StartsWith("fisiere-", StringComparison.Ordinal))
        {
            await FisiereAsync(mesaj, ct).ConfigureAwait(false);
            return;
        }
        switch (mesaj)
        {
            case Confirmare:
                // Clamped at zero so extra acknowledgements cannot bank spare credit.
                lock (_lacat) _neconfirmate = Math.Max(0, _neconfirmate - 1);
                break;
            case Mouse mouse when control:
                InfoMonitor? monitor;
                // Mouse events for a screen not in the current list are ignored.
                lock (_lacat) monitor = _monitoare.FirstOrDefault(x => x.Ecran == mouse.Ecran);
                if (monitor is not null) _input!.Mouse(mouse, monitor);
                break;
            case Tasta tasta when control:
                _input!.Tasta(tasta);
                break;
            case TextUnicode text when control:
                _input!.Text(text.Text);
                break;
            case MesajControl c:
                await ControlAsync(c, control, ct).ConfigureAwait(false);
                break;
        }
    }

    private async Task ControlAsync(MesajControl c, bool control, CancellationToken ct)
    {
        switch (c.T)
        {
            case "ping":
                // Echoes id and time back in the pong.
                await TrimiteAsync(Mesaje.ControlPong(c.Intreg("id"), c.Intreg("la")), ct).ConfigureAwait(false);
                break;
            case "calitate":
                // New quality and fps take effect at the send loop's next iteration.
                lock (_lacat) { _jpeg = (int)c.Intreg("jpeg"); _fps = (int)c.Intreg("fpsMaxim"); }
                break;
            case "credite":
                lock (_lacat) _credite = (int)c.Intreg("n");
                break;
            case "reimprospatare":
                lock (_lacat) _cheieCeruta = true;
                break;
            case "monitor":
                // The monitor list is re-read from capture; an unknown screen leaves everything
                // unchanged.
                var monitoare = _captura!.Monitoare();
                var ecran = (int)c.Intreg("ecran");
                if (!monitoare.Any(m => m.Ecran == ecran)) break;
                // Switching forces a key frame and resends the list with the new active screen.
                lock (_lacat) { _monitoare = monitoare; _ecran = ecran; _cheieCeruta = true; }
                await TrimiteMonitoareAsync(ct).ConfigureAwait(false);
                break;
            case "inchide":
                // A technician close sends no stop back, but the relay close is still sent.
                Termina("tehnician", false);
                break;
            case "clipboard" when control:
                _input!.Clipboard(c.Sir("text"));
                break;
            case "ctrlAltDel" when control:
                // Uses the first of input, capture or platform that supports it; absence or
                // failure is reported as a ctrl-alt-del error.
                var sursa = _input as ICtrlAltDel ?? _captura as ICtrlAltDel ?? _platforma as ICtrlAltDel;
                if (sursa?.TrimiteCtrlAltDel() != true)
                    await TrimiteAsync(Mesaje.ControlEroare("ctrl-alt-del"), ct).ConfigureAwait(false);
                break;
        }
    }
}
