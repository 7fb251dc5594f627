using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using Ecran = ClearViewer.Core.Protocol.InfoMonitor;
using Mouse = ClearViewer.Core.Protocol.Mouse;

namespace ClearViewer.Core.Serviciu;

/// <summary>Sursa deciziilor: ce desktop e activ acum și ce proces de ajutor poate fi pornit în el.</summary>
public interface ISursaBirou
{
    /// <summary>Desktopul de intrare al sesiunii consolă e cel securizat (UAC, ecran de logon,
    /// ecran blocat)?</summary>
    bool DesktopSecurizat();

    /// <summary>Pornește ajutorul serviciului pe desktopul de intrare. Dacă nu se poate, întoarce
    /// null, iar <paramref name="motiv"/> spune de ce.</summary>
    ClientBirou? PornesteAjutor(out string motiv);

    /// <summary>Trimite SAS pentru secvența Ctrl+Alt+Del.</summary>
    bool CtrlAltDel();

    /// <summary>O fereastră cu drepturi de administrator e în față? <paramref name="mouse"/>
    /// spune dacă întrebarea vine de la mouse sau de la tastatură.
    /// Implicit nu știe.</summary>
    public bool FereastraElevata(bool mouse) => false;
}

/// <summary>
/// Captura și inputul sesiunii, comutate după desktop: pe desktopul normal merg prin
/// implementările locale, iar pe cel securizat prin ajutorul serviciului, cu protocolul lui
/// de cereri.
/// </summary>
public sealed class BirouComutat : IDisposable
{
    /// <summary>Cât e valabilă decizia privind desktopul.</summary>
    public static readonly TimeSpan IntervalVerificare = TimeSpan.FromMilliseconds(250);

    /// <summary>Nu reporni ajutorul mai des de-atât.</summary>
    public static readonly TimeSpan PauzaReincercare = TimeSpan.FromSeconds(10);

    private readonly ICaptura _capturaLocala;
    private readonly IInput _inputLocal;
    private readonly ISursaBirou _sursa;
    private readonly IJurnal _jurnal;
    private readonly object _lacat = new();

    private ClientBirou? _ajutor;
    private bool _securizat;
    private long _ultimaVerificare = long.MinValue / 2;
    private long _ultimaIncercare = long.MinValue / 2;
    private bool _control;
    private string _nume = "";
    private bool _oprireCeruta;
    private int _eliberat;

    // Pornirea ajutorului rulează pe un fir aparte, ca să nu blocheze sesiunea.
    private Task? _pornire;
    private string _motivIndisponibil = "";

    // O fereastră cu drepturi de administrator e invizibilă pentru UIPI: inputul pe ea nu
    // ajunge prin aplicație, ci prin ajutor. Odată aleasă, calea prin ajutor rămâne.
    private bool _inputPrinAjutor;

    // Avertizarea despre fereastra inaccesibilă se trimite o singură dată.
    private bool _elevataNeservita;
    private bool _avertizareTrimisa;
    private string? _avertizare;

    // Lista de monitoare a ajutorului, ținută 5 secunde: altfel fiecare mișcare de mouse
    // ar cere-o din nou.
    private IReadOnlyList<Ecran>? _monitoareAjutor;
    private long _monitoareAjutorLa = long.MinValue / 2;

    private long _ultimaEroareLocala = long.MinValue / 2;

    public BirouComutat(ICaptura capturaLocala, IInput inputLocal, ISursaBirou sursa, IJurnal jurnal)
    {
        _capturaLocala = capturaLocala;
        _inputLocal = inputLocal;
        _sursa = sursa;
        _jurnal = jurnal;
        Captura = new CapturaComutata(this);
        Input = new InputComutat(this);
    }

    public ICaptura Captura { get; }
    public IInput Input { get; }

    /// <summary>Numele și modul de control arătate de bannerul ajutorului.</summary>
    public void SeteazaBanner(string nume, bool control)
    {
        lock (_lacat) { _nume = nume; _control = control; }
    }

    /// <summary>"winlogon" dacă sesiunea e pe desktopul protejat (UAC, ecran de logon),
    /// "utilizator" dacă e pe cel normal.</summary>
    public string TipDesktop
    {
        get { Verifica(); lock (_lacat) return _securizat ? "winlogon" : "utilizator"; }
    }

    /// <summary>Desktopul securizat e activ, dar ajutorul nu rulează: cadrele nu mai curg până
    /// la viitoarea încercare.</summary>
    public bool DesktopIndisponibil
    {
        get { Verifica(); lock (_lacat) return _securizat && _ajutor == null; }
    }

