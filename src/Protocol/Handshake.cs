/*
 * Runs the ephemeral key handshake. The agent signs a transcript binding session, agent, token and
 * both public keys, and the other side verifies it against the agent's identity key. One ECDH
 * secret is then expanded by HKDF-SHA256 into two 32-byte keys, one per direction, that differ
 * only in the info label. DeschideCanale ties this together for a role: it wires send and receive
 * channels so that each side's send key is the other's receive key, and wipes the secret and the
 * derived key arrays before returning.
 */
namespace ClearViewer.Core.Protocol;

using System.Security.Cryptography;

/// <summary>
/// Handshake-ul de cheie efemeră (§3.2) și derivarea cheilor de sesiune (§3.3).
/// </summary>
public static class Handshake
{
    /// <summary>Eticheta transcriptului semnat de agent pentru cheia lui efemeră (§3.2).</summary>
    public const string EtichetaCheieAgent = "clearviewer v1 agent-efemer";

    /// <summary>Prefixul info HKDF (§3.3).</summary>
    public const string EtichetaHkdf = "clearviewer v1";

    /// <summary>
    /// Only the two direction constants from Cadre map to labels. Placing the label in the HKDF
    /// info is what makes the two derived keys differ.
    /// </summary>
    public static string EtichetaDirectie(int d) => d switch
    {
        Cadre.DirectieAgentSpreTehnician => "agent->tehnician",
        Cadre.DirectieTehnicianSpreAgent => "tehnician->agent",
        _ => throw new EroareProtocol("directie-invalida"),
    };

    private static void VerificaContext(ContextHandshake ctx)
    {
        Octeti.VerificaId(ctx.Sid, "sid");
        Octeti.VerificaId(ctx.AgentId, "agentId");
        // jti must have 1 to 64 characters.
        if (string.IsNullOrEmpty(ctx.Jti) || ctx.Jti.Length > 64)
            throw new EroareProtocol("camp-invalid", "jti");
        VerificaCheie(ctx.CheieTehnician, "cheieTehnician");
        VerificaCheie(ctx.CheieAgent, "cheieAgent");
    }

    private static void VerificaCheie(byte[] c, string nume)
    {
        // Each public key must be exactly Chei.LungimeCheiePublica bytes long and begin with 0x04,
        // the SEC1 prefix of an uncompressed point.
        if (c is null || c.Length != Chei.LungimeCheiePublica || c[0] != 0x04)
            throw new EroareProtocol("cheie-invalida", nume);
    }

    /// <summary>Transcriptul semnat de agent: ECDSA(H_agent, "clearviewer v1 agent-efemer" ‖ sid ‖ agentId ‖ jti ‖ cheieTehnician ‖ cheieAgent).</summary>
    public static byte[] TranscriptCheieAgent(ContextHandshake ctx)
    {
        // The context is validated first, so a malformed one throws before any signing or
        // verifying. Both sides must assemble the fields in this same order, or the signature
        // check fails.
        VerificaContext(ctx);
        return Octeti.CampuriLp(EtichetaCheieAgent, ctx.Sid, ctx.AgentId, ctx.Jti, ctx.CheieTehnician, ctx.CheieAgent);
    }

    public static byte[] SemneazaCheieAgent(ContextHandshake ctx, ECDsa identitate) =>
        Chei.Semneaza(identitate, TranscriptCheieAgent(ctx));

    /// <summary>Verifică ECDSA(H_agent, eticheta ‖ sid ‖ agentId ‖ jti ‖ cheieTehnician ‖ cheieAgent).</summary>
    public static void VerificaCheieAgent(ContextHandshake ctx, ReadOnlySpan<byte> semnatura, ECDsa identitatePublica)
    {
        // A bad signature throws "handshake-semnatura" instead of returning false.
        if (!Chei.VerificaSemnatura(identitatePublica, semnatura, TranscriptCheieAgent(ctx)))
            throw new EroareProtocol("handshake-semnatura");
    }

    public static void VerificaCheieAgent(ContextHandshake ctx, ReadOnlySpan<byte> semnatura, byte[] identitatePublicaRaw)
    {
        // The imported key is disposed when the method returns.
        using var k = Chei.ImportaEcdsaPublica(identitatePublicaRaw);
        VerificaCheieAgent(ctx, semnatura, k);
    }

    /// <summary>HKDF salt = sid (§3.3).</summary>
    public static byte[] SaltHkdf(string sid) => Octeti.Utf8(Octeti.VerificaId(sid, "sid"));

    /// <summary>okm_i = HKDF-SHA256(salt=sid ASCII, ikm=secret_ecdh(ECDH_i), info=("clearviewer v1" ‖ sid ‖ cheieTehnician ‖ cheieAgent ‖ agentId ‖ etichetaDirectie), len=32).</summary>
    public static byte[] InfoHkdf(ContextHandshake ctx, int directie)
    {
        // Only the two ids are checked here. The keys appear in a different position than in the
        // signed transcript.
        Octeti.VerificaId(ctx.Sid, "sid");
        Octeti.VerificaId(ctx.AgentId, "agentId");
        return Octeti.CampuriLp(EtichetaHkdf, ctx.Sid, ctx.CheieTehnician, ctx.CheieAgent, ctx.AgentId, EtichetaDirectie(directie));
    }

    /// <summary>Derivă K_agent-spre-tehnician și K_tehnician-spre-agent dintr-un secret ECDH brut.</summary>
    public static CheiSesiune DerivaCheiBrute(byte[] secret, ContextHandshake ctx)
    {
        // Both keys share the same secret and salt; only the info, through its direction label,
        // differs.
        var salt = SaltHkdf(ctx.Sid);
        return new CheiSesiune(
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, InfoHkdf(ctx, Cadre.DirectieAgentSpreTehnician)),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, InfoHkdf(ctx, Cadre.DirectieTehnicianSpreAgent)));
    }

    /// <summary>Deschide canalele de sesiune pentru rol.</summary>
    public static CanaleSesiune DeschideCanale(ECDiffieHellman cheiePrivataEcdh, ContextHandshake ctx, Rol rol)
    {
        // Each side combines its own private key with the other side's public key.
        var cealalta = rol == Rol.Agent ? ctx.CheieTehnician : ctx.CheieAgent;
        var secret = Chei.SecretEcdh(cheiePrivataEcdh, cealalta);
        CheiSesiune chei;
        try
        {
            chei = DerivaCheiBrute(secret, ctx);
        }
        finally
        {
            // The raw ECDH secret is wiped even when derivation throws.
            CryptographicOperations.ZeroMemory(secret);
        }
        try
        {
            return rol == Rol.Agent
                ? new CanaleSesiune
                {
                    Trimitere = new CanalTrimitere(chei.AgentSpreTehnician, Cadre.DirectieAgentSpreTehnician),
                    Primire = new CanalPrimire(chei.TehnicianSpreAgent, Cadre.DirectieTehnicianSpreAgent),
                }
                : new CanaleSesiune
                {
                    Trimitere = new CanalTrimitere(chei.TehnicianSpreAgent, Cadre.DirectieTehnicianSpreAgent),
                    Primire = new CanalPrimire(chei.AgentSpreTehnician, Cadre.DirectieAgentSpreTehnician),
                };
        }
        finally
        {
            // The key arrays are wiped once the channels exist, so the channel constructors must
            // not keep depending on these arrays.
            CryptographicOperations.ZeroMemory(chei.AgentSpreTehnician);
            CryptographicOperations.ZeroMemory(chei.TehnicianSpreAgent);
        }
    }
}
