/*
 * Builds and reads the small JSON messages used to discover hosts, either a query or an announce.
 * Query and Announce fill in a Message, and Encode writes it as UTF-8 JSON. TryParse reads bytes
 * back and accepts a message only if its version, host id, product and kind all pass.
 * ToAnnouncement turns an accepted announce into a HostLocatorAnnouncement. The single shared
 * serializer options object keeps property naming the same in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ETRNMonitor.Core.OnPrem;

public static class HostLocatorProtocol
{
    public const string MulticastGroup = "239.255.77.31";
    public const int DefaultPort = 7432;
    public const string Product = "ETRN Monitor";
    public const int Version = 1;
    public const string QueryKind = "query";
    public const string AnnounceKind = "announce";

    /// <summary>
    /// Names are written in camelCase but matched without regard to case on read, so "Kind" and
    /// "kind" both bind. Null properties are left out, so a query carries no machineName or
    /// addresses. Port is an int and is still written, as 0, in a query.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public sealed class Message
    {
        public int V { get; set; } = Version;
        public string Kind { get; set; } = string.Empty;
        public string Product { get; set; } = HostLocatorProtocol.Product;
        public Guid HostId { get; set; }
        public int Port { get; set; }
        public string? MachineName { get; set; }
        public string[]? Addresses { get; set; }
    }

    public static Message Query(Guid hostId) => new() { V = Version, Kind = QueryKind, Product = Product, HostId = hostId };

    /// <summary>
    /// A blank or whitespace machine name becomes null and an empty address list becomes null, so
    /// both are left out of the JSON. Otherwise the name is trimmed and the addresses are copied
    /// into a new array.
    /// </summary>
    public static Message Announce(Guid hostId, int port, string? machineName, IReadOnlyList<string> addresses)
        => new()
        {
            V = Version,
            Kind = AnnounceKind,
            Product = Product,
            HostId = hostId,
            Port = port,
            MachineName = string.IsNullOrWhiteSpace(machineName) ? null : machineName.Trim(),
            Addresses = addresses.Count == 0 ? null : [.. addresses]
        };

    public static byte[] Encode(Message message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return JsonSerializer.SerializeToUtf8Bytes(message, Json);
    }

    /// <summary>
    /// The out message is set as soon as deserialization succeeds, so it can be non-null even when
    /// the method returns false after a failed check. A JSON null literal gives a null message and
    /// returns false. The product test is a case-insensitive substring match, so "etrn monitor"
    /// passes.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> utf8, out Message? message)
    {
        try
        {
            message = JsonSerializer.Deserialize<Message>(utf8, Json);
            return message is { V: Version }
                && message.HostId != Guid.Empty
                && message.Product?.Contains("ETRN", StringComparison.OrdinalIgnoreCase) == true
                && (IsQuery(message) || IsAnnounce(message));
        }
        catch (JsonException)
        {
            message = null;
            return false;
        }
    }

    public static bool IsQuery(Message message)
        => string.Equals(message.Kind, QueryKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An announce also needs a port from 1 to 65535, so TryParse rejects an announce with port 0.
    /// </summary>
    public static bool IsAnnounce(Message message)
        => string.Equals(message.Kind, AnnounceKind, StringComparison.OrdinalIgnoreCase)
           && message.Port is >= 1 and <= 65535;

    public static bool IsQueryFor(Message message, Guid hostId)
        => IsQuery(message) && message.HostId == hostId;

    /// <summary>
    /// Missing addresses become an empty list, so callers can enumerate Addresses without a null
    /// check.
    /// </summary>
    public static HostLocatorAnnouncement ToAnnouncement(Message message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return new HostLocatorAnnouncement
        {
            HostId = message.HostId,
            Port = message.Port,
            MachineName = message.MachineName,
            Addresses = message.Addresses ?? []
        };
    }
}