    /// <summary>Pornirea ajutorului e în curs.</summary>
    public bool AjutorInPornire
    {
        get { lock (_lacat) { var p = _pornire; return p != null && !p.IsCompleted; } }
    }

    /// <summary>De ce nu a pornit ajutorul ultima dată.</summary>
    public string MotivIndisponibil
    {
        get { lock (_lacat) return _motivIndisponibil; }
    }

    private void VerificaDinNou()
    {
        lock (_lacat) _ultimaVerificare = long.MinValue / 2;
    }

    public bool OprireCeruta
    {
        get { lock (_lacat) return _oprireCeruta || _ajutor?.OprireCeruta == true; }
    }

    private ClientBirou? AjutorActiv()
    {
        Verifica();
        lock (_lacat) return _securizat ? _ajutor : null;
    }

    private void Verifica()
    {
        long acum = Environment.TickCount64;
        lock (_lacat)
        {
            if (Volatile.Read(ref _eliberat) == 1) return;   // Dispose() e terminal
            if (acum - _ultimaVerificare < IntervalVerificare.TotalMilliseconds) return;
            _ultimaVerificare = acum;
            bool sec;
            try { sec = _sursa.DesktopSecurizat(); }
            catch (Exception e) { _jurnal.Scrie($"desktop: verificarea a esuat ({e.Message})"); sec = false; }
            _securizat = sec;
            var a = _ajutor;
            if (a?.Stricat == true)
            {
                _oprireCeruta |= a.OprireCeruta;
                a.Dispose();
                _ajutor = null;
                _jurnal.Scrie("desktop securizat: legatura cu ajutorul s-a pierdut");
            }
            // Pe desktopul securizat pornirea se reia după pauză, nu la fiecare cadru.
            if (sec)
                IncearcaPornirea("desktop securizat (UAC / ecran blocat): pornesc ajutorul serviciului");

        }
    }

    /// <summary>Pornește ajutorul pe un fir aparte, cel mult o dată la
    /// <see cref="PauzaReincercare"/>.</summary>
    private void IncearcaPornirea(string jurnal)
    {
        long acum = Environment.TickCount64;
        bool nuPorni = _ajutor != null
            || (_pornire != null && !_pornire.IsCompleted)
            || acum - _ultimaIncercare < PauzaReincercare.TotalMilliseconds;
        if (nuPorni) return;
        _ultimaIncercare = acum;
        _jurnal.Scrie(jurnal);
        _pornire = Task.Run(PornesteAjutorul);
    }

    /// <summary>Inputul spre o fereastră cu drepturi de administrator ajunge prin ajutor
    /// dacă ajutorul e în viață; altfel se încearcă pornirea lui și, o singură dată, se
    /// pregătește o avertizare.</summary>
    private ClientBirou? AjutorPentruElevat(bool mouse)
    {
        // O decizie luată o dată ține.
        lock (_lacat)
        {
            if (_inputPrinAjutor)
            {
                var a = _ajutor;
                if (a != null && !a.Stricat) return a;
            }
        }

        bool elevata;
        try { elevata = _sursa.FereastraElevata(mouse); }
        catch (Exception e) { _jurnal.Scrie($"fereastra de administrator: verificarea a esuat ({e.Message})"); elevata = false; }
        lock (_lacat)
        {
            if (!elevata) { _elevataNeservita = false; return null; }
            var a = _ajutor;
            if (a != null && !a.Stricat)
            {
                if (!_inputPrinAjutor) _jurnal.Scrie("fereastra de administrator: inputul merge de acum prin ajutorul serviciului (SYSTEM)");
                _inputPrinAjutor = true;
                _elevataNeservita = false;
                return a;
            }
            // Ajutorul lipsește: inputul aplicației nu ajunge în fereastră, deci se cere pornirea lui.
            if (!_elevataNeservita)
                _jurnal.Scrie("fereastra de administrator: inputul aplicatiei e blocat de Windows (UIPI), e nevoie de ajutorul serviciului");
            _elevataNeservita = true;
            IncearcaPornirea("fereastra de administrator in fata: pornesc ajutorul serviciului");

            if (_pornire != null && !_pornire.IsCompleted || _avertizareTrimisa) return null;
            string motiv = _motivIndisponibil.Length > 0 ? _motivIndisponibil : "ajutorul serviciului nu a pornit";
            _avertizare = $"Fereastra din față este deschisă ca administrator, iar tastatura și mouse-ul nu ajung în ea: {motiv}.";
            _avertizareTrimisa = true;
            return null;
        }
    }

