/*
 * Lowercase string values for the two directions of an operator call.
 */
namespace ETRNMonitor.Core;

public static class OperatorCallDirections
{
    public const string Sent = "sent";
    public const string Received = "received";
}
