/*
 * Result and state enums with explicit values, so the numbers stay fixed even if the members are
 * reordered.
 */
namespace ClearViewer.Core.Agent;

public enum RaspunsConsimtamant
{
	Control = 0,
	Vizualizare = 1,
	Refuz = 2,
	Timeout = 3,
}

public enum RezultatParola
{
	Ok = 0,
	Gresita = 1,
	Blocat = 2,
	Indisponibil = 3,
}

public enum StareInstanta
{
	SeConecteaza = 0,
	Conectat = 1,
	Deconectat = 2,
}
