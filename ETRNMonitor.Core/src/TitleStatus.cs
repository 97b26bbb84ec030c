/*
 * Possible states of a title; an unset value defaults to Present.
 */
namespace ETRNMonitor.Core;

public enum TitleStatus
{
    Present,
    Rejected,
    Unknown,
    Missing,
}
