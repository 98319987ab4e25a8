using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.LiveRead;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace JaltaBex.Matching;

/// <summary>
/// Cadastro dos spots de referência. Os áudios vivem numa pasta por emissora, o
/// banco guarda o hash do arquivo e a impressão digital deles, que nunca
/// mudam enquanto o spot existe: são calculadas uma única vez, no cadastro.
/// </summary>
public class SpotService
{
	private readonly IDbContextFactory<AuditorDbContext> _dbFactory;
	private readonly SettingsService _settings;
	private readonly FingerprintService _fingerprints;
	private readonly ScheduleService _schedule;

	/// <summary>Spot é vinheta ou peça curta da agência; testemunhal pode passar disso.</summary>
	public const double MaxDurationSeconds = 600;

	/// <summary>Piso de um testemunhal; abaixo disso não é um texto de leitura.</summary>
	public const double MinLiveReadSeconds = 10;

	/// <summary>Teto de um testemunhal, para o alinhamento continua tratável.</summary>
	public const double MaxLiveReadSeconds = 600;

	public SpotService(IDbContextFactory<AuditorDbContext> dbFactory, SettingsService settings, FingerprintService fingerprints,
		ScheduleService schedule)
	{
		_dbFactory = dbFactory;
		_settings = settings;
		_fingerprints = fingerprints;
		_schedule = schedule;
	}

	/// <summary>Spots de todas as entradas, na ordem de exibição delas e por nome nela.</summary>
	public async Task<List<SpotSummary>> GetAllAsync(int? inputId = null, CancellationToken ct = default)
	{
		// The current time is read once, outside the query, and sent as a parameter, so every row
		// is compared against the same instant.
		var now = DateTime.UtcNow;
		await using AuditorDbContext db = await _dbFactory.CreateDbContextAsync(ct);
		return await db.Spots.AsNoTracking()
			.Where(s => inputId == null || s.AudioInputId == inputId)
			.OrderBy(s => s.AudioInput.SortOrder)
			.ThenBy(s => s.Name)
			.Select(s => new SpotSummary(s, s.AudioInput.Name, s.ScheduleItems.Count, s.ScheduleItems.Count(i => i.Result != null),
				s.ScheduleItems.Where(i => i.ScheduledUtc >= now).Min(i => (DateTime?)i.ScheduledUtc),
				db.OpenSchedules.Count(o => o.SpotId == s.Id)))
			.ToListAsync(ct);
	}

	public async Task<Spot?> GetByCodeAsync(int inputId, string code, CancellationToken ct = default)
	{
		await using AuditorDbContext db = await _dbFactory.CreateDbContextAsync(ct);
		return await db.Spots.AsNoTracking().FirstOrDefaultAsync(s => s.AudioInputId == inputId && s.Code == code, ct);
	}

	/// <summary>Lê a duração do áudio e calcula o hash SHA-256 do arquivo.</summary>
	public static Task<SpotAudioInfo> AnalyzeAsync(string sourcePath) => Task.Run(() =>
	{
		double seconds = AudioDecoder.GetDurationSeconds(sourcePath);
		// Audio under 1 second is rejected outright.
		if (seconds < 1)
			throw new InvalidDataException("O áudio tem menos de 1 segundo.");
		if (seconds > MaxDurationSeconds)
			throw new InvalidDataException($"O áudio tem mais de {MaxDurationSeconds / 60:0} minutos; spots devem ser curtos.");
		return new SpotAudioInfo(sourcePath, Math.Round(seconds, 3), HashFile(sourcePath));
	});

