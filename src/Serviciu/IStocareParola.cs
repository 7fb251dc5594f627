/*
 * A read and write contract for stored password data, plus the possible outcomes of setting a
 * password.
 */
namespace ClearViewer.Core.Serviciu;

public interface IStocareParola
{
	DateParola Citeste();
	void Scrie(DateParola date);
}

public enum RezultatSetareParola
{
	Ok = 0,
	SesiuneActiva = 1,
	ParolaSlaba = 2,
}
