using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace JaltaBex.Core.Integrity;

// Uma fonte (tipo + nome) que alimentou o selo do dia — para o público identificar cada uma.
public sealed record SealSource(
    [property: JsonPropertyName("tipo")] string Kind,
    [property: JsonPropertyName("nome")] string Name,
    [property: JsonPropertyName("url")] string Url);

public static class SealSources
{
    // Descreve a fonte ao público. A URL entra inteira na raiz do dia (o contrato AMSEG1 não
    // muda), mas a que vai no protocolo só fica visível como endpoint: scheme://host:porta/caminho.
    // Sem a descrição o público não tinha como identificar a fonte — ficava só o hash da raiz.
    public static string? PublicUrl(string? url)
    {
        // A blank or relative URL gives null rather than a partial endpoint.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return null;
        // Credentials, query and fragment are cleared first, so a token or password carried in the
        // URL never reaches the public description.
        var builder = new UriBuilder(uri) { UserName = "", Password = "", Query = "", Fragment = "" };
        return builder.Uri.GetComponents(
            UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
            UriFormat.UriEscaped);
    }
}

/// <summary>
/// The JSON names are the public field names of the proof; renaming them breaks readers that
/// already parse it.
/// </summary>
public sealed record ProofItem(
    [property: JsonPropertyName("item")] int Number,
    [property: JsonPropertyName("emissora")] string InputName,
    [property: JsonPropertyName("spot")] string Spot,
    [property: JsonPropertyName("codigo")] string? Code,
    [property: JsonPropertyName("anunciante")] string? Advertiser,
    [property: JsonPropertyName("tipo")] string Kind,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("detectado")] string DetectedLocal,
    [property: JsonPropertyName("trecho")] string? ClipFile,
    [property: JsonPropertyName("minutos")] IReadOnlyList<ProofItemMinute> Minutes,
    [property: JsonPropertyName("detectadoTicks")] string? DetectedTicks = null,
    [property: JsonPropertyName("inicio")] string? StartTicks = null,
    [property: JsonPropertyName("fim")] string? EndTicks = null);

// Uma emissora do dia: o que a identifica e como sua cadeia chegou inteira ao selo da raiz.
public sealed record DayInputSeal(
    int InputId,
    string Folder,
    int Minutes,
    string LastChain);

public static class Seal
{
    // The genesis chain of every day, and the receipts' grace window: a segment is
    // sealed within minutes, but parsing a long file can take a while.
    public static readonly string Genesis = new('0', 64);
    public static readonly TimeSpan LateRegistration = TimeSpan.FromHours(6);

