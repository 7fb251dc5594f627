using System.Security.Cryptography;

namespace ClearViewer.Core.Protocol;

/// <summary>Datele de context ale negocierii: sesiunea, agentul, jetonul și cheile publice ale celor două capete.</summary>
public sealed record ContextHandshake(
    string Sid,
    string AgentId,
    string Jti,
    byte[] CheieTehnician,
    byte[] CheieAgent);

/// <summary>Cheile de sesiune, deja <b>separate pe direcții</b>. Nu există cheie comună.</summary>
public sealed record CheiSesiune(
    byte[] AgentSpreTehnician,
    byte[] TehnicianSpreAgent);