	public async Task<Spot> CreateAsync(int inputId, string code, string name, string advertiser, string sourcePath,
		CancellationToken ct = default)
	{
		code = code.Trim();
		ValidateFields(code, name);
		// The audio is checked and hashed before any database or disk work, so invalid audio is
		// rejected without side effects.
		SpotAudioInfo info = await AnalyzeAsync(sourcePath);

		await using AuditorDbContext db = await _dbFactory.CreateDbContextAsync(ct);
		AudioInput input = await GetInputAsync(db, inputId, ct);
		// Only new spots are blocked on a disabled input; UpdateAsync does not check IsActive.
		if (!input.IsActive)
			throw new ArgumentException($"A entrada \"{input.Name}\" está desabilitada. Habilite-a em Entradas para cadastrar spots nela.");

		if (await db.Spots.AnyAsync(s => s.AudioInputId == inputId && s.Code == code, ct))
			throw new ArgumentException($"A entrada \"{input.Name}\" já tem um spot com o código \"{code}\".");

		// The library root is read when the spot is created. The spot stores only the path
		// relative to it.
		string spotsRoot = (await _settings.GetAsync(ct)).SpotsRoot;
		var spot = new Spot
		{
			AudioInputId = inputId,
			Code = code,
			Name = name.Trim(),
			Advertiser = advertiser.Trim(),
			OriginalFileName = Path.GetFileName(sourcePath),
			FileHash = info.FileHash,
			DurationSeconds = info.DurationSeconds,
			FileName = CopyToLibrary(sourcePath, spotsRoot, input.FolderName, code),
		};

		try
		{
			db.Spots.Add(spot);
			await db.SaveChangesAsync(ct);
		}
		catch
		{
			// The copy already exists on disk at this point, so a failed save removes it;
			// otherwise the folder would keep a file no spot refers to.
			File.Delete(Path.Combine(spotsRoot, spot.FileName));
			throw;
		}

		// Impressão digital pronta já no cadastro, para o primeiro casamento não esperar por ela.
		await _fingerprints.GetSpotHashesAsync(spot, spotsRoot);
		_schedule.NotifyChanged();
		return spot;
	}

	/// <summary>Salva alterações de metadados; só troca o áudio se um novo caminho vier.</summary>
	public async Task UpdateAsync(int id, int inputId, string code, string name, string advertiser, string? newSourcePath,
		CancellationToken ct = default)
	{
		code = code.Trim();
		ValidateFields(code, name);
		await using AuditorDbContext db = await _dbFactory.CreateDbContextAsync(ct);
		Spot spot = await db.Spots.FirstAsync(s => s.Id == id, ct);
		if (spot.IsLiveRead)
			throw new InvalidOperationException("Testemunhal é salvo pelo cadastro de testemunhal.");
		AudioInput input = await GetInputAsync(db, inputId, ct);

		// Os horários da grade e o código são amarrados à entrada.
		bool inputChanged = spot.AudioInputId != inputId;
		// Schedule items are tied to the input, so the input is frozen once any item exists,
		// audited or not.
		if (inputChanged && await db.ScheduleItems.AnyAsync(i => i.SpotId == id, ct))
			throw new InvalidOperationException("Este spot já tem horários na grade; a entrada dele não pode mais ser trocada.");
		// The uniqueness check runs only when the input or code actually changes, and it excludes
		// this spot's own row.
		if ((inputChanged || spot.Code != code) && await db.Spots.AnyAsync(s => s.AudioInputId == inputId && s.Code == code && s.Id != id, ct))
			throw new ArgumentException($"A entrada \"{input.Name}\" já tem um spot com o código \"{code}\".");

		spot.AudioInputId = inputId;
		spot.Code = code;
		spot.Name = name.Trim();
		spot.Advertiser = advertiser.Trim();

		string? oldFile = null;
		string spotsRoot = (await _settings.GetAsync(ct)).SpotsRoot;
		if (newSourcePath is not null)
		{
			// Spot já auditado mantém o áudio original: a pauta de resultados citaria
			// um arquivo que não bate mais com a grade. Para outro áudio, cadastra-se
			// um spot novo.
			if (await db.ScheduleItems.AnyAsync(i => i.SpotId == id && i.Result != null, ct))
				throw new InvalidOperationException("Este spot já foi auditado; o áudio de referência não pode mais ser trocado. Cadastre um novo spot.");
			SpotAudioInfo info = await AnalyzeAsync(newSourcePath);
			oldFile = spot.FileName;
			spot.FileName = CopyToLibrary(newSourcePath, spotsRoot, input.FolderName, code);
			spot.OriginalFileName = Path.GetFileName(newSourcePath);
			spot.FileHash = info.FileHash;
			spot.DurationSeconds = info.DurationSeconds;
		}
		else if (inputChanged)
		{
			// Só a pasta mudou: o arquivo vai junto e o nome continua sendo o do código.
			oldFile = spot.FileName;
			// The source is the spot's own file in the library. It is copied rather than moved,
			// and the original is deleted only after the save.
			spot.FileName = CopyToLibrary(Path.Combine(spotsRoot, oldFile), spotsRoot, input.FolderName, code);
		}

		await db.SaveChangesAsync(ct);

		// The old file is removed only after the save succeeds, so the database never points at a
		// deleted file. CopyToLibrary never overwrites, so a replaced or moved audio always gets a
		// name that differs from the old one.
		if (oldFile is not null && oldFile != spot.FileName)
		{
			// A failed delete is tolerated; the spot already points at its new file, and the old
			// one just stays in the library.
			TryDelete(Path.Combine(spotsRoot, oldFile));
			// The cached fingerprint belonged to the old file, so it is dropped and rebuilt from
			// the new one when next needed.
			_fingerprints.Invalidate(id);
		}

		_schedule.NotifyChanged();
	}

