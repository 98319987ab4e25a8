/*
 * Defines the permission keys that access checks use, a catalogue of them grouped by screen, and
 * two default permission sets. Each key has one PermissionInfo entry in All, and ByKey indexes
 * that list. ViewOf and Normalize use the index to add the view permission of a key's screen, so
 * an edit right always comes with the right to see its screen. Static members initialise in
 * textual order, so All must come before ByKey, and ByKey must come before the default sets
 * because they call Normalize.
 */
namespace JaltaBex.Core.Access;

/// <summary>
/// IsView marks the entry that lets a user see a screen. The other entries on the same Screen
/// depend on it through ViewOf.
/// </summary>
public sealed record PermissionInfo(string Key, string Screen, string Label, bool IsView);

public static class Permissions
{
    public const string LiveView = "aovivo.ver";
    public const string LiveRecord = "aovivo.gravar";

    public const string InputsView = "entradas.ver";
    public const string InputsEdit = "entradas.editar";

    public const string ScheduleView = "grade.ver";
    public const string ScheduleEdit = "grade.editar";

    public const string SpotsView = "spots.ver";
    public const string SpotsEdit = "spots.editar";

    public const string AuditView = "auditoria.ver";
    public const string AuditRerun = "auditoria.reprocessar";

    public const string SearchView = "busca.ver";

    public const string ExportView = "exportar.ver";
    public const string ExportFiles = "exportar.arquivos";

    public const string ReportsView = "relatorios.ver";
    public const string ReportsConfigure = "relatorios.configurar";

    public const string AlertsView = "alertas.ver";
    public const string AlertsEdit = "alertas.editar";

    public const string SettingsView = "configuracoes.ver";
    public const string SettingsEdit = "configuracoes.editar";

    public const string UsersManage = "usuarios.gerenciar";

    public const string LicenseView = "licenca.ver";
    public const string LicenseManage = "licenca.gerenciar";

    public const string LogsView = "logs.ver";

    public const string AppUpdate = "sobre.atualizar";
    public const string AppExit = "programa.encerrar";
    public const string SystemReset = "sistema.resetar";

    public static bool IsKnown(string key) => ByKey.ContainsKey(key);

    public static PermissionInfo? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// Finds the key's screen and returns the first view entry in All on that screen. A view key
    /// maps to itself. Unknown keys, and keys whose screen has no view entry (such as UsersManage,
    /// AppUpdate or AppExit), give null.
    /// </summary>
    public static string? ViewOf(string key) =>
        ByKey.TryGetValue(key, out var p)
            ? All.FirstOrDefault(v => v.IsView && v.Screen == p.Screen)?.Key
            : null;

    /// <summary>
    /// Drops unknown keys, adds the view of each key it keeps, and returns the result without
    /// duplicates. For example, ["spots.editar", "x", "spots.editar"] gives ["spots.ver",
    /// "spots.editar"].
    /// </summary>
    public static List<string> Normalize(IEnumerable<string> keys)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var k in keys.Where(IsKnown))
        {
            set.Add(k);
            var view = ViewOf(k);
            if (view != null) set.Add(view);
        }

        // The result follows catalogue order, not input order, so the same rights give the same
        // list however the caller ordered them.
        return All.Select(p => p.Key).Where(set.Contains).ToList();
    }

    /// <summary>
    /// Keys must be unique here, because building ByKey with ToDictionary throws on a duplicate
    /// during static initialisation.
    /// </summary>
    public static IReadOnlyList<PermissionInfo> All { get; } =
    [
        new(LiveView, "Ao vivo", "Ver (cartões, VU e escuta CUE)", true),
        new(LiveRecord, "Ao vivo", "Gravar / Parar", false),

        new(InputsView, "Entradas", "Ver", true),
        new(InputsEdit, "Entradas", "Criar, alterar e excluir entradas", false),

        new(ScheduleView, "Grade", "Ver", true),
        new(ScheduleEdit, "Grade", "Remover horários", false),

        new(SpotsView, "Spots e testemunhais", "Ver e pré-ouvir", true),
        new(SpotsEdit, "Spots e testemunhais", "Criar, alterar, excluir e importar", false),

        new(AuditView, "Auditoria", "Ver e ouvir A/B", true),
        new(AuditRerun, "Auditoria", "Auditar de novo e transcrever", false),

        new(SearchView, "Busca", "Ver e ouvir", true),

        new(ExportView, "Exportar mídia", "Ver e conferir a integridade", true),
        new(ExportFiles, "Exportar mídia", "Exportar arquivos (mídia e evidência)", false),

        new(ReportsView, "Relatórios", "Gerar e abrir relatórios", true),
        new(ReportsConfigure, "Relatórios", "Configurar FTP e relatório automático", false),

        new(AlertsView, "Alerta falha", "Ver", true),
        new(AlertsEdit, "Alerta falha", "Alterar responsáveis, tolerância e testar SMS", false),

        new(SettingsView, "Configurações", "Ver", true),
        new(SettingsEdit, "Configurações", "Alterar configurações", false),

        new(UsersManage, "Usuários e permissões", "Gerenciar usuários e perfis", false),

        new(LicenseView, "Licença", "Ver a situação", true),
        new(LicenseManage, "Licença", "Comprar, instalar e recuperar a licença", false),

        new(LogsView, "Logs", "Ver", true),
        new(AppUpdate, "Sobre", "Atualizar o programa", false),
        new(AppExit, "Especiais", "Encerrar o programa (Sair da bandeja)", false),
        new(SystemReset, "Especiais", "Resetar o sistema (Zona de perigo)", false),
    ];

    /// <summary>
    /// Must stay below All and above the default sets. Placed above All, it would read a null list.
    /// Placed below the default sets, Normalize would run before the index exists.
    /// </summary>
    private static readonly Dictionary<string, PermissionInfo> ByKey =
        All.ToDictionary(p => p.Key);

    /// <summary>
    /// Holds every view entry plus six edit rights, and Normalize puts them into catalogue order.
    /// For example, LiveView comes before LiveRecord.
    /// </summary>
    public static IReadOnlyList<string> OperatorDefaults { get; } = Normalize(
        All.Where(p => p.IsView).Select(p => p.Key).Concat(
        [
            LiveRecord, SpotsEdit, ScheduleEdit, AuditRerun, ExportFiles, AlertsEdit,
        ]));

    /// <summary>
    /// Holds seven view-only rights, so Normalize adds nothing here and only checks and orders
    /// them.
    /// </summary>
    public static IReadOnlyList<string> ViewerDefaults { get; } = Normalize(
    [
        LiveView, ScheduleView, SpotsView, AuditView, SearchView, ReportsView, LogsView,
    ]);
}
