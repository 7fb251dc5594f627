using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Exemplu;

/// <summary>UI-ul gazdei în consolă: acordul se cere pe stdin (sau îl dă o opțiune), codul de
/// verificare, bannerul și progresul transferurilor se tipăresc; „stop” pe stdin oprește sesiunea.</summary>
public sealed class UiConsola : IUiInstanta, IUiCodVerificare, IUiAccesParola, IUiFisiere
{
    private readonly RaspunsConsimtamant? _raspuns;
    private readonly Action<string> _scrie;
    private TaskCompletionSource<RaspunsConsimtamant>? _intrebare;
    private Action? _laOprire;

    public UiConsola(RaspunsConsimtamant? raspuns, Action<string>? scrie = null)
    {
        _raspuns = raspuns;
        _scrie = scrie ?? Console.WriteLine;
    }

    public Task<RaspunsConsimtamant> CereConsimtamantAsync(string numeTehnician, string motiv, DrepturiSesiune drepturiCerute,
        TimeSpan timeout, CancellationToken ct) =>
        IntreabaAsync($"{TextAfisat.Curata(numeTehnician)} cere {Bilet.TextDrepturi(drepturiCerute)} ({TextAfisat.Curata(motiv ?? "")})", timeout, ct);

    public Task<RaspunsConsimtamant> CereConsimtamantIdAsync(CererePrimita cerere, TimeSpan timeout, CancellationToken ct) =>
        IntreabaAsync($"{TextAfisat.Curata(cerere.Nume)} (ID {IdInstanta.FormateazaId(cerere.DeLa)}) cere {Bilet.TextDrepturi(cerere.Drepturi)}",
            timeout, ct);

    private async Task<RaspunsConsimtamant> IntreabaAsync(string text, TimeSpan timeout, CancellationToken ct)
    {
        _scrie(text);
        if (_raspuns is { } r) { _scrie("raspuns dat prin optiune: " + r); return r; }
        _scrie("Raspunde: c = control, v = doar vizualizare, n = refuz");
        var intrebare = new TaskCompletionSource<RaspunsConsimtamant>(TaskCreationOptions.RunContinuationsAsynchronously);
        _intrebare = intrebare;
        try { return await intrebare.Task.WaitAsync(timeout, ct); }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException) { return RaspunsConsimtamant.Timeout; }
        finally { _intrebare = null; }
    }

    /// <summary>O linie citită de pe stdin: răspunsul la întrebarea în curs sau „stop”.</summary>
    public void Linie(string linie)
    {
        linie = linie.Trim();
        if (_intrebare is { } i)
            i.TrySetResult(linie switch { "c" => RaspunsConsimtamant.Control, "v" => RaspunsConsimtamant.Vizualizare, _ => RaspunsConsimtamant.Refuz });
        else if (linie == "stop")
            _laOprire?.Invoke();
    }

    public bool ArataBanner(string numeTehnician, Action laOprire)
    {
        _laOprire = laOprire;
        _scrie($"[banner] {numeTehnician} este conectat. Scrie 'stop' pentru a opri sesiunea.");
        return true;
    }

    public void AscundeBanner()
    {
        _laOprire = null;
        _scrie("[banner] sesiunea s-a incheiat");
    }

    public void ArataCodVerificare(string sid, string cod) => _scrie("Cod de verificare: " + HandshakeV2.FormateazaCod(cod));

    public void TransferSchimbat(string sid, InfoTransfer info) =>
        _scrie($"[fisiere] transferul {info.Tid} ({(info.Iesire ? "trimis" : "primit")}, {info.Scop}): {info.Stare} {info.Procent}% {info.Motiv}");

    public void NotificaConectareCuParola(string numeAfisat, DrepturiSesiune drepturi) =>
        _scrie($"{numeAfisat} s-a conectat cu parola ({Bilet.TextDrepturi(drepturi)})");
}