	/// <summary>
	/// Salva um testemunhal (<paramref name="id"/> nulo = novo), com os itens
	/// obrigatórios que a transcrição contínua confere.
	/// </summary>
	public async Task<Spot> SaveLiveReadAsync(int? id, int inputId, string code, string name, string advertiser,
		string items, string script, double durationSeconds, CancellationToken ct = default)
	{
		code = code.Trim();
		ValidateFields(code, name);
		List<JaltaBex.Core.LiveRead.LiveReadItem> parsed = JaltaBex.Core.LiveRead.LiveReadItems.Parse(items);
		if (parsed.Count < 2)
			throw new ArgumentException("Informe pelo menos 2 itens obrigatórios (um por linha), por exemplo a marca e a oferta: com um só, qualquer citação da marca contaria.");
		if (durationSeconds < MinLiveReadSeconds || durationSeconds > MaxLiveReadSeconds)
			throw new ArgumentException($"Informe a duração aproximada do testemunhal, de {MinLiveReadSeconds:0} a {MaxLiveReadSeconds:0} segundos.");

		await using var db = await _dbFactory.CreateDbContextAsync(ct);
		AudioInput input = await GetInputAsync(db, inputId, ct);
		if (!input.ContinuousTranscription)
			throw new ArgumentException($"O testemunhal é conferido pela transcrição contínua, que está desligada na entrada \"{input.Name}\". Ligue-a em Entradas (e em Configurações → Transcrição).");
		// For a new spot, 0 stands in for "no spot", so every spot with the same code on this
		// input counts as a clash.
		if (await db.Spots.AnyAsync(s => s.AudioInputId == inputId && s.Code == code && s.Id != (id ?? 0), ct))
			throw new ArgumentException($"A entrada \"{input.Name}\" já tem um spot com o código \"{code}\".");

		Spot spot;
		if (id is { } existing)
		{
			spot = await db.Spots.FirstAsync(s => s.Id == existing, ct);
			if (!spot.IsLiveRead)
				throw new InvalidOperationException("Este spot é gravado; o tipo não pode ser trocado. Cadastre um novo.");
			// The input check happens before any field is overwritten, so a rejected change leaves
			// the tracked entity untouched.
			if (spot.AudioInputId != inputId && await db.ScheduleItems.AnyAsync(i => i.SpotId == existing, ct))
				throw new InvalidOperationException("Este testemunhal já tem horários na grade; a entrada dele não pode mais ser trocada.");
		}
		else
		{
			if (!input.IsActive)
				throw new ArgumentException($"A entrada \"{input.Name}\" está desabilitada. Habilite-a em Entradas para cadastrar spots nela.");
			// Live reads have no audio, so the file fields are empty strings, not nulls.
			// DeleteAsync relies on IsLiveRead to skip the file deletion.
			spot = new Spot { Kind = SpotKind.LiveRead, FileName = "", OriginalFileName = "", FileHash = "" };
			db.Spots.Add(spot);
		}

		spot.AudioInputId = inputId;
		spot.Code = code;
		spot.Name = name.Trim();
		spot.Advertiser = advertiser.Trim();
		spot.LiveReadItems = JaltaBex.Core.LiveRead.LiveReadItems.Format(parsed);
		// A blank script is stored as null rather than an empty string.
		spot.Script = string.IsNullOrWhiteSpace(script) ? null : script.Trim();
		// Live-read durations are rounded to whole seconds, while recorded spots keep 3 decimals
		// from AnalyzeAsync.
		spot.DurationSeconds = Math.Round(durationSeconds);

		await db.SaveChangesAsync(ct);
		_schedule.NotifyChanged();
		return spot;
	}