    /// <summary>Preia mesajul despre fereastra inaccesibilă; după preluare nu mai e disponibil.</summary>
    public string? PreiaAvertizare()
    {
        lock (_lacat) { string? a = _avertizare; _avertizare = null; return a; }
    }

    /// <summary>Indicele ecranului la ajutor pentru monitorul dat, căutat după poziție și
    /// dimensiune; dacă nu se găsește, rămâne indicele primit.</summary>
    private int EcranAjutor(ClientBirou a, Ecran monitor)
    {
        IReadOnlyList<Ecran>? monitoare;
        long acum = Environment.TickCount64;
        lock (_lacat) monitoare = acum - _monitoareAjutorLa < 5_000 ? _monitoareAjutor : null;
        if (monitoare == null)
        {
            monitoare = a.Monitoare();
            lock (_lacat) { _monitoareAjutor = monitoare; _monitoareAjutorLa = acum; }
        }
        foreach (var m in monitoare)
            if (m.X == monitor.X && m.Y == monitor.Y && m.W == monitor.W && m.H == monitor.H)
                return m.Ecran;
        return monitor.Ecran;
    }

    private void PornesteAjutorul()
    {
        ClientBirou? ajutor = null;
        string nume; bool control;
        lock (_lacat) { nume = _nume; control = _control; }
        try
        {
            ajutor = _sursa.PornesteAjutor(out string motiv);
            if (ajutor == null)
            {
                _jurnal.Scrie($"desktop securizat fara ajutor: {motiv}");
                lock (_lacat) _motivIndisponibil = motiv;
                return;
            }
            if (!ajutor.Banner(nume, control))
            {
                _jurnal.Scrie("desktop securizat: bannerul ajutorului nu poate fi afisat");
                lock (_lacat) _motivIndisponibil = "bannerul nu poate fi afișat pe desktopul securizat";
                ajutor.Dispose();
                return;
            }
            lock (_lacat)
            {
                // Dispose() poate fi venit între timp: ajutorul nou nu mai e folosit.
                if (Volatile.Read(ref _eliberat) == 1)
                {
                    ajutor.Dispose();
                    return;
                }
                _ajutor = ajutor;
                _motivIndisponibil = "";
                _ultimaVerificare = long.MinValue / 2;
            }
            _jurnal.Scrie("ajutorul serviciului e activ");
        }
        catch (Exception e)
        {
            _jurnal.Scrie($"desktop securizat: ajutorul nu a pornit ({e.GetType().Name}: {e.Message})");
            lock (_lacat) _motivIndisponibil = e.Message;
            ajutor?.Dispose();
        }
    }

    private void Esec(ClientBirou a, Exception e)
    {
        _jurnal.Scrie($"desktop securizat: {e.Message}");
        lock (_lacat)
        {
            if (!ReferenceEquals(_ajutor, a)) return;   // o pornire nouă a luat locul
            _oprireCeruta |= a.OprireCeruta;
            a.Dispose();
            _ajutor = null;
        }
    }

    /// <summary>O eroare a capturii locale: desktopul se verifică din nou, iar jurnalul o
    /// notează cel mult o dată la 10 secunde.</summary>
    private void ErLocala(string ce, Exception e)
    {
        VerificaDinNou();
        long acum = Environment.TickCount64;
        if (acum - Interlocked.Read(ref _ultimaEroareLocala) < 10_000) return;
        Interlocked.Exchange(ref _ultimaEroareLocala, acum);
        _jurnal.Scrie($"{ce} locala: {e.GetType().Name}: {e.Message} (probabil desktop securizat; sesiunea continua)");
    }

    public void Dispose()
    {
        // Idempotent: un al doilea apel nu mai face nimic.
        if (Interlocked.Exchange(ref _eliberat, 1) == 1) return;
        lock (_lacat)
        {
            // Tastele și butoanele ținute de ajutor se eliberează înainte de închidere.
            try { _ajutor?.ElibereazaTot(); } catch (IOException) { }
            _ajutor?.Dispose();
            _ajutor = null;
        }
        _capturaLocala.Dispose();
    }

    /// <summary>Captura după desktop: pe cel securizat cadrele vin de la ajutorul serviciului,
    /// pe cel normal de la captura locală.</summary>
    private sealed class CapturaComutata : ICaptura, IStareDesktop
    {
        private readonly BirouComutat _b;
        public CapturaComutata(BirouComutat b) => _b = b;

