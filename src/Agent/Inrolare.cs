using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Agent;

/// <summary>Rezultatul inrolarii: identitatea data de CRM, adresa releului si cheile CRM.</summary>
public sealed record RezultatInrolare(
    string AgentId,
    string Amprenta,
    string? Client,
    string Releu,
    IReadOnlyList<string> CheiCrm);

/// <summary>
/// Inrolarea agentului la CRM, pe HTTPS: un singur POST pe <see cref="Cale"/> spre CRM,
/// cu tokenul si cheia publica a agentului.
/// </summary>
public static class Inrolare
{
    public const string Cale = "/api/v1/clearviewer/inrolare";

    /// <summary>Adresa CRM cu cale stricta. <paramref name="permiteFaraTls"/> numai
    /// in dev: altfel adresa trebuie sa fie https://.</summary>
    public static Uri AdresaInrolare(string crm, bool permiteFaraTls = false)
    {
        if (!Uri.TryCreate(crm.Trim().TrimEnd('/'), UriKind.Absolute, out var baza))
            throw new InvalidDataException("adresa CRM invalida");
        if (baza.Scheme != "https" && !(baza.Scheme == "http" && permiteFaraTls))
            throw new InvalidDataException("adresa CRM trebuie sa fie https://");
        return new Uri(baza.GetLeftPart(UriPartial.Authority) + Cale);
    }

    /// <summary>Corpul cererii: tokenul, cheia publica si trei campuri de context,
    /// taiate la lungimi maxime.</summary>
    public static JsonObject Corp(string token, IdentitateAgent identitate,
        string? hostname, string? utilizatorWindows, string? versiune) => new()
    {
        ["token"] = token.Trim(),
        ["cheiePublica"] = Octeti.B64u(identitate.PublicaRaw),
        ["hostname"] = Taie(hostname, 100),
        ["utilizatorWindows"] = Taie(utilizatorWindows, 256),
        ["versiune"] = Taie(versiune, 32),
    };

    private static string? Taie(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Length <= max ? s : s[..max];

    /// <summary>Raspunsul CRM → rezultat; respinge un raspuns cu agentId invalid
    /// sau cu amprenta altei chei decat a acestui PC.</summary>
    public static RezultatInrolare CitesteRaspuns(JsonElement r, IdentitateAgent identitate)
    {
        string Sir(string nume) =>
            r.TryGetProperty(nume, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : throw new InvalidDataException($"raspuns CRM fara {nume}");

        var agentId = Sir("agentId");
        if (!Octeti.EId(agentId))
            throw new InvalidDataException("agentId invalid in raspunsul CRM");
        var amprenta = Sir("amprenta");
        if (amprenta != identitate.Amprenta)
            throw new InvalidDataException("CRM a inrolat alta cheie decat a acestui PC");

        var cheiCrm = r.TryGetProperty("cheiCrm", out var cc) && cc.ValueKind == JsonValueKind.Array
            ? cc.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!).ToList()
            : [];
        foreach (var k in cheiCrm)   // valideaza cheile inainte de a le scrie in config
            ConfigAgent.ImportaCheieCrm(k).Dispose();

        return new RezultatInrolare(
            agentId,
            amprenta,
            r.TryGetProperty("client", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null,
            Sir("releu"),
            cheiCrm);
    }

    /// <summary>POST spre CRM; un raspuns fara JSON sau cu cod de eroare arunca
    /// <see cref="InvalidDataException"/>.</summary>
    public static async Task<RezultatInrolare> InroleazaAsync(
        HttpClient http, Uri adresa, JsonObject corp, IdentitateAgent identitate,
        CancellationToken ct)
    {
        using var raspuns = await http.PostAsJsonAsync(adresa, corp, ct).ConfigureAwait(false);
        var text = await raspuns.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonElement raw;
        try { using var doc = JsonDocument.Parse(text); raw = doc.RootElement.Clone(); }
        catch (JsonException)
        {
            throw new InvalidDataException($"CRM a raspuns {(int)raspuns.StatusCode} fara JSON");
        }
        if (!raspuns.IsSuccessStatusCode)
        {
            var eroare = raw.ValueKind == JsonValueKind.Object
                && raw.TryGetProperty("eroare", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
            throw new InvalidDataException($"CRM a refuzat inrolarea ({(int)raspuns.StatusCode}): {eroare ?? "fara detalii"}");
        }
        return CitesteRaspuns(raw, identitate);
    }

    /// <summary>Actualizeaza JSON-ul existent: agentId, adresaReleu si (daca exista) cheile
    /// CRM se suprascriu; celelalte chei raman neschimbate.</summary>
    public static string ConfigDupaInrolare(string? configExistent, RezultatInrolare r, bool permiteFaraTls = false)
    {
        JsonObject cfg;
        try
        {
            cfg = (configExistent is null
                ? new JsonObject()
                : JsonNode.Parse(configExistent, nodeOptions: null,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject)
                ?? new JsonObject();
        }
        catch (JsonException)
        {
            cfg = new JsonObject();   // config corupt: inrolarea il reface
        }

        cfg["agentId"] = r.AgentId;
        cfg["adresaReleu"] = r.Releu;
        // dev: releul local in clar (ws://) cere opt-in; productia (wss://) nu.
        if (permiteFaraTls && r.Releu.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            cfg["permiteFaraTls"] = true;
        if (r.CheiCrm.Count > 0)
            cfg["cheiCrm"] = new JsonArray(r.CheiCrm.Select(k => (JsonNode?)JsonValue.Create(k)).ToArray());
        // reemitere (pastreaza toate cheile necunoscute agentului)
        return cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
