/*
 * STAND-IN pentru platforma Windows a agentului: două ecrane pavate cu imaginea placa.jpg livrată
 * alături, iar inputul doar tipărește ce primește.
 */
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Exemplu;

public sealed class PlatformaExemplu : IPlatforma
{
    private readonly byte[] _jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "placa.jpg"));
    private readonly Action<string> _scrie;

    public PlatformaExemplu(Action<string>? scrie = null) => _scrie = scrie ?? Console.WriteLine;

    public string UtilizatorWindows => Environment.UserName;
    public bool UtilizatorPrezent() => true;
    public ICaptura CreeazaCaptura() => new CapturaImagine(_jpeg);
    public IInput CreeazaInput() => new InputConsola(_scrie);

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
