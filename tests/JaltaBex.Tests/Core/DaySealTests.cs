/*
 * Checks the Seal hash chain over per-minute recordings and the day root built from per-input
 * seals. It also checks that a DayProof rebuilds that root and reports which minutes have a broken
 * link. Finally it checks that AnchorTimestamp verifies RFC 3161 responses, which Stamp builds
 * with a throwaway self-signed authority. Proof chains three minutes of input 7 from Genesis, so
 * each link depends on all the links before it.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using JaltaBex.Core.Integrity;
using Xunit;

namespace JaltaBex.Tests.Core;

public class DaySealTests
{
    static readonly DateOnly Day = new(2025, 3, 1);
    static readonly DateTime T0 = new(2025, 3, 1, 3, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Chain_ignores_path_separators_and_is_not_a_video_chain()
    {
        var link = Seal.Chain(Seal.Genesis, 3, T0, T0.AddMinutes(1), "Radio/00-00.mp3", "aa");
        // Backslashes in the path give the same link as forward slashes, and here a null previous
        // link gives the same result as Genesis.
        Assert.Equal(link, Seal.Chain(null!, 3, T0, T0.AddMinutes(1), @"Radio\00-00.mp3", "aa"));
        // VideoChain gives a different link from Chain for the same inputs.
        Assert.NotEqual(link, Seal.VideoChain(Seal.Genesis, 3, T0, T0.AddMinutes(1), "Radio/00-00.mp3", "aa"));
    }

    [Fact]
    public void Day_root_ignores_order_and_keeps_the_audio_only_form_without_video()
    {
        DayInputSeal a = new(1, "A", 1440, "c1"), b = new(2, "B", 10, "c2");
        // The order of the inputs makes no difference, and an empty video list equals leaving it
        // out. Adding a video seal changes the root.
        Assert.Equal(Seal.DayRoot(Day, [a, b]), Seal.DayRoot(Day, [b, a], []));
        Assert.NotEqual(Seal.DayRoot(Day, [a, b]), Seal.DayRoot(Day, [a, b], [a]));
    }

    /// <summary>
    /// lastSha replaces the third minute's hash before it is chained, so every stored link agrees
    /// with the forged value.
    /// </summary>
    static DayProof Proof(string lastSha = "h2")
    {
        var minutes = new List<DayProofMinute>();
        var chain = Seal.Genesis;
        for (var i = 0; i < 3; i++)
        {
            DateTime start = T0.AddMinutes(i), end = start.AddMinutes(1);
            var (path, sha) = ($"Radio/00-0{i}.mp3", i == 2 ? lastSha : "h" + i);
            chain = Seal.Chain(chain, 7, start, end, path, sha);
            // Start and end are stored as tick strings, and each minute carries its own chain
            // link.
            minutes.Add(new(start.Ticks.ToString(), end.Ticks.ToString(), path, sha, chain));
        }
        return new DayProof(1, "id", "Rádio", "2025-03-01", 7, "Radio", Seal.Genesis, minutes, [new(2, "B", 5, "c2")]);
    }

    [Fact]
    public void Root_from_proof_is_the_day_root_and_shows_tampering()
    {
        var proof = Proof();
        var root = Seal.RootFromProof(proof, out var broken);
        // The root equals DayRoot over input 2, taken as given, and input 7, counted as 3 minutes
        // with its last chain link.
        Assert.Equal(Seal.DayRoot(Day, [new(2, "B", 5, "c2"), new(7, "Radio", 3, proof.Minutes[^1].Chain)]), root);
        Assert.Empty(broken);
        var minutes = proof.Minutes.ToList();
        // The hash is changed without recomputing links, so broken reports index 1 only.
        minutes[1] = minutes[1] with { Sha256 = "forjado" };
        Seal.RootFromProof(proof with { Minutes = minutes }, out broken);
        Assert.Equal(new[] { 1 }, broken);
        // Quem refaz os elos do minuto forjado não quebra a cadeia, mas muda a raiz do dia.
        Assert.NotEqual(root, Seal.RootFromProof(Proof("forjado"), out broken));
        Assert.Empty(broken);
    }

    // Resposta RFC 3161 (status 0 = concedido) de uma autoridade de teste autoassinada.
    static string Stamp(byte[] root, DateTimeOffset when, int status = 0)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=TSA de teste", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
        // The certificate is valid one day either side of the stamp time.
        using var cert = request.CreateSelfSigned(when.AddDays(-1), when.AddDays(1));
        var info = new Rfc3161TimestampTokenInfo(new Oid("1.2.3.4"), new Oid("2.16.840.1.101.3.4.2.1"), root, new byte[] { 1 }, when);
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        var certId = new AsnWriter(AsnEncodingRules.DER); // SigningCertificateV2 { [ ESSCertIDv2 { hash } ] }
        using (certId.PushSequence()) using (certId.PushSequence()) using (certId.PushSequence())
            certId.WriteOctetString(SHA256.HashData(cert.RawData));
        var signer = new CmsSigner(cert);
        signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", certId.Encode()));
        cms.ComputeSignature(signer);
        var response = new AsnWriter(AsnEncodingRules.DER);
        using (response.PushSequence())
        {
            // The response is a sequence holding a status sequence followed by the signed token.
            using (response.PushSequence()) response.WriteInteger(status);
            response.WriteEncodedValue(cms.Encode());
        }
        return Convert.ToBase64String(response.Encode());
    }

    [Fact]
    public void Timestamp_must_be_granted_readable_for_this_root_and_from_a_recognised_authority()
    {
        var (root, when) = (SHA256.HashData("raiz"u8), new DateTimeOffset(2025, 3, 2, 0, 5, 0, TimeSpan.Zero));
        var hex = Convert.ToHexString(root);
        // Against another digest the check fails, but the stamp time is still read.
        Assert.Equal(new TimestampCheck(false, when.UtcDateTime, "o carimbo é de outro resumo (não desta raiz do dia)"),
            AnchorTimestamp.Verify(Stamp(root, when), Convert.ToHexString(SHA256.HashData("outra"u8))));
        // Against the right digest the self-signed authority is not recognised. Status 2 is
        // reported as not granted, and text that is not base64 is reported as unreadable.
        Assert.Equal(new TimestampCheck(false, when.UtcDateTime, "autoridade de carimbo não reconhecida"), AnchorTimestamp.Verify(Stamp(root, when), hex));
        Assert.Equal("a autoridade não concedeu o carimbo", AnchorTimestamp.Verify(Stamp(root, when, 2), hex).Problem);
        Assert.Equal("carimbo ilegível", AnchorTimestamp.Verify("não é base64", hex).Problem);
    }
}
