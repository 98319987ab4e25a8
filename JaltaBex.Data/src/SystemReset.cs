using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Data;

/// <summary>
/// Reset geral do sistema: apaga o banco, pastas configuradas e a
/// proteção do login. Executado na inicialização, antes de qualquer conexão do programa ao banco
/// (<see cref="TakePending"/> e depois <see cref="ExecuteAsync"/>), para não apagar arquivos em uso.
/// </summary>
public class SystemReset
{
    /// <summary>Argumento de linha de comando — a única porta de entrada.</summary>
    public const string Argument = "--executar-reset";

    /// <summary>Cada código de confirmação sai com 8 caracteres.</summary>
    public const int CodeLength = 8;

    /// <summary>Validade do pedido gravado em disco (abandono: fechar sem confirmar não deixa mina).</summary>
    public static readonly TimeSpan MarkerValidity = TimeSpan.FromMinutes(10);

    public static SystemReset Default { get; } = new(DataPaths.AppDataFolder);

    private readonly string AppDataFolder;

    public SystemReset(string appDataFolder) => AppDataFolder = appDataFolder;

    private string DatabaseFile => Path.Combine(AppDataFolder, "auditor.db");
    private string MarkerFile => Path.Combine(AppDataFolder, "reset-pendente.json");
    private string PreferencesFile => Path.Combine(AppDataFolder, "preferencias.json");
    private string AccessGuardFile => Path.Combine(AppDataFolder, "acesso.dat");

    /// <summary>Mapa do que seria apagado com as configurações atuais, já classificando cada pasta.</summary>
    public ResetPlan Plan(AppSettings s)
    {
        var backupRoot = Path.IsPathFullyQualified(s.BackupRoot ?? "") ? s.BackupRoot! : SettingsService.DefaultBackupRoot(s);
        string[] protectedPaths = [backupRoot, AppDataFolder];

        var candidates = new List<(string Kind, string Path, string? Refused)>();
        foreach (var (kind, raw) in new[] { ("Gravações", s.RecordingsRoot), ("Áudios dos spots", s.SpotsRoot), ("Exportações e relatórios", s.ExportsRoot) })
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string? refused = Unsafe(raw, protectedPaths);
            candidates.Add((kind, refused == null ? Normalize(raw) : raw!, refused));
        }

        var folders = new List<ResetFolder>();
        for (var i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            // aninhada (ex.: o spots dentro das gravações) é contada pela de fora, apagada uma única vez
            if (c.Refused == null && candidates.Where((o, j) => j != i && o.Refused == null && IsSameOrInside(c.Path, o.Path) && (!Same(c.Path, o.Path) || j < i)).Any()) continue;
            var (files, bytes) = c.Refused == null ? Stats(c.Path, protectedPaths) : (0, 0L);
            folders.Add(new(c.Kind, c.Path, files, bytes, c.Refused));
        }

