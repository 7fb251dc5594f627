using System.Security.Cryptography;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Core.Agent;

/// <summary>
/// Varianta v2 a instanței agentului: controlul și sesiunea sunt conexiuni proprii
/// spre releu, cifrate E2E.
/// </summary>
public sealed class InstantaReleu
{
    public ConfigAgent Config => _cfg;

    private readonly ConfigAgent _cfg;

    public IdentitateAgent Identitate => _identitate;

    private readonly IdentitateAgent _identitate;

    private readonly IReadOnlyList<ECDsa> _cheiCrm;

    private readonly IPlatforma _platforma;

    private readonly IUiInstanta _ui;

    private readonly IJurnal _jurnal;

    private readonly string _versiune;

    public string Versiune => _versiune;

    // ── starea expusă către UI ──

    /// <summary>ID-ul de pe ecran. În mod normal = AgentId; la o reconectare pe releul
    /// coordonator, raportul identității poate veni întârziat (<see cref="IdPrimit"/>).</summary>
    public string? Id { get; private set; }

    /// <summary>Numele mașinii trimis în raportul de identitate (implicit numele real).</summary>
    public string NumeCalculator { get; init; } = Environment.MachineName;

    public StareInstanta Stare { get; private set; }

    public event Action<StareInstanta, string?>? StareSchimbata;

    /// <summary>Releul a transmis ID-ul de pe ecran (apare sau se schimbă cu raportul identității).</summary>
    public event Action<string>? IdPrimit;

    /// <summary>Accesul cu parola configurat; null = indisponibil, se folosește acordul.</summary>
    public IVerificareParola? Parola { get; init; }

    // ── sesiunea în curs ──

    private readonly object _lacat = new();
    private SesiuneAgent? _sesiune;
    /// <summary>Sid-ul acceptat, dar a cărui sesiune nu a pornit încă — fereastra
    /// „se inițiază" din care rezerva trebuie să poată fi retrasă.</summary>
    private string? _sidRezervat;
    private CancellationTokenSource? _anulareCerere;
    /// <summary>Respinge reutilizarea unui jti de bilet.</summary>
    private readonly RegistruJti _registruJti = new();
    private readonly List<CerereSolicitant> _cereri = [];
    private ConexiuneReleu? _control;

    /// <summary>Timpul dat operatorului să răspundă la o cerere de acces.</summary>
    public static readonly TimeSpan TimpConsimtamant = TimeSpan.FromSeconds(60);

    /// <summary>Cât așteaptă solicitantul răspunsul la o cerere trimisă (v2 §5.1).</summary>
    public static readonly TimeSpan TimpRaspunsCerere = TimeSpan.FromSeconds(15);

    /// <summary>Blocarea accesului cu parola după o oprire voluntară a sesiunii.</summary>
    public static readonly TimeSpan BlocareDupaOprire = TimeSpan.FromHours(1);

    public InstantaReleu(ConfigAgent cfg, IdentitateAgent identitate,
        IReadOnlyList<ECDsa> cheiCrm, IPlatforma platforma, IUiInstanta ui, IJurnal jurnal,
        string versiune, string? ultimulId = null)
    {
        _cfg = cfg;
        _identitate = identitate;
        _cheiCrm = cheiCrm;
        _platforma = platforma;
        _ui = ui;
        _jurnal = jurnal;
        _versiune = versiune;
        // Ultimul ID din ID.json — confirmat, dacă e de la această mașină — ține locul
        // până ajunge raportul coordonatorului.
        if (IdInstanta.VerificaIdCheie(ultimulId, identitate.PublicaRaw))
            Id = ultimulId;
    }

    private void SeteazaStare(StareInstanta s, string? detaliu)
    {
        Stare = s;
        try { StareSchimbata?.Invoke(s, detaliu); } catch (InvalidOperationException) { }
    }

    /// <summary>Termină sesiunea curentă (o detașează pe cea transferată), dacă e vorba de ea.</summary>
    public void OpresteSesiunea(string motiv = "utilizator")
    {
        SesiuneAgent? s;
        lock (_lacat) s = _sesiune;
        s?.Opreste(motiv);
    }

