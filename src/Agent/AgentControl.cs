/*
 * Runs the agent's control channel to the relay and turns verified tickets into consented
 * sessions. A loop opens an authenticated connection and reads text messages; when the channel
 * drops or fails, it waits a growing pause and reconnects. Each "bilet" message is handled on its
 * own task: the ticket is verified, the single session slot is reserved under a lock, the local
 * user is asked for consent, and only then is a session built and run. An "inchide" message either
 * stops the active session with that sid or withdraws a consent request still pending. The fields
 * _sesiune, _sidRezervat and _anulareCerere are read and written under _lacat, and ticket handling
 * clears all three in a finally block.
 */
using ClearViewer.Core.Protocol;
using System.Security.Cryptography;

namespace ClearViewer.Core.Agent;

/// <summary>
/// Agentul pe radacina: canalul de control spre releu, bilete, banner.
/// </summary>
public sealed class AgentControl {
    /// <summary>
    /// Passed to ticket verification as the allowed modes, so only Cerere tickets pass; a
    /// "bilet-mod-refuzat" rejection is reported to the relay as "mod-refuzat".
    /// </summary>
    public static readonly IReadOnlyCollection<TipSesiune> ModuriPermiseMvp =
        [TipSesiune.Cerere];

    /// <summary>
    /// How long the consent prompt runs; a Timeout answer from the UI becomes a "timeout" refusal.
    /// </summary>
    public static readonly TimeSpan TimpConsimtamant = TimeSpan.FromSeconds(60);

    private readonly ConfigAgent _cfg;
    private readonly IdentitateAgent _identitate;
    private readonly IReadOnlyList<ECDsa> _cheiCrm;
    private readonly IPlatforma _platforma;
    private readonly IUiSesiune _ui;
    private readonly IJurnal _jurnal;
    private readonly string _versiuneAgent;

    /// <summary>
    /// The running session; set only after consent and cleared when ticket handling ends.
    /// </summary>
    private SesiuneAgent? _sesiune;
    /// <summary>
    /// Sid holding the single slot, from reservation before the consent prompt until the session
    /// ends.
    /// </summary>
    private string? _sidRezervat;
    /// <summary>
    /// Withdraws the pending consent prompt; set to null once the session becomes active, so later
    /// withdrawals do nothing.
    /// </summary>
    private CancellationTokenSource? _anulareCerere;
    /// <summary>
    /// One registry shared by all tickets, so verification sees every jti this agent has already
    /// handled.
    /// </summary>
    private readonly RegistruJti _registruJti = new();
    private readonly object _lacat = new();

    public AgentControl(ConfigAgent cfg, IdentitateAgent identitate,
                        IReadOnlyList<ECDsa> cheiCrm, IPlatforma platforma,
                        IUiSesiune ui, IJurnal jurnal, string versiuneAgent) {
        // Without at least one CRM key, verification could accept no ticket, so construction fails
        // early.
        if (cheiCrm.Count == 0)
            throw new ArgumentException("fara chei CRM agentul nu poate accepta bilete");
        _cfg = cfg; _identitate = identitate; _cheiCrm = cheiCrm;
        _platforma = platforma; _ui = ui; _jurnal = jurnal; _versiuneAgent = versiuneAgent;
    }

    public void OpresteSesiunea(string motiv = "utilizator") {
        // Reads the reference under the lock but calls Opreste outside it, so stopping the session
        // never holds _lacat.
        SesiuneAgent? s; lock (_lacat) s = _sesiune;
        s?.Opreste(motiv);
    }

