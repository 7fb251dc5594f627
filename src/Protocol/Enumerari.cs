/*
 * Protocol message enums, each with explicit numeric values starting at zero. This keeps encoded
 * values stable.
 */
namespace ClearViewer.Core.Protocol;

public enum ActiuneMouse
{
	Miscare = 0,
	Apasare = 1,
	Eliberare = 2,
	Rotita = 3,
	RotitaOrizontala = 4,
}

public enum ButonMouse
{
	Stanga = 0,
	Dreapta = 1,
	Mijloc = 2,
	X1 = 3,
	X2 = 4,
}

public enum DrepturiSesiune
{
	Control = 0,
	Vizualizare = 1,
}

public enum Expeditor
{
	Agent = 0,
	Tehnician = 1,
}

/// <summary>
/// The numbering is the reverse of Expeditor: here Tehnician is 0 and Agent is 1. Casting between
/// the two enums by number would swap the sides.
/// </summary>
public enum Rol
{
	Tehnician = 0,
	Agent = 1,
}

public enum ScopConexiuneAgent
{
	Control = 0,
	Date = 1,
}

public enum TipSesiune
{
	Cerere = 0,
	Rapid = 1,
	Direct = 2,
}
