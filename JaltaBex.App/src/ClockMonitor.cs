using JaltaBex.Core;
using Microsoft.Extensions.Logging;

namespace JaltaBex.App;

/// <summary>
/// Confere de tempos em tempos o relógio do PC com a hora oficial (<see cref="ClockCheck"/>): os horários
/// da auditoria dependem dele. Sem acesso ao servidor de hora, a última leitura fica como está.
/// </summary>
public sealed class ClockMonitor : IDisposable
{
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly ILogger<ClockMonitor> _log;
    private readonly Timer _timer;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ClockMonitor(ILogger<ClockMonitor> log)
    {
        _log = log;
        _timer = new Timer(_ => _ = CheckAsync(), null, FirstCheck, Interval);
    }

    /// <summary>A última conferência que deu certo; null até a primeira.</summary>
    public ClockReading? Latest { get; private set; }

    /// <summary>Uma conferência nova chegou (pode vir fora da thread da interface).</summary>
    public event EventHandler? Changed;

    public async Task CheckAsync(CancellationToken ct = default)
    {
        if (!await _gate.WaitAsync(0, ct))
        {
            return; // já conferindo
        }
        try
        {
            var reading = await ClockCheck.CheckAsync(ct: ct);
            if (reading is null)
            {
                _log.LogInformation("Relógio: nenhum servidor de hora respondeu");
                return;
            }
            if (reading.IsOff && Latest is not { IsOff: true })
            {
                _log.LogWarning("Relógio do PC {Describe} em relação a {Server}", reading.Describe(), reading.Server);
            }
            Latest = reading;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _gate.Dispose();
    }
}
