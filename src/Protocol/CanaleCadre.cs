using System.Security.Cryptography;

namespace ClearViewer.Core.Protocol;

/// <summary>Canal de trimitere pe o directie: fiecare cadru primeste contorul urmator, sub lacat.</summary>
public sealed class CanalTrimitere : IDisposable
{
    /// <summary>Directia de trimitere, fixata in constructor.</summary>
    public int Directie { get; }
    private readonly AesGcm _aes;
    private readonly object _lacat = new();
    private ulong _contor;

    /// <summary>Canal de trimitere pe directie; arunca daca cheia sau directia sunt gresite.</summary>
    public CanalTrimitere(byte[] cheie, int directie)
    {
        Cadre.VerificaDirectie(directie);
        _aes = Cadre.CreeazaAes(cheie);
        Directie = directie;
    }

    /// <summary>Contorul pe care il va avea urmatorul cadru trimis.</summary>
    public ulong UrmatorulContor { get { lock (_lacat) return _contor; } }

    /// <summary>Cripteaza si incrementeaza contorul, atomic.</summary>
    public byte[] Cripteaza(ReadOnlySpan<byte> text)
    {
        lock (_lacat)
        {
            var cadru = Cadre.Cripteaza(_aes, Directie, _contor, text);
            _contor++;
            return cadru;
        }
    }

    /// <summary>Elibereaza obiectul AES.</summary>
    public void Dispose() => _aes.Dispose();
}

/// <summary>Canal de primire pe o directie: accepta cadrele strict in ordinea contorului. Dupa primul esec
/// canalul ramane inchis.</summary>
public sealed class CanalPrimire : IDisposable
{
    /// <summary>Directia de primire, fixata in constructor.</summary>
    public int Directie { get; }
    private readonly AesGcm _aes;
    private readonly object _lacat = new();
    private ulong _asteptat;
    private EroareProtocol? _inchisCu;

    /// <summary>Canal de primire pe directie; contorul asteptat incepe de la 0.</summary>
    public CanalPrimire(byte[] cheie, int directie) : this(cheie, directie, 0)
    {
    }

    /// <summary>Canal de primire pe directie; contorul asteptat incepe de la contorAsteptat.</summary>
    internal CanalPrimire(byte[] cheie, int directie, ulong contorAsteptat)
    {
        Cadre.VerificaDirectie(directie);
        _aes = Cadre.CreeazaAes(cheie);
        Directie = directie;
        _asteptat = contorAsteptat;
    }

    /// <summary>Daca un cadru eronat a inchis canalul.</summary>
    public bool Inchis { get { lock (_lacat) return _inchisCu is not null; } }

    /// <summary>Contorul pe care il va astepta urmatorul cadru.</summary>
    public ulong UrmatorulContor { get { lock (_lacat) return _asteptat; } }

    /// <summary>Deschide un cadru; primul esec inchide canalul si eroarea este aruncata mai departe, iar
    /// apelurile urmatoare arunca "canal-inchis" cu codul erorii initiale.</summary>
    public byte[] Decripteaza(ReadOnlySpan<byte> cadru)
    {
        lock (_lacat)
        {
            if (_inchisCu is not null) throw new EroareProtocol("canal-inchis", _inchisCu.Cod);
            try
            {
                var text = Cadre.Decripteaza(_aes, Directie, _asteptat, cadru);
                _asteptat++;
                return text;
            }
            catch (EroareProtocol ex)
            {
                _inchisCu = ex;
                throw;
            }
        }
    }

    /// <summary>Elibereaza obiectul AES.</summary>
    public void Dispose() => _aes.Dispose();
}
