using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ClearViewer.Core.Protocol;

/// <summary>Dovada parolei de acces. Cheia se derivă LOCAL din parolă și nu
/// apare în niciun cadru; dovada primită se verifică în timp constant.</summary>
public static class ParolaAcces
{
    /// <summary>Eticheta de domeniu a mesajului dovezii.</summary>
    public const string Eticheta = "clearviewer v5 parola";
    public const int LungimeCheie = 32;
    public const int LungimeSare = 16;
    /// <summary>Iterațiunile implicite ale derivării.</summary>
    public const int IteratiiImplicite = 600_000;
    /// <summary>Validarea parolei e a PRODUSULUI (UX), deasupra protocolului.</summary>
    public const int LungimeMinima = 10;
    /// <summary>Lungimea maximă a parolei.</summary>
    public const int LungimeMaxima = 128;
    /// <summary>Combinațiile evidente: validarea produsului le respinge înainte
    /// să ajungă la agent.</summary>
    private static readonly string[] Evidente =
    [
        "1234567890", "12345678901", "123456789012", "0123456789", "0987654321",
        "1111111111", "parola1234", "parola12345", "password12", "password123",
        "parolamea1", "clearviewer", "clearviewer1", "qwertyuiop", "asdfghjkl1",
        "administrator", "admin12345", "quarobex123", "abcdefghij", "abc1234567",
    ];

    /// <summary>Cheia: PBKDF2-HMAC-SHA256 peste parola normalizată NFC, 32 de octeți.</summary>
    public static byte[] Cheie(string parola, byte[] sare, int iteratii)
    {
        if (string.IsNullOrEmpty(parola)) throw new EroareProtocol("camp-invalid", "parola");
        if (sare is null || sare.Length == 0) throw new EroareProtocol("camp-invalid", "sare");
        if (iteratii < 1) throw new EroareProtocol("camp-invalid", "iteratii");
        byte[] parolaUtf8 = Encoding.UTF8.GetBytes(parola.Normalize(NormalizationForm.FormC));
        try { return Rfc2898DeriveBytes.Pbkdf2(parolaUtf8, sare, iteratii, HashAlgorithmName.SHA256, LungimeCheie); }
        finally { CryptographicOperations.ZeroMemory(parolaUtf8); }
    }

    /// <summary>Mesajul dovezii: eticheta, identificatorii și cele patru chei publice.</summary>
    public static byte[] Mesaj(string sid, string idA, string idB, byte[] ia, byte[] ib, byte[] tPub, byte[] aPub)
    {
        Octeti.VerificaId(sid, "sid");
        if (!IdInstanta.EId(idA)) throw new EroareProtocol("id-invalid", "idA");
        if (!IdInstanta.EId(idB)) throw new EroareProtocol("id-invalid", "idB");
        foreach ((byte[] c, string etic) in new[] { (ia, "IA"), (ib, "IB"), (tPub, "T_pub"), (aPub, "A_pub") })
            if (c is null || c.Length != Chei.LungimeCheiePublica || c[0] != 0x04) throw new EroareProtocol("cheie-invalida", etic);
        return Octeti.CampuriLp(Eticheta, sid, idA, idB, ia, ib, tPub, aPub);
    }

    /// <summary>Dovada: HMAC-SHA256(cheie, mesaj).</summary>
    public static byte[] Dovada(byte[] cheie, byte[] mesaj)
    {
        if (cheie is null || cheie.Length != LungimeCheie) throw new EroareProtocol("camp-invalid", "cheie");
        return HMACSHA256.HashData(cheie, mesaj);
    }

    /// <summary>Dovada primită e VERIFICATĂ, nu decodată: dovada recalculată
    /// e comparată în timp constant.</summary>
    public static bool Verifica(byte[] cheie, byte[] mesaj, ReadOnlySpan<byte> dovada)
    {
        if (dovada.Length != LungimeCheie) return false;
        byte[] recalculat = Dovada(cheie, mesaj);
        try { return CryptographicOperations.FixedTimeEquals(recalculat, dovada); }
        finally { CryptographicOperations.ZeroMemory(recalculat); }
    }

    /// <summary>Motivul pentru care o parolă e respinsă de PRODUS, sau null.</summary>
    public static string? MotivParolaSlaba(string parola, string idCalculator)
    {
        if (string.IsNullOrEmpty(parola) || parola.Length < LungimeMinima)
            return $"Parola trebuie să aibă cel puțin {LungimeMinima} caractere.";
        if (parola.Length > LungimeMaxima)
            return $"Parola poate avea cel mult {LungimeMaxima} de caractere.";
        string curata = parola.Trim().ToLowerInvariant();
        if (Evidente.Contains(curata)) return "Parola este prea ușor de ghicit.";
        if (curata.Distinct().Count() <= 2) return "Parola este prea ușor de ghicit.";
        string cifre = new(parola.Where(char.IsAsciiDigit).ToArray());
        if (!string.IsNullOrEmpty(idCalculator)
            && (cifre.Contains(idCalculator) || curata.Replace(" ", "").Contains(idCalculator)))
            return "Parola nu poate conține ID-ul calculatorului.";
        return null;
    }
}
