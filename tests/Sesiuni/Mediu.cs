/*
 * Starts a ServerReleuCrm in process on an OS-chosen port with a fixed enrollment token and owns a
 * temporary directory that serves as the agent directory. Every line printed by the platform, UI,
 * viewer and journal goes into Iesire, where tests search with A and poll with AsteaptaAsync.
 * Agents are enrolled through Gazda into Dosar and run as background tasks kept in _rulari.
 * DisposeAsync cancels the shared token first, so awaiting those tasks cannot hang, then disposes
 * the server and deletes the directory.
 */
using System.Collections.Concurrent;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Exemplu;
using ClearViewer.Stubs;

namespace ClearViewer.Core.Tests.Sesiuni;

/// <summary>Serverul stand-in pornit în proces pe un port liber, un dosar de agent ca al exemplului și
/// tot ce tipăresc platforma, UI-ul și vizualizatorul.</summary>
public sealed class Mediu : IAsyncDisposable
{
    /// <summary>
    /// The server is started with this token and InroleazaAsync presents it, so enrollment
    /// succeeds; a different token is refused.
    /// </summary>
    public const string Token = "token-test";

    /// <summary>
    /// Bounds every wait and every agent run to 60 seconds, so a stuck test fails instead of
    /// hanging.
    /// </summary>
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(60));
    private readonly List<Task> _rulari = [];
    /// <summary>
    /// A concurrent queue, because lines arrive from several running tasks at once.
    /// </summary>
    public ConcurrentQueue<string> Iesire { get; } = new();
    public required ServerReleuCrm Server { get; init; }
    public string Dosar { get; } = Directory.CreateTempSubdirectory("cv-test-").FullName;
    public CancellationToken Ct => _cts.Token;

    public static async Task<Mediu> PornesteAsync() =>
        new() { Server = await ServerReleuCrm.PornesteAsync(new SetariServer { Port = 0, TokenInrolare = Token }) };

    public void Scrie(string linie) => Iesire.Enqueue(linie);

    /// <summary>
    /// Matches substrings, so tests can check for a fragment of any printed line.
    /// </summary>
    public bool A(string text) => Iesire.Any(l => l.Contains(text));

    /// <summary>
    /// Polls every 20 ms. Once Ct expires, Task.Delay throws and ends the wait.
    /// </summary>
    public async Task AsteaptaAsync(Func<bool> conditie)
    {
        while (!conditie()) await Task.Delay(20, Ct);
    }

    public Task<ConfigAgent> InroleazaAsync() => Gazda.InroleazaAsync(Dosar, Server.Adresa, Token, Ct);

    /// <summary>
    /// Each access builds a new Vizualizator that prints into Iesire.
    /// </summary>
    public Vizualizator Vizualizator => new(Server.Adresa, Scrie);

    public UiConsola Ui(RaspunsConsimtamant? raspuns) => new(raspuns, Scrie);

    /// <summary>Agentul v1 al exemplului, conectat.</summary>
    public string Primite => Path.Combine(Dosar, "primite");

    /// <summary>
    /// Enrolls, starts the v1 AgentControl in the background and returns only after it prints
    /// "conectat la releu".
    /// </summary>
    public async Task PornesteV1Async(UiConsola ui)
    {
        var cfg = await InroleazaAsync();
        var identitate = Gazda.Identitate(Dosar);
        var jurnal = new Jurnal(Scrie);
        _rulari.Add(new AgentControl(cfg, identitate, Gazda.CheiCrm(cfg), new PlatformaExemplu(Scrie), ui, jurnal, Gazda.Versiune).RuleazaAsync(Ct));
        await AsteaptaAsync(() => A("conectat la releu"));
    }

    /// <summary>Instanța v2 a exemplului, conectată, cu parola din dosar.</summary>
    public async Task<InstantaReleu> PornesteV2Async(UiConsola ui, IReadOnlyList<string>? clipboard = null)
    {
        var cfg = await InroleazaAsync();
        // The platform receives Primite as its receive directory and the optional clipboard list,
        // and passwords are checked against the password store in Dosar.
        var instanta = new InstantaReleu(cfg, Gazda.Identitate(Dosar), Gazda.CheiCrm(cfg), new PlatformaExemplu(Scrie, Primite, clipboard), ui,
            new Jurnal(Scrie), Gazda.Versiune) { Parola = new VerificareParolaLocala(Gazda.Parola(Dosar)) };
        return await RuleazaAsync(instanta);
    }

    /// <summary>Instanța v2 a vizualizatorului stand-in, conectată.</summary>
    public async Task<InstantaReleu> SolicitantAsync() =>
        await RuleazaAsync(Solicitant.Instanta(new ConfigAgent { AdresaReleu = Server.AdresaReleu, PermiteFaraTls = true },
            new IdentitateAgent(Chei.GenereazaEcdsa()), Scrie));

    private async Task<InstantaReleu> RuleazaAsync(InstantaReleu instanta)
    {
        // The run task is recorded before the connection wait, so DisposeAsync still cancels and
        // awaits it if that wait throws.
        _rulari.Add(instanta.RuleazaAsync(Ct));
        await Solicitant.AsteaptaConectareaAsync(instanta, Ct);
        return instanta;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Only cancellation is swallowed; any other failure of an agent run surfaces on dispose.
        foreach (var t in _rulari)
            try { await t; } catch (OperationCanceledException) { }
        await Server.DisposeAsync();
        Directory.Delete(Dosar, true);
    }

    private sealed class Jurnal(Action<string> scrie) : IJurnal
    {
        public void Scrie(string mesaj) => scrie(mesaj);
    }
}
