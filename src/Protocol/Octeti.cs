/*
 * Byte-level helpers for the protocol code: unpadded base64url and its strict inverse, strict
 * UTF-8 in both directions, length-prefixed fields, concatenation, random bytes, constant-time
 * comparison and big-endian integers. Bad input to the decoders and the ID check surfaces as
 * EroareProtocol with a short code (b64u-invalid, utf8-invalid, camp-invalid), so callers report
 * it the same way.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ClearViewer.Core.Protocol;

/// <summary>Utilitare pe octeți: base64url, UTF-8 strict, câmpuri cu prefix de lungime,
/// întregi big-endian și sintaxa identificatorilor (sid, agentId).</summary>
public static partial class Octeti
{
    /// <summary>
    /// No byte-order mark is written, and throwOnInvalid makes invalid bytes throw instead of
    /// becoming U+FFFD; DinUtf8 maps that exception to utf8-invalid.
    /// </summary>
    private static readonly UTF8Encoding Utf8Strict = new(false, true);

    /// <summary>
    /// \z anchors at the true end of the string, so a trailing newline cannot pass the way it could
    /// with $.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}\\z")]
    private static partial Regex RegexId();

    /// <summary>
    /// The empty string matches, and DinB64u decodes it to an empty array.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]*\\z")]
    private static partial Regex RegexB64u();

    /// <summary>Base64url fără padding.</summary>
    public static string B64u(ReadOnlySpan<byte> date) =>
        Convert.ToBase64String(date).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Invers; orice caracter străin, padding sau lungime imposibilă aruncă.</summary>
    public static byte[] DinB64u(string s)
    {
        // A length of 1 mod 4 cannot come from whole bytes: one byte gives 2 characters, two give
        // 3, three give 4.
        if (s is null || s.Length % 4 == 1 || !RegexB64u().IsMatch(s))
            throw new EroareProtocol("b64u-invalid");
        // Padding is restored as (4 - length % 4) % 4 '=' signs, e.g. length 6 gets 2 and length 8
        // gets none.
        var b = Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4));
        // Re-encoding rejects forms whose unused low bits are not zero: "AB" and "AA" both decode
        // to one zero byte, but only "AA" round-trips, so each byte string has exactly one
        // accepted text.
        if (B64u(b) != s) throw new EroareProtocol("b64u-invalid", "forma necanonica");
        return b;
    }

    public static byte[] Utf8(string s) => Utf8Strict.GetBytes(s);

    public static string DinUtf8(ReadOnlySpan<byte> b)
    {
        try { return Utf8Strict.GetString(b); }
        catch (DecoderFallbackException) { throw new EroareProtocol("utf8-invalid"); }
    }

    /// <summary>Câmpurile unui transcript semnat, info HKDF sau hash de ID: fiecare câmp (șir ca
    /// UTF-8 sau octeți) precedat de lungimea lui pe 4 octeți big-endian.</summary>
    public static byte[] CampuriLp(params object[] campuri)
    {
        // Each field is written as a 4-byte big-endian length and then its bytes; ("ab", [1])
        // gives 00 00 00 02 61 62 00 00 00 01 01, so ("a","bc") and ("ab","c") never collide.
        using var ms = new MemoryStream();
        var lungime = new byte[4];
        foreach (var c in campuri)
        {
            // Strings go through strict UTF-8, so the prefix counts bytes, not chars; null or any
            // other type throws ArgumentException.
            var b = c switch
            {
                string s => Utf8(s),
                byte[] o => o,
                _ => throw new ArgumentException("camp nesuportat: " + c?.GetType().Name),
            };
            BinaryPrimitives.WriteUInt32BigEndian(lungime, (uint)b.Length);
            ms.Write(lungime);
            ms.Write(b);
        }
        return ms.ToArray();
    }

    public static byte[] Concat(params byte[][] parti)
    {
        // The total size is summed first so the result is allocated once; the parts are copied in
        // argument order.
        var rez = new byte[parti.Sum(p => p.Length)];
        var poz = 0;
        foreach (var p in parti) { p.CopyTo(rez, poz); poz += p.Length; }
        return rez;
    }

    public static string Hex(ReadOnlySpan<byte> date) => Convert.ToHexStringLower(date);

    public static byte[] Aleator(int n) => RandomNumberGenerator.GetBytes(n);

    /// <summary>Sintaxa sid-ului și a agentId-ului: 1–64 caractere base64url (un ID v2 de 9 cifre trece).</summary>
    public static bool EId(string? id) => id is not null && RegexId().IsMatch(id);

    /// <summary>
    /// Returns the id unchanged, so it can be used inline; an invalid id throws camp-invalid with
    /// the field name as detail.
    /// </summary>
    public static string VerificaId(string? id, string camp) =>
        EId(id) ? id! : throw new EroareProtocol("camp-invalid", camp);

    /// <summary>
    /// The time taken does not depend on where the bytes first differ; spans of different lengths
    /// give false.
    /// </summary>
    public static bool EgaleTimpConstant(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) =>
        CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>
    /// The writers truncate through the cast, so 70000 is stored as 4464 in 16 bits; the array must
    /// hold offset plus the value's size.
    /// </summary>
    public static void ScrieU16(byte[] b, int offset, int v) => BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(offset), (ushort)v);
    public static void ScrieI16(byte[] b, int offset, int v) => BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(offset), (short)v);
    public static void ScrieU32(byte[] b, int offset, uint v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(offset), v);
    public static void ScrieU64(byte[] b, int offset, ulong v) => BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(offset), v);

    /// <summary>
    /// The 16-bit readers widen to int: the unsigned one gives 0..65535, the signed one
    /// -32768..32767.
    /// </summary>
    public static int CitesteU16(ReadOnlySpan<byte> b, int offset) => BinaryPrimitives.ReadUInt16BigEndian(b[offset..]);
    public static int CitesteI16(ReadOnlySpan<byte> b, int offset) => BinaryPrimitives.ReadInt16BigEndian(b[offset..]);
    public static uint CitesteU32(ReadOnlySpan<byte> b, int offset) => BinaryPrimitives.ReadUInt32BigEndian(b[offset..]);
    public static ulong CitesteU64(ReadOnlySpan<byte> b, int offset) => BinaryPrimitives.ReadUInt64BigEndian(b[offset..]);
}
