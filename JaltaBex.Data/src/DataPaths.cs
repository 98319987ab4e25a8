using System.IO;

namespace JaltaBex.Data;

/// <summary>Caminhos padrão dos dados do aplicativo.</summary>
public static class DataPaths
{
    /// <summary>
    /// Computed once per process; the other paths are built on it when read.
    /// </summary>
    public static string AppDataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JaltaBex");

    public static string DatabaseFile => Path.Combine(AppDataFolder, "auditor.db");
    public static string PreferencesFile => Path.Combine(AppDataFolder, "preferencias.json");

    /// <summary>
    /// String de conexão SQLite para o arquivo indicado ou, sem ele, para o banco do aplicativo.
    /// </summary>
    public static string ConnectionString(string? file = null) => "Data Source=" + (file ?? DatabaseFile);

    /// <summary>
    /// Raiz sugerida no primeiro uso: o disco fixo, fora o do sistema, com mais espaço livre, com a pasta
    /// <c>JaltaBex</c> dentro. Sem um disco assim, <c>Documentos</c>.
    /// </summary>
    public static string DefaultStorageRoot()
    {
        // The system drive is the root of the Windows directory, for example "C:\", and is
        // compared with DriveInfo.Name in the same form.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
        var dataDrive = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && !string.Equals(d.Name, systemDrive, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.AvailableFreeSpace)
            .FirstOrDefault();
        return dataDrive is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JaltaBex")
            : Path.Combine(dataDrive.Name, "JaltaBex");
    }
}