    /// <summary>
    /// Sesiunea curentă are canalul de fișiere activ (v2 §7.5) — UI-ul deschide
    /// „Transferuri" și oferă „Trimite...".
    /// </summary>
    public bool FisiereInSesiune
    {
        get { lock (_lacat) return _sesiune?.FisiereActive == true; }
    }

    /// <summary>
    /// Trimite fișierele/folderele alese, ca ieșire, în sesiunea curentă (v2 §7.5).
    /// </summary>
    public Task<InfoTransfer> TrimiteFisiereSesiuniiAsync(IReadOnlyList<string> cai)
    {
        SesiuneAgent? s;
        lock (_lacat) s = _sesiune;
        if (s is null) throw new InvalidOperationException("Nu există o sesiune activă.");
        return s.TrimiteFisiereAsync(cai);
    }

    public void AnuleazaTransfer(uint tid, bool iesire)
    {
        SesiuneAgent? s;
        lock (_lacat) s = _sesiune;
        s?.AnuleazaTransfer(tid, iesire);
    }

    /// <summary>
    /// Pornește instanța: conectare la releu, înregistrare, buclă de control.
    /// Returnează când instanța este oprită din afară (stopul curat).
    /// </summary>
    public async Task RuleazaAsync(CancellationToken ct)
    {
        var durataReconectarii = ReconectareCu.DurataMinima;
        while (!ct.IsCancellationRequested)
        {
            ConexiuneReleu? con = null;
            try
            {
                var idPublica = Octeti.B64u(_identitate.PublicaRaw);
                SeteazaStare(StareInstanta.SeConecteaza, null);
                con = await ConexiuneReleu.DeschideV2Async(_cfg, _identitate, ScopConexiuneAgent.Control, null,
                    _versiune, ct).ConfigureAwait(false);
                string idPropriu = con.IdAutentificat!;
                if (Id != idPropriu) { Id = idPropriu; IdPrimit?.Invoke(idPropriu); }
                _control = con;
                await con.TrimiteTextAsync(ReleuV2.Inregistrare(idPropriu, idPublica, _identitate.Amprenta,
                    _versiune, _cfg.NumeAfisat, NumeCalculator, Environment.ProcessId))
                    .ConfigureAwait(false);
                SeteazaStare(StareInstanta.Conectat, null);
                await BuclaControlAsync(con, idPropriu, ct).ConfigureAwait(false);
                durataReconectarii = ReconectareCu.DurataMinima;  // legătura a mers mult - redebut rapid
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                // Cererile din așteptare nu mai pot fi răspunse (sid-ul dispare odată cu
                // releul); pe cele deja acceptate le lasă să-și continue rute-cererea.
                _control = null;
                EsueazaCererileInAsteptare("retea");
                SeteazaStare(StareInstanta.Deconectat, durataReconectarii.TotalSeconds.ToString("0"));
                _jurnal.Scrie("contul de control: " + e.Message + " — repornire");
                new CercetasConexiuni(_cfg.AdresaReleu, _jurnal).ProbeazaInFundal();
                await Task.Delay(durataReconectarii, ct).ConfigureAwait(false);
                durataReconectarii = ReconectareCu.Urmatoarea(durataReconectarii);
            }
            finally
            {
                _control = null;
                // sid-urile rezervate nu supraviețuiesc legăturii (v2 threat-model §H)
                if (_sesiune is null)
                    EsueazaCererileInAsteptare("retea");
                if (con is not null) await con.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task BuclaControlAsync(ConexiuneReleu con, string idPropriu, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var m = await con.PrimesteMesajV2Async(ct).ConfigureAwait(false);
            if (m is null) return;
            switch (m.T)
            {
                case "cerere-primita":
                    _ = TrateazaCerereAsync(con,
                        new CererePrimita(m.Sir("sid"), m.Sir("de"),
                            Octeti.DinB64u(m.Sir("cheie")), m.Sir("nume"),
                            Bilet.DrepturiDinText(m.Sir("drepturi")) ?? DrepturiSesiune.Vizualizare,
                            Octeti.DinB64u(m.Sir("angajament")),
                            JsonJs.SirSauNull(m.Campuri, "motiv") is { Length: > 0 } mot ? mot : null,
                            JsonJs.SirSauNull(m.Campuri, "acces") == "parola"),
                        idPropriu, ct);
                    break;
                case "bilet":
                    _ = TrateazaBiletAsync(con, m.Sir("sid"), m.Sir("bilet"), idPropriu, ct);
                    break;
                case "cerere-trimisa": CautaDupaCid(m.Sir("cid"))?.MarcheazaTrimisa(m.Sir("sid")); break;
                case "cerere-esuata": CautaDupaCid(m.Sir("cid"))?.MarcheazaEsuata(m.Sir("cod")); break;
                case "acceptat": CautaDupaSid(m.Sir("sid"))?.MarcheazaAcceptata(); break;
                case "refuz": CautaDupaSid(m.Sir("sid"))?.MarcheazaTerminata(m.Sir("motiv")); break;
                case "inchis":
                    // o sesiune pornită față de un ÎNCHIS tardiv (fereastra de rețea): îl
                    // aplicăm, altfel ar rămâne arătată „conectată" deși releul a făcut eco
                    var sidInchis = m.Sir("sid");
                    var motivInchis = m.Sir("motiv");
                    SesiuneAgent? s;
                    lock (_lacat) s = _sesiune;
                    if (s is not null && s.Sid == sidInchis)
                        s.InchisDeReleu(motivInchis);
                    else
                    {
                        var cerere = CautaDupaSid(sidInchis);
                        if (cerere is not null) cerere.MarcheazaTerminata(motivInchis);
                        else AnuleazaCererea(sidInchis);
                    }
                    break;
                case "eroare":
                    throw new EroareProtocol(m.Sir("cod"), "eroare de la releu pe canalul de control");
                default:
                    throw new EroareProtocol("mesaj-releu-invalid", "neasteptat pe control: " + m.T);
            }
        }
    }

    /// <summary>
    /// Retrage o cerere deja acceptată, înainte ca sesiunea să pornească. „Orice revoc
    /// anulează fereastra de grație" — o rezervare nelegitimată nu mai e de bine.
    /// </summary>
    private void AnuleazaCererea(string? sid)
    {
        CancellationTokenSource? cts;
        lock (_lacat)
        {
            if (_anulareCerere is null || _sesiune is not null) return;
            // fără sid în eco, se retrage rezervarea curentă
            if (sid is not null && sid != _sidRezervat) return;
            cts = _anulareCerere;
        }
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task RefuzaAsync(ConexiuneReleu con, string sid, string motiv)
    {
        _jurnal.Scrie("refuz sesiune " + sid + ": " + motiv);
        try
        {
            if (con.Deschisa)
                await con.TrimiteTextAsync(ReleuV2.Refuz(sid, motiv)).ConfigureAwait(false);
        }
        catch (Exception e) when (e is System.Net.WebSockets.WebSocketException
            or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>
    /// Rezervă ținta pentru această cerere; false dacă e ocupată de o altă sesiune
    /// sau rezervare. Fereastra de inițiere se echipează cu token (anulabil din ÎNCHIS).
    /// </summary>
    private bool Rezerva(string sid, CancellationTokenSource anulare)
    {
        lock (_lacat)
        {
            if (_sesiune is not null || _sidRezervat is not null) return false;
            _sidRezervat = sid;
            _anulareCerere = anulare;
            return true;
        }
    }

    /// <summary>Eliberează ținta sesiunii (capătul oricărui ciclu,
    /// indiferent dacă sesiunea a pornit).</summary>
    private void ElibereazaTinta()
    {
        lock (_lacat)
        {
            _sesiune = null;
            _sidRezervat = null;
            _anulareCerere = null;
        }
    }

    private async Task TrateazaCerereAsync(ConexiuneReleu con, CererePrimita c, string idPropriu, CancellationToken ct)
    {
        try
        {
            if (!IdInstanta.VerificaIdCheie(c.DeLa, c.CheieSolicitant))
            {
                _jurnal.Scrie($"cerere {c.Sid} respinsa: ID-ul {c.DeLa} nu corespunde cheii (id-cheie)");
                await RefuzaAsync(con, c.Sid, "eroare").ConfigureAwait(false);
                return;
            }
            if (c.DeLa == idPropriu)
            {
                await RefuzaAsync(con, c.Sid, "eroare").ConfigureAwait(false);
                return;
            }

            using var anulare = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (!Rezerva(c.Sid, anulare))
            {
                await RefuzaAsync(con, c.Sid, "ocupat").ConfigureAwait(false);
                return;
            }
            try
            {
                RaspunsConsimtamant r;
                DrepturiSesiune dreptEfectiv;
                if (c.AccesParola && await StareParolaAsync(ct).ConfigureAwait(false) is { Utilizabil: true } stare)
                {
                    // Calea fără operator: parola configurată în sesiunea de service.
                    _jurnal.Scrie($"cerere de acces cu parola {c.Sid} de la ID {c.DeLa} ({Bilet.TextDrepturi(c.Drepturi)})");
                    var acces = new AccesParolaSesiune(stare.Sare, stare.Iteratii, Parola!);
                    (_ui as IUiAccesParola)?.NotificaConectareCuParola(
                        TextAfisat.Curata(c.Nume) + " (ID " + IdInstanta.FormateazaId(c.DeLa) + ")",
                        c.Drepturi);
                    await RuleazaSesiuneaAsync(con,
                        new ContextCerereV2(c, idPropriu, acces), c.Drepturi,
                        anulare, ct).ConfigureAwait(false);
                    return;
                }
                if (c.AccesParola)
                    _jurnal.Scrie($"cerere cu parola {c.Sid}: accesul cu parola nu e disponibil aici - se cere acordul");
                if (!_platforma.UtilizatorPrezent())
                {
                    await RefuzaAsync(con, c.Sid, "absent").ConfigureAwait(false);
                    return;
                }
                _jurnal.Scrie($"cerere de acces {c.Sid} de la ID {c.DeLa} ({Bilet.TextDrepturi(c.Drepturi)})");
                r = await _ui.CereConsimtamantIdAsync(c, TimpConsimtamant, anulare.Token).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (anulare.IsCancellationRequested) // retrasă prin ÎNCHIS înainte de răspuns
                {
                    _jurnal.Scrie($"cererea {c.Sid} a fost retrasa inainte de raspuns");
                    return;
                }
                if (r is RaspunsConsimtamant.Refuz or RaspunsConsimtamant.Timeout)
                {
                    await RefuzaAsync(con, c.Sid, r == RaspunsConsimtamant.Refuz
                        ? "utilizator" : "timeout").ConfigureAwait(false);
                    return;
                }
                dreptEfectiv = r == RaspunsConsimtamant.Vizualizare || c.Drepturi == DrepturiSesiune.Vizualizare
                    ? DrepturiSesiune.Vizualizare : DrepturiSesiune.Control;
                await RuleazaSesiuneaAsync(con, new ContextCerereV2(c, idPropriu, null), dreptEfectiv,
                    anulare, ct).ConfigureAwait(false);
            }
            finally
            {
                ElibereazaTinta();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) { _jurnal.Scrie($"eroare la cererea {c.Sid}: {e}"); }
    }

    private async Task TrateazaBiletAsync(ConexiuneReleu con, string sid, string bilet,
        string idPropriu, CancellationToken ct)
    {
        try
        {
            // Biletul CRM: semnătura verificată aici, jti respins de două ori,
            // AgentId legat de ID-ul propriu (v2 §3.3–§3.3.1).
            if (_cheiCrm.Count == 0)
            {
                _jurnal.Scrie("bilet " + sid + " refuzat: nicio cheie CRM");
                await RefuzaAsync(con, sid, "bilet").ConfigureAwait(false);
                return;
            }
            BiletDate b;
            try
            {
                b = Bilet.Verifica(bilet, new OptiuniVerificareBilet
                {
                    CheiCrm = _cheiCrm,
                    AgentId = idPropriu,
                    AmprentaAgent = _identitate.Amprenta,
                    ModuriPermise = AgentControl.ModuriPermiseMvp,
                    RegistruJti = _registruJti
                });
            }
            catch (EroareProtocol e)
            {
                _jurnal.Scrie("bilet respins (" + sid + "): " + e.Cod);
                await RefuzaAsync(con, sid, e.Cod == "bilet-mod-refuzat"
                    ? "mod-refuzat" : "bilet").ConfigureAwait(false);
                return;
            }
            if (b.Sid != sid)
            {
                await RefuzaAsync(con, sid, "bilet").ConfigureAwait(false);
                return;
            }

            using var anulare = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (!Rezerva(sid, anulare))
            {
                await RefuzaAsync(con, sid, "ocupat").ConfigureAwait(false);
                return;
            }
            try
            {
                // Biletul CRM dovedește proveniența; acordul utilizatorului se cere
                // pentru fiecare sesiune, ca și la cererile cu ID.
                if (!_platforma.UtilizatorPrezent())
                {
                    await RefuzaAsync(con, sid, "absent").ConfigureAwait(false);
                    return;
                }
                _jurnal.Scrie($"cerere de acces {sid} (bilet CRM) de la {b.NumeTehnician} ({Bilet.TextDrepturi(b.Drepturi)})");
                var r = await _ui.CereConsimtamantAsync(
                    b.NumeTehnician, b.Motiv, b.Drepturi, TimpConsimtamant, anulare.Token).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (anulare.IsCancellationRequested) // retrasă prin ÎNCHIS înainte de răspuns
                {
                    _jurnal.Scrie($"cererea {sid} a fost retrasa inainte de raspuns");
                    return;
                }
                if (r is RaspunsConsimtamant.Refuz or RaspunsConsimtamant.Timeout)
                {
                    await RefuzaAsync(con, sid, r == RaspunsConsimtamant.Refuz
                        ? "utilizator" : "timeout").ConfigureAwait(false);
                    return;
                }
                var dreptEfectiv = r == RaspunsConsimtamant.Vizualizare || b.Drepturi == DrepturiSesiune.Vizualizare
                    ? DrepturiSesiune.Vizualizare : DrepturiSesiune.Control;
                await RuleazaSesiuneaAsync(con, new ContextBiletV2(b, idPropriu), dreptEfectiv,
                    anulare, ct).ConfigureAwait(false);
            }
            finally
            {
                ElibereazaTinta();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) { _jurnal.Scrie($"eroare la sesiunea {sid}: {e}"); }
    }

    private async Task RuleazaSesiuneaAsync(ConexiuneReleu con, ContextSesiuneAgent ctx,
        DrepturiSesiune drepturi, CancellationTokenSource anulare, CancellationToken ct)
    {
        var sesiune = new SesiuneAgent(_cfg, _identitate, ctx, drepturi,
            _platforma, _ui, _jurnal, _versiune) { NumeCalculator = NumeCalculator };
        lock (_lacat)
        {
            // ÎNCHIS venit în fereastra de dinaintea pornirii: n-are față, n-are ce închide
            if (anulare.IsCancellationRequested) return;
            _sesiune = sesiune;
            _anulareCerere = null;
        }
        await AnuntaSesiuneaAsync(activa: true).ConfigureAwait(false);
        string motiv;
        try { motiv = await sesiune.RuleazaAsync(ct).ConfigureAwait(false); }
        catch (Exception e) { _jurnal.Scrie($"sesiunea {ctx.Sid} a esuat: {e}"); motiv = "eroare"; }
        await AnuntaSesiuneaAsync(activa: false).ConfigureAwait(false);
        _jurnal.Scrie($"sesiune {ctx.Sid} terminata: {motiv}");
        if (motiv == "banner-indisponibil")
            // „Continuă fără banner" = refuz: solicitantul să nu se blocheze în rute-cererea
            await RefuzaAsync(con, ctx.Sid, "eroare").ConfigureAwait(false);
        if (sesiune.ParolaVerificata && motiv == "utilizator" && Parola is not null)
        {
            try
            {
                await Parola.BlocheazaAsync(BlocareDupaOprire, CancellationToken.None).ConfigureAwait(false);
                _jurnal.Scrie("acces cu parola blocat 1 ora (Oprește in sesiune)");
            }
            catch (Exception e)
            {
                _jurnal.Scrie("blocarea accesului cu parola a esuat: " + e.Message);
            }
        }
    }

    private async Task<StareAccesParola?> StareParolaAsync(CancellationToken ct)
    {
        if (Parola is null) return null;
        try { return await Parola.StareAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _jurnal.Scrie("starea accesului cu parola indisponibila: " + e.Message);
            return null;
        }
    }

    /// <summary>Raportează serviciului sesiunile pornite din alt proces decât el însuși.</summary>
    private async Task AnuntaSesiuneaAsync(bool activa)
    {
        if (Parola is null) return;
        try { await Parola.SesiuneActivaAsync(activa, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) { _jurnal.Scrie("serviciul nu a primit starea sesiunii: " + e.Message); }
    }

    /// <summary>Cererea rutată spre un alt operator: se trimite tot aici,
    /// unde e conexiunea de control.</summary>
    public async Task<CerereSolicitant?> CereAsync(string tinta, DrepturiSesiune drepturi,
        string nume, string? motiv, byte[]? angajament, CancellationToken ct,
        bool accesParola = false)
    {
        lock (_lacat)
        {
            if (_sesiune is not null) return null;
            if (_cereri.Any(x => x.InAsteptare)) return null;
        }
        var c = new CerereSolicitant(this, Octeti.B64u(Octeti.Aleator(16)), tinta);
        var con = _control;
        if (con is null || !con.Deschisa)
        {
            c.MarcheazaEsuata("fara-legatura");
            return c;
        }

        lock (_lacat) _cereri.Add(c);
        try
        {
            using var anulare = CancellationTokenSource.CreateLinkedTokenSource(ct);
            anulare.CancelAfter(TimpRaspunsCerere);
            await con.TrimiteTextAsync(ReleuV2.CerereTrimisa(c.Cid, tinta, drepturi, nume, angajament, motiv, accesParola),
                anulare.Token).ConfigureAwait(false);
            await c.Trimisa.WaitAsync(anulare.Token).ConfigureAwait(false);
            return c;
        }
        catch (OperationCanceledException)
        {
            c.MarcheazaEsuata(ct.IsCancellationRequested
                ? "anulata" : "eroare"); // timpul s-a scurs, nu a ajuns ecoul
            return c;
        }
    }

    private CerereSolicitant? CautaDupaCid(string? cid)
    { lock (_lacat) return _cereri.FirstOrDefault(c => c.Cid == cid); }

    private CerereSolicitant? CautaDupaSid(string sid)
    { lock (_lacat) return _cereri.FirstOrDefault(c => c.Sid == sid); }

    internal void Elibereaza(CerereSolicitant c)
    { lock (_lacat) _cereri.Remove(c); }

    private void EsueazaCererileInAsteptare(string motiv)
    {
        CerereSolicitant[] neacceptate;
        lock (_lacat) neacceptate = [.. _cereri.Where(c => !c.Acceptata)];
        foreach (var c in neacceptate)
        {
            // Cu sid, cererea se marchează terminată; fără sid nu mai pot opri nimic,
            // deci eșec definitiv cu motivul lăsat.
            if (c.Sid is null) c.MarcheazaEsuata(motiv == "retea" ? "fara-legatura" : motiv);
            else c.MarcheazaTerminata(motiv);
        }
    }

    /// <summary>Propaga un ÎNCHIS pe canalul de control (ieșirea locală din sesiune).</summary>
    internal async Task TrimiteInchideAsync(string sid, string motiv)
    {
        var con = _control;
        if (con is null || !con.Deschisa) return;
        try { await con.TrimiteTextAsync(ReleuV2.Inchide(sid, motiv)).ConfigureAwait(false); }
        catch (Exception e) when (e is System.Net.WebSockets.WebSocketException
            or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>Ținta e ocupată de o sesiune sau de o rezervare.</summary>
    public bool SesiuneTintaActiva
    {
        get { lock (_lacat) return _sesiune is not null || _sidRezervat is not null; }
    }

    public bool Conectat => Stare == StareInstanta.Conectat;
}