    // One chain link: seal an existing recording — run by an uploader over its WAV,
    // and by the verification portal over the bytes it receives before accepting the upload.
    public static string FileSha256(string path)
    {
        // Streams the file in 64 KiB reads instead of loading it whole, so long recordings do not
        // need their full size in memory.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    // Each vídeo keeps its own chain so one camera can't shift another's — and its
    // own domain tag, so a WAV segment never verifies as a video.
    public static string Chain(string previous, int inputId, DateTime startUtc, DateTime endUtc,
        string relativePath, string fileSha256) =>
        Hash($"AMSEG1|{previous ?? Genesis}|{inputId}|{startUtc.Ticks}|{endUtc.Ticks}|{Normalize(relativePath)}|{fileSha256}");

    /// <summary>
    /// Same fields as Chain under a different tag, so a hash from one chain can never pass as a
    /// link of the other.
    /// </summary>
    public static string VideoChain(string previous, int inputId, DateTime startUtc, DateTime endUtc,
        string relativePath, string fileSha256) =>
        Hash($"AMVID1|{previous ?? Genesis}|{inputId}|{startUtc.Ticks}|{endUtc.Ticks}|{Normalize(relativePath)}|{fileSha256}");

    // Uma única cadeia por emissora: o que não entra na cadeia de áudio (ex.: o vídeo)
    // entra à parte, preservando a forma anterior do selo quando não há nenhum.
    public static string DayRoot(DateOnly day, IEnumerable<DayInputSeal> inputs,
        IEnumerable<DayInputSeal>? video = null)
    {
        // Videos are sorted by InputId, like the audio inputs below, so the root does not depend
        // on the order the caller passes them in.
        var videos = video?.OrderBy(v => v.InputId).ToList() ?? [];
        // AMDIA1 day root — unchanged when there is no video, so every
        // previously issued receipt still verifies. AMDIA2 carries the vídeo chains.
        var payload = new StringBuilder(videos.Count == 0 ? "AMDIA1|" : "AMDIA2|")
            .Append(day.ToString("yyyy-MM-dd"));
        // Each input becomes a line of the form "\n3|folder|1440|<chain>"; video lines carry a "v"
        // prefix, so audio input 3 and video input 3 never yield the same line.
        foreach (var input in inputs.OrderBy(i => i.InputId))
            payload.Append('\n').Append(input.InputId).Append('|')
                .Append(input.Folder).Append('|').Append(input.Minutes)
                .Append('|').Append(input.LastChain);
        foreach (var v in videos)
            payload.Append("\nv").Append(v.InputId).Append('|')
                .Append(v.Folder).Append('|').Append(v.Minutes)
                .Append('|').Append(v.LastChain);
        // An empty input list still hashes to a valid root over just the tag and the date.
        return Hash(payload.ToString());
    }

    // The line the portal signs back: the day, its root, and the UTC instant the
    // portal received it — so a receipt proves both what was sealed and how late.
    public static string ReceiptMessage(string machineCode, DateOnly day, string root, string receivedUtc) =>
        $"AMANCORA1|{machineCode}|{day:yyyy-MM-dd}|{root}|{receivedUtc}";

    // O recibo remoto só renova o local quando é válido e atesta a mesma raiz e o mesmo instante de recepção.
    public static bool CanRenewReceipt(string? localRoot, string? localReceivedUtc, string remoteRoot,
        string? remoteReceivedUtc, bool remoteReceiptValid) =>
        remoteReceiptValid && localReceivedUtc is not null &&
        remoteRoot == localRoot && remoteReceivedUtc == localReceivedUtc;

    // The signature from the portal, over the canonical receipt message. The instance
    // holds only the public key, so it can confirm the recording but never forge it.
    public static bool VerifyReceipt(System.Security.Cryptography.ECDsa verifier, string machineCode,
        DateOnly day, string root, string receivedUtc, string signatureBase64)
    {
        // Only a malformed base64 signature is turned into false; any other exception from the
        // verifier still propagates.
        try
        {
            var signature = Convert.FromBase64String(signatureBase64);
            var message = Encoding.UTF8.GetBytes(ReceiptMessage(machineCode, day, root, receivedUtc));
            return verifier.VerifyData(message, signature, System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // The public id of an equipment — published with each day for that equipment only, so the
    // verification page shows it to whoever holds the link. The machine code stays the only key;
    // the id is one-way and proves nothing more than the code itself.
    public static string PublicId(string machineCode) => Hash("AMPUB1|" + machineCode)[..24];

    // What the holder signs when publishing: the public id, the day, its root and the sanitized
    // source list (JSON) — so the page can attest a day this very instance published.
    public static string VerifyMessage(string publicId, DateOnly day, string root,
        string receivedUtc, string sources) =>
        $"AMVERIF1|{publicId}|{day:yyyy-MM-dd}|{root}|{receivedUtc}|{sources}";

    // What an instance signs to bind a public id to its machine code — so the unlock
    // only ever hands out an id this very instance has produced.
    public static string RegistrationMessage(string machineCode, DateOnly day, string root) =>
        $"AMREG1|{machineCode}|{day:yyyy-MM-dd}|{root}";

    /// <summary>
    /// Unlike VerifyMessage, this also binds the input number and the holder; a null holder becomes
    /// an empty final field.
    /// </summary>
    public static string VerifyMessage2(string publicId, DateOnly day, string root,
        string receivedUtc, int input, string sources, string? holder) =>
        $"AMVERIF2|{publicId}|{day:yyyy-MM-dd}|{root}|{receivedUtc}|{input}|{sources}|{holder}";

    // Verifies a publication of the day for one equipment only whose id signed it.
    public static bool VerifyPublic2(System.Security.Cryptography.ECDsa verifier, string publicId,
        DateOnly day, string root, string receivedUtc,
        int input, string sources, string? holder, string signatureBase64)
    {
        try
        {
            var message = Encoding.UTF8.GetBytes(
                VerifyMessage2(publicId, day, root, receivedUtc, input, sources, holder));
            return verifier.VerifyData(message, Convert.FromBase64String(signatureBase64),
                System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // Verifies a publication of the day by a machine code: it recovers its id and checks the
    // signature — so the public id is derivable but not forgeable.
    public static bool VerifyPublic(System.Security.Cryptography.ECDsa verifier, string publicId,
        DateOnly day, string root, string receivedUtc, string sources, string signatureBase64)
    {
        try
        {
            var message = Encoding.UTF8.GetBytes(VerifyMessage(publicId, day, root, receivedUtc, sources));
            return verifier.VerifyData(message, Convert.FromBase64String(signatureBase64),
                System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // Rebuilds a day's root from the recordings so it can be compared with the published seal.
    public static string RootFromProof(DayProof proof, out IReadOnlyList<int> brokenAt)
    {
        var broken = new List<int>();
        var previous = proof.PreviousChain;
        for (var i = 0; i < proof.Minutes.Count; i++)
        {
            var minute = proof.Minutes[i];
            // This must match Chain byte for byte (same AMSEG1 tag, ticks and normalized path), or
            // every honest day would report broken links.
            var expected = Hash($"AMSEG1|{previous}|{proof.InputId}|{minute.StartTicks}|{minute.EndTicks}" +
                $"|{Normalize(minute.Path)}|{minute.Sha256}");
            if (expected != minute.Chain) broken.Add(i);
            // The stored chain, not the recomputed one, feeds the next link, so one bad minute is
            // reported alone instead of breaking every minute after it.
            previous = minute.Chain;
        }
        brokenAt = broken;

        // The audited input is appended with the last chain reached after the loop, even when
        // links broke, so a tampered minute changes the rebuilt root instead of being skipped.
        var inputs = proof.OtherInputs.Append(
            new DayProofInput(proof.InputId, proof.Folder, proof.Minutes.Count, previous))
            .Select(i => new DayInputSeal(i.InputId, i.Folder, i.Minutes, i.LastChain));
        var videos = proof.Videos?.Select(v =>
            new DayInputSeal(v.InputId, v.Folder, v.Minutes, v.LastChain));
        return Seal.DayRoot(DateOnly.ParseExact(proof.Day, "yyyy-MM-dd"), inputs, videos);
    }

    // Bytes fixos em "/" no relativo: o selo não pode mudar de valor conforme o sistema operacional.
    static string Normalize(string relativePath) => relativePath.Replace('\\', '/');

    /// <summary>
    /// Every chain, root and id is lowercase hex, so string comparisons elsewhere depend on this
    /// exact casing.
    /// </summary>
    static string Hash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
