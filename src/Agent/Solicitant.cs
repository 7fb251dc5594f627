using System.Text.Json.Nodes;

namespace ClearViewer.Core.Agent;

/// <summary>Rezultatul cererii: acceptata sau nu, si motivul.</summary>
public sealed record RezultatAcord(bool Acceptat, string Motiv);

/// <summary>
/// O cerere a solicitantului, in asteptarea trimiterii si a acordului; poate fi
/// retrasa sau eliberata.
/// </summary>
public sealed class CerereSolicitant : IDisposable
{
    private readonly InstantaReleu _instanta;
    private int _eliberata;

    private readonly TaskCompletionSource<string?> _trimisa = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<RezultatAcord> _acord = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    internal CerereSolicitant(InstantaReleu instanta, string cid, string tinta)
    {
        _instanta = instanta;
        Cid = cid;
        Tinta = tinta;
    }

    /// <summary>Identificatorul cererii.</summary>
    public string Cid { get; }
    /// <summary>Destinatarul cererii.</summary>
    public string Tinta { get; }

    /// <summary>Identificatorul sesiunii, setat dupa trimitere.</summary>
    public string? Sid { get; internal set; }
    /// <summary>Primul cod de esec, daca cererea a esuat.</summary>
    public string? CodEsec { get; internal set; }
    /// <summary>True dupa acceptare.</summary>
    public bool Acceptata { get; private set; }

    /// <summary>Sesiunea s-a terminat dupa acceptare; argumentul e motivul.</summary>
    public event Action<string>? InchisaPeControl;

    /// <summary>Sid-ul dupa trimitere, sau null la esec sau eliberare.</summary>
    internal Task<string?> Trimisa => _trimisa.Task;
    /// <summary>Rezultatul acordului: acceptare, esec, terminare sau eliberare.</summary>
    public Task<RezultatAcord> Acord => _acord.Task;
    internal bool InAsteptare => !Acceptata && !_acord.Task.IsCompleted && Volatile.Read(ref _eliberata) == 0;

    internal void MarcheazaTrimisa(string sid)
    {
        Sid = sid;
        _trimisa.TrySetResult(sid);
    }

    internal void MarcheazaEsuata(string cod)
    {
        CodEsec ??= cod;
        _trimisa.TrySetResult(null);
        _acord.TrySetResult(new RezultatAcord(false, cod));
    }

    internal void MarcheazaAcceptata()
    {
        Acceptata = true;
        _acord.TrySetResult(new RezultatAcord(true, "acceptat"));
    }

    internal void MarcheazaTerminata(string motiv)
    {
        if (_acord.TrySetResult(new RezultatAcord(false, motiv))) { return; }
        if (Acceptata) { InchisaPeControl?.Invoke(motiv); }
    }

    /// <summary>
    /// Retragere explicita: trimite inchiderea sesiunii pe releu, daca exista Sid.
    /// </summary>
    public Task RetrageAsync(string motiv = "tehnician")
        => Sid != null ? _instanta.TrimiteInchideAsync(Sid, motiv) : Task.CompletedTask;

    /// <summary>Elibereaza cererea din releu si rezolva ce e inca in asteptare; idempotent.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _eliberata, 1) == 1) { return; }
        _trimisa.TrySetResult(null);
        _acord.TrySetResult(new RezultatAcord(false, "tehnician"));
        _instanta.Elibereaza(this);
    }
}