        string[] dbFiles = [DatabaseFile, DatabaseFile + "-wal"];
        var dbBytes = dbFiles.Where(File.Exists).Sum(f => new FileInfo(f).Length);
        return new(folders, dbBytes, backupRoot);
    }

    // ----------------------------------------------------------------------- Segurança das pastas

    /// <summary>
    /// Por que uma pasta NÃO pode ser apagada — ou null se pode. Duas listas porque são duas
    /// perguntas: apagar nunca pode começar dentro de uma pasta proibida, e nunca pode ATINGIR
    /// uma que esteja DENTRO do que está sendo apagado.
    /// </summary>
    public static string? Unsafe(string folder, IEnumerable<string> protectedPaths)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder)) return "o caminho não é completo";
        var full = Normalize(folder);
        var root = Path.GetPathRoot(full);
        if (root != null && Same(full, root)) return "é a raiz de uma unidade";

        foreach (var f in InsideForbidden())
            if (IsSameOrInside(full, f)) return "fica dentro de uma pasta do Windows ou de programas";
        foreach (var f in ContainerForbidden())
            if (IsSameOrInside(f, full)) return "é (ou contém) uma pasta do Windows ou do usuário";
        foreach (var p in protectedPaths.Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathFullyQualified(p)))
            if (IsSameOrInside(full, p)) return "fica dentro da pasta de backups ou de dados do programa";
        return null;
    }

    // Ninguém grava mídia lá — qualquer coisa dentro dessas pastas é alvo do reset por engano.
    private static IEnumerable<string> InsideForbidden() =>
        Known(Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86);

    // Pastas pessoais/de sistema: nunca podem ser CONTIDAS por uma pasta candidata.
    private static IEnumerable<string> ContainerForbidden()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var fixedOnes = Known(
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.CommonDocuments).ToList();
        if (profile.Length > 0)
        {
            fixedOnes.Add(Path.Combine(profile, "Downloads")); // não há SpecialFolder para Downloads
            var usersFolder = Path.GetDirectoryName(profile); // C:\Users
            if (usersFolder is { Length: > 0 }) fixedOnes.Add(usersFolder);
        }
        return fixedOnes;
    }

    private static IEnumerable<string> Known(params Environment.SpecialFolder[] folders) =>
        folders.Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

    // ----------------------------------------------------------------------- Confirmações

    /// <summary>
    /// Grava o pedido de reset. Os dois códigos precisam bater e ser DIFERENTES entre si (se fossem
    /// iguais, bastaria ler o primeiro e não teria segunda confirmação).
    /// </summary>
    public void Schedule(string code1, string typed1, string code2, string typed2)
    {
        if (ConfirmationCode.Matches(code1, code2)) throw new InvalidOperationException("Os dois códigos de confirmação precisam ser diferentes.");
        if (!ConfirmationCode.Matches(code1, typed1) || !ConfirmationCode.Matches(code2, typed2))
            throw new InvalidOperationException("Os códigos de confirmação não conferem. Nada foi apagado.");

        Directory.CreateDirectory(AppDataFolder);
        File.WriteAllText(MarkerFile, System.Text.Json.JsonSerializer.Serialize(new Marker(DateTime.UtcNow, Environment.UserName)));
    }

    /// <summary>
    /// Chamado na inicialização, ANTES de qualquer conexão do programa ao banco: se há pedido
    /// pendente e válido, avisa para executar o reset. Sempre consome o marcador (uma vez só).
    /// </summary>
    public bool TakePending(IReadOnlyCollection<string> args, DateTime nowUtc, ILogger log)
    {
        if (!File.Exists(MarkerFile)) return false;

        Marker? marker = null;
        try { marker = System.Text.Json.JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerFile)); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException) { }

        try { File.Delete(MarkerFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sem apagar o pedido, o reset seria executado de novo a cada abertura
            log.LogError(ex, "Pedido de reset encontrado, mas o arquivo do pedido não pôde ser apagado: reset NÃO executado");
            return false;
        }

        var argumentOk = args.Contains(Argument, StringComparer.OrdinalIgnoreCase);
        var fresh = marker != null && nowUtc - marker.RequestedUtc <= MarkerValidity && marker.RequestedUtc <= nowUtc.AddMinutes(1);
        if (!argumentOk || !fresh)
        {
            log.LogWarning("Pedido de reset descartado sem apagar nada (argumento: {Arg}, pedido em: {When} UTC)",
                argumentOk, marker?.RequestedUtc.ToString("u") ?? "inválido");
            return false;
        }

        log.LogWarning("Reset geral pedido por {User} em {When} UTC: executando", marker!.User, marker.RequestedUtc.ToString("u"));
        return true;
    }

    /// <summary>
    /// Execução do reset: apaga o banco, as pastas configuradas e a proteção do login. Tudo devagar
    /// e com tolerância (veto do Windows → tenta de novo; arquivo preso a outro programa → diz claro).
    /// </summary>
    public async Task<ResetOutcome> ExecuteAsync(ILogger log, CancellationToken ct = default)
    {
        AppSettings? settings = null;
        if (File.Exists(DatabaseFile))
        {
            try
            {
                await using var db = new AuditorDbContext(new DbContextOptionsBuilder<AuditorDbContext>().UseSqlite(DataPaths.ConnectionString(DatabaseFile)).Options);
                settings = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
            {
                log.LogWarning(ex, "Reset: não foi possível ler as pastas no banco; só o banco será apagado");
            }
        }

        // Libera os arquivos do próprio banco: o provedor mantém as conexões no pool
        SqliteConnection.ClearAllPools();
        var plan = settings == null ? null : Plan(settings);

        // Proteção do login primeiro e banco depois; qualquer falha interrompe o reset
        foreach (var file in new[] { AccessGuardFile, DatabaseFile, DatabaseFile + "-wal", DatabaseFile + "-shm", DatabaseFile + "-journal" })
        {
            if (!await DeleteWithRetryAsync(file, ct))
            {
                var what = file == AccessGuardFile ? "a proteção do login" : "o banco";
                var message = $"Não foi possível apagar {what} ({Path.GetFileName(file)}): o arquivo está em uso por outro programa. Nada foi apagado.";
                log.LogError("Reset: {Error}", message);
                return new([], [], [], message);
            }
        }
        log.LogWarning("Reset: banco apagado ({Bytes:N0} bytes)", plan?.DatabaseBytes ?? 0);

        var failures = new List<string>(); // só caminhos, nunca mensagens de exceção
        if (await DeleteWithRetryAsync(PreferencesFile, ct) == false) failures.Add(PreferencesFile);

        var erased = new List<string>();
        var refused = new List<string>();
        if (plan != null)
        {
            string[] protectedPaths = [plan.BackupRoot, AppDataFolder];
            foreach (var folder in plan.Folders)
            {
                if (folder.Refused != null) { refused.Add($"{folder.Path} ({folder.Refused})"); log.LogWarning("Reset: pasta {Folder} mantida: {Reason}", folder.Path, folder.Refused); continue; }
                var before = failures.Count;
                try { Clear(folder.Path, protectedPaths, failures); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failures.Add(folder.Path); }
                erased.Add(folder.Path);
                log.LogWarning("Reset: pasta {Folder} esvaziada ({Files} arquivo(s), {Bytes:N0} bytes, {Failed} falha(s))", folder.Path, folder.Files, folder.Bytes, failures.Count - before);
            }
        }
        foreach (var f in failures) log.LogWarning("Reset: não foi possível apagar {Path}", f);

        return new(erased, refused, failures);
    }

    /// <summary>Apaga com paciência: antivírus/indexador devolvem <c>IOException</c> de vez em quando.</summary>
    private static async Task<bool> DeleteWithRetryAsync(string file, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.SetAttributes(file, FileAttributes.Normal); // arquivo somente leitura não seria apagado
                    File.Delete(file);
                }
                return true;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 20)
            {
                await Task.Delay(500, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Apaga o conteúdo de <paramref name="folder"/> (a pasta fica). Nunca desce em link simbólico nem apaga proteção.</summary>
    public static void Clear(string folder, IReadOnlyList<string> protectedPaths, List<string> failed)
    {
        Directory.CreateDirectory(folder); // a pasta configurada fica, vazia para a próxima gravação
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            if (protectedPaths.Any(p => IsSameOrInside(p, entry.FullName)))
            {
                if (entry is not DirectoryInfo dirIn) continue;
                if (dirIn.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; // link simbólico: não desce (o mesmo cuidado do DeleteTree)
                // ancestral da proteção: esvazia só o que fica ao lado dela
                if (protectedPaths.Any(p => Same(p, dirIn.FullName))) continue; // a pasta DA proteção fica inteira
                Clear(dirIn.FullName, protectedPaths, failed);
                continue;
            }
            DeleteTree(entry, failed);
        }
    }

    private static void DeleteTree(FileSystemInfo entry, List<string> failed)
    {
        try
        {
            if (entry is DirectoryInfo dir && !dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                foreach (var child in dir.EnumerateFileSystemInfos()) DeleteTree(child, failed);
                // tira somente leitura/oculta da pasta antes do Delete
                dir.Attributes = FileAttributes.Directory;
                if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete();
            }
            else
            {
                if (entry is FileInfo) entry.Attributes = FileAttributes.Normal;
                if (entry is DirectoryInfo link) link.Delete(); else entry.Delete(); // link simbólico: só o link
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failed.Add(entry.FullName);
        }
    }

    /// <summary>Conta arquivos/bytes de uma pasta sem entrar em link simbólico nem no caminho de proteção.</summary>
    private static (int Files, long Bytes) Stats(string folder, IReadOnlyList<string> protectedPaths)
    {
        if (!Directory.Exists(folder)) return (0, 0);
        int files = 0;
        long bytes = 0;
        var stack = new Stack<DirectoryInfo>([new DirectoryInfo(folder)]);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            try
            {
                foreach (var entry in dir.EnumerateFileSystemInfos())
                {
                    if (protectedPaths.Any(p => Same(p, entry.FullName))) continue;
                    if (entry is FileInfo file) { files++; bytes += file.Length; continue; }
                    if (entry is DirectoryInfo sub && !sub.Attributes.HasFlag(FileAttributes.ReparsePoint)) stack.Push(sub);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return (files, bytes);
    }

    // ----------------------------------------------------------------------- Caminhos

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    private static bool Same(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    internal static bool IsSameOrInside(string path, string parent)
    {
        var p = Normalize(path);
        var pa = Normalize(parent);
        if (string.Equals(p, pa, StringComparison.OrdinalIgnoreCase)) return true;
        if (!Path.EndsInDirectorySeparator(pa)) pa += Path.DirectorySeparatorChar;
        return p.StartsWith(pa, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pedido gravado em disco por <see cref="Schedule"/> — sem ele não há reset (o argumento
    /// sozinho não apaga nada).
    /// </summary>
    private record Marker(DateTime RequestedUtc, string User);
}
