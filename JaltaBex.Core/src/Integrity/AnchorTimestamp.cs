using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace JaltaBex.Core.Integrity;

/// <summary>O resultado de abrir o carimbo por dentro: conferido, ou por quê não.</summary>
public sealed record TimestampCheck(bool Valid, DateTime? IssuedUtc, string? Problem);

/// <summary>
/// A âncora externa como carimbo de tempo de verdade (RFC 3161).
/// <para>
/// O carimbo traz a assinatura de uma autoridade externa: dá para
/// conferir offline, com o certificado dela, que aquela hora é verdadeira e
/// que aquele carimbo trata exatamente daquela raiz.
/// </para>
/// </summary>
public static class AnchorTimestamp
{
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private const string TimeStampingEku = "1.3.6.1.5.5.7.3.8";

    /// <summary>
    /// A parte que se ancora: a resposta inteira menos o cartão de visita.
    /// Nula se a autoridade não concedeu o carimbo.
    /// </summary>
    public static byte[]? TokenOf(byte[] response)
    {
        // A TimeStampResp is a SEQUENCE holding the status and then an optional token. The token's
        // raw DER is returned unchanged.
        var reader = new AsnReader(response, AsnEncodingRules.DER);
        var sequencia = reader.ReadSequence();
        var status = sequencia.ReadSequence();
        // pkiStatus 0 (granted) ou 1 (grantedWithMods) são as respostas
        // que carregam carimbo de verdade
        if (!status.TryReadInt32(out var pkiStatus) || pkiStatus > 1 || !sequencia.HasData)
        {
            return null;
        }

        return sequencia.ReadEncodedValue().ToArray();
    }

    public static TimestampCheck Verify(string response, string rootHex)
    {
        Rfc3161TimestampToken? carimbo;
        try
        {
            // Bad base64 or bad DER throws, and the catch below turns it into "unreadable".
            var token = TokenOf(Convert.FromBase64String(response));
            if (token is null)
            {
                return new TimestampCheck(false, null, "a autoridade não concedeu o carimbo");
            }

            if (!Rfc3161TimestampToken.TryDecode(token, out carimbo, out _) || carimbo is null)
            {
                return new TimestampCheck(false, null, "carimbo ilegível");
            }
        }
        catch (Exception e) when (e is FormatException or AsnContentException or CryptographicException)
        {
            return new TimestampCheck(false, null, "carimbo ilegível");
        }

        // só vale o que a autoridade assinou por cima: o resumo dentro do
        // carimbo tem que ser exatamente desta raiz e desta hora
        var info = carimbo.TokenInfo;
        // The time is taken before the other checks, so failures after this point still report
        // when the stamp claims it was issued.
        var quando = info.Timestamp.UtcDateTime;
        var resumo = Convert.FromHexString(rootHex);
        // Only SHA-256 stamps are accepted, and the stamped hash must match the given root byte
        // for byte. A hex string of the wrong length fails this comparison.
        if (info.HashAlgorithmId.Value != Sha256Oid || !info.GetMessageHash().Span.SequenceEqual(resumo))
        {
            return new TimestampCheck(false, quando, "o carimbo é de outro resumo (não desta raiz do dia)");
        }

        // This checks the authority's signature over the token for that same hash and gives back
        // the signing certificate.
        if (!carimbo.VerifySignatureForHash(resumo, HashAlgorithmName.SHA256, out var signer, null) || signer is null)
        {
            return new TimestampCheck(false, quando, "assinatura da autoridade não confere");
        }

        // o certificado tem que ser de carimbo de tempo, e a cadeia dele tem
        // que chegar numa raiz de confiança (a do sistema ou a pinada no assembly)
        bool finalidade = signer.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .Any(e => e.EnhancedKeyUsages[TimeStampingEku] is not null);
        if (!finalidade)
        {
            return new TimestampCheck(false, quando, "o certificado não é de carimbo de tempo");
        }

        // as autoridades devolvem a cadeia dentro do carimbo (como a FreeTSA):
        // esse baú entra como extra na montagem da cadeia
        var baú = carimbo.AsSignedCms().Certificates;
        // The chain is checked at the stamp's own time, so an authority certificate that has since
        // expired still validates old stamps.
        var raiz = TrustedRoot(signer, baú, quando);
        if (raiz is null)
        {
            return new TimestampCheck(false, quando, "autoridade de carimbo não reconhecida");
        }

        return new TimestampCheck(true, quando, null);
    }

