namespace JaltaBex.Data;

// Um minuto selado — entrada da cadeia de integridade (a verdade da evidência)
public sealed record SealedMinute(long Id, int InputId, string Folder, DateTime StartUtc, DateTime EndUtc, string Path, string Sha256, string Chain);
