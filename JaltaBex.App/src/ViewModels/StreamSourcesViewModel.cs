/*
 * Lists the saved stream sources and runs an editor for creating, changing, testing and deleting
 * them. LoadAsync rebuilds Rows from the service. New and Edit check the edit permission, then
 * call OpenEditor, which resets every editor field. Save and the editor test both go through
 * TryBuild, which parses and validates the form. The editor test stores its result in
 * _editorResult, and SaveAsync reuses it when the saved URL and login still match. OpenEditor
 * clears that stored result each time the editor opens.
 */
using System.Collections.ObjectModel;
using JaltaBex.App.Access;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// O cadastro das fontes de streaming que entram nas auditorias: cada uma com a sua
/// própria conexão, buffer e qualidade, e um teste de conexão que ouve alguns segundos.
/// </summary>
public partial class StreamSourcesViewModel : ObservableObject
{
    private readonly StreamSourceService service;

    public ObservableCollection<StreamSourceRowViewModel> Rows { get; } = [];

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private bool _isEditorOpen;

    [ObservableProperty]
    private string _editorTitle = "";

    [ObservableProperty]
    private int _editingId;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _url = "";

    [ObservableProperty]
    private string _username = "";

    /// <summary>
    /// A plain property that raises no change notification. Each time the code resets it, it raises
    /// PasswordCleared.
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>
    /// Kept as text so that TryBuild can report input that isn't a number instead of failing on the
    /// binding.
    /// </summary>
    [ObservableProperty]
    private string _bufferSeconds = 10.ToString();

    [ObservableProperty]
    private bool _hasStoredPassword;

    [ObservableProperty]
    private bool _removePassword;

    public IReadOnlyList<Option<StreamVideoQuality>> VideoQualities { get; } = StreamQuality.Qualities
        .Select(q => new Option<StreamVideoQuality>(q, StreamQuality.Text(q))).ToList();

    [ObservableProperty]
    private StreamVideoQuality _videoQuality = StreamQuality.Default;

    public IReadOnlyList<Option<YouTubeQuality>> YouTubeQualities { get; } = YouTubeLink.Qualities
        .Select(q => new Option<YouTubeQuality>(q, YouTubeLink.QualityText(q))).ToList();

    [ObservableProperty]
    private YouTubeQuality _youTubeQuality = YouTubeQuality.Medium360;

    [ObservableProperty]
    private string _youTubeComponentStatus = DenoRuntime.Shared.Status;

    public bool IsYouTubeUrl => YouTubeLink.IsYouTube(Url);

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isEditorTesting;

    [ObservableProperty]
    private string? _editorTestText;

    [ObservableProperty]
    private bool _editorTestOk;

    /// <summary>A URL é HLS (e não do YouTube).</summary>
    public bool IsHlsUrl => !IsYouTubeUrl && IsHls(Url);

    public static bool IsHls(string? url)
        => url?.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// IsYouTubeUrl and IsHlsUrl are computed from Url and have no backing field, so their change
    /// notifications must be raised by hand here.
    /// </summary>
    partial void OnUrlChanged(string value)
    {
        OnPropertyChanged(nameof(IsYouTubeUrl));
        OnPropertyChanged(nameof(IsHlsUrl));
    }

    /// <summary>
    /// Raised from OpenEditor and after a successful save, both of which set Password back to
    /// empty.
    /// </summary>
    public event EventHandler? PasswordCleared;

    /// <summary>
    /// O resultado do teste feito no editor (mesma URL e login) é gravado na fonte
    /// assim que ela é salva, para não refazer o teste.
    /// </summary>
    private (string Url, string Login, StreamTestResult Result)? _editorResult;

    /// <summary>Aviso fixo sobre o YouTube.</summary>
    public string YouTubeNotice
        => "Gravar uma live do YouTube exige autorização da emissora (termos de uso do " +
           "YouTube). Quando houver, prefira o link direto da emissora (o do encoder ou o " +
           "do player do site): o YouTube pode mudar ou bloquear o acesso a qualquer momento.";

