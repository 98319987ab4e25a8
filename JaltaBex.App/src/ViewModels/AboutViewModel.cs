using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JaltaBex.App.Tour;
using JaltaBex.Data;

namespace JaltaBex.App.ViewModels;

/// <summary>One third-party component shipped with the app.</summary>
public record Credit(string Name, string Purpose, string License, string Url);

public partial class AboutViewModel : ObservableObject
{
	[ObservableProperty] private string? _toursMessage;

	private static readonly Assembly App = typeof(AboutViewModel).Assembly;

	/// <summary>
	/// Displayed version: the informational version, falling back to the assembly version.
	/// </summary>
	public static string AppVersion { get; } =
		App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
		?? App.GetName().Version?.ToString()
		?? "";

	public string Version => AppVersion;

	public string Product { get; } =
		App.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "Auditor de Mídia";

	public string Company { get; } =
		App.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "Calrevik Digital";

	public string Copyright { get; } =
		App.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

	public string Description { get; } =
		App.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

	public string WebsiteUrl { get; } = "https://calrevik.com.br";

	/// <summary>The address as shown in the link label, without the scheme.</summary>
	public string WebsiteText { get; } = "calrevik.com.br";

	public string? ClockStatus { get; init; } = "ainda não conferido";

	/// <summary>Where the app keeps its data.</summary>
	public string DataFolder { get; } = DataPaths.AppDataFolder;

	public string Runtime { get; } = RuntimeInformation.FrameworkDescription;
	public string OperatingSystem { get; } =
		$"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";

	public string LogsFolder { get; } = LogFiles.Folder;

	[RelayCommand] private void OpenDataFolder()
	{
		// Explorer is started only for an existing folder.
		if (Directory.Exists(DataFolder))
			Process.Start("explorer.exe", $"\"{DataFolder}\"");
	}

	[RelayCommand]
	private void OpenLogsFolder()
	{
		// Create it first, so the click never opens a folder that does not exist.
		Directory.CreateDirectory(LogsFolder);
		// Open the folder with today's log already selected, when there is one.
		var today = Path.Combine(LogsFolder, LogFiles.FileName(DateOnly.FromDateTime(DateTime.Now)));
		// Explorer's /select switch opens the folder with the file highlighted; the path is quoted
		// so spaces survive.
		Process.Start("explorer.exe", File.Exists(today)
			? $"/select,\"{today}\""
			: $"\"{LogsFolder}\"");
	}

	/// <summary>The whole-app tour service, handed down by the shell that owns it.</summary>
	public TourService? TourGuide { get; init; }

	[RelayCommand]
	private async Task WelcomeTourAsync()
	{
		// The tour runs only when the shell handed a tour service in; otherwise the command does
		// nothing.
		if (TourGuide is not null) await TourGuide.StartAsync("boasvindas");
	}

	[RelayCommand]
	private void ResetTours()
	{
		// Clearing the seen flags and turning auto-start back on makes every tour behave as on a
		// first visit.
		UiPreferences.Update(p =>
		{
			p.WelcomeSeen = false;
			p.ToursSeen.Clear();
			p.ToursAuto = true;
		});
		ToursMessage = "Pronto: as boas-vindas e o tour de cada tela voltam a abrir sozinhos na primeira visita.";
		// Asks the tour service to check for a tour to show now, so the reset can take effect on
		// the current screen.
		TourGuide?.MaybeAutoStart();
	}

	[RelayCommand]
	private void OpenUrl(string url)
	{
		// UseShellExecute hands the address to the shell, which opens it in the default browser.
		Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
	}

	/// <summary>The application update check and download.</summary>
	public UpdateViewModel Update { get; init; } = null!;
}
