using System.Security.Cryptography;
using System.Text.Json;
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Serviciu;

namespace ClearViewer.Exemplu;

/// <summary>Ce face o gazdă de agent cu biblioteca: cheia de identitate într-un fișier, înrolarea,
/// configurația scrisă de ea, cheile CRM și parola de acces într-un fișier JSON.</summary>
public static class Gazda
{
    public const string Versiune = "0.4.2";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Cheia de identitate din <c>identitate.jwk</c>; la prima pornire se generează.</summary>
    public static IdentitateAgent Identitate(string dosar)
    {
        var cale = Path.Combine(dosar, "identitate.jwk");
        if (!File.Exists(cale))
        {
            using var k = Chei.GenereazaEcdsa();
            var p = k.ExportParameters(true);
            Directory.CreateDirectory(dosar);
            File.WriteAllText(cale, JsonSerializer.Serialize(new JwkP256(Octeti.B64u(p.Q.X!), Octeti.B64u(p.Q.Y!), Octeti.B64u(p.D!)), Json));
        }
        return new IdentitateAgent(Chei.ImportaEcdsaPrivataJwk(JsonSerializer.Deserialize<JwkP256>(File.ReadAllText(cale), Json)!));
    }

    /// <summary>Înrolarea la CRM; rezultatul intră în <c>config.json</c>, păstrând celelalte chei.
    /// Un CRM pe http:// (dezvoltare) permite și releul pe ws://.</summary>
    public static async Task<ConfigAgent> InroleazaAsync(string dosar, string crm, string token, CancellationToken ct)
    {
        bool dev = crm.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        using var identitate = Identitate(dosar);
        using var http = new HttpClient();
        var r = await Inrolare.InroleazaAsync(http, Inrolare.AdresaInrolare(crm, dev),
            Inrolare.Corp(token, identitate, Environment.MachineName, Environment.UserName, Versiune), identitate, ct);
        var cale = Path.Combine(dosar, "config.json");
        File.WriteAllText(cale, Inrolare.ConfigDupaInrolare(File.Exists(cale) ? File.ReadAllText(cale) : null, r, dev));
        return Config(dosar);
    }

    public static ConfigAgent Config(string dosar) => ConfigAgent.Citeste(File.ReadAllText(Path.Combine(dosar, "config.json")));

    public static IReadOnlyList<ECDsa> CheiCrm(ConfigAgent cfg) => [.. cfg.CheiCrm.Select(ConfigAgent.ImportaCheieCrm)];

    public static GestiuneParola Parola(string dosar) => new(new StocareParolaJson(Path.Combine(dosar, "parola.json")));
}

/// <summary>Datele parolei într-un fișier JSON.</summary>
public sealed class StocareParolaJson : IStocareParola
{
    private readonly string _cale;
    public StocareParolaJson(string cale) => _cale = cale;

    public DateParola Citeste() => File.Exists(_cale) ? JsonSerializer.Deserialize<DateParola>(File.ReadAllText(_cale))! : new DateParola();

    public void Scrie(DateParola date) => File.WriteAllText(_cale, JsonSerializer.Serialize(date));
}

/// <summary>Verificarea parolei făcută în proces, direct prin <see cref="GestiuneParola"/>.</summary>
public sealed class VerificareParolaLocala : IVerificareParola
{
    private readonly GestiuneParola _parola;
    public VerificareParolaLocala(GestiuneParola parola) => _parola = parola;

    public Task<StareAccesParola> StareAsync(CancellationToken ct) => Task.FromResult(_parola.Stare());
    public Task<RezultatParola> VerificaAsync(byte[] mesaj, byte[] dovada, CancellationToken ct) => Task.FromResult(_parola.Verifica(mesaj, dovada));
    public Task BlocheazaAsync(TimeSpan durata, CancellationToken ct) { _parola.Blocheaza(durata); return Task.CompletedTask; }
    public Task SesiuneActivaAsync(bool activa, CancellationToken ct)
    {
        _parola.Sesiune((uint)Environment.ProcessId, activa, () => true);
        return Task.CompletedTask;
    }
}
