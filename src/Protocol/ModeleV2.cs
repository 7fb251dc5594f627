namespace ClearViewer.Core.Protocol;

using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

/// <summary>Contextul provocării la releu v2.</summary>
public sealed record ContextProvocareV2(
    string Releu, string Nonce, byte[] Cheie, ScopConexiuneAgent Scop, string? Sid = null);

/// <summary>Parametrii comuni ai derivării cheilor de sesiune și a codului de verificare v2.</summary>
public sealed record ContextCheiV2(string Sid, string IdA, string IdB, byte[] TPub, byte[] APub);

/// <summary>Provocarea la releu: ECDSA peste transcriptul ei.</summary>
/// <remarks>
/// Verificarea se face cu cheia din provocare: <c>K_pub = provocarea.cheie</c>.
/// </remarks>
public static class ProvocareV2
{
    public const string Eticheta = "clearviewer v2 releu-provocare";

    /// <exception cref="EroareProtocol">Câmpul lipsește, formatul e greșit sau cheia nu e o cheie publică validă.</exception>
    public static byte[] Transcript(ContextProvocareV2 ctx)
    {
        if (string.IsNullOrEmpty(ctx.Releu) || ctx.Releu.Length > 253)
            throw new EroareProtocol("camp-invalid", "releu");
        var nonce = Octeti.DinB64u(ctx.Nonce);
        if (nonce.Length != Provocare.LungimeNonce)
            throw new EroareProtocol("camp-invalid", "nonce");
        Chei.VerificaRaw(ctx.Cheie);
        if (ctx.Scop == ScopConexiuneAgent.Date) Octeti.VerificaId(ctx.Sid, "sid");
        else if (ctx.Sid is not null) throw new EroareProtocol("camp-invalid", "sid");
        return Octeti.CampuriLp(Eticheta, ctx.Releu, nonce, ctx.Cheie, Provocare.TextScop(ctx.Scop), ctx.Sid ?? "");
    }

    public static byte[] Semneaza(ContextProvocareV2 ctx, ECDsa identitate) =>
        Chei.Semneaza(identitate, Transcript(ctx));

    /// <summary>Verifică cu <c>K_pub = provocarea.cheie</c>.</summary>
    public static bool Verifica(ContextProvocareV2 ctx, ReadOnlySpan<byte> semnatura)
    {
        try
        {
            var tr = Transcript(ctx);
            using var k = Chei.ImportaEcdsaPublica(ctx.Cheie);
            return Chei.VerificaSemnatura(k, semnatura, tr);
        }
        catch (EroareProtocol) { return false; }
    }
}

/// <summary>
/// Handshake-ul efemer v2: angajamentul țintei, transcripturile semnate de țintă și de solicitant, derivarea
/// cheilor de sesiune și a codului de verificare.
/// </summary>
public static class HandshakeV2
{
    public const string EtichetaAngajament = "clearviewer v2 angajament";
    public const string EtichetaEfemerTinta = "clearviewer v2 efemer-tinta";
    public const string EtichetaEfemerSolicitant = "clearviewer v2 efemer-solicitant";
    public const string EtichetaHkdf = "clearviewer v2";
    public const string EtichetaCod = "clearviewer v2 cod-verificare";
    public const string IdSolicitantBilet = "crm";

    public const int LungimeAngajament = 32;
    public const int LungimeDovadaParola = 32;

    public static string EtichetaDirectie(int d) => d switch
    {
        Cadre.DirectieAgentSpreTehnician => "tinta->solicitant",
        Cadre.DirectieTehnicianSpreAgent => "solicitant->tinta",
        _ => throw new EroareProtocol("directie-invalida"),
    };

    private static void Cheie(byte[] c, string nume)
    {
        if (c is null || c.Length != Chei.LungimeCheiePublica || c[0] != 0x04)
            throw new EroareProtocol("cheie-invalida", nume);
    }

