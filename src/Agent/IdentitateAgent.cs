/*
 * Wraps an ECDsa key and computes, once at construction, its raw public key, two fingerprints and
 * SPKI Base64.
 */
using System;
using System.Security.Cryptography;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Agent;

/// <summary>Identitatea unui agent: cheia ECDsa, cheia publică brută, amprentele ei și SPKI în Base64.</summary>
public sealed class IdentitateAgent : IDisposable
{
    public ECDsa Cheie { get; }
    public byte[] PublicaRaw { get; }
    public string Amprenta { get; }
    public string AmprentaScurta { get; }
    public string SpkiBase64 { get; }

    public IdentitateAgent(ECDsa cheie)
    {
        Cheie = cheie;
        PublicaRaw = Chei.ExportaPublicaRaw(cheie);
        // Both fingerprints come from the raw export, not the SPKI form.
        Amprenta = Chei.Amprenta(PublicaRaw);
        AmprentaScurta = Chei.AmprentaScurta(PublicaRaw);
        SpkiBase64 = Convert.ToBase64String(cheie.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// This disposes the key passed in, so it must not be used afterwards.
    /// </summary>
    public void Dispose() => Cheie.Dispose();
}
