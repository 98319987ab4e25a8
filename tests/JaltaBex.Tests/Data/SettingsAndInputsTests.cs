/*
 * Checks SettingsService, InputService and StreamSourceService on a fresh database. It covers
 * default settings created on first read, validation that refuses bad values and leaves stored
 * rows as they were, and the input limit taken from IRecordingPolicy. It also covers how recording
 * slots follow the recording mode and cascade on delete, and the refusal to delete a stream source
 * while an input uses it. OneInputPolicy caps the plan at one input and supplies the refusal text.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Licensing;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JaltaBex.Tests.Data;

public class SettingsAndInputsTests
{
    [Fact]
    public async Task Settings_are_created_with_defaults_on_first_read_and_saved()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<SettingsService>();
        var settings = t.Get<SettingsService>();

        var s = await settings.GetAsync();
        // The first read creates the single settings row, with Id 1.
        Assert.Equal(1, s.Id);
        Assert.Equal("base", s.TranscriptionModel);
        Assert.True(Path.IsPathFullyQualified(s.RecordingsRoot));
        // The freshly created defaults pass Validate with no messages.
        Assert.Empty(SettingsService.Validate(s));

        AppSettings? changed = null;
        // The handler keeps the event argument, so Assert.Same below shows that Changed carries
        // the very instance that was saved.
        settings.Changed += (_, a) => changed = a;
        s.RetentionDays = 120;
        await settings.SaveAsync(s);
        Assert.Equal(120, (await settings.GetAsync()).RetentionDays);
        Assert.Same(s, changed);

        // Retenção abaixo do prazo legal é recusada, e nada muda no banco.
        s.RetentionDays = 10;
        // A retention of 10 days is refused, and the message names a 30-day minimum.
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => settings.SaveAsync(s));
        Assert.Contains("30 dias", ex.Message);
        // The failed save left the stored value at 120, so validation happens before the write.
        Assert.Equal(120, (await settings.GetAsync()).RetentionDays);
    }

    /// <summary>Plano de teste com uma entrada só, no lugar do LicenseService (que mora no App).</summary>
    sealed class OneInputPolicy : IRecordingPolicy
    {
        /// <summary>
        /// A limit of one makes the second new input in the test go past the plan.
        /// </summary>
        public int MaxInputs => 1;
        public bool AutoStart => true;
        public TimeSpan? SessionLimit => null;
        public string LimitMessage => "Seu plano permite 1 entrada.";
        /// <summary>
        /// The accessors accept and discard subscriptions, so Changed never fires.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
        public void DemoRecordingStarted() { }
    }

    [Fact]
    public async Task Inputs_are_saved_with_slots_edited_and_refused_past_the_plan()
    {
        await using var t = await TestDb.CreateAsync();
        // The refusal message asserted below is this policy's LimitMessage, so InputService reads
        // the limit from this registration.
        t.Services.AddSingleton<IRecordingPolicy, OneInputPolicy>();
        t.Services.AddSingleton<InputService>();
        var inputs = t.Get<InputService>();

        var input = await inputs.SaveAsync(new AudioInput
        {
            Name = "Rádio São João", DeviceId = "dev1", DeviceName = "Placa",
            RecordingMode = RecordingMode.Slots,
            RecordingSlots = [new() { Days = WeekDays.Weekdays, Start = new(6, 0), End = new(12, 0) }],
        });
        // The folder name drops accents and turns spaces into underscores: "Rádio São João"
        // becomes "Radio_Sao_Joao".
        Assert.Equal("Radio_Sao_Joao", input.FolderName);
        // The first saved input gets sort order 1.
        Assert.Equal(1, input.SortOrder);

        // Edição: troca o modo para 24 h, as faixas saem.
        var loaded = (await inputs.GetAsync(input.Id))!;
        Assert.Single(loaded.RecordingSlots);
        loaded.Name = "Rádio SJ";
        loaded.RecordingMode = RecordingMode.Always;
        await inputs.SaveAsync(loaded);
        loaded = (await inputs.GetAsync(input.Id))!;
        Assert.Equal("Rádio SJ", loaded.Name);
        // Saving with mode Always removed the slot that was stored under mode Slots.
        Assert.Empty(loaded.RecordingSlots);

        // A segunda entrada passa do plano: a mensagem é a da política.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            inputs.SaveAsync(new AudioInput { Name = "Outra", DeviceId = "dev2" }));
        Assert.Equal("Seu plano permite 1 entrada.", ex.Message);

        // Faixa sem dia é recusada na validação.
        var bad = new AudioInput { Name = "X", DeviceId = "d", RecordingMode = RecordingMode.Slots, RecordingSlots = [new() { Days = WeekDays.None }] };
        // Slot errors are numbered from 1 in the message.
        Assert.Contains("Faixa 1: escolha pelo menos um dia da semana.", InputService.Validate(bad));

        // Apagar a entrada (InputPurgeService, em Matching, apaga a linha) leva as faixas junto (cascade).
        loaded.RecordingMode = RecordingMode.Slots;
        loaded.RecordingSlots = [new() { Days = WeekDays.All, Start = new(0, 0), End = new(1, 0) }];
        await inputs.SaveAsync(loaded);
        await using (var db = t.NewContext())
        {
            Assert.Equal(1, await db.Set<RecordingSlot>().CountAsync());
            // ExecuteDeleteAsync deletes in the database without the change tracker, so the slot
            // count dropping to zero comes from the database cascade.
            await db.AudioInputs.Where(i => i.Id == input.Id).ExecuteDeleteAsync();
            Assert.Equal(0, await db.Set<RecordingSlot>().CountAsync());
        }
        Assert.Empty(await inputs.GetAllAsync());
    }

    [Fact]
    public async Task Stream_sources_are_saved_and_a_bad_address_is_refused()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<StreamSourceService>();
        t.Services.AddSingleton<InputService>();
        var sources = t.Get<StreamSourceService>();

        // Sem senha (password null): proteger senha é do DPAPI, só no Windows.
        var src = await sources.SaveAsync(new StreamSource { Name = " Web FM ", Url = "https://servidor:8000/radio.aac", BufferSeconds = 10 }, null);
        // The name is stored trimmed.
        Assert.Equal("Web FM", src.Name);
        // The connection test outcome and the detected media kind are stored on the source and
        // read back by GetAsync.
        await sources.SaveTestResultAsync(src.Id, true, "ok", StreamMediaKind.Audio, "aac 48 kHz");
        var stored = (await sources.GetAsync(src.Id))!;
        Assert.Equal(StreamMediaKind.Audio, stored.MediaKind);

        var ex = await Assert.ThrowsAsync<ArgumentException>(() =>
            sources.SaveAsync(new StreamSource { Name = "Ruim", Url = "ftp://servidor/radio", BufferSeconds = 10 }, null));
        // An ftp address is refused; StartsWith is used because the message goes on past this
        // text.
        Assert.StartsWith("Endereço inválido.", ex.Message);
        var dup = await Assert.ThrowsAsync<ArgumentException>(() =>
            sources.SaveAsync(new StreamSource { Name = "Web FM", Url = "http://a/b", BufferSeconds = 10 }, null));
        // "Web FM" clashes with the name already stored from " Web FM " after trimming.
        Assert.Equal("Já existe uma fonte chamada \"Web FM\".", dup.Message);

        // Uma entrada ligada à fonte impede apagá-la.
        var input = await t.Get<InputService>().SaveAsync(new AudioInput { Name = "Web", SourceType = AudioSourceType.Stream, StreamSourceId = src.Id });
        Assert.Equal(AudioInput.StreamDeviceId(src.Id), input.DeviceId);
        // Deletion is refused while an input uses the source, and the message names that input.
        var used = await Assert.ThrowsAsync<InvalidOperationException>(() => sources.DeleteAsync(src.Id));
        Assert.Contains("Web", used.Message);
        // GetAllAsync pairs each source with the names of the inputs that use it.
        Assert.Equal(["Web"], (await sources.GetAllAsync()).Single(s => s.Source.Id == src.Id).UsedBy);
    }
}