    public StreamSourcesViewModel(StreamSourceService service)
    {
        this.service = service;
        // Status changes are posted to the WPF dispatcher before they touch the bound property. If
        // Application.Current is null, the update is dropped.
        DenoRuntime.Shared.StatusChanged += (_, status) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                () => YouTubeComponentStatus = status);
    }

    /// <summary>Janela de audição do teste de conexão.</summary>
    private static readonly TimeSpan TestListen = TimeSpan.FromSeconds(6);

    /// <summary>Dica do campo de buffer.</summary>
    public string BufferHint => "Entre 2 e 120 s. Maior = aguenta quedas mais longas da rede, " +
        "mas a gravação fica mais atrasada em relação ao que chega. 10 s atende a maioria dos casos.";

    public async Task LoadAsync()
    {
        var summaries = await service.GetAllAsync();
        // The list is cleared and refilled on every call. IsEmpty is only recalculated after the
        // loop.
        Rows.Clear();
        foreach (var summary in summaries)
        {
            Rows.Add(new StreamSourceRowViewModel(summary));
        }

        IsEmpty = Rows.Count == 0;
    }

    [RelayCommand]
    private void New()
    {
        if (!AccessUi.Allow("configuracoes.editar", "Nova fonte de streaming"))
        {
            return;
        }

        // Id 0 marks a new source. CurrentPasswordAsync relies on it to skip looking up a stored
        // password.
        OpenEditor(0, "Nova fonte de streaming", "", "", "",
            10, false, YouTubeQuality.Medium360,
            StreamQuality.Default);
    }

    [RelayCommand]
    private void Edit(StreamSourceRowViewModel row)
    {
        if (!AccessUi.Allow("configuracoes.editar", $"Editar fonte de streaming: {row.Name}"))
        {
            return;
        }

        // The editor is filled from the row's loaded source, not from a fresh read. It only learns
        // whether a stored password exists; the password itself is never decrypted here.
        var source = row.Source;
        OpenEditor(source.Id, "Editar fonte de streaming", source.Name, source.Url,
            source.Username ?? "", source.BufferSeconds, source.ProtectedPassword is not null,
            source.YouTubeQuality, source.VideoQuality);
    }

    private void OpenEditor(int id, string title, string name, string url, string username,
        int buffer, bool hasPassword, YouTubeQuality quality, StreamVideoQuality videoQuality)
    {
        EditingId = id;
        EditorTitle = title;
        Name = name;
        Url = url;
        Username = username;
        BufferSeconds = buffer.ToString();
        HasStoredPassword = hasPassword;
        YouTubeQuality = quality;
        VideoQuality = videoQuality;
        // Resetting the password fields, error, test text and _editorResult stops anything left
        // from a previous edit from carrying over to this one.
        RemovePassword = false;
        Password = "";
        PasswordCleared?.Invoke(this, EventArgs.Empty);
        Error = null;
        EditorTestText = null;
        _editorResult = null;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        IsEditorOpen = false;
    }

    private bool TryBuild(out StreamSource source)
    {
        source = new StreamSource
        {
            Id = EditingId, Name = Name, Url = Url, Username = Username,
        };
        // The text is trimmed before parsing, so " 15 " gives 15. Text like "abc" sets the error
        // and stops before Validate runs.
        if (!int.TryParse(BufferSeconds.Trim(), out var buffer))
        {
            Error = "O buffer deve ser um número de segundos.";
            return false;
        }

        source.BufferSeconds = buffer;
        source.YouTubeQuality = YouTubeQuality;
        source.VideoQuality = VideoQuality;
        // Any further rules come from StreamSourceService.Validate. All of its messages are shown
        // together, one per line.
        var errors = StreamSourceService.Validate(source);
        Error = errors.Count > 0 ? string.Join(Environment.NewLine, errors) : null;
        return errors.Count == 0;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!AccessUi.Allow("configuracoes.editar", "Salvar fonte de streaming"))
        {
            return;
        }

        if (!TryBuild(out var source))
        {
            return;
        }

        // Checking RemovePassword gives "", typed text gives that text, and otherwise null is
        // passed. For example, a blank field with the box unchecked passes null.
        string? password = RemovePassword ? "" : Password.Length > 0 ? Password : null;
        // Login apagado: a senha guardada morre junto.
        if (string.IsNullOrWhiteSpace(Username) && HasStoredPassword)
        {
            password = "";
        }

        try
        {
            var saved = await service.SaveAsync(source, password);

            // O teste feito no editor vira o teste da fonte salva, sem refazer.
            if (_editorResult is { } editor && editor.Url == saved.Url.Trim()
                && editor.Login == (saved.Username ?? ""))
            {
                await service.SaveTestResultAsync(saved.Id, editor.Result.Ok, editor.Result.Message,
                    editor.Result.MediaKind, editor.Result.MediaInfo);
            }

            _editorResult = null;
            IsEditorOpen = false;
            Password = "";
            PasswordCleared?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (ArgumentException exception)
        {
            Error = exception.Message;
        }
    }

    [RelayCommand]
    private async Task TestEditorAsync()
    {
        // Running the same validation as Save means a test never uses a buffer or URL that Save
        // would reject. Unlike Save, no permission check is done here.
        if (!TryBuild(out var source))
        {
            return;
        }

        IsEditorTesting = true;
        EditorTestText = "Conectando e ouvindo alguns segundos…";
        try
        {
            var password = await CurrentPasswordAsync();
            // A blank login becomes null through Blank. The password comes from what was typed or
            // from the stored value, as CurrentPasswordAsync decides.
            var result = await StreamTester.TestAsync(source.Url, Blank(source.Username), password,
                TestListen, youTubeQuality: source.YouTubeQuality);
            EditorTestOk = result.Ok;
            EditorTestText = result.Message;

            // Guarda o resultado: ao salvar, vira o status da fonte sem refazer o teste.
            _editorResult = (source.Url.Trim(), source.Username?.Trim() ?? "", result);
        }
        finally
        {
            // The testing flag is reset even if the tester throws. The exception itself still
            // propagates.
            IsEditorTesting = false;
        }
    }

    [RelayCommand]
    private async Task TestAsync(StreamSourceRowViewModel row)
    {
        // A row test uses the stored password, decrypted, and writes the result to the service
        // before updating the row.
        row.IsTesting = true;
        row.TestText = "Testando…";
        row.TestKind = "idle";
        try
        {
            var source = row.Source;
            var result = await StreamTester.TestAsync(source.Url, source.Username,
                SecretProtector.Unprotect(source.ProtectedPassword), TestListen,
                youTubeQuality: source.YouTubeQuality);
            await service.SaveTestResultAsync(source.Id, result.Ok, result.Message,
                result.MediaKind, result.MediaInfo);
            // The timestamp is taken locally instead of being read back from the service.
            row.ApplyLastTest(result.Ok, result.Message, DateTime.UtcNow);
            // An Unknown media kind leaves the row's earlier media details in place.
            if (result.MediaKind != StreamMediaKind.Unknown)
            {
                row.ApplyMedia(result.MediaKind, result.MediaInfo);
            }
        }
        finally
        {
            row.IsTesting = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(StreamSourceRowViewModel row)
    {
        if (!AccessUi.Allow("configuracoes.editar", $"Apagar fonte de streaming: {row.Name}"))
        {
            return;
        }

        // The default button is No, so pressing Enter does not delete.
        var confirm = System.Windows.MessageBox.Show(
            $"Apagar a fonte de streaming \"{row.Name}\"?",
            "Fontes de streaming",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await service.DeleteAsync(row.Source.Id);
            // If the deleted source is the one open in the editor, the editor is closed.
            if (EditingId == row.Source.Id)
            {
                IsEditorOpen = false;
            }

            await LoadAsync();
        }
        catch (InvalidOperationException exception)
        {
            System.Windows.MessageBox.Show(exception.Message, "Fontes de streaming",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Senha a usar num teste feito no editor: a digitada ou, sem digitação, a
    /// cadastrada. "Remover senha" marcado conta como anônimo.
    /// </summary>
    private async Task<string?> CurrentPasswordAsync()
    {
        // A typed password wins even when RemovePassword is checked.
        if (Password.Length > 0)
        {
            return Password;
        }

        // A new source (EditingId 0) has nothing stored, so the service is not called.
        if (RemovePassword || EditingId == 0)
        {
            return null;
        }

        var stored = await service.GetAsync(EditingId);
        return SecretProtector.Unprotect(stored?.ProtectedPassword);
    }

    /// <summary>
    /// "  ana " becomes "ana", and "   " or null becomes null.
    /// </summary>
    private static string? Blank(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
