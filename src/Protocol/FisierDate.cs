/*
 * Declares immutable records for file data chunks and offered files.
 */
namespace ClearViewer.Core.Protocol
{
    public sealed record FisierDate(int Index, uint Tid, long Offset, byte[] Date) : MesajInterior;

    public sealed record FisierOferit(string Nume, long Marime, bool Dosar = false);
}
