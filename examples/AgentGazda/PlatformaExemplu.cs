/*
 * STAND-IN pentru platforma Windows a agentului: două ecrane pavate cu imaginea placa.jpg livrată
 * alături, inputul doar tipărește ce primește, fișierele primite merg într-un dosar, iar
 * „clipboardul” și „tragerea” dau fișierele numite în linia de comandă.
 */
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Exemplu;

public sealed class PlatformaExemplu : IPlatforma, IPlatformaFisiere, IPlatformaTragere
{
    private readonly byte[] _jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "placa.jpg"));
    private readonly Action<string> _scrie;
    private readonly string _dosarPrimire;
    private readonly IReadOnlyList<string> _clipboard;

    public PlatformaExemplu(Action<string>? scrie = null, string dosarPrimire = "primite", IReadOnlyList<string>? clipboard = null)
    {
        _scrie = scrie ?? Console.WriteLine;
        _dosarPrimire = dosarPrimire;
        _clipboard = clipboard ?? [];
    }

    public string UtilizatorWindows => Environment.UserName;
    public bool UtilizatorPrezent() => true;
    public ICaptura CreeazaCaptura() => new CapturaImagine(_jpeg);
    public IInput CreeazaInput() => new InputConsola(_scrie);

    public IPrimireFisiere PrimireTinta(Func<bool> poateControla, Func<IReadOnlyList<InfoMonitor>> monitoare) =>
        new PrimireDosar(_dosarPrimire, poateControla, _scrie);

    public IDisposable UrmaresteClipboard(Action<IReadOnlyList<string>> laFisiereCopiate)
    {
        if (_clipboard.Count > 0) laFisiereCopiate(_clipboard);
        return new CancellationTokenSource();
    }

    public Task<IReadOnlyList<string>> CapteazaTragereAsync(CancellationToken ct) => Task.FromResult(_clipboard);

    /// <summary>Fișierele tehnicianului merg în dosarul de primire, doar dacă sesiunea are control.</summary>
    private sealed class PrimireDosar(string dosar, Func<bool> poateControla, Action<string> scrie) : IPrimireFisiere
    {
        public DecizieOferta Decide(OfertaPrimita oferta) =>
            poateControla() ? DecizieOferta.Accept(dosar) : DecizieOferta.Refuz("drepturi");

        public void Terminat(OfertaPrimita oferta, string dosar, IReadOnlyList<string> caiFinale) =>
            scrie($"[fisiere] primite in {dosar}: {string.Join(", ", caiFinale)}");
    }

    /// <summary>La cadrul-cheie toate plăcile de 64×64, apoi câte una pe rând, ca o zonă care se schimbă.</summary>
    private sealed class CapturaImagine : ICaptura
    {
        private const int Latura = 64;
        private static readonly InfoMonitor[] Ecrane =
            [new(0, 0, 0, 256, 128, true, 1.0, "Ecran 1"), new(1, 256, 0, 128, 128, false, 1.0, "Ecran 2")];
        private readonly byte[] _jpeg;
        private int _pas;

        public CapturaImagine(byte[] jpeg) => _jpeg = jpeg;

        public IReadOnlyList<InfoMonitor> Monitoare() => Ecrane;

        public IReadOnlyList<PlacaCapturata> Captureaza(int ecran, bool cadruCheie, int calitateJpeg)
        {
            var m = Ecrane[ecran];
            var placi = (from y in Enumerable.Range(0, m.H / Latura)
                         from x in Enumerable.Range(0, m.W / Latura)
                         select new PlacaCapturata(x * Latura, y * Latura, Latura, Latura, _jpeg)).ToList();
            return cadruCheie ? placi : [placi[_pas++ % placi.Count]];
        }

        public bool PozitieCursor(int ecran, out int x, out int y)
        {
            (x, y) = (_pas * 8 % Ecrane[ecran].W, 32);
            return true;
        }

        public void Dispose() { }
    }

    private sealed class InputConsola : IInput
    {
        private readonly Action<string> _scrie;
        public InputConsola(Action<string> scrie) => _scrie = scrie;

        public void Mouse(Mouse m, InfoMonitor monitor) => _scrie($"[input] mouse {m.Actiune} {m.Buton} {m.X},{m.Y} pe ecranul {monitor.Ecran}");
        public void Tasta(Tasta t) => _scrie($"[input] tasta {t.Scancode:x} {(t.Apasata ? "apasata" : "eliberata")}");
        public void Text(string text) => _scrie($"[input] text \"{text}\"");
        public void Clipboard(string text) => _scrie($"[input] clipboard \"{text}\"");
        public void ElibereazaTot() => _scrie("[input] eliberez tastele si butoanele");
    }
}
