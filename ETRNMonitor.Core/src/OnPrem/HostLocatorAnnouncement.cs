/*
 * Holds a discovered host's id, port, machine name and addresses; Addresses defaults to empty.
 */
namespace ETRNMonitor.Core.OnPrem;

public sealed class HostLocatorAnnouncement
{
    public Guid HostId { get; init; }
    public int Port { get; init; }
    public string? MachineName { get; init; }
    public IReadOnlyList<string> Addresses { get; init; } = [];
}