	/// <summary>Apaga o spot, os itens pendentes da grade dele e a impressão digital em cache.</summary>
	public async Task DeleteAsync(int id, CancellationToken ct = default)
	{
		await using AuditorDbContext db = await _dbFactory.CreateDbContextAsync(ct);
		// The audit check runs before the transaction, so a spot with results is rejected before
		// anything is deleted.
		if (await db.ScheduleItems.AnyAsync(i => i.SpotId == id && i.Result != null, ct))
			throw new InvalidOperationException("Este spot já tem auditorias registradas e não pode ser removido.");

		Spot spot = await db.Spots.FirstAsync(s => s.Id == id, ct);
		// The transaction makes the schedule items and the spot disappear together.
		// ExecuteDeleteAsync writes straight to the database and bypasses the change tracker, so
		// the loaded spot is used only to read FileName and Kind.
		await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
		await db.ScheduleItems.Where(i => i.SpotId == id).ExecuteDeleteAsync(ct);
		await db.Spots.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
		await tx.CommitAsync(ct);

		// The file is removed only after the commit; a rollback therefore never leaves a spot
		// without its audio.
		if (!spot.IsLiveRead)
			TryDelete(Path.Combine((await _settings.GetAsync(ct)).SpotsRoot, spot.FileName));
		_fingerprints.Invalidate(id);
		_schedule.NotifyChanged();
	}

	public static void ValidateFields(string code, string name)
	{
		if (string.IsNullOrWhiteSpace(code))
			throw new ArgumentException("Informe o código do spot.");
		if (code.Length > 50)
			throw new ArgumentException("O código pode ter no máximo 50 caracteres.");
		if (string.IsNullOrWhiteSpace(name))
			throw new ArgumentException("Informe o nome do spot.");
	}

	/// <summary>
	/// The input is read without tracking; it is only used for its name, folder and flags.
	/// </summary>
	private static async Task<AudioInput> GetInputAsync(AuditorDbContext db, int inputId, CancellationToken ct) =>
		await db.AudioInputs.AsNoTracking().FirstOrDefaultAsync(i => i.Id == inputId, ct)
		?? throw new ArgumentException("Escolha a entrada (emissora) do spot.");

	/// <summary>
	/// Copia o áudio para a pasta da entrada, com o nome derivado do código do
	/// spot. O contador cobre o que já existia em disco com o mesmo nome.
	/// </summary>
	internal static string CopyToLibrary(string sourcePath, string spotsRoot, string inputFolder, string code)
	{
		string dir = Path.Combine(spotsRoot, inputFolder);
		Directory.CreateDirectory(dir);
		string baseName = RecordingPaths.ToFolderName(code);
		string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
		string name = baseName + ext;
		int suffix = 2;
		// The counter starts at 2. If "ABC.mp3" is taken, this tries "ABC_2.mp3", then
		// "ABC_3.mp3", until one is free.
		while (File.Exists(Path.Combine(dir, name)))
			name = $"{baseName}_{suffix++}{ext}";
		File.Copy(sourcePath, Path.Combine(dir, name));
		// The path is returned relative to spotsRoot; every caller combines it with the current
		// root before touching the file.
		return Path.Combine(inputFolder, name);
	}

	internal static string HashFile(string path)
	{
		using FileStream fs = File.OpenRead(path);
		// The SHA-256 is stored as 64 uppercase hex characters.
		return Convert.ToHexString(SHA256.HashData(fs));
	}

	private static void TryDelete(string path)
	{
		try { File.Delete(path); }
		catch (IOException) { /* arquivo em uso ou ausente; a biblioteca fica com o original */ }
		catch (UnauthorizedAccessException) { }
	}
}
