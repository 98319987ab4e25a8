namespace JaltaBex.App;

/// <summary>
/// O recado entre cópias do programa: a segunda cópia pede à que já está aberta que mostre a janela (um
/// evento nomeado do Windows) e fecha.
/// </summary>
public static class SingleInstance
{
    private const string ShowEventName = @"JaltaBex.App.ShowWindow";

    /// <summary>Pede à cópia em execução que mostre a janela. Sem cópia ouvindo, não faz nada.</summary>
    public static void ActivateExisting()
    {
        if (EventWaitHandle.TryOpenExisting(ShowEventName, out var show))
        {
            using (show)
            {
                show.Set();
            }
        }
    }

    /// <summary>Chama <paramref name="onShow"/> (numa thread do pool) a cada pedido de outra cópia, até ser descartado.</summary>
    public static IDisposable ListenForShowRequests(Action onShow)
    {
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var registration = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => onShow(), null, Timeout.Infinite, executeOnlyOnce: false);
        return new Listener(show, registration);
    }

    private sealed class Listener(EventWaitHandle show, RegisteredWaitHandle registration) : IDisposable
    {
        public void Dispose()
        {
            registration.Unregister(null);
            show.Dispose();
        }
    }
}
