using System.Security.Cryptography;
using System.Text.Json.Serialization;

using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Serviciu;

/// <summary>Datele parolei de acces, așa cum le salvează serviciul.</summary>
/// <remarks>
///   <para>Sarea și cheia se stochează în Base64url.</para>
/// </remarks>
public sealed class DateParola
{
    [JsonPropertyName("activ")] public bool Activ { get; set; }
    [JsonPropertyName("sare")] public string? Sare { get; set; }
    [JsonPropertyName("iteratii")] public int Iteratii { get; set; }
    [JsonPropertyName("cheie")] public string? Cheie { get; set; }
    [JsonPropertyName("modificatLa")] public DateTimeOffset? ModificatLa { get; set; }
    [JsonPropertyName("modificatDe")] public string? ModificatDe { get; set; }

    // Contorul e salvat, nu doar ținut în memorie: un serviciu repornit nu uită greșelile.
    [JsonPropertyName("esecuri")] public int Esecuri { get; set; }
    [JsonPropertyName("blocari")] public int Blocari { get; set; }
    [JsonPropertyName("blocatPana")] public DateTimeOffset? BlocatPana { get; set; }
    [JsonPropertyName("blocatMotiv")] public string? BlocatMotiv { get; set; }
    [JsonPropertyName("versiune")] public int Versiune { get; set; } = 1;
}

/// <summary>Parola de acces a serviciului, cu blocare după încercări greșite. Citirea e
/// permisivă: date invalide sau ilizibile înseamnă parolă oprită.</summary>
public sealed class GestiuneParola
{
    /// <summary>Blocarea se dublează la fiecare repetare, de la 15 minute până la o zi.</summary>
    public static readonly TimeSpan PrimaBlocare = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan BlocareMaxima = TimeSpan.FromHours(24);

    /// <summary>Greșeli permise înainte de prima blocare; după o blocare, o singură greșeală blochează din nou.</summary>
    public const int EsecuriPermise = 5;

    private readonly IStocareParola _stocare;
    private readonly Func<DateTimeOffset> _acum;
    private readonly int _iteratii;
    private readonly object _lacat = new();
    // pid → verificarea că sesiunea mai trăiește.
    private readonly Dictionary<uint, Func<bool>> _sesiuni = [];
    private DateParola _date;

    public GestiuneParola(IStocareParola stocare, Func<DateTimeOffset>? acum = null, int iteratii = ParolaAcces.IteratiiImplicite)
    {
        _stocare = stocare;
        _acum = acum ?? (() => DateTimeOffset.UtcNow);
        _iteratii = iteratii;
        DateParola? d = null;
        try { d = stocare.Citeste(); } catch (Exception) { /* citirea e permisivă: la orice necunoscut → implicit */ }
        _date = Valid(d) ? d! : new DateParola();
    }

    /// <summary>Un fișier rămas pe jumătate (reboot, alt instalator) nu activează nimic.</summary>
    private static bool Valid(DateParola? d)
    {
        if (d is null) return false;
        if (!d.Activ) return true;
        return d.Iteratii is >= 100_000 and <= 2_000_000
            && LungimeB64u(d.Sare) == ParolaAcces.LungimeSare && LungimeB64u(d.Cheie) == ParolaAcces.LungimeCheie;
    }

    private static int LungimeB64u(string? s)
    {
        if (s is null) return -1;
        try { return Octeti.DinB64u(s).Length; }
        catch (EroareProtocol) { return -1; }
    }

    private void Salveaza() => _stocare.Scrie(_date);

    private void Expira(DateTimeOffset acum)
    {
        if (_date.BlocatPana is { } p && p <= acum)
        {
            _date.BlocatPana = null;
            _date.BlocatMotiv = null;
            Salveaza();
        }
    }

    /// <summary>Starea citită dintr-o bucată, sub lacăt, ca să nu amestece date de dinainte
    /// și de după o blocare.</summary>
    public StareAccesParola Stare()
    {
        lock (_lacat)
        {
            Expira(_acum());
            if (!_date.Activ) return StareAccesParola.Oprit;
            if (_date.BlocatPana is { } p) return new StareAccesParola(true, p, null, 0);
            return new StareAccesParola(true, null, Octeti.DinB64u(_date.Sare!), _date.Iteratii);
        }
    }

