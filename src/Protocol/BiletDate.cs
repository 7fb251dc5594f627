using System.Security.Cryptography;
using System.Text.Json;

namespace ClearViewer.Core.Protocol;

/// <summary>Conținutul biletului semnat pentru o sesiune.</summary>
/// <param name="Jti">identificator unic al biletului, folosit contra reutilizării</param>
public sealed record BiletDate(
    string Sid,
    string AgentId,
    string AmprentaAgent,
    string CheieTehnician,
    string NumeTehnician,
    TipSesiune Mod,
    DrepturiSesiune Drepturi,
    long Iat,
    long Exp,
    string Jti,
    string? Motiv = null)
{
    public int V => Bilet.VersiuneBilet;
    public string Aud => Bilet.AudientaBilet;

    public byte[] CheieTehnicianRaw() => Octeti.DinB64u(CheieTehnician);
}

/// <summary>Registrul JTI-urilor deja folosite, ținut în memoria procesului.</summary>
public sealed class RegistruJti
{
    // valoarea = când expiră oricum biletul; după aceea intrarea nu mai are ce verifica.
    private readonly Dictionary<string, long> _folosite = new(StringComparer.Ordinal);
    private readonly object _lacat = new();

    /// <summary>True = prima folosire; False = un bilet deja văzut. Verificarea și înregistrarea
    /// sunt atomice față de alte apeluri <c>Foloseste</c>.</summary>
    /// <param name="panaLa">exp-ul biletului verificat; după el intrarea e ștearsă</param>
    /// <param name="acum">ceasul curent, dat din afară</param>
    public bool Foloseste(string jti, long panaLa, long acum)
    {
        lock (_lacat)
        {
            foreach (var cheie in _folosite.Where(p => p.Value < acum).Select(p => p.Key).ToList())
                _folosite.Remove(cheie);
            if (_folosite.ContainsKey(jti)) return false;
            _folosite[jti] = panaLa;
            return true;
        }
    }

    public bool Contine(string jti)
    {
        lock (_lacat) return _folosite.ContainsKey(jti);
    }

    public int Dimensiune { get { lock (_lacat) return _folosite.Count; } }
}

public sealed class OptiuniVerificareBilet
{
    public long Toleranta { get; init; } = Bilet.ToleranteCeasSec;
    public required IReadOnlyList<ECDsa> CheiCrm { get; init; }
    public long? Acum { get; init; }
    public string? AgentId { get; init; }
    public string? AmprentaAgent { get; init; }
    public IReadOnlyCollection<TipSesiune>? ModuriPermise { get; init; }

    public RegistruJti? RegistruJti { get; init; }
}
