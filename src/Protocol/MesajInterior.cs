/*
 * Decoded, validated protocol messages share the MesajInterior base: screen tiles with a frame
 * number, format and raw bytes, cursor position and shape, and mouse events with coordinates and a
 * delta.
 */
namespace ClearViewer.Core.Protocol
{
    /// <summary>
    /// Baza mesajelor de protocol decodate si validate.
    /// </summary>
    public abstract record MesajInterior;

    public sealed record Placa(int Ecran, bool SfarsitCadru, bool Cheie, int Format,
        uint Cadru, int X, int Y, int W, int H, byte[] Date) : MesajInterior;
    public sealed record CursorPozitie(int Ecran, bool Vizibil, int X, int Y) : MesajInterior;
    public sealed record CursorForma(int HotX, int HotY, uint IdForma, byte[] Png) : MesajInterior;
    public sealed record Mouse(int Ecran, ActiuneMouse Actiune, ButonMouse Buton,
        int X, int Y, int Delta) : MesajInterior;
}
