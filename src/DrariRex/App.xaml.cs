/*
 * Sets up process-wide error handling, logging, UI language and a deferred expiry check at
 * startup, and saves settings on exit. The AppDomain, dispatcher and unobserved-task exception
 * events all feed LogException, which builds a multi-line report with nested inner exceptions,
 * writes it through the global logger and asks it to send logs. The dispatcher and AppDomain paths
 * then show a fixed error box and shut down, while unobserved task faults are only logged and
 * marked observed.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DrariRex.Services;
using DrariRex.Views;

namespace DrariRex;
public partial class App : Application
{
    private App()
    {
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Event handler for catching all unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        // The handlers are attached before the logger is configured, so a failure in Configure or
        // ChangeLanguage still reaches LogException, whose catch-all absorbs any logging failure.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        // This event is raised when a faulted task whose exception was never read is finalized, so
        // it can fire late and on a finalizer thread.
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        // Ensure logger is set and only once in application
        RALVORIA_GlobalLogger.Configure();

        // Load and apply the UI language
        RALVORIA_LocalizationManager.ChangeLanguage(RALVORIA_SettingsManager.Current.UI.Language);

        // Check expiration date
        Dispatcher.BeginInvoke(new Action(() => CheckExpirationDate()), DispatcherPriority.ApplicationIdle);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);

        // Settings are saved after base.OnExit has raised the Exit event, so changes made by Exit
        // handlers are included.
        RALVORIA_SettingsManager.SaveSettings(); // Save settings before shutdown
    }

    /// <summary>
    /// Compares the local clock with a fixed cutoff once per startup; before the cutoff it does
    /// nothing.
    /// </summary>
    private void CheckExpirationDate()
    {
        DateTime expirationDate = new DateTime(2026, 9, 10);

        if (DateTime.Now > expirationDate)
        {
            // The method already runs on the dispatcher thread, so this Invoke executes the lambda
            // synchronously.
            Dispatcher.Invoke(new Action(() =>
            {
                AboutView about = new AboutView();
                about.Show(); // Pokaż okno "Informacje", aby użytkownik mógł zobaczyć linki
                // Passing the About window as owner keeps the modal warning in front of it while
                // the non-modal About window stays open underneath.
                MessageBox.Show(about, RALVORIA_LocalizationManager.GetString("Update_Expired_Text"), RALVORIA_LocalizationManager.GetString("Update_Expired_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogException(e.Exception, "DispatcherUnhandledException");
        // Marking it handled stops WPF's default crash path; the app then closes through
        // ShowErrorAndShutdown instead.
        e.Handled = true;
        ShowErrorAndShutdown();
    }

    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        LogException(e.Exception, "UnobservedTaskException");
        // SetObserved marks the fault as handled so the runtime does not escalate it; unlike the
        // other two sources, no dialog or shutdown follows.
        e.SetObserved();
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and may not be an Exception, so the cast can yield
        // null, which LogException reports as "unknown error".
        LogException(e.ExceptionObject as Exception, "UnhandledException (AppDomain)", e.IsTerminating);
        ShowErrorAndShutdown();
    }

    /// <summary>
    /// Builds one string: source and optional [TERMINATING] tag, type, message, stack trace,
    /// indented inner exceptions, then environment and app info, and logs it as a single Error
    /// entry.
    /// </summary>
    private void LogException(Exception ex, string source, bool isTerminating = false)
    {
        try
        {
            string errorMessage = $"GlobalException in {source}: ";
            if (isTerminating) errorMessage += "[TERMINATING] ";

            if (ex != null)
            {
                errorMessage += $"{ex.GetType().FullName}: {ex.Message}\n";
                errorMessage += $"StackTrace:\n{ex.StackTrace}\n";
                if (ex.InnerException != null)
                {
                    errorMessage += "Inner Exception:\n";
                    // Level 1 starts the inner exception block at four spaces of indentation.
                    LogInnerException(ex.InnerException, 1, ref errorMessage);
                }
            }
            else
            {
                errorMessage += "unknown error";
            }
            errorMessage += $"\nEnvironment Info: OS={Environment.OSVersion}, .NET={Environment.Version}, MachineName={Environment.MachineName}, User={Environment.UserName}";
            errorMessage += $"\nApp Info: Path={AppContext.BaseDirectory}, EntryAssembly={Assembly.GetEntryAssembly()?.FullName}";
            RALVORIA_GlobalLogger.Logger.Error(errorMessage);
            // SendLogsToServer is requested after every logged exception, not batched.
            RALVORIA_GlobalLogger.SendLogsToServer(); // Attempt to send logs
        }
        catch { /* Swallow all */ }
    }

    /// <summary>
    /// Recurses down the InnerException chain, indenting four spaces per level: the first inner
    /// exception gets 4 spaces, the next 8, and so on until the innermost one.
    /// </summary>
    private void LogInnerException(Exception innerEx, int level, ref string errorMessage)
    {
        errorMessage += $"{new string(' ', level * 4)}{innerEx.GetType().FullName}: {innerEx.Message}\n";
        errorMessage += $"{new string(' ', level * 4)}StackTrace:\n{innerEx.StackTrace}\n";
        if (innerEx.InnerException != null)
        {
            errorMessage += $"{new string(' ', level * 4)}Inner Exception:\n";
            LogInnerException(innerEx.InnerException, level + 1, ref errorMessage);
        }
    }

    private void ShowErrorAndShutdown()
    {
        // The message is fixed English text rather than a localized string, so it does not depend
        // on localization having loaded.
        MessageBox.Show("A problem has occurred and the application needs to close.\n\nPlease make sure you are using the latest version of the application.\n\nThe application will now close.", "Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error);
        // The AppDomain handler may run on a background thread, so Shutdown goes through the
        // dispatcher.
        Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown());
    }
}
