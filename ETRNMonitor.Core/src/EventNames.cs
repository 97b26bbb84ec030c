/*
 * String constants for event kind names; each value equals its member name, so every caller
 * compares against one spelling.
 */
namespace ETRNMonitor.Core;

public static class EventNames
{
    public const string Received = "Received";
    public const string StatusChanged = "StatusChanged";
    public const string TitleReceived = "TitleReceived";
    public const string Error = "Error";
    public const string Withdrawn = "Withdrawn";
    public const string Other = "Other";
}
