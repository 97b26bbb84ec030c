/*
 * Direction of a document; an unset value defaults to Incoming.
 */
namespace ETRNMonitor.Core;

public enum DocumentDirection
{
    Incoming,
    Outgoing,
}