        public string TipDesktop => _b.TipDesktop;
        public bool DesktopIndisponibil => _b.DesktopIndisponibil;
        public bool OprireCeruta => _b.OprireCeruta;
        public bool AjutorInPornire => _b.AjutorInPornire;
        public string MotivIndisponibil => _b.MotivIndisponibil;
        public string? PreiaAvertizare() => _b.PreiaAvertizare();
        public void SeteazaBanner(string nume, bool control) => _b.SeteazaBanner(nume, control);

        public IReadOnlyList<Ecran> Monitoare()
        {
            var a = _b.AjutorActiv();
            if (a != null)
            {
                try { var v = a.Monitoare(); if (v.Count > 0) return v; }
                catch (IOException e) { _b.Esec(a, e); }
            }
            return _b._capturaLocala.Monitoare();
        }
        public IReadOnlyList<PlacaCapturata> Captureaza(int ecran, bool cadruCheie, int calitateJpeg)
        {
            var a = _b.AjutorActiv();
            if (a != null)
            {
                try { return a.Captureaza(ecran, cadruCheie, calitateJpeg); }
                catch (IOException e) { _b.Esec(a, e); return Array.Empty<PlacaCapturata>(); }
            }
            // Pe desktopul securizat fără ajutor nu sunt cadre.
            if (_b.DesktopIndisponibil) return Array.Empty<PlacaCapturata>();

            // O captură indisponibilă se traduce în absența cadrelor, nu în cădere fatală a sesiunii.
            try { return _b._capturaLocala.Captureaza(ecran, cadruCheie, calitateJpeg); }
            catch (Exception e) when (e is not OperationCanceledException)
            { _b.ErLocala("captura", e); return Array.Empty<PlacaCapturata>(); }
        }
        public bool PozitieCursor(int ecran, out int x, out int y)
        {
            var a = _b.AjutorActiv();
            if (a != null)
                try { return a.PozitieCursor(ecran, out x, out y); }
                catch (IOException e) { _b.Esec(a, e); }
            try { return _b._capturaLocala.PozitieCursor(ecran, out x, out y); }
            catch (Exception e) when (e is not OperationCanceledException)
            { _b.ErLocala("cursor", e); x = y = 0; return false; }
        }
        public void Dispose() => _b.Dispose();
    }

    /// <summary>Input spre ajutor când e acolo; altminteri prin inputul local.
    /// SAS-ul e semnal, nu input.</summary>
    private sealed class InputComutat : IInput, ICtrlAltDel
    {
        private readonly BirouComutat _b;
        public InputComutat(BirouComutat b) => _b = b;

        public bool TrimiteCtrlAltDel()
        {
            try { return _b._sursa.CtrlAltDel(); }
            catch (Exception e) { _b._jurnal.Scrie($"Ctrl+Alt+Del: {e.Message}"); return false; }
        }

        private ClientBirou? Ajutor(bool mouse, out bool nimic)
        {
            nimic = false;
            var a = _b.AjutorActiv();
            if (a != null) return a;
            if (_b.DesktopIndisponibil) { nimic = true; return null; }   // nu mai putem trimite nimănui
            return _b.AjutorPentruElevat(mouse);
        }

        private void Trimite(ClientBirou a, byte[] mesaj)
        {
            try { a.Input(mesaj); }
            catch (IOException e) { _b.Esec(a, e); }
        }

        public void Mouse(Mouse m, InfoMonitor monitor)
        {
            var a = Ajutor(true, out bool nimic);
            if (nimic) return;
            if (a == null) { _b._inputLocal.Mouse(m, monitor); return; }
            int ecran;
            try { ecran = _b.EcranAjutor(a, monitor); }
            catch (IOException ex) { _b.Esec(a, ex); return; }
            Trimite(a, Mesaje.CodeazaMouse(m with { Ecran = ecran }));
        }

        public void Tasta(Tasta t)
        {
            var a = Ajutor(false, out bool nimic);
            if (nimic) return;
            if (a == null) { _b._inputLocal.Tasta(t); return; }
            Trimite(a, Mesaje.CodeazaTasta(t));
        }

        public void Text(string text)
        {
            var a = Ajutor(false, out bool nimic);
            if (nimic) return;
            if (a == null) { _b._inputLocal.Text(text); return; }
            Trimite(a, Mesaje.CodeazaText(text));
        }

        // Clipboardul e al sesiunii, nu al desktopului: sursa unică rămâne inputul local.
        public void Clipboard(string text) => _b._inputLocal.Clipboard(text);
        public void ElibereazaTot()
        {
            _b._inputLocal.ElibereazaTot();
            ClientBirou? a;
            lock (_b._lacat) a = _b._ajutor;
            try { a?.ElibereazaTot(); } catch (IOException) { }
        }
    }
}
