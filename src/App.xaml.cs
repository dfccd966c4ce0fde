/*
 * Handles startup by reading the command-line arguments. An update-apply request or one of several
 * smoke-test flags runs a single check and ends the process with an exit code: 0 on success, or a
 * nonzero code specific to that branch. The first matching branch wins. Only when none matches
 * does it apply RuntimeHardening and continue normal WPF startup. Both exception handlers are
 * attached first, so failures in every mode reach the log; errors on the UI thread are also shown
 * to the user and marked handled.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SafeSweep.Services;

namespace SafeSweep;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set only by the --wpf-smoke branch. It is internal static so other code can read it.
    /// </summary>
    internal static bool IsWpfSmokeMode { get; private set; }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            new AppLog().Error("Необработанная ошибка: " + args.ExceptionObject);
        };

        // Checked before every smoke flag, so an apply-update request takes precedence over all of
        // them.
        if (InPlaceUpdateService.IsApplyUpdateRequest(e.Args))
        {
            Environment.Exit(InPlaceUpdateService.RunApplyUpdateMode(e.Args));
            return;
        }

        if (e.Args.Contains("--wpf-smoke", StringComparer.Ordinal))
        {
            IsWpfSmokeMode = true;
            try
            {
                // Hidden from the taskbar and placed far off-screen, so the smoke run can build
                // and render the real main window without it appearing on the desktop.
                var smokeWindow = new MainWindow
                {
                    ShowInTaskbar = false,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Left = -32000,
                    Top = -32000
                };
                MainWindow = smokeWindow;
                // Exits 0 as soon as the first frame renders. An exception while constructing or
                // showing the window exits 29 instead.
                smokeWindow.ContentRendered += (_, _) => Environment.Exit(0);
                smokeWindow.Show();
            }
            catch
            {
                Environment.Exit(29);
            }
            return;
        }

        var packageSmokeIndex = Array.FindIndex(e.Args, argument =>
            argument.Equals("--update-package-smoke", StringComparison.Ordinal));
        // The flag needs a following path argument. If the flag is last, this branch is skipped
        // and later checks, or normal startup, run.
        if (packageSmokeIndex >= 0 && packageSmokeIndex + 1 < e.Args.Length)
        {
            var package = e.Args[packageSmokeIndex + 1].Trim('"');
            // The GUID in "N" format (32 hex digits) gives each run its own staging folder.
            var staging = Path.Combine(Path.GetTempPath(), "SafeSweep-Update-Package-Smoke-" + Guid.NewGuid().ToString("N"));
            var exitCode = 0;
            try
            {
                Directory.CreateDirectory(staging);
                // The async call runs on the thread pool before the code blocks on it, so its
                // continuations never wait on this blocked UI thread. A missing assembly version
                // is passed as 0.0.
                Task.Run(() => InPlaceUpdateService.ExtractAndValidateAsync(
                    package,
                    staging,
                    typeof(App).Assembly.GetName().Version ?? new Version(0, 0),
                    CancellationToken.None)).GetAwaiter().GetResult();
                using var input = File.OpenRead(package);
                // The hash is computed only after extraction and validation succeed. The marker is
                // written as "VALID|<hex>" next to the package, in UTF-8 without a BOM.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(input));
                File.WriteAllText(package + ".validated", "VALID|" + hash, new System.Text.UTF8Encoding(false));
            }
            catch (Exception exception)
            {
                // Best-effort: this removes any earlier success marker, then records the exception
                // type and message. Any '|' in the message becomes '/', so the first '|' stays the
                // only separator.
                try { File.Delete(package + ".validated"); } catch { }
                try { File.WriteAllText(package + ".failed", exception.GetType().Name + "|" + exception.Message.Replace('|', '/'), new System.Text.UTF8Encoding(false)); } catch { }
                exitCode = 26;
            }
            finally
            {
                // Runs on both success and failure. Cleanup errors are swallowed so the exit code
                // stays unchanged.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
            Environment.Exit(exitCode);
            return;
        }

        if (e.Args.Contains("--gaming-scan-smoke", StringComparer.Ordinal))
        {
            try
            {
                var log = new AppLog();
                var gaming = new GamingOptimizationService(log, null);
                var report = Task.Run(() => gaming.ScanAsync(CancellationToken.None))
                    .GetAwaiter().GetResult();
                // Passes only if the scan returns exactly AllowedTweakCount items and every item
                // id is allowed. Anything else, or an exception, exits 25.
                Environment.Exit(report.Items.Count == GamingOptimizationService.AllowedTweakCount
                    && GamingOptimizationService.AreTweakIdsAllowed(report.Items.Select(item => item.Id))
                    ? 0 : 25);
            }
            catch
            {
                Environment.Exit(25);
            }
            return;
        }

        if (e.Args.Contains("--update-check-smoke", StringComparer.Ordinal))
        {
            try
            {
                var log = new AppLog();
                var updater = new UpdateService(LicenseService.KeygenConfiguration.FromAssembly(), log);
                // Success only means CheckAsync finished without throwing; its result is not
                // inspected.
                Task.Run(() => updater.CheckAsync(CancellationToken.None)).GetAwaiter().GetResult();
                Environment.Exit(0);
            }
            catch
            {
                Environment.Exit(24);
            }
            return;
        }

        if (e.Args.Contains("--license-codec-smoke", StringComparer.Ordinal))
        {
            // The && chain short-circuits, so the first failing self-test skips the rest and the
            // process exits 23.
            Environment.Exit(LicenseService.RunJsonCodecSelfTest()
                && KeygenAdminService.RunJsonCodecSelfTest()
                && UpdateService.RunJsonCodecSelfTest()
                && GamingOptimizationService.RunJsonCodecSelfTest()
                && AppSettingsService.RunJsonCodecSelfTest()
                && LocalizationService.RunCatalogSelfTest() ? 0 : 23);
            return;
        }

        if (e.Args.Contains("--integrity-smoke", StringComparer.Ordinal))
        {
            try
            {
                var report = new IntegrityService().VerifyInstalledFilesAsync(CancellationToken.None).GetAwaiter().GetResult();
                // Exits 0 only when the report marks the installation as trusted; otherwise, or on
                // an exception, it exits 27.
                Environment.Exit(report.TrustedForProtectedOperations ? 0 : 27);
            }
            catch
            {
                Environment.Exit(27);
            }
            return;
        }

        RuntimeHardening.Apply();
        base.OnStartup(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Logs only the message, while the AppDomain handler logs the whole exception object.
        new AppLog().Error("Ошибка интерфейса: " + e.Exception.Message);

        MessageBox.Show(
            LocalizationService.T("Неожиданная ошибка выполнения:") + Environment.NewLine + e.Exception.Message + Environment.NewLine + Environment.NewLine +
            LocalizationService.T("Журнал сохранён в %APPDATA%\\SafeSweep.log."),
            LocalizationService.T("SafeSweep — ошибка"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Marking the exception handled stops WPF from terminating the process, so the app keeps
        // running after the user dismisses the box.
        e.Handled = true;
    }
}
