/*
 * Validates, imports, exports and fingerprints P-256 public keys, and wraps ECDSA signing and ECDH
 * agreement around them. Raw 65-byte points go through VerificaRaw for shape and PeCurba for curve
 * membership inside ParametriPublici before any platform import, so both raw-point import paths
 * reject off-curve input with EroareProtocol. SPKI input relies on the platform parser plus length
 * and key-size checks. JWK paths check only field lengths. Raw and SPKI forms convert both ways
 * through a temporary ECDsa instance.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace ClearViewer.Core.Protocol;

/// <summary>
/// Tot ce e asimetric: P-256 (spec 05, 06): chei semnatura ECDSA <c>p256</c>, chei de schimb
/// efemere ECDH. Cheile sunt punct necomprimat <c>04||X||Y</c> de 65 de octeti; privata e 32.
/// </summary>
public static class Chei
{
    /// <summary>
    /// Uncompressed point length: one 0x04 prefix byte plus two 32-byte coordinates.
    /// </summary>
    public const int LungimeCheiePublica = 65;
    /// <summary>
    /// Fixed-field r||s signature size (two 32-byte integers), the format used by Semneaza and
    /// VerificaSemnatura.
    /// </summary>
    public const int LungimeSemnatura = 64;

    // Amprenta: 6 caractere Crockford din primii 30 de biti ai SHA-256(raw) (spec 06).
    private const string Base32Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // Punctul e parsat cu BigIntegers si validat pe curba (Y² ≡ X³ − 3X + B mod p) inainte de
    // ImportParameters.
    private static readonly ECCurve Curba = ECCurve.NamedCurves.nistP256;
    private static readonly BigInteger P256P = BigInteger.Parse("0ffffffff00000001000000000000000000000000ffffffffffffffffffffffff", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    private static readonly BigInteger P256B = BigInteger.Parse("05ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b", NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    public static void VerificaRaw(ReadOnlySpan<byte> raw)
    {
        // Checks only the length and the prefix byte; curve membership is left to PeCurba.
        if (raw.Length != LungimeCheiePublica || raw[0] != 0x04)
            throw new EroareProtocol("cheie-invalida", "se asteapta punct P-256 necomprimat de 65 de octeti");
    }

    /// <summary>Y² = X³ − 3X + B mod p, 0 ≤ X,Y &lt; p.</summary>
    public static bool PeCurba(ReadOnlySpan<byte> raw)
    {
        if (raw.Length != LungimeCheiePublica || raw[0] != 0x04) return false;
        BigInteger x = new(raw.Slice(1, 32), isUnsigned: true, isBigEndian: true);
        BigInteger y = new(raw.Slice(33, 32), isUnsigned: true, isBigEndian: true);
        // Coordinates at or above the modulus are rejected, so a point cannot pass with an
        // unreduced encoding.
        if (x >= P256P || y >= P256P) return false;
        BigInteger lhs = BigInteger.ModPow(y, 2, P256P);
        // The C# remainder keeps the sign of the dividend, and subtracting 3x can make the sum
        // negative; adding the modulus and reducing again brings it into 0..p-1. For x = 0 this
        // yields B mod p.
        BigInteger rhs = ((BigInteger.ModPow(x, 3, P256P) - 3 * x + P256B) % P256P + P256P) % P256P;
        return lhs == rhs;
    }

    private static ECParameters ParametriPublici(ReadOnlySpan<byte> raw)
    {
        VerificaRaw(raw);
        // Any failure here surfaces as EroareProtocol with code cheie-invalida before the platform
        // sees the point.
        if (!PeCurba(raw)) throw new EroareProtocol("cheie-invalida", "punctul nu e pe curba P-256");
        return new ECParameters
        {
            Curve = Curba,
            Q = new ECPoint { X = raw.Slice(1, 32).ToArray(), Y = raw.Slice(33, 32).ToArray() },
        };
    }

    public static ECDsa GenereazaEcdsa() => ECDsa.Create(Curba);

    public static ECDiffieHellman GenereazaEcdhEfemer() => ECDiffieHellman.Create(Curba);

    public static ECDsa ImportaEcdsaPublica(ReadOnlySpan<byte> raw)
    {
        ECParameters parametri = ParametriPublici(raw);
        ECDsa k = ECDsa.Create();
        // The instance is disposed on import failure, so only a successfully imported key reaches
        // the caller.
        try { k.ImportParameters(parametri); return k; }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        { k.Dispose(); throw new EroareProtocol("cheie-invalida", "punct ECDSA respins"); }
    }

    /// <summary>SubjectPublicKeyInfo DER ECDSA de 256 de biti.</summary>
    public static ECDsa ImportaEcdsaPublicaSpki(ReadOnlySpan<byte> spki)
    {
        ECDsa k = ECDsa.Create();
        try
        {
            k.ImportSubjectPublicKeyInfo(spki, out int citit);
            // Rejects trailing bytes after the DER structure, using the count the platform reports
            // as consumed.
            if (citit != spki.Length)
                throw new CryptographicException("octeti in plus");
            // Key size is checked after import because the SPKI may name any curve the platform
            // accepts.
            if (k.KeySize != 256)
                throw new CryptographicException("alta curba");
            return k;
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        { k.Dispose(); throw new EroareProtocol("cheie-invalida", "SPKI ECDSA respins"); }
    }

    public static ECDiffieHellman ImportaEcdhPublica(ReadOnlySpan<byte> raw)
    {
        ECParameters parametri = ParametriPublici(raw);
        // No dispose is needed here: if Create throws, no instance was returned.
        try { return ECDiffieHellman.Create(parametri); }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        { throw new EroareProtocol("cheie-invalida", "punct ECDH respins"); }
    }

    private static ECParameters ParametriPrivati(JwkP256 jwk)
    {
        // A private key needs d; X and Y are also decoded for the public point.
        if (jwk.D is null) throw new EroareProtocol("cheie-invalida", "JWK fara d");
        byte[] x = Octeti.DinB64u(jwk.X), y = Octeti.DinB64u(jwk.Y), d = Octeti.DinB64u(jwk.D);
        // All three decoded values must be exactly 32 bytes; unlike the raw public path, no curve
        // check is done here.
        if (x.Length != 32 || y.Length != 32 || d.Length != 32) throw new EroareProtocol("cheie-invalida", null);
        return new ECParameters { Curve = Curba, D = d, Q = new ECPoint { X = x, Y = y } };
    }

    public static ECDsa ImportaEcdsaPrivataJwk(JwkP256 jwk)
    {
        ECDsa k = ECDsa.Create();
        // The bare catch disposes the instance, then rethrows the original exception, including
        // EroareProtocol from ParametriPrivati.
        try { k.ImportParameters(ParametriPrivati(jwk)); return k; }
        catch { k.Dispose(); throw; }
    }

    public static ECDiffieHellman ImportaEcdhPrivataJwk(JwkP256 jwk)
        => ECDiffieHellman.Create(ParametriPrivati(jwk));

    /// <summary>Punctul necomprimat 04||X||Y din parametrii unei chei publice.</summary>
    public static byte[] RawDinParametri(ECParameters p)
    {
        // Coordinates shorter than 32 bytes are rejected rather than padded.
        if (p.Q.X is null || p.Q.Y is null || p.Q.X.Length != 32 || p.Q.Y.Length != 32)
            throw new EroareProtocol("cheie-invalida", null);
        return Octeti.Concat([0x04], p.Q.X, p.Q.Y);
    }

    public static byte[] ExportaPublicaRaw(ECDsa k) => RawDinParametri(k.ExportParameters(false));

    public static byte[] ExportaPublicaRaw(ECDiffieHellman k) => RawDinParametri(k.ExportParameters(false));

    /// <summary>Punctul necomprimat 04||X||Y dintr-un JWK EC doar public; verifica doar lungimile (X,Y 32 octeti).</summary>
    public static byte[] PublicaRawDinJwk(JwkP256 jwk)
    {
        byte[] x = Octeti.DinB64u(jwk.X), y = Octeti.DinB64u(jwk.Y);
        if (x.Length != 32 || y.Length != 32) throw new EroareProtocol("cheie-invalida", null);
        // The result is not checked against the curve; importing it later through
        // ImportaEcdsaPublica or ImportaEcdhPublica applies that check.
        return Octeti.Concat([0x04], x, y);
    }

    /// <summary>raw -> SubjectPublicKeyInfo SPKI DER (aceleasi 65 de octeti, alt chenar).</summary>
    public static byte[] SpkiDinRaw(ReadOnlySpan<byte> raw)
    {
        using ECDsa k = ImportaEcdsaPublica(raw);
        // The import validates the point first, so an off-curve raw point throws instead of
        // producing SPKI.
        return k.ExportSubjectPublicKeyInfo();
    }

    /// <summary>SPKI -> raw 04||X||Y.</summary>
    public static byte[] RawDinSpki(ReadOnlySpan<byte> spki)
    {
        using ECDsa k = ImportaEcdsaPublicaSpki(spki);
        return ExportaPublicaRaw(k);
    }

    public static string Amprenta(ReadOnlySpan<byte> raw)
    {
        VerificaRaw(raw);
        // Full fingerprint: the hex of SHA-256 over all 65 raw bytes, prefix included.
        return Octeti.Hex(SHA256.HashData(raw));
    }

    public static string AmprentaScurta(ReadOnlySpan<byte> raw)
    {
        VerificaRaw(raw);
        byte[] h = SHA256.HashData(raw);
        // Packs the top 30 bits of the hash: byte 0 fills bits 29..22, byte 1 bits 21..14, byte 2
        // bits 13..6, and the top six bits of byte 3 fill bits 5..0.
        uint valoare = ((uint)h[0] << 22) | ((uint)h[1] << 14) | ((uint)h[2] << 6) | ((uint)h[3] >> 2);
        Span<char> c = stackalloc char[6];
        // Emits six 5-bit groups from the most significant down, so c[0] takes bits 29..25. If the
        // hash starts FF FF FF FF, the value is 2^30 - 1 and every group is 31, giving ZZZZZZ.
        for (int i = 5; i >= 0; i--) { c[5 - i] = Base32Crockford[(int)(valoare >> (i * 5)) & 31]; }
        return new string(c);
    }

    /// <summary>
    /// Copies the span to an array for SignData; the output is the 64-byte r||s form, not DER.
    /// </summary>
    public static byte[] Semneaza(ECDsa cheiePrivata, ReadOnlySpan<byte> date)
        => cheiePrivata.SignData(date.ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static bool VerificaSemnatura(ECDsa cheiePublica, ReadOnlySpan<byte> semnatura, ReadOnlySpan<byte> date)
    {
        // A wrong-length signature returns false instead of reaching the platform verifier, and a
        // CryptographicException is also mapped to false.
        if (semnatura.Length != LungimeSemnatura) return false;
        try { return cheiePublica.VerifyData(date, semnatura, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation); }
        catch (CryptographicException) { return false; }
    }

    public static byte[] SecretEcdh(ECDiffieHellman cheiePrivata, ReadOnlySpan<byte> publicaCealaltaRaw)
    {
        using ECDiffieHellman parteCealalta = ImportaEcdhPublica(publicaCealaltaRaw);
        using ECDiffieHellmanPublicKey cheiePublica = parteCealalta.PublicKey;
        // The peer point is validated on import before the agreement, and the using declarations
        // dispose both temporary objects.
        return cheiePrivata.DeriveRawSecretAgreement(cheiePublica);
    }
}
