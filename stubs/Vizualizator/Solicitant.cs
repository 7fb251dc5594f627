/*
 * STAND-IN: instanța v2 a vizualizatorului, doar ca solicitant: platforma și UI-ul ei refuză orice
 * cerere primită (nimeni nu e de față să dea acordul).
 */
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Stubs;

public sealed class Solicitant : IPlatforma, IUiInstanta, IJurnal
{
    private readonly Action<string> _scrie;
    private Solicitant(Action<string> scrie) => _scrie = scrie;

    public static InstantaReleu Instanta(ConfigAgent cfg, IdentitateAgent identitate, Action<string> scrie)
    {
        var s = new Solicitant(scrie);
        return new InstantaReleu(cfg, identitate, [], s, s, s, "0.4.2");
    }

    public static async Task AsteaptaConectareaAsync(InstantaReleu instanta, CancellationToken ct)
    {
        while (!instanta.Conectat || instanta.Id is null) await Task.Delay(50, ct);
    }

    public string UtilizatorWindows => "";
    public bool UtilizatorPrezent() => false;
    public ICaptura CreeazaCaptura() => throw new NotSupportedException();
    public IInput CreeazaInput() => throw new NotSupportedException();
    public Task<RaspunsConsimtamant> CereConsimtamantIdAsync(CererePrimita cerere, TimeSpan timeout, CancellationToken ct) => Task.FromResult(RaspunsConsimtamant.Refuz);
    public Task<RaspunsConsimtamant> CereConsimtamantAsync(string numeTehnician, string motiv, DrepturiSesiune drepturiCerute, TimeSpan timeout, CancellationToken ct) => Task.FromResult(RaspunsConsimtamant.Refuz);
    public bool ArataBanner(string numeTehnician, Action laOprire) => false;
    public void AscundeBanner() { }
    public void Scrie(string mesaj) => _scrie("[instanta] " + mesaj);
}
