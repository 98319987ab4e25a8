/*
 * Tests SealProofService, which builds a day proof for one input from its sealed one-minute
 * segments, and RegistrationKey, a DPAPI-kept ECDSA signing key. The first test writes segments
 * whose ChainHash comes from Seal.Chain. Each link takes the previous link of the same input, or
 * Seal.Genesis. This lets the proof's last chain, its previous chain and the totals for other
 * inputs be recomputed and compared.
 */
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JaltaBex.Tests.Data;

public class SealTests
{
    /// <summary>
    /// A fixed public id, so the proof's PublicId can be asserted.
    /// </summary>
    sealed class FixedIdentity : ISealIdentity { public string PublicId => "PC-TESTE"; }

    static readonly DateOnly Day = new(2026, 3, 10);

    [Fact]
    public async Task Day_proof_chains_the_sealed_minutes_of_one_input_and_lists_the_others()
    {
        await using var t = await TestDb.CreateAsync();
        // ISealIdentity é o IntegrityAnchorService do App; aqui um id fixo.
        t.Services.AddSingleton<ISealIdentity, FixedIdentity>();
        t.Services.AddSingleton<SealProofService>();
        var proofs = t.Get<SealProofService>();
        var a = await t.AddInputAsync("Radio A");
        var b = await t.AddInputAsync("Radio B");

        // Day limits are local midnight expressed in UTC, so the minute starting one minute
        // earlier belongs to the previous day.
        var midnight = SealDays.LocalMidnightUtc(Day);
        string chain = Seal.Genesis, lastOfB = "";
        await using (var db = t.NewContext())
        {
            // Um minuto de A no dia anterior (o elo anterior), dois no dia, um sem selo; um de B; um vídeo de B.
            foreach (var (input, start, sealedSeg) in new[] { (a, midnight.AddMinutes(-1), true), (a, midnight, true), (a, midnight.AddMinutes(1), true), (a, midnight.AddMinutes(2), false), (b, midnight.AddMinutes(5), true) })
            {
                // Stored paths use backslashes, and the proof reports them with forward slashes,
                // as the assertion on Minutes[0].Path shows.
                var path = $"{input.FolderName}\\{Day:yyyy-MM-dd}\\{start:HH-mm}.mp3";
                var sha = new string('a', 64);
                string? link = null;
                if (sealedSeg)
                {
                    // Only A's links are threaded through chain. B's single sealed minute starts
                    // from Genesis, and its link is kept in lastOfB.
                    link = Seal.Chain(input == a ? chain : Seal.Genesis, input.Id, start, start.AddMinutes(1), path, sha);
                    if (input == a) chain = link; else lastOfB = link;
                }
                // An unsealed segment has neither Sha256 nor ChainHash.
                db.Segments.Add(new Segment { AudioInputId = input.Id, StartUtc = start, EndUtc = start.AddMinutes(1), RelativePath = path, Sha256 = sealedSeg ? sha : null, ChainHash = link });
            }
            db.VideoSegments.Add(new VideoSegment { AudioInputId = b.Id, StartUtc = midnight.AddMinutes(5), EndUtc = midnight.AddMinutes(6), RelativePath = "v.ts", Sha256 = "s", ChainHash = "c" });
            // O ponto de ancoragem do dia lembra uma entrada 99, já apagada.
            db.IntegrityAnchors.Add(new IntegrityAnchor { Day = Day, Root = "r", Detail = """[{"id":99,"audio":"Apagada","minutos":3,"cadeia":"z"}]""" });
            await db.SaveChangesAsync();
        }

        var proof = (await proofs.BuildDayAsync(a.Id, "Rádio A", Day))!;
        Assert.Equal(2, proof.Version);
        Assert.Equal("PC-TESTE", proof.PublicId);
        // Two minutes: the unsealed 00:02 segment and the previous-day segment are both left out.
        Assert.Equal(2, proof.Minutes.Count);
        Assert.Equal(chain, proof.Minutes[^1].Chain);
        Assert.Equal($"Radio_A/{Day:yyyy-MM-dd}/{midnight:HH-mm}.mp3", proof.Minutes[0].Path);
        // O elo anterior é o último minuto selado de A antes do dia.
        Assert.Equal(Seal.Chain(Seal.Genesis, a.Id, midnight.AddMinutes(-1), midnight, $"Radio_A\\{Day:yyyy-MM-dd}\\{midnight.AddMinutes(-1):HH-mm}.mp3", new string('a', 64)), proof.PreviousChain);
        // OtherInputs lists B with its one sealed minute and its last link. Input 99 follows,
        // taken from the anchor's Detail JSON, which supplies minutes and a chain for an input
        // with no segment rows.
        Assert.Equal([(b.Id, 1, lastOfB), (99, 3, "z")], proof.OtherInputs.Select(i => (i.InputId, i.Minutes, i.LastChain)));
        Assert.Equal(b.Id, Assert.Single(proof.Videos!).InputId);

        // A has no segments on the next day, so no proof is built and null comes back.
        Assert.Null(await proofs.BuildDayAsync(a.Id, "Rádio A", Day.AddDays(1)));
        // Three of A's segments overlap from 30 seconds before midnight to 00:05: the previous-day
        // minute and the two sealed ones. The unsealed 00:02 segment is not among them.
        Assert.Equal(3, (await proofs.CoveringAsync(a.Id, midnight.AddSeconds(-30), midnight.AddMinutes(5))).Count);
        Assert.False(SealProofService.IsClosed(Day, SealDays.LocalMidnightUtc(Day.AddDays(1))));
        // A day counts as closed only after CloseDelay has passed beyond the next local midnight.
        // Exactly at that midnight it is still open.
        Assert.True(SealProofService.IsClosed(Day, SealDays.LocalMidnightUtc(Day.AddDays(1)) + SealProofService.CloseDelay));
    }

    [Fact]
    public void Registration_key_is_kept_by_DPAPI_which_only_Windows_has()
    {
        var path = Path.Combine(Path.GetTempPath(), "jaltabex-reg-" + Guid.NewGuid().ToString("N"), RegistrationKey.FileName);
        // Off Windows the constructor throws and no key file is left behind. The temporary folder
        // is removed if it was created.
        if (!OperatingSystem.IsWindows())
        {
            // Fora do Windows o DPAPI recusa: a chave não é criada (nem gravada em claro).
            Assert.Throws<PlatformNotSupportedException>(() => new RegistrationKey(path));
            Assert.False(File.Exists(path));
            if (Directory.Exists(Path.GetDirectoryName(path))) Directory.Delete(Path.GetDirectoryName(path)!, true);
            return;
        }
        // The first construction creates the key and the second loads the same one, so Created
        // differs while PublicKey matches.
        using var first = new RegistrationKey(path);
        Assert.True(first.Created);
        using var again = new RegistrationKey(path);
        Assert.False(again.Created);
        Assert.Equal(first.PublicKey, again.PublicKey);
        using var ec = System.Security.Cryptography.ECDsa.Create();
        // PublicKey is Base64 SubjectPublicKeyInfo. Sign returns a Base64 signature over the UTF-8
        // text, and a separate ECDsa verifies it with SHA-256.
        ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(again.PublicKey), out _);
        Assert.True(ec.VerifyData("licença"u8, Convert.FromBase64String(first.Sign("licença")), System.Security.Cryptography.HashAlgorithmName.SHA256));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
