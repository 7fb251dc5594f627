namespace ClearViewer.Core.Agent;

/// <summary>Placă capturată: poziție, dimensiuni și imaginea JPEG.</summary>
public sealed record PlacaCapturata(int X, int Y, int W, int H, byte[] Jpeg);
