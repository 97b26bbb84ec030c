/*
 * Status values a lease carries; an unset value defaults to Active.
 */
namespace ETRNMonitor.Core.Licensing;

public enum LeaseStatus
{
    Active,
    PastDue,
    Revoked,
    SeatExceeded,
}
