namespace ClearViewer.Core.Protocol;

/// <summary>Eroare de protocol: un cod scurt, stabil, si un detaliu optional pentru jurnal.</summary>
public sealed class EroareProtocol : Exception
{
    public string Cod { get; }

    public EroareProtocol(string cod, string? detaliu = null)
        : base(detaliu is null ? cod : cod + ": " + detaliu)
    {
        Cod = cod;
    }
}
