/*
 * Exposes an application data root and builds absolute paths from relative segments.
 */
namespace ETRNMonitor.Core.Platform;

public interface IAppDataPaths
{
    string RootDirectory { get; }

    string GetAbsolutePath(params string[] relativeSegments);
}
