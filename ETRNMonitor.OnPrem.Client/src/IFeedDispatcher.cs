namespace ETRNMonitor.OnPrem.Client;

/// <summary>Runs feed work on the thread that owns the feed's lists, for example the UI thread.</summary>
public interface IFeedDispatcher
{
    T Invoke<T>(Func<T> work);

    Task<T> InvokeAsync<T>(Func<T> work);
}
