using System.Security.Cryptography;

namespace ClearViewer.Core.Protocol;

/// <summary>Cadrele de transport criptate cu AES-256-GCM; antetul fiecarui cadru este folosit ca AAD.</summary>
public static class Cadre
{
    /// <summary>Versiunea antetului.</summary>
    public const int VersiuneProtocol = 1;
    /// <summary>Tip cadru criptat (singurul definit).</summary>
    public const byte TipCadruCriptat = 1;
    /// <summary>Lungimea antetului (versiune + tip + contor).</summary>
    public const int LungimeAntet = 2 + 8;
    /// <summary>Lungimea tag-ului GCM (16 octeti).</summary>
    public const int LungimeTag = 16;
    /// <summary>Dimensiunea maxima a textului unui cadru.</summary>
    public const int TextMaxim = 1_048_576;
    /// <summary>Dimensiunea maxima a unui cadru intreg.</summary>
    public const int CadruMaxim = LungimeAntet + TextMaxim + LungimeTag;
    /// <summary>Plafonul contorului (48 de biti).</summary>
    public const ulong ContorMaxim = 1UL << 48;
    /// <summary>Directie fixa: agent → tehnician.</summary>
    public const int DirectieAgentSpreTehnician = 1;
    /// <summary>Directie fixa: tehnician → agent.</summary>
    public const int DirectieTehnicianSpreAgent = 2;

    /// <summary>Respinge orice directie in afara celor doua valori definite.</summary>
    public static void VerificaDirectie(int d)
    {
        if (d != DirectieAgentSpreTehnician && d != DirectieTehnicianSpreAgent)
            throw new EroareProtocol("directie-invalida");
    }

    /// <summary>Nonce-ul: 4 octeti big-endian directia, apoi 8 octeti big-endian contorul.</summary>
    public static byte[] Nonce(int directie, ulong contor)
    {
        VerificaDirectie(directie);
        var n = new byte[12];
        Octeti.ScrieU32(n, 0, (uint)directie);
        Octeti.ScrieU64(n, 4, contor);
        return n;
    }

    /// <summary>Antetul (10 octeti): versiune, tip, contor pe 64 de biti; folosit ca AAD.</summary>
    public static byte[] Antet(ulong contor)
    {
        var a = new byte[] { VersiuneProtocol, TipCadruCriptat, 0, 0, 0, 0, 0, 0, 0, 0 };
        Octeti.ScrieU64(a, 2, contor);
        return a;
    }

    /// <summary>Importa cheia AES-256 bruta.</summary>
    public static AesGcm CreeazaAes(byte[] cheie)
    {
        if (cheie.Length != 32) throw new EroareProtocol("cheie-invalida", "AES-256 cere 32 de octeti");
        return new AesGcm(cheie, LungimeTag);
    }

    /// <summary>Cripteaza un text ca un cadru: cadru = antet || ct || tag. Textul are cel mult 1 MiB.</summary>
    public static byte[] Cripteaza(AesGcm aes, int directie, ulong contor, ReadOnlySpan<byte> text)
    {
        if (text.Length > TextMaxim) throw new EroareProtocol("cadru-prea-mare");
        if (contor >= ContorMaxim) throw new EroareProtocol("contor-epuizat");
        var nonce = Nonce(directie, contor);
        var cadru = new byte[LungimeAntet + text.Length + LungimeTag];
        var antet = Antet(contor);
        antet.CopyTo(cadru, 0);
        aes.Encrypt(nonce, text, cadru.AsSpan(LungimeAntet, text.Length), cadru.AsSpan(LungimeAntet + text.Length, LungimeTag), antet);
        return cadru;
    }

    /// <summary>Citeste contorul din antet, dupa verificarea lungimii, versiunii si tipului cadrului.</summary>
    public static ulong Contor(ReadOnlySpan<byte> cadru)
    {
        if (cadru.Length < LungimeAntet + LungimeTag) throw new EroareProtocol("cadru-format", "prea scurt");
        if (cadru.Length > CadruMaxim) throw new EroareProtocol("cadru-prea-mare");
        if (cadru[0] != VersiuneProtocol) throw new EroareProtocol("cadru-versiune");
        if (cadru[1] != TipCadruCriptat) throw new EroareProtocol("cadru-format", "tip");
        return Octeti.CitesteU64(cadru, 2);
    }

    /// <summary>Verifica contorul din antet, apoi deschide cadrul cu antetul pe post de AAD. Un cadru reluat
    /// sau sarit este respins inainte de decriptare.</summary>
    public static byte[] Decripteaza(AesGcm aes, int directie, ulong contorAsteptat, ReadOnlySpan<byte> cadru)
    {
        var c = Contor(cadru);
        if (c != contorAsteptat) throw new EroareProtocol("cadru-contor", c < contorAsteptat ? "reluat" : "sarit");
        var lungimeText = cadru.Length - LungimeAntet - LungimeTag;
        var text = new byte[lungimeText];
        try
        {
            aes.Decrypt(Nonce(directie, c), cadru.Slice(LungimeAntet, lungimeText),
                cadru.Slice(LungimeAntet + lungimeText, LungimeTag), text, cadru.Slice(0, LungimeAntet));
        }
        catch (CryptographicException)
        {
            throw new EroareProtocol("cadru-autentificare");
        }
        return text;
    }
}
