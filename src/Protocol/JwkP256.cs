namespace ClearViewer.Core.Protocol;

/// <summary>Cheie P-256 in forma JWK.</summary>
/// <param name="X">Coordonata X, base64url.</param>
/// <param name="Y">Coordonata Y, base64url.</param>
/// <param name="D">Scalarul privat, base64url; null pe cheile publice.</param>
public sealed record JwkP256(string X, string Y, string? D = null);
