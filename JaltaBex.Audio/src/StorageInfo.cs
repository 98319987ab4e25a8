using System.Globalization;

namespace JaltaBex.Audio;

/// <summary>Espaço em disco: livre na unidade de uma pasta, usado por uma pasta e o texto em GB.</summary>
public static class StorageInfo
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Bytes livres na unidade da pasta, ou nulo se a unidade não está disponível.</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return null;
            DriveInfo drive = new(root);
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Soma dos arquivos da pasta e subpastas; 0 se ela não existe. Arquivos ilegíveis ficam de fora.</summary>
    public static long DirectorySize(string path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return 0;
        long total = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
        {
            try { total += file.Length; }
            catch (IOException) { }
        }
        return total;
    }

    /// <summary>Bytes em GB decimais com uma casa: 1.500.000.000 dá "1,5 GB".</summary>
    public static string FormatGb(long bytes) => (bytes / 1e9).ToString("N1", PtBr) + " GB";
}
