/*
 * A file-receiving contract: Decide returns a decision for each offer, and Terminat later reports
 * the folder and final paths. StareTransfer lists the transfer states.
 */
namespace ClearViewer.Core.Transfer;

public interface IPrimireFisiere
{
	DecizieOferta Decide(OfertaPrimita oferta);
	void Terminat(OfertaPrimita oferta, string dosar, IReadOnlyList<string> caiFinale);
}

public enum StareTransfer
{
	Oferit = 0,
	InCurs = 1,
	Gata = 2,
	Refuzat = 3,
	Anulat = 4,
	Eroare = 5,
}
