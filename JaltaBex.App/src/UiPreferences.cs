using System.IO;
using System.Text.Json;
using JaltaBex.Data;

namespace JaltaBex.App;

/// <summary>
/// Preferências da interface deste computador (tema, volumes, guias vistos, avisos já dados), guardadas em
/// <see cref="DataPaths.PreferencesFile"/>. Arquivo ausente ou ilegível vale os padrões.
/// </summary>
public sealed class UiPreferences
{
    private static readonly Lock Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Tema escolhido sem login ("System", "Light", "Dark"); null = System.</summary>
    public string? Theme { get; set; }

    /// <summary>Tema do último usuário que entrou, para a tela de login abrir nele.</summary>
    public string? LastLoginTheme { get; set; }

    /// <summary>Volume do player (0 a 100).</summary>
    public int PlayerVolume { get; set; } = 80;

    /// <summary>Volume da escuta CUE (0 a 100).</summary>
    public int CueVolume { get; set; } = 80;

    /// <summary>O guia de boas-vindas já foi visto.</summary>
    public bool WelcomeSeen { get; set; }

    /// <summary>Chaves dos guias de tela já vistos.</summary>
    public HashSet<string> ToursSeen { get; set; } = [];

    /// <summary>Oferecer os guias sozinho na primeira visita de cada tela.</summary>
    public bool ToursAuto { get; set; } = true;

    /// <summary>Última versão anunciada na bandeja.</summary>
    public string? UpdateNoticeVersion { get; set; }

    /// <summary>Dia (yyyy-MM-dd) do último aviso de licença na bandeja.</summary>
    public string? LicenseNoticeDate { get; set; }

    public static UiPreferences Load()
    {
        lock (Gate)
        {
            return Read();
        }
    }

    /// <summary>Lê, aplica a mudança e grava, sem que outra atualização se intercale.</summary>
    public static void Update(Action<UiPreferences> change)
    {
        lock (Gate)
        {
            var preferences = Read();
            change(preferences);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DataPaths.PreferencesFile)!);
                var temp = DataPaths.PreferencesFile + ".novo";
                File.WriteAllText(temp, JsonSerializer.Serialize(preferences, Json));
                File.Move(temp, DataPaths.PreferencesFile, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Preferência que não grava não impede nada: vale só nesta sessão.
            }
        }
    }

    private static UiPreferences Read()
    {
        try
        {
            if (File.Exists(DataPaths.PreferencesFile))
            {
                var read = JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(DataPaths.PreferencesFile));
                if (read is not null)
                {
                    read.ToursSeen ??= [];
                    return read;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new UiPreferences();
    }
}