    /// <summary>Bucla principala: conectare, control, reconectare exponentiala (1s→60s) la cadere.
    /// La oprire se opreste si sesiunea activa.</summary>
    public async Task RuleazaAsync(CancellationToken ct) {
        var pauza = ReconectareCu.DurataMinima;
        while (!ct.IsCancellationRequested) {
            try {
                await using var conexiune = await ConexiuneReleu.DeschideAsync(
                    _cfg, _identitate, ScopConexiuneAgent.Control, null, _versiuneAgent, ct).ConfigureAwait(false);
                _jurnal.Scrie($"conectat la releu {_cfg.AdresaReleu} ca {_cfg.AgentId}");
                // A successful connection resets the back-off, so the next drop starts again from
                // the minimum delay.
                pauza = ReconectareCu.DurataMinima;
                // The finally withdraws any prompt tied to this channel, because its refusal or
                // close could no longer reach the relay.
                try { await BuclaControlAsync(conexiune, ct).ConfigureAwait(false); }
                finally { AnuleazaCererea(null); }   // cade orice cerere ramasa in asteptare
                _jurnal.Scrie("canalul de control s-a inchis");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (EroareProtocol e) { _jurnal.Scrie($"releu: {e.Message}"); }
            catch (Exception e) when (e is System.Net.WebSockets.WebSocketException or IOException or
                                          InvalidOperationException or OperationCanceledException) {
                // Connection failures are only logged; the loop continues to the pause and
                // reconnects.
                _jurnal.Scrie($"releu indisponibil: {e.Message}");
            }
            // The pause honours ct, so a shutdown during back-off leaves the loop at once.
            try { await Task.Delay(pauza, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Each failed or closed round grows the delay via ReconectareCu.Urmatoarea, within the
            // 1s to 60s range the summary gives.
            pauza = ReconectareCu.Urmatoarea(pauza);
        }
        OpresteSesiunea("eroare");   // oprire curata: nu lasam banner/captura pornite
    }

    private async Task BuclaControlAsync(ConexiuneReleu con, CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            // Null means the relay closed cleanly; returning lets the outer loop log it and
            // reconnect after the pause.
            var m = await con.PrimesteAsync(ct).ConfigureAwait(false);
            if (m is null) return;
            // A protocol error here ends this connection; the outer loop catches it and
            // reconnects.
            if (!m.EText) throw new EroareProtocol("mesaj-releu-invalid", "binar pe canalul de control");
            var r = Releu.Parseaza(m.Text!, CanalReleu.ReleuSpreAgent);
            switch (r.T) {
                case "bilet":
                    // Not awaited, so the loop keeps reading and a later "inchide" can still reach
                    // a pending consent prompt; the task handles its own errors.
                    _ = TrateazaBiletAsync(con, r.Sir("sid"), r.Sir("bilet"), ct);   // independent de control
                    break;
                case "inchide": {
                    var sid = r.Sir("sid");    // fara sesiune activa, se anuleaza cererea in asteptare
                    SesiuneAgent? s; lock (_lacat) s = _sesiune;
                    // With no session, s?.Sid is null and does not equal the sid, so the close
                    // goes to the pending request instead.
                    if (s?.Sid == sid) s.InchisDeReleu(r.Sir("motiv"));
                    else AnuleazaCererea(sid);
                    break;
                }
                case "eroare":
                    // An error from the relay aborts this channel and leads to a reconnect.
                    throw new EroareProtocol(r.Sir("cod"), "eroare de la releu pe canalul de control");
                default:
                    throw new EroareProtocol("mesaj-releu-invalid", $"neasteptat pe control: {r.T}");
            }
        }
    }

    /// <summary>Anuleaza cererea in curs de consimtamant.
    /// Cu sid dat, doar daca e cererea aceea – sesiunile vechi nu anuleaza pe cele noi.</summary>
    private void AnuleazaCererea(string? sid) {
        CancellationTokenSource? cts;
        lock (_lacat) {
            // Once a session is active, the request it came from can no longer be withdrawn here.
            if (_anulareCerere is null || _sesiune is not null) return;   // exista deja o sesiune activa
            // A null sid cancels any pending request; a given sid cancels only the one that
            // reserved the slot.
            if (sid is not null && sid != _sidRezervat) return;
            cts = _anulareCerere;
        }
        // Cancel runs outside the lock, and the token source may already be disposed by the using
        // in TrateazaBiletAsync, hence the swallowed ObjectDisposedException.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task RefuzaAsync(ConexiuneReleu con, string sid, string motiv) {
        _jurnal.Scrie($"refuz sesiune {sid}: {motiv}");
        try {
            // Sent only if the socket is still open, with CancellationToken.None so caller
            // cancellation does not drop the refusal.
            if (con.Deschisa) await con.TrimiteTextAsync(Releu.RefuzAgent(sid, motiv), CancellationToken.None).ConfigureAwait(false);
        } catch (Exception e) when (e is System.Net.WebSockets.WebSocketException or ObjectDisposedException or InvalidOperationException) {
            // canalul a cazut: refuzul nu mai poate fi trimis
        }
    }

    private async Task TrateazaBiletAsync(ConexiuneReleu con, string sid, string bilet, CancellationToken ct) {
        try {
            BiletDate t;
            try {
                // Any EroareProtocol from verification, whether it comes from keys, agent id,
                // fingerprint, mode or jti, ends up as a refusal below.
                t = Bilet.Verifica(bilet, new OptiuniVerificareBilet {
                    CheiCrm = _cheiCrm, AgentId = _cfg.AgentId,
                    AmprentaAgent = _identitate.Amprenta, ModuriPermise = ModuriPermiseMvp,
                    RegistruJti = _registruJti,
                });
            } catch (EroareProtocol e) {
                _jurnal.Scrie($"bilet respins ({sid}): {e.Cod}");
                // For example, code "bilet-mod-refuzat" sends "mod-refuzat"; every other code
                // sends "bilet".
                await RefuzaAsync(con, sid, e.Cod == "bilet-mod-refuzat" ? "mod-refuzat" : "bilet").ConfigureAwait(false);
                return;
            }
            // The ticket's own sid must match the sid the relay sent with it.
            if (t.Sid != sid) { await RefuzaAsync(con, sid, "bilet").ConfigureAwait(false); return; }

            // Linked to ct so agent shutdown also ends the prompt, while AnuleazaCererea can
            // cancel just this request.
            using var anulare = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bool ocupat;
            lock (_lacat) {
                // The check and the reservation share one lock, so of two concurrent tickets only
                // one takes the slot and the other is refused as "ocupat".
                ocupat = _sesiune is not null || _sidRezervat is not null;
                if (!ocupat) { _sidRezervat = sid; _anulareCerere = anulare; }
            }
            if (ocupat) { await RefuzaAsync(con, sid, "ocupat").ConfigureAwait(false); return; }
            try {
                if (!_platforma.UtilizatorPrezent()) { await RefuzaAsync(con, sid, "absent").ConfigureAwait(false); return; }
                _jurnal.Scrie($"cerere de acces {sid} de la {t.NumeTehnician} ({Bilet.TextDrepturi(t.Drepturi)})");
                var raspuns = await _ui.CereConsimtamantAsync(t.NumeTehnician, t.Motiv, t.Drepturi,
                    TimpConsimtamant, anulare.Token).ConfigureAwait(false);
                // Shutdown wins over any answer; a withdrawn request ends without a refusal,
                // because the relay started the withdrawal itself.
                ct.ThrowIfCancellationRequested();
                if (anulare.IsCancellationRequested) { _jurnal.Scrie($"cererea {sid} a fost retrasa inainte de raspuns"); return; }
                if (raspuns is RaspunsConsimtamant.Refuz or RaspunsConsimtamant.Timeout) {
                    await RefuzaAsync(con, sid, raspuns == RaspunsConsimtamant.Refuz ? "utilizator" : "timeout").ConfigureAwait(false);
                    return;
                }
                // The user can lower the rights but not raise them: a Control ticket answered with
                // Vizualizare gives Vizualizare, a Vizualizare ticket always gives Vizualizare,
                // and everything else gives Control.
                var drepturi = (raspuns == RaspunsConsimtamant.Vizualizare || t.Drepturi == DrepturiSesiune.Vizualizare)
                    ? DrepturiSesiune.Vizualizare : DrepturiSesiune.Control;
                var ses = new SesiuneAgent(_cfg, _identitate, t, drepturi, _platforma, _ui, _jurnal, _versiuneAgent);
                lock (_lacat) {
                    // Rechecked under the lock AnuleazaCererea uses, so a withdrawal and an
                    // activation cannot both succeed.
                    if (anulare.IsCancellationRequested) return;   // retrasa exact la ultima clipa
                    _sesiune = ses; _anulareCerere = null;   // de aici sesiunea e activa
                }
                var motivFinal = await ses.RuleazaAsync(ct).ConfigureAwait(false);
                _jurnal.Scrie($"sesiune {sid} terminata: {motivFinal}");
                // On "banner-indisponibil" the relay gets an "eroare" refusal even though consent
                // was given.
                if (motivFinal == "banner-indisponibil")
                    await RefuzaAsync(con, sid, "eroare").ConfigureAwait(false);   // sa nu ramana tehnicianul cu un video negru
            } finally {
                // Runs on every path, including "absent", a withdrawal and exceptions, so the slot
                // is free for the next ticket.
                lock (_lacat) { _sesiune = null; _sidRezervat = null; _anulareCerere = null; }
            }
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
        } catch (Exception e) {
            // The handler is fire-and-forget, so any other failure is only logged here.
            _jurnal.Scrie($"eroare la sesiunea {sid}: {e}");
        }
    }
}