    /// <summary>
    /// A raiz da cadeia que assinou o carimbo, montada na hora do carimbo
    /// (não na data de hoje); nula se a cadeia não chega numa raiz reconhecida.
    /// </summary>
    public static X509Certificate2? RootOf(string response)
    {
        try
        {
            var token = TokenOf(Convert.FromBase64String(response));
            // Any failure returns null, with no reason given, unlike Verify.
            if (token is null || !Rfc3161TimestampToken.TryDecode(token, out var carimbo, out _) || carimbo is null)
            {
                return null;
            }

            var cms = carimbo.AsSignedCms();
            // The first signer is taken, and its signature over the token is checked; a bad one throws.
            var signer = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
            if (signer is not null)
            {
                cms.SignerInfos[0].CheckSignature(true);
            }
            return signer is null
                ? null
                : TrustedRoot(signer, cms.Certificates, carimbo.TokenInfo.Timestamp.UtcDateTime);
        }
        catch (Exception e) when (e is FormatException or AsnContentException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Loaded once per process. A missing resource or a certificate whose SHA-256 does not match
    /// its pin is skipped without error.
    /// </summary>
    private static readonly Lazy<X509Certificate2Collection> PinnedRoots = new(() =>
    {
        var store = new X509Certificate2Collection();
        (string resource, string sha256)[] pins =
        [
            // FreeTSA — raiz (SHA-256 do DER)
            ("JaltaBex.Core.Integrity.freetsa-root.cer",
                "A6379E7CECC05FAA3CBF076013D745E327BBBAA38C0B9AF22469D4701D18AABC"),
        ];
        foreach (var (resource, sha256) in pins)
        {
            using var stream = typeof(AnchorTimestamp).Assembly.GetManifestResourceStream(resource);
            if (stream is null)
            {
                continue;
            }

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var cert = X509CertificateLoader.LoadCertificate(memory.ToArray());
            if (cert.GetCertHashString(HashAlgorithmName.SHA256) == sha256)
            {
                store.Add(cert);
            }
        }

        return store;
    });

    private static X509Certificate2? TrustedRoot(X509Certificate2 signer, X509Certificate2Collection extra, DateTime whenUtc)
    {
        // primeira passada: confiança do sistema; segunda: só as raízes
        // pinadas no assembly. As duas conferem na hora do carimbo.
        foreach (var pinned in new[] { false, true })
        {
            using var chain = new X509Chain();
            // Revocation is not checked, which keeps verification offline.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // VerificationTime is read as local time, so the UTC instant is converted to keep the
            // same moment.
            chain.ChainPolicy.VerificationTime = whenUtc.ToLocalTime();
            chain.ChainPolicy.ExtraStore.AddRange(extra);
            if (pinned)
            {
                if (PinnedRoots.Value.Count == 0)
                {
                    // With no pins loaded, the second pass has nothing to trust.
                    return null;
                }

                // CustomRootTrust limits the anchors to the pinned roots only and ignores the
                // system store.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(PinnedRoots.Value);
            }

            if (chain.Build(signer))
            {
                var elements = chain.ChainElements;
                // The root is built from its raw bytes, so it stays usable after the chain is
                // disposed.
                return X509CertificateLoader.LoadCertificate(elements[elements.Count - 1].Certificate.RawData);
            }
        }

        return null;
    }
}
