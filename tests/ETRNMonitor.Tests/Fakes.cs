/*
 * Supplies in-memory implementations of the app-data paths, secret store and host gateway for the
 * client tests. The paths type gives each instance its own temporary root and deletes it on
 * dispose. The secret store is a dictionary whose reads can be made to fail. The gateway serves
 * queued change batches and lets a test fire its feed and change events by hand. Tests read the
 * public collections to see what the code under test saved or requested.
 */
using ETRNMonitor.Core.OnPrem;
using ETRNMonitor.Core.Platform;
using ETRNMonitor.OnPrem.Client;

namespace ETRNMonitor.Tests;

/// <summary>App data under a fresh temporary folder, as the desktop shell hands in its own.</summary>
internal sealed class TempAppDataPaths : IAppDataPaths, IDisposable
{
    /// <summary>
    /// The folder name comes from a new GUID in N format, so tests do not share files. Nothing
    /// creates the folder here; it exists only once code under test or the test writes into it.
    /// </summary>
    public string RootDirectory { get; } = Path.Combine(Path.GetTempPath(), "etrn-tests-" + Guid.NewGuid().ToString("N"));

    public string GetAbsolutePath(params string[] relativeSegments) => Path.Combine([RootDirectory, .. relativeSegments]);

    public void Dispose()
    {
        // The existence check covers tests that never wrote anything. The recursive delete removes
        // every file a test left behind.
        if (Directory.Exists(RootDirectory)) Directory.Delete(RootDirectory, recursive: true);
    }
}

/// <summary>In-memory secret store; Broken makes every read fail as an unreadable secret does.</summary>
internal sealed class MemorySecretStore : ISecretStore
{
    public Dictionary<string, string> Secrets { get; } = [];
    /// <summary>
    /// When this is set, GetAsync returns a faulted task, so the exception appears at the await and
    /// not at the call. SaveAsync and DeleteAsync keep working.
    /// </summary>
    public Exception? Broken { get; set; }

    public Task SaveAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        Secrets[key] = secret;
        return Task.CompletedTask;
    }

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) =>
        Broken is not null ? Task.FromException<string?>(Broken) : Task.FromResult(Secrets.GetValueOrDefault(key));

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        Secrets.Remove(key);
        return Task.CompletedTask;
    }
}

/// <summary>In-memory host connection: answers GetChangesAsync from a queue and records each since.</summary>
internal sealed class MemoryGateway : IOnPremGateway
{
    public Queue<OfficeChangeBatchDto> Batches { get; } = new();
    public List<DateTimeOffset?> Requests { get; } = [];

    public event EventHandler<OfficeChangeBatchDto>? FeedUpdated;
    public event EventHandler? Changed;

    public bool IsConnected { get; set; } = true;

    public Task<OfficeChangeBatchDto> GetChangesAsync(DateTimeOffset? since, CancellationToken cancellationToken)
    {
        Requests.Add(since);
        // Dequeue throws InvalidOperationException on an empty queue, so a test must enqueue one
        // batch for each pull it expects. The since value is recorded before the dequeue.
        return Task.FromResult(Batches.Dequeue());
    }

    /// <summary>
    /// Both raisers invoke their handlers synchronously on the calling thread.
    /// </summary>
    public void Push(OfficeChangeBatchDto batch) => FeedUpdated?.Invoke(this, batch);

    public void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
