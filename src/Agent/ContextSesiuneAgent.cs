using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Agent;

/// <summary>De unde vine o sesiune: biletul v1, cererea cu ID v2 sau biletul CRM v2.</summary>
public abstract record ContextSesiuneAgent(string Sid);

/// <summary>Sesiune v1: biletul verificat de <see cref="AgentControl"/>.</summary>
public sealed record ContextBiletV1(BiletDate Bilet) : ContextSesiuneAgent(Bilet.Sid);

/// <summary>Sesiune v2 dintr-o cerere cu ID; cu <paramref name="Acces"/>, fără acord, pe parolă.</summary>
public sealed record ContextCerereV2(CererePrimita Cerere, string IdPropriu, AccesParolaSesiune? Acces)
    : ContextSesiuneAgent(Cerere.Sid);

/// <summary>Sesiune v2 dintr-un bilet CRM: cheia tehnicianului din bilet ține locul cheilor solicitantului.</summary>
public sealed record ContextBiletV2(BiletDate Bilet, string IdPropriu) : ContextSesiuneAgent(Bilet.Sid);

/// <summary>Accesul cu parolă al sesiunii: sarea și iterațiile trimise solicitantului, și verificarea dovezii.</summary>
public sealed record AccesParolaSesiune(byte[] Sare, int Iteratii, IVerificareParola Verificare);
