using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Transfer;

/// <summary>Sursă de fișier pentru un transfer de ieșire: nume, cale și dimensiune.</summary>
public sealed record SursaFisier(string Nume, string Cale, long Marime, bool Dosar = false);

/// <summary>
/// Starea unui transfer, afișată în ferestrele de progres.
/// </summary>
public sealed record InfoTransfer(uint Tid, bool Iesire, string Scop,
    IReadOnlyList<FisierOferit> Lista, long Total, long Curent,
    StareTransfer Stare, string Motiv = null, string Dosar = null,
    IReadOnlyList<string> CaiFinale = null)
{
    public bool Final => Stare is not (StareTransfer.Oferit or StareTransfer.InCurs);
    public int Procent =>
        Total > 0 ? (int)Math.Min(100, Curent * 100 / Total) : (Final ? 100 : 0);
    public int Fisiere => Lista.Count(f => !f.Dosar);
}
