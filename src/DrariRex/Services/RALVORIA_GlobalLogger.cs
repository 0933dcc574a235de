/*
 * Holds the application-wide Serilog logger, which writes to the console and to a daily rolling
 * file under the user's application data folder, and periodically uploads those log files to a
 * remote endpoint. Configure must run before Logger is used: it builds the logger, installs it as
 * Serilog's static Log.Logger and starts the upload timer. SendLogsToServer goes through every
 * .log file in the folder, posts each one through SendFileLogToServer as a multipart form, and
 * deletes a file only if its upload did not throw. A file the logger still holds open is released
 * by closing Serilog, and Configure is called again afterwards, which also restarts the timer.
 */
using Serilog;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DrariRex.Services 
{
    public static class RALVORIA_GlobalLogger
    {
        public static ILogger Logger {  get; private set; }

        /// <summary>
        /// One HttpClient, created in the static constructor, is shared by all uploads.
        /// </summary>
        private static readonly HttpClient httpClient;
        private const string ApiKey = "YOUR_API_KEY";
        private const string ApplicationName = "DrariRex";
        private const string ServerEndpoint = "https://logs.example/service/log_storage.php";
        private static Timer _timer;
        private static string _logDir;

        /// <summary>
        /// The log folder is computed once, as DrariRex\logs under ApplicationData, so Configure
        /// and SendLogsToServer use the same path.
        /// </summary>
        static RALVORIA_GlobalLogger()
        {
            _logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                $"{ApplicationName}\\logs\\"
            );
            httpClient = new HttpClient();
        }

        public static void Configure()
        {
            if (!Directory.Exists(_logDir))
                Directory.CreateDirectory(_logDir);

            // Daily rolling adds a date stamp to this base name, and every resulting file still
            // matches the *.log pattern that SendLogsToServer searches for.
            var logFile = Path.Combine(_logDir, $"application-log.log");

            Logger = new LoggerConfiguration()
                .MinimumLevel.Debug() // <-- min level
                .WriteTo.Console()
                .WriteTo.File(
                    logFile,                    // <-- file name
                    rollingInterval: RollingInterval.Day,  // <-- new file every day
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}") // writing timestamp
                .Enrich.FromLogContext()
                .Destructure.ToMaximumDepth(3)             // lower this number if large objects are logged
                .CreateLogger();

            // Making this the static Log.Logger lets Log.CloseAndFlush in SendFileLogToServer
            // dispose this same logger and release its file.
            Log.Logger = Logger;

            StartLogSending();
        }

        public static void StartLogSending()
        {
            // First upload 12 minutes after configuring, then every 3 hours. Each call disposes
            // and replaces the previous timer.
            _timer?.Dispose();
            // A slow upload can overlap the next tick; the _isSending flag in SendLogsToServer
            // makes an overlapping call return at once.
            _timer = new Timer(async _ =>
            {
                await SendLogsToServer();
            }, null, TimeSpan.FromMinutes(12), TimeSpan.FromHours(3));  // co 3 godziny wysyłka
        }

        /// <summary>
        /// Throws on any upload failure so the caller keeps the file. A missing file is only
        /// reported and the method returns normally, so SendLogsToServer treats it as sent.
        /// </summary>
        public static async Task SendFileLogToServer(string filePath)
        {
            bool reloadLogger = false;
            Logger.Information("SendFileLogToServer: {FileDest}", filePath);
            try
            {
                if (!File.Exists(filePath))
                {
                    Console.WriteLine("Plik nie istnieje.");
                    return;
                }

                // If the logger still holds the file open, Serilog is closed and flushed so the
                // file can be read; reloadLogger ensures the logger is rebuilt afterwards.
                if (IsFileInUse(filePath))
                {
                    Log.CloseAndFlush();
                    reloadLogger = true;
                }

                using (var form = new MultipartFormDataContent())
                {
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // Form fields are the API key, the application name, the per-installation
                        // UID from settings and the machine name, followed by the file itself as
                        // the "file" part.
                        form.Add(new StringContent(ApiKey), "api_key");
                        form.Add(new StringContent(ApplicationName), "ApplicationName");
                        form.Add(new StringContent(RALVORIA_SettingsManager.Current.UID), "ApplicationUID");
                        form.Add(new StringContent(Environment.MachineName), "MachineName");

                        form.Add(new StreamContent(fileStream), "file", Path.GetFileName(filePath));

                        var response = await httpClient.PostAsync(ServerEndpoint, form);
                        // A non-success status throws here and so counts as a failed upload; the
                        // response body is read but not used.
                        response.EnsureSuccessStatusCode();

                        await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is rebuilt before the error is logged, because after CloseAndFlush
                // the old logger is disposed; clearing the flag stops finally from configuring a
                // second time.
                if (reloadLogger)
                {
                    reloadLogger = false;
                    Configure();
                }
                Console.WriteLine("Błąd podczas wysyłania pliku: " + ex.Message);
                Logger.Error("SendFileLogToServer Exception: {Message}", ex.Message);
                throw; // so the caller keeps a file that was not sent
            }
            finally
            {
                if (reloadLogger)
                {
                    Configure();
                }
            }
        }

        /// <summary>
        /// Guards against overlapping runs from the timer and direct calls; it is cleared after the
        /// try block whatever the outcome, because the catch handles every exception.
        /// </summary>
        private static bool _isSending = false;

        public static async Task SendLogsToServer()
        {
            if (_isSending)
                return;

            _isSending = true;

            try
            {
                // Znajdź wszystkie pliki logów w katalogu logów
                string[] logFiles = Directory.GetFiles(_logDir, "*.log");

                // Jeśli nie znaleziono plików logów, wyślij informację o braku plików
                if (logFiles.Length == 0)
                {
                    Console.WriteLine("Brak plików logów do wysłania.");
                }
                else
                {
                    // Dla każdego pliku logu utwórz osobną zawartość
                    foreach (var logFile in logFiles)
                    {
                        // Each file is handled on its own: a failed upload is logged and the loop
                        // moves on, leaving that file for the next run.
                        try
                        {
                            // Wyślij plik logu
                            
                            await SendFileLogToServer(logFile);

                            // Usunięcie pliku po pomyślnym wysłaniu
                            File.Delete(logFile);
                            Console.WriteLine("Plik logu " + logFile + " został pomyślnie wysłany i usunięty.");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Błąd podczas wysyłania logu {logFile}: {ex.Message}");
                            Logger.Error($"Błąd podczas wysyłania logu {logFile}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Błąd w funkcji SendLogsToServer: {ex.Message}");
                Logger.Error($"Błąd w funkcji SendLogsToServer: {ex.Message}");
            }
            _isSending = false;
        }

        /// <summary>
        /// Tries an exclusive read-write open: success means no other handle has the file, and the
        /// stream is closed at once; an IOException means the file is locked. A missing file also
        /// throws FileNotFoundException, an IOException, so it reports as in use;
        /// SendFileLogToServer checks that the file exists first.
        /// </summary>
        public static bool IsFileInUse(string filePath)
        {
            try
            {
                // Próba otwarcia pliku w trybie 'ReadWrite', co jest najczęściej używane do edycji plików
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // Plik nie jest używany, jeżeli udało mi się otworzyć go w trybie Write
                    return false;
                }
            }
            catch (IOException)
            {
                // Jeżeli wyjątek IOException został rzucony, oznacza to, że plik jest niedostępny (np. w użyciu)
                return true;
            }
        }

    }
}