    private static void IdPrezent(string id, string nume)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 64)
            throw new EroareProtocol("camp-invalid", nume);
    }

    /// <summary>Angajamentul tintei: SHA-256("clearviewer v2 angajament" ‖ T_pub) (§5.1).</summary>
    public static byte[] Angajament(byte[] tPub)
    {
        Cheie(tPub, "T_pub");
        return SHA256.HashData(Octeti.CampuriLp(EtichetaAngajament, tPub));
    }

    /// <summary>Compară în timp constant angajamentul primit cu cel calculat din <c>T_pub</c>.</summary>
    public static void VerificaAngajament(byte[] tPub, byte[] angajament)
    {
        if (angajament is null || angajament.Length != LungimeAngajament)
            throw new EroareProtocol("angajament");
        byte[] calculat;
        try { calculat = Angajament(tPub); }
        catch (EroareProtocol) { throw new EroareProtocol("angajament"); }
        if (!Octeti.EgaleTimpConstant(calculat, angajament))
            throw new EroareProtocol("angajament");
    }

    /// <summary>Transcriptul semnat de TINTĂ: "clearviewer v2 efemer-tinta" ‖ sid ‖ idA ‖ idB ‖ IA ‖ Angajament ‖ A_pub (§5.2).</summary>
    /// <param name="sid">Identificatorul sesiunii.</param>
    /// <param name="idA">Solicitantul, "crm".</param>
    /// <param name="idB">Identitatea tintei.</param>
    /// <param name="ia">IA = cheia publică de identitate a solicitantului.</param>
    /// <param name="angajament">Angajamentul tintei.</param>
    /// <param name="aPub">A_pub = cheia DH efemera a tintei.</param>
    public static byte[] TranscriptTinta(
        string sid, string idA, string idB, byte[] ia, byte[] angajament, byte[] aPub)
    {
        Octeti.VerificaId(sid, "sid");
        IdPrezent(idA, "idA");
        IdPrezent(idB, "idB");
        Cheie(ia, "IA");
        if (angajament is null || angajament.Length != LungimeAngajament)
            throw new EroareProtocol("camp-invalid", nameof(angajament));
        Cheie(aPub, "A_pub");
        return Octeti.CampuriLp(EtichetaEfemerTinta, sid, idA, idB, ia, angajament, aPub);
    }

    /// <summary>Transcriptul semnat de SOLICITANT: "clearviewer v2 efemer-solicitant" ‖ sid ‖ idA ‖ idB ‖ IB ‖ A_pub ‖ T_pub (§5.2).</summary>
    /// <param name="ib"><c>IB</c> — cheia publică de identitate a tintei.</param>
    public static byte[] TranscriptSolicitant(
        string sid, string idA, string idB, byte[] ib, byte[] aPub, byte[] tPub)
    {
        Octeti.VerificaId(sid, "sid");
        IdPrezent(idA, "idA");
        IdPrezent(idB, "idB");
        Cheie(ib, "IB");
        Cheie(aPub, "A_pub");
        Cheie(tPub, "T_pub");
        return Octeti.CampuriLp(EtichetaEfemerSolicitant, sid, idA, idB, ib, aPub, tPub);
    }

    /// <param name="identitateB">Cheia privată de identitate a tintei.</param>
    public static byte[] SemneazaTinta(
        string sid, string idA, string idB, byte[] ia, byte[] angajament, byte[] aPub,
        ECDsa identitateB) => Chei.Semneaza(identitateB, TranscriptTinta(sid, idA, idB, ia, angajament, aPub));

    /// <param name="identitateA">Cheia privată de identitate a solicitantului.</param>
    public static byte[] SemneazaSolicitant(
        string sid, string idA, string idB, byte[] ib, byte[] aPub, byte[] tPub,
        ECDsa identitateA) => Chei.Semneaza(identitateA, TranscriptSolicitant(sid, idA, idB, ib, aPub, tPub));

    /// <summary>Verifică semnătura TINTEI asupra transcriptului său, cu cheia de identitate <c>IB</c>.</summary>
    public static void VerificaTinta(
        string sid, string idA, string idB, byte[] ia, byte[] angajament, byte[] aPub,
        byte[] ib, ReadOnlySpan<byte> semnatura) => VerificaCu(ib, semnatura,
            () => TranscriptTinta(sid, idA, idB, ia, angajament, aPub));

    /// <summary>Verifică semnătura SOLICITANTULUI asupra transcriptului său, cu cheia de identitate <c>IA</c>.</summary>
    public static void VerificaSolicitant(
        string sid, string idA, string idB, byte[] ib, byte[] aPub, byte[] tPub,
        byte[] ia, ReadOnlySpan<byte> semnatura) => VerificaCu(ia, semnatura,
            () => TranscriptSolicitant(sid, idA, idB, ib, aPub, tPub));

    private static void VerificaCu(byte[] cheiePublica, ReadOnlySpan<byte> semnatura, Func<byte[]> transcript)
    {
        byte[] tr; ECDsa k;
        try { tr = transcript(); k = Chei.ImportaEcdsaPublica(cheiePublica); }
        catch (EroareProtocol) { throw new EroareProtocol("handshake-semnatura"); }
        using (k)
            if (!Chei.VerificaSemnatura(k, semnatura, tr))
                throw new EroareProtocol("handshake-semnatura");
    }

    private static void VerificaContext(ContextCheiV2 ctx)
    {
        Octeti.VerificaId(ctx.Sid, "sid");
        IdPrezent(ctx.IdA, "idA");
        IdPrezent(ctx.IdB, "idB");
        Cheie(ctx.TPub, "T_pub"); Cheie(ctx.APub, "A_pub");
    }

    /// <summary>info HKDF (§5.3): "clearviewer v2" ‖ sid ‖ T_pub ‖ A_pub ‖ idA ‖ idB ‖ etichetaDirectie.</summary>
    public static byte[] InfoHkdf(ContextCheiV2 ctx, int directie)
    {
        VerificaContext(ctx);
        return Octeti.CampuriLp(EtichetaHkdf, ctx.Sid, ctx.TPub, ctx.APub, ctx.IdA, ctx.IdB, EtichetaDirectie(directie));
    }

    public static byte[] InfoCod(ContextCheiV2 ctx)
    {
        VerificaContext(ctx);
        return Octeti.CampuriLp(EtichetaCod, ctx.Sid, ctx.TPub, ctx.APub, ctx.IdA, ctx.IdB);
    }

    /// <summary>Derivă cheile de sesiune pentru ambele direcții dintr-un secret ECDH brut (salt = sid).</summary>
    public static CheiSesiune DerivaCheiBrute(byte[] z, ContextCheiV2 ctx)
    {
        var salt = Handshake.SaltHkdf(ctx.Sid);
        return new CheiSesiune(
            HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32, salt, InfoHkdf(ctx, Cadre.DirectieAgentSpreTehnician)),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 32, salt, InfoHkdf(ctx, Cadre.DirectieTehnicianSpreAgent)));
    }

    public static byte[] OkmCod(byte[] z, ContextCheiV2 ctx) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, z, 4, Handshake.SaltHkdf(ctx.Sid), InfoCod(ctx));

    /// <summary>okm → cod: uint32 big-endian mod 10^6, zero-pad la 6 (§6.2).</summary>
    public static string CodVerificare(byte[] z, ContextCheiV2 ctx)
    {
        var okm = OkmCod(z, ctx);
        var valoare = BinaryPrimitives.ReadUInt32BigEndian(okm) % 1_000_000;
        return valoare.ToString("D6", CultureInfo.InvariantCulture);
    }

    public static string CodVerificare(ECDiffieHellman cheiePrivata, byte[] cealalta, ContextCheiV2 ctx)
    {
        var secret = Chei.SecretEcdh(cheiePrivata, cealalta);
        try { return CodVerificare(secret, ctx); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>Afișează un cod de 6 cifre în formatul „3 3”; orice altceva rămâne neschimbat.</summary>
    public static string FormateazaCod(string cod) => cod is { Length: 6 } && cod.All(char.IsAsciiDigit)
        ? $"{cod[..3]} {cod[3..]}"
        : cod ?? "";

    /// <summary>Deschide canalele de sesiune pentru rol și calculează codul de verificare.</summary>
    public static CanaleSesiune DeschideCanale(ECDiffieHellman cheiePrivataEcdh, ContextCheiV2 ctx, Rol rol, out string cod)
    {
        VerificaContext(ctx);
        var cealalta = rol == Rol.Agent ? ctx.TPub : ctx.APub;
        var secret = Chei.SecretEcdh(cheiePrivataEcdh, cealalta);
        CheiSesiune chei;
        try { chei = DerivaCheiBrute(secret, ctx); cod = CodVerificare(secret, ctx); }
        finally { CryptographicOperations.ZeroMemory(secret); }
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
            CryptographicOperations.ZeroMemory(chei.AgentSpreTehnician);
            CryptographicOperations.ZeroMemory(chei.TehnicianSpreAgent);
        }
    }

}
