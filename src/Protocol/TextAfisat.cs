namespace ClearViewer.Core.Protocol;

/// <summary>Text arătat utilizatorului: fără caractere de control și fără cele care schimbă
/// direcția textului (un nume nu poate ascunde o extensie sau rescrie ce se vede).</summary>
public static class TextAfisat
{
    private static bool Interzis(char c) =>
        char.IsControl(c) || c is '\u061C' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');

    public static bool EAfisabil(string s) => !s.Any(Interzis);

    public static string Curata(string s) => new(s.Where(c => !Interzis(c)).ToArray());
}
