/*
 * Builds the ordered, de-duplicated list of URIs to try when reconnecting to a host. The
 * configured URL comes first, then the host name, then each announcement's addresses followed by
 * its machine name. Entries are compared by host and port, ignoring case, and the first one wins,
 * so this order sets priority.
 */
namespace ETRNMonitor.Core.OnPrem;

public static class HostReconnectCandidates
{
    public static IReadOnlyList<Uri> Build(
        string hostUrl,
        string hostName,
        IEnumerable<HostLocatorAnnouncement>? announcements = null)
    {
        var result = new List<Uri>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Fallback port when the configured URL does not parse.
        var defaultPort = OnPremUri.DefaultPort;
        // If the URL parses, its port becomes the default: with port 9000 configured, host name
        // "srv" is tried on 9000 too.
        if (OnPremUri.TryParseHostBase(hostUrl, out var configured))
        {
            defaultPort = configured!.Port;
            Add(result, seen, configured);
        }

        if (!string.IsNullOrWhiteSpace(hostName)
            && OnPremUri.TryFromHostPort(hostName, defaultPort.ToString(), out var named))
        {
            Add(result, seen, named!);
        }

        if (announcements is null)
        {
            return result;
        }

        foreach (var announcement in announcements)
        {
            // A port out of range, such as 0, falls back to the default port.
            var port = announcement.Port is >= 1 and <= 65535 ? announcement.Port : defaultPort;
            foreach (var address in announcement.Addresses)
            {
                if (OnPremUri.TryFromHostPort(address, port.ToString(), out var candidate))
                {
                    Add(result, seen, candidate!);
                }
            }

            if (!string.IsNullOrWhiteSpace(announcement.MachineName)
                && OnPremUri.TryFromHostPort(announcement.MachineName, port.ToString(), out var machine))
            {
                Add(result, seen, machine!);
            }
        }

        return result;
    }

    private static void Add(List<Uri> result, HashSet<string> seen, Uri uri)
    {
        // The key ignores scheme and path, so two URIs that differ only in those count as
        // duplicates.
        var key = $"{uri.Host}:{uri.Port}";
        if (seen.Add(key))
        {
            result.Add(uri);
        }
    }
}
