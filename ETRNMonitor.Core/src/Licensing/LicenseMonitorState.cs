/*
 * States of the license monitor; an unset value defaults to Inactive.
 */
namespace ETRNMonitor.Core.Licensing;

public enum LicenseMonitorState
{
    Inactive,
    Active,
    Grace,
    Expired,
    Revoked,
}