    public string? MotivBlocare { get { lock (_lacat) return _date.BlocatPana is null ? null : _date.BlocatMotiv; } }

    /// <summary>Verifică dovada agentului și, dacă pică, incrementează contorul - tot aici, înăuntrul
    /// aceleiași bucăți, ca încercările în paralel să nu ocolească numărătoarea.</summary>
    public RezultatParola Verifica(byte[] mesaj, byte[] dovada)
    {
        lock (_lacat)
        {
            var acum = _acum();
            Expira(acum);
            if (!_date.Activ) return RezultatParola.Indisponibil;
            if (_date.BlocatPana is not null) return RezultatParola.Blocat;

            var cheie = Octeti.DinB64u(_date.Cheie!);
            try
            {
                if (ParolaAcces.Verifica(cheie, mesaj, dovada))
                {
                    if (_date.Esecuri != 0 || _date.Blocari != 0)
                    {
                        _date.Esecuri = 0;
                        _date.Blocari = 0;
                        Salveaza();
                    }
                    return RezultatParola.Ok;
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(cheie);
            }

            _date.Esecuri++;
            if (_date.Esecuri >= EsecuriPermise)
            {
                var durata = TimeSpan.FromTicks(Math.Min(BlocareMaxima.Ticks, PrimaBlocare.Ticks << Math.Min(_date.Blocari, 20)));
                _date.Blocari++;
                _date.BlocatPana = acum + durata;
                _date.BlocatMotiv = "parole-gresite";
                _date.Esecuri = EsecuriPermise - 1;
            }
            Salveaza();
            return _date.BlocatPana is null ? RezultatParola.Gresita : RezultatParola.Blocat;
        }
    }

    /// <summary>Blocare cerută explicit; nu scurtează o blocare mai lungă deja activă.</summary>
    public void Blocheaza(TimeSpan durata, string motiv = "oprit-de-utilizator")
    {
        if (durata <= TimeSpan.Zero) return;
        if (durata > BlocareMaxima) durata = BlocareMaxima;
        lock (_lacat)
        {
            if (!_date.Activ) return;
            var pana = _acum() + durata;
            if (_date.BlocatPana is { } actual && actual >= pana) return;
            _date.BlocatPana = pana;
            _date.BlocatMotiv = motiv;
            Salveaza();
        }
    }

    /// <summary>Înregistrează sau scoate o sesiune conectată; cât timp există una vie,
    /// parola nu poate fi schimbată.</summary>
    public void Sesiune(uint pid, bool activa, Func<bool> traieste)
    {
        lock (_lacat)
        {
            if (activa) _sesiuni[pid] = traieste;
            else _sesiuni.Remove(pid);
        }
    }

    public bool ExistaSesiuneActiva
    {
        get
        {
            lock (_lacat)
            {
                foreach (var pid in _sesiuni.Where(x => !x.Value()).Select(x => x.Key).ToList()) _sesiuni.Remove(pid);
                return _sesiuni.Count > 0;
            }
        }
    }

    public RezultatSetareParola Seteaza(bool activ, string? parola, string? modificatDe, string? idCalculator, out string? motiv)
    {
        motiv = null;
        if (ExistaSesiuneActiva) return RezultatSetareParola.SesiuneActiva;
        if (activ)
        {
            motiv = ParolaAcces.MotivParolaSlaba(parola, idCalculator);
            if (motiv is not null) return RezultatSetareParola.ParolaSlaba;
        }
        lock (_lacat)
        {
            if (ExistaSesiuneActiva) return RezultatSetareParola.SesiuneActiva;
            if (activ)
            {
                var sare = Octeti.Aleator(ParolaAcces.LungimeSare);
                var cheie = ParolaAcces.Cheie(parola!, sare, _iteratii);
                _date = new DateParola
                {
                    Activ = true,
                    Sare = Octeti.B64u(sare),
                    Iteratii = _iteratii,
                    Cheie = Octeti.B64u(cheie),
                };
                CryptographicOperations.ZeroMemory(cheie);
            }
            else
            {
                _date = new DateParola { Activ = false };
            }
            _date.ModificatLa = _acum();
            _date.ModificatDe = modificatDe;
            Salveaza();
            return RezultatSetareParola.Ok;
        }
    }
}
