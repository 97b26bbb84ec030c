/*
 * Starts and stops the local host, first through the Windows service ETRNMonitorHost and, when the
 * service cannot be controlled, by launching or terminating the ETRNMonitor.Host process.
 * StartAsync and StopLocalAsync each try the service path first. The service helpers turn
 * InvalidOperationException and Win32Exception into false, so the process fallback runs. The
 * executable is looked for next to the application, in a host subfolder, and then in Debug and
 * Release build output under every ancestor directory.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ETRNMonitor.OnPrem.Client;

/// <summary>Управление локальным хостом: служба ETRNMonitorHost или процесс рядом с консолью.</summary>
public sealed class HostProcessController : IHostProcessController
{
    public const string ServiceName = "ETRNMonitorHost";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (await TryStartServiceAsync(cancellationToken))
            return;

        // Reached only when the service could not be used; a missing executable or a failed
        // Process.Start ends in the exception below.
        if (!TryStartProcess())
            throw new InvalidOperationException(
                "Не удалось запустить хост. Запустите ETRNMonitor.Host вручную или консоль от администратора (служба ETRNMonitorHost).");
    }

    public async Task StopLocalAsync(CancellationToken cancellationToken)
    {
        if (await TryStopServiceAsync(cancellationToken))
            return;

        // Every running process named ETRNMonitor.Host is asked to close its main window and is
        // killed together with its child processes if it has not exited within 3000 ms.
        foreach (var process in Process.GetProcessesByName("ETRNMonitor.Host"))
        {
            // InvalidOperationException, for example from a process that has already exited, is
            // swallowed so the remaining processes are still handled, and each handle is disposed
            // either way.
            try
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(3000))
                    process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Candidates are produced lazily, so the search stops at the first existing file; null means
    /// none of them exists.
    /// </summary>
    public static string? FindHostExecutable()
    {
        foreach (var path in CandidatePaths())
        {
            if (File.Exists(path))
                return path;
        }

        return null;
    }

    private static IEnumerable<string> CandidatePaths()
    {
        var baseDir = AppContext.BaseDirectory;

        yield return Path.Combine(baseDir, "ETRNMonitor.Host.exe");
        yield return Path.Combine(baseDir, "host", "ETRNMonitor.Host.exe");

        var dir = new DirectoryInfo(baseDir);
        // Climbs to the filesystem root and yields two build-output candidates per directory,
        // Debug before Release, so the nearest ancestor is tried first.
        while (dir is not null)
        {
            foreach (var configuration in new[] { "Debug", "Release" })
            {
                yield return Path.Combine(
                    dir.FullName,
                    "src", "agent", "ETRNMonitor.Host", "bin",
                    configuration, "net10.0-windows", "ETRNMonitor.Host.exe");
            }

            dir = dir.Parent;
        }
    }

    /// <summary>
    /// Returns false when the service is missing or cannot be accessed (InvalidOperationException
    /// or Win32Exception), which tells StartAsync to launch the process instead.
    /// </summary>
    private static async Task<bool> TryStartServiceAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            // A service that is already running or starting counts as success, and Start is not
            // called again.
            if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
                return true;

            controller.Start();
            // WaitForStatus blocks, so it runs on the thread pool; if the service is not Running
            // within 8 seconds, the timeout exception it throws is not among those caught here.
            await Task.Run(
                () => controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(8)),
                cancellationToken);

            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    private static async Task<bool> TryStopServiceAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            // Mirrors the start path: Stopped or StopPending counts as success without calling
            // Stop.
            if (controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
                return true;

            controller.Stop();
            await Task.Run(
                () => controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8)),
                cancellationToken);

            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    private static bool TryStartProcess()
    {
        var path = FindHostExecutable();
        if (path is null)
            return false;

        // Runs the executable directly rather than through the shell and uses its own folder as
        // the working directory, so relative paths resolve beside the host.
        var startInfo = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory,
        };

        // The handle is disposed at once; a non-null Process only shows that a start happened, and
        // the host keeps running.
        using var process = Process.Start(startInfo);
        return process is not null;
    }
}
