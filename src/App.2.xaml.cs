using System.Windows;
using System.Windows.Threading;
using SafeSweep.Services;

namespace SafeSweep;

public partial class App : Application
{
    /// <summary>
    /// Two handlers are hooked: the dispatcher one covers exceptions on the UI thread, and the
    /// AppDomain one logs failures from other threads, which cannot be marked handled and still end
    /// the process.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            new AppLog().Error("Необработанная ошибка: " + args.ExceptionObject);
        };

        base.OnStartup(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        new AppLog().Error("Ошибка интерфейса: " + e.Exception.Message);

        MessageBox.Show(
            LocalizationService.T("Неожиданная ошибка выполнения:") + Environment.NewLine + e.Exception.Message + Environment.NewLine + Environment.NewLine +
            LocalizationService.T("Журнал сохранён в %APPDATA%\\SafeSweep.log."),
            LocalizationService.T("SafeSweep — ошибка"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Marking the exception handled keeps the application running after the message box closes
        // instead of letting WPF shut it down.
        e.Handled = true;
    }
}
