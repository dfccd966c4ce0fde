/*
 * Stops each update service that is running, in list order, and records its name before waiting
 * for it to stop. Disposal goes through the recorded names in reverse, restarting each one and
 * waiting for it to run. A failure to stop or restart is logged for that service only, and the
 * loop moves on to the next. The token is checked between services while stopping. Disposal takes
 * no token.
 */
using System.ServiceProcess;

namespace SafeSweep.Services;

/// <summary>
/// Stops the Windows Update services for the "windows-update" category and starts again, on
/// dispose, exactly those that it stopped.
/// </summary>
public sealed class WindowsServiceGuard : IAsyncDisposable
{
    /// <summary>
    /// Stopped in this order and restarted in reverse, so BITS starts again before wuauserv.
    /// </summary>
    private static readonly string[] UpdateServices = ["wuauserv", "BITS"];
    /// <summary>
    /// Both the stop wait and the start wait end after 30 seconds with a TimeoutException, which is
    /// caught for that one service.
    /// </summary>
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Only names listed here are started again, so services the guard did not stop are never
    /// touched by disposal.
    /// </summary>
    private readonly List<string> _stopped = [];
    private readonly AppLog _log;

    private WindowsServiceGuard(AppLog log) => _log = log;

    public static async Task<WindowsServiceGuard?> StopForCategoryAsync(string categoryId, AppLog log, CancellationToken cancellationToken)
    {
        if (categoryId != "windows-update") return null;

        var guard = new WindowsServiceGuard(log);
        foreach (var name in UpdateServices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var service = new ServiceController(name);
                // A service that is already stopped, or in any state other than Running, is
                // skipped and not recorded, so disposal will not start it.
                if (service.Status != ServiceControllerStatus.Running) continue;
                log.Info($"Stopping service {name} for the Windows Update cleanup.");
                service.Stop();
                // Recorded before the wait, so a stop that times out is still started again.
                guard._stopped.Add(name);
                // WaitForStatus blocks, so it runs on a pool thread to avoid holding up the
                // caller.
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout), cancellationToken);
                log.Info($"Service {name} stopped.");
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException)
            {
                // Files the running service holds are then locked and skipped by the cleanup.
                log.Warning($"Service {name} could not be stopped: {exception.Message}");
            }
        }

        return guard;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var name in Enumerable.Reverse(_stopped))
        {
            try
            {
                using var service = new ServiceController(name);
                service.Refresh();
                // A service that something else already restarted, or that is StartPending, gets
                // no second Start call; its status is only waited on.
                if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
                    service.Start();
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout));
                _log.Info($"Service {name} started again.");
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException)
            {
                _log.Error($"Service {name} could not be started again: {exception.Message}");
            }
        }

        // Clearing the list makes a second dispose do nothing.
        _stopped.Clear();
    }
}
