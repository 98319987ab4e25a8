/*
 * Extension methods on TestDb. Each one inserts a single row through its own context, saves it and
 * returns the entity with its generated Id.
 */
using JaltaBex.Core.Entities;
using JaltaBex.Data;

namespace JaltaBex.Tests.Support;

/// <summary>Linhas mínimas que vários testes precisam no banco (entrada, spot), gravadas direto pelo contexto.</summary>
public static class TestData
{
    public static async Task<AudioInput> AddInputAsync(this TestDb t, string name = "Rádio Teste")
    {
        await using var db = t.NewContext();
        // FolderName swaps spaces for underscores, so "Rádio Centro" becomes "Rádio_Centro" in
        // recording paths.
        var input = new AudioInput { Name = name, FolderName = name.Replace(' ', '_'), DeviceId = "dev", DeviceName = "Dispositivo" };
        db.AudioInputs.Add(input);
        await db.SaveChangesAsync();
        return input;
    }

    public static async Task<Spot> AddSpotAsync(this TestDb t, int inputId, string code = "S1")
    {
        await using var db = t.NewContext();
        // Name is "Spot " plus the code and Advertiser is fixed; the transcript report test
        // expects "Spot PADARIA" and "Anunciante" in its PDF.
        var spot = new Spot { AudioInputId = inputId, Code = code, Name = "Spot " + code, Advertiser = "Anunciante", FileName = code + ".mp3" };
        db.Spots.Add(spot);
        await db.SaveChangesAsync();
        return spot;
    }
}
