namespace ClearViewer.Core.Protocol;

using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>Identificatorul de 9 cifre al instanței, derivat din cheia publică.</summary>
/// <remarks>
/// id = SHA-256("clearviewer v2 id" ‖ raw65 ‖ [i]) → BE64 → 100000000 + (% 900000000), cu i = 0..15 la coliziune.
/// </remarks>
public static partial class IdInstanta
{
    public const string EtichetaId = "clearviewer v2 id";
    public const int IncercariMax = 16;
    public const int Lungime = 9;

    private const ulong Baza = 100_000_000UL;
    private const ulong Spatiu = 900_000_000UL;

    [GeneratedRegex(@"^[1-9][0-9]{8}\z")]
    public static partial Regex RegexCvId();

    public static bool EId(string? id) => id is not null && RegexCvId().IsMatch(id);

    /// <summary>Candidatul cu numărul <paramref name="i"/> pentru cheia publică SEC1 (65 octeți).</summary>
    /// <exception cref="EroareProtocol">Cheie invalidă sau <paramref name="i"/> în afara intervalului.</exception>
    public static string DerivaIdCandidat(ReadOnlySpan<byte> raw, int i)
    {
        Chei.VerificaRaw(raw);
        if (i < 0 || i >= IncercariMax)
            throw new EroareProtocol("camp-invalid", "i");
        var hash = SHA256.HashData(Octeti.CampuriLp(EtichetaId, raw.ToArray(), new byte[] { (byte)i }));
        var valoare = BinaryPrimitives.ReadUInt64BigEndian(hash);
        return (Baza + valoare % Spatiu).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Primul candidat liber sau deja deținut de aceeași cheie. <paramref name="ocupat"/> întoarce amprenta
    /// cheii care deține id-ul, sau null dacă e liber.
    /// </summary>
    public static (string, int)? AtribuieId(ReadOnlySpan<byte> raw, Func<string, string?> ocupat)
    {
        var amprenta = Chei.Amprenta(raw);
        for (int i = 0; i < IncercariMax; i++)
        {
            var candidat = DerivaIdCandidat(raw, i);
            var detinator = ocupat(candidat);
            if (detinator is null || detinator == amprenta)
                return (candidat, i);
        }
        return null;
    }

    /// <summary>Verifică dacă id-ul este unul dintre candidații cheii.</summary>
    public static bool VerificaIdCheie(string id, ReadOnlySpan<byte> raw)
    {
        if (!EId(id) || raw.Length != Chei.LungimeCheiePublica || raw[0] != 0x04)
            return false;
        for (int i = 0; i < IncercariMax; i++)
            if (DerivaIdCandidat(raw, i) == id)
                return true;
        return false;
    }

    /// <summary>Elimină separatorii (spațiu, tab, cratimă, punct, spațiu neseparabil) și validează id-ul.</summary>
    public static string NormalizeazaId(string? text)
    {
        var id = new string((text ?? "").Where(c => c is not ('\t' or ' ' or '-' or '.' or '\u00A0')).ToArray());
        if (!EId(id))
            throw new EroareProtocol("id-invalid");
        return id;
    }

    public static bool IncearcaNormalizare(string? text, out string id)
    {
        try
        {
            id = NormalizeazaId(text);
            return true;
        }
        catch (EroareProtocol)
        {
            id = "";
            return false;
        }
    }

    /// <summary>Afișează id-ul în formatul „3 3 3”; orice altceva rămâne neschimbat.</summary>
    public static string FormateazaId(string? id)
    {
        if (!EId(id))
            return id ?? "";
        return $"{id![..3]} {id[3..6]} {id[6..]}";
    }
}
