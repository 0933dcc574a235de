/*
 * Applies a staged update to the DrariRex application folder and then relaunches the program. Main
 * reads updater/<version>.json, marks which listed files differ from the installed ones by size or
 * SHA-256, waits for or kills the running app, checks the staged copies under updater/<version>,
 * moves the old files into a timestamped backup folder and then moves the new ones into place.
 * Every later step reads the toUpdate flags that MarkFilesForUpdate sets on the shared FileUpdate
 * entries, so that call must come first. A failure once the backup has begun moves the saved files
 * back, and the application is started whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;


namespace DrariRex.Updater
{
    /// <summary>
    /// Root of the update JSON, whose expected shape is an object "DiffUpdater_Data" holding an
    /// array "updater" of file entries.
    /// </summary>
    public class UpdateInfo
    {
        public DiffUpdaterData DiffUpdater_Data { get; set; }

        public class DiffUpdaterData
        {
            /// <summary>
            /// Left null when the JSON lacks the array, which makes Main fail when it reads the
            /// file list; that failure is caught and gives exit code 3.
            /// </summary>
            public List<FileUpdate> updater { get; set; }
        }
    }

    /// <summary>
    /// One file listed in the manifest; these objects are shared by reference across every step, so
    /// a flag set in one step is seen by the next.
    /// </summary>
    public class FileUpdate
    {
        /// <summary>
        /// Relative path used under the app folder, the staging folder and the backup folder alike;
        /// CombineWithin rejects any value that resolves outside those folders.
        /// </summary>
        public string path { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Compared as an exact string with the lowercase hex produced by ComputeFileSha256, so an
        /// uppercase value in the manifest never matches.
        /// </summary>
        public string sha256 { get; set; }
        /// <summary>
        /// Overwritten for every entry by MarkFilesForUpdate, so any value read from the JSON has
        /// no effect.
        /// </summary>
        public bool toUpdate { get; set; }
    }    

    class Program
    {
        /// <summary>
        /// Shared by all methods through LogMessage; it stays null until Main opens it, and
        /// anything logged before that point is dropped.
        /// </summary>
        private static StreamWriter _logWriter;

        /// <summary>
        /// Exit codes: 0 success, 1 bad arguments, 3 update failed, 4 restoring the backup also
        /// failed, and 5 the app could not be started, which overrides the earlier codes.
        /// </summary>
        static int Main(string[] args)
        {
            string newVersion = null;
            string appExePath = null;
            string appDir = null;
            string updaterDir = null;
            string backupDir = null;
            string jsonPath = null;

            List<FileUpdate> filesToUpdate = new List<FileUpdate>();
            bool updateSuccessful = false;
            bool appStartFailed = false;
            int exitCode = 1; // Default to error

            try
            {
                // args[0] is the target version and args[1] the full path of the application
                // executable; the usage path returns before the log file exists.
                if (args.Length < 2)
                {
                    Console.WriteLine("Usage: updater.exe [version] [DrariRex.exe path]");
                    return 1;
                }

                Console.WriteLine("DrariRex updating... Please wait...");

                newVersion = args[0];
                appExePath = args[1];
                // With a bare file name this yields an empty string, and the derived folders then
                // resolve against the current directory.
                appDir = Path.GetDirectoryName(appExePath);
                updaterDir = Path.Combine(appDir, "updater");
                backupDir = Path.Combine(appDir, "backup");
                string logDir = Path.Combine(appDir, "logs");
                // For version "2.1" the manifest is updater\2.1.json and the staged files live in
                // updater\2.1\.
                jsonPath = Path.Combine(updaterDir, $"{newVersion}.json");


                Directory.CreateDirectory(logDir);
                // AutoFlush writes each entry straight to disk, so the log survives an unhandled
                // crash partway through.
                _logWriter = new StreamWriter(Path.Combine(logDir,
                    $"updater_{DateTime.Now:yyyyMMdd_HHmmss}.log")) { AutoFlush = true };

                LogMessage("Rozpoczęcie procesu aktualizacji");
                LogMessage($"Wersja docelowa: {newVersion}");
                LogMessage($"Ścieżka do aplikacji: {appExePath}");

                LogMessage("Wczytywanie pliku konfiguracyjnego aktualizacji...");
                var updateData = ReadUpdateInfo(jsonPath);
                var files = updateData.DiffUpdater_Data.updater;

                LogMessage("Analiza plików wymagających aktualizacji...");
                // Must run before the close, lock, verify, backup and update steps, since each of
                // them acts only on entries whose toUpdate is true.
                MarkFilesForUpdate(appDir, files);

                 LogMessage("Próba zamknięcia aplikacji DrariRex...");
                // A false result is only logged; the update goes ahead and relies on the lock
                // check and the later file moves.
                if (!WaitForAppToClose(appExePath, 10, 700, true))
                {
                    LogMessage("Nie można zamknąć aplikacji DrariRex.");
                }

                LogMessage("CheckFilesLocked...");
                // Only logs files that stay locked; a still-locked file makes a later move throw
                // instead.
                CheckFilesLocked(files, appDir, 10, 700);

                LogMessage("Weryfikacja plików aktualizacji...");
                // Runs before anything is moved, so a bad staged file throws while filesToUpdate
                // is still empty and no restore takes place.
                VerifyUpdateFiles(updaterDir, newVersion, files);

                LogMessage("Tworzenie kopii zapasowej plików...");
                // Set before the moves, so that a failure partway through the backup restores the
                // files already moved.
                filesToUpdate = files.Where(f => f.toUpdate).ToList();
                filesToUpdate = CreateBackup(backupDir, files, appDir);

                LogMessage("Rozpoczęcie procesu aktualizacji plików...");
                // Any throw here is caught below with filesToUpdate already set, so the backed-up
                // files are moved back.
                PerformUpdate(updaterDir, newVersion, files, appDir);

                updateSuccessful = true;
                exitCode = 0;
                LogMessage("Aktualizacja zakończona pomyślnie!");
            }
            catch (Exception ex)
            {
                exitCode = 3; // Update error
                LogMessage($"BŁĄD: {ex}");
                LogMessage("Aktualizacja zakończona niepowodzeniem");
            }


            // filesToUpdate is set just before the backup, so a failure before it leaves it empty
            // and nothing is restored, while a failure during or after it restores what was moved.
            if (!updateSuccessful && filesToUpdate.Any())
            {
                try
                {
                    LogMessage("Przywracanie kopii zapasowej...");
                    RestoreBackup(backupDir, filesToUpdate, appDir);
                    LogMessage("Przywrócono kopię zapasową");
                }
                catch (Exception restoreEx)
                {
                    LogMessage($"Błąd przy przywracaniu kopii zapasowej: {restoreEx}");
                    // Overrides code 3; it can itself be overridden by 5 if the launch also fails.
                    exitCode = 4; // Fatal error
                }
            }

            try
            {
                LogMessage("Próba uruchomienia aplikacji DrariRex...");
                // Attempted after success, failure and a failed restore alike, so the user is
                // always left with the app running when it can start.
                StartApplication(appExePath);
                LogMessage("Aplikacja została pomyślnie uruchomiona");
            }
            catch (Exception startEx)
            {
                LogMessage($"KRYTYCZNY BŁĄD: Nie udało się uruchomić aplikacji: {startEx}");
                appStartFailed = true;
                // The message box is wrapped on its own so that an error showing it cannot skip
                // the final logging and the closing of the log.
                exitCode = 5; // Nie udało się uruchomić aplikacji

                try
                {
                    MessageBox.Show(
                        $"Nie udało się automatycznie uruchomić aplikacji.\nProszę uruchomić ją ręcznie:\n{appExePath}",
                        "Błąd uruchamiania",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch { /* Ignoruj ewentualne błędy przy wyświetlaniu MessageBox */ }
            }

            try
            {
                if (appStartFailed)
                {
                    LogMessage("Uwaga: Nie udało się uruchomić aplikacji!");
                }
                else if (updateSuccessful)
                {
                    LogMessage("Proces aktualizacji zakończony pomyślnie");
                }
                else
                {
                    LogMessage("Proces aktualizacji zakończony z błędami");
                }
                LogMessage($"Kod zakończenia: {exitCode}");
            }
            finally
            {
                // Closed in a finally so the log file handle is released even if writing the
                // summary throws.
                _logWriter?.Close();
                _logWriter = null;
            }

            Console.WriteLine("Finished, run DrariRex");

            return exitCode;
        }


        /// <summary>
        /// Prefixes each entry with a local timestamp to the millisecond, for example "[2024-05-01
        /// 12:00:00.123] text"; it does nothing while the writer is null.
        /// </summary>
        static void LogMessage(string message)
        {
            string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            _logWriter?.WriteLine(logEntry);
        }

        /// <summary>
        /// For each file marked for update that exists locally, tries up to maxAttempts exclusive
        /// read-write opens. Between failures it calls TryUnlockFile and waits delayMs, and after
        /// the last failure it does not wait. It never throws for a locked file and only logs it.
        /// Only IOException is caught, so any other error leaves through Main's handler before the
        /// backup starts.
        /// </summary>
        private static void CheckFilesLocked(List<FileUpdate> files, string appDir, int maxAttempts = 5, int delayMs = 1000)
        {
            var toUpdate = files.Where(f => f.toUpdate);

            foreach (var file in toUpdate)
            {
                string path = CombineWithin(appDir, file.path);
                int attempt = 0;
                bool locked = true;

                if (!File.Exists(path))
                {
                    LogMessage($"Plik {file.path} - nie istnieje, pomijanie sprawdzania blokady");
                    continue;
                }

                LogMessage($"Sprawdzanie blokady pliku: {file.path}");
                // Main passes 10 attempts and 700 ms, so a file that stays locked costs at most
                // nine waits, about 6.3 seconds.
                while (attempt < maxAttempts && locked)
                {
                    try
                    {
                        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            locked = false;
                        }
                        LogMessage($"Plik {file.path} - dostępny do aktualizacji (próba {attempt + 1}/{maxAttempts})");
                    }
                    catch (IOException)
                    {
                        attempt++;
                        if (attempt < maxAttempts)
                        {
                            LogMessage($"Plik {file.path} - zablokowany, próba {attempt + 1}/{maxAttempts} za {delayMs}ms");
                            TryUnlockFile(path);
                            Thread.Sleep(delayMs);
                        }
                    }
                }
                if (locked)
                {
                    LogMessage($"Plik jest zablokowany przez inny proces nawet po {maxAttempts} próbach: {file.path}");
                }
            }
        }

        /// <summary>
        /// Replaces the file with a fresh copy of itself: copy to a temp file, delete the original,
        /// then move the copy back to the same name. When the original cannot be deleted, for
        /// example because it is open, the delete throws and the original stays as it was.
        /// </summary>
        private static void TryUnlockFile(string filePath)
        {
            string copyPath = null;
            try
            {
                // Creates an empty temp file, which is why the copy below has to pass overwrite:
                // true.
                copyPath = Path.GetTempFileName();
                File.Copy(filePath, copyPath, overwrite: true);
                File.Delete(filePath);
                File.Move(copyPath, filePath);
                LogMessage($"Plik {filePath} odblokowany.");
            }
            catch (Exception ex)
            {
                LogMessage($"Nie udało się odblokować {filePath}: {ex.Message}");
                // The temporary copy goes while the original still stands; otherwise it is the
                // only copy left.
                if (copyPath != null && File.Exists(filePath))
                    File.Delete(copyPath);
            }
        }

        /// <summary>
        /// Decides toUpdate for every manifest entry, checking in order: an entry under the updater
        /// folder is skipped, a missing local file is new, a size mismatch needs an update, and
        /// only if the sizes agree is the file hashed. Doing the cheap size test first means
        /// hashing is needed only for files of equal size.
        /// </summary>
        static void MarkFilesForUpdate(string appDir, List<FileUpdate> files)
        {
            foreach (var file in files)
            {

                // Both separator forms are tested so a manifest written with forward slashes still
                // excludes the updater's own folder, which cannot be replaced while the updater
                // runs.
                if (file.path.StartsWith("updater" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    file.path.StartsWith("updater/", StringComparison.OrdinalIgnoreCase))
                {
                    file.toUpdate = false;
                    LogMessage($"Plik {file.path} - pominięty (znajduje się w katalogu updater)");
                    continue;
                }                

                string localPath = CombineWithin(appDir, file.path);

                if (!File.Exists(localPath))
                {
                    file.toUpdate = true;
                    LogMessage($"Plik {file.path} - nowy, będzie dodany");
                    continue;
                }

                var fileInfo = new FileInfo(localPath);
                if (fileInfo.Length != file.size)
                {
                    file.toUpdate = true;
                    LogMessage($"Plik {file.path} - różny rozmiar, będzie zaktualizowany");
                    continue;
                }

                string localSha = ComputeFileSha256(localPath);
                // For example, a 1024-byte local file whose hash equals the manifest value gets
                // false and is left untouched.
                file.toUpdate = localSha != file.sha256;


                if (file.toUpdate)
                    LogMessage($"Plik {file.path} - różna suma kontrolna, będzie zaktualizowany");
                else
                    LogMessage($"Plik {file.path} - aktualny, pominięty");
            }
        }

        /// <summary>
        /// Checks that each staged file exists and matches the manifest size and SHA-256, throwing
        /// on the first mismatch so that no file is moved when any staged file is bad.
        /// </summary>
        static void VerifyUpdateFiles(string updaterDir, string version, List<FileUpdate> files)
        {
            var versionDir = Path.Combine(updaterDir, version);
            var filesToVerify = files.Where(f => f.toUpdate);

            foreach (var file in filesToVerify)
            {
                var filePath = CombineWithin(versionDir, file.path);

                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"Plik do aktualizacji nie istnieje: {filePath}");
                }

                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length != file.size)
                {
                    throw new Exception($"Nieprawidłowy rozmiar pliku: {file.path}");
                }

                string sha256 = ComputeFileSha256(filePath);                
                if (sha256 != file.sha256)
                {
                    throw new Exception($"Nieprawidłowa suma kontrolna pliku: {file.path}");
                }

                LogMessage($"Plik {file.path} - weryfikacja pomyślna");
            }
        }

        /// <summary>
        /// Moves rather than copies each existing local file into a new timestamped folder under
        /// backupDir, so those paths stay absent from the app folder until PerformUpdate fills
        /// them. Files that are new have nothing to back up and are skipped, but they remain in the
        /// returned list, which Main uses for the restore.
        /// </summary>
        static List<FileUpdate> CreateBackup(string backupDir, List<FileUpdate> files, string appDir)
        {
            var filesToUpdate = files.Where(f => f.toUpdate).ToList();

            if (!filesToUpdate.Any())
            {
                LogMessage("Brak plików wymagających kopii zapasowej");
                return new List<FileUpdate>();
            }


            // Skipped when nothing needs updating, so no empty backup folder is made in that case.
            Directory.CreateDirectory(backupDir);

            // One folder per run, named to the millisecond, so two runs in the same second don't
            // share it.
            string backupVersionDir = Path.Combine(backupDir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));

            foreach (var file in filesToUpdate)
            {
                string localPath = CombineWithin(appDir, file.path);
                if (!File.Exists(localPath))
                {
                    LogMessage($"Plik {file.path} nie istnieje - pominięty w kopii zapasowej");
                    continue;
                }

                string backupFilePath = CombineWithin(backupVersionDir, file.path);

                Directory.CreateDirectory(Path.GetDirectoryName(backupFilePath));
                // Keeps the manifest's relative layout inside the backup folder, for example
                // lib\a.dll goes to backup\<stamp>\lib\a.dll, which is the layout RestoreBackup
                // looks up.
                File.Move(localPath, backupFilePath);                
                LogMessage($"Utworzono kopię zapasową: {file.path}");
            }

            return filesToUpdate;
        }

        /// <summary>
        /// Moves each staged file from updater\&lt;version&gt; into the app folder, so the staged
        /// copies are used up and a second run needs a fresh staging folder.
        /// </summary>
        static void PerformUpdate(string updaterDir, string version, List<FileUpdate> files, string appDir)
        {

            var versionDir = Path.Combine(updaterDir, version);
            var filesToUpdate = files.Where(f => f.toUpdate).ToList();

            if (!filesToUpdate.Any())
            {
                LogMessage("Brak plików do aktualizacji");
                return;
            }

            foreach (var file in filesToUpdate)
            {
                var sourcePath = CombineWithin(versionDir, file.path);
                var destPath = CombineWithin(appDir, file.path);

                Directory.CreateDirectory(Path.GetDirectoryName(destPath));

                // File.Move throws when the target exists, so any file still present is removed
                // first.
                if (File.Exists(destPath))
                    File.Delete(destPath);

                File.Move(sourcePath, destPath);
                LogMessage($"Zaktualizowano plik: {file.path}");
            }
        }

        /// <summary>
        /// Moves each listed file back from the newest backup folder, replacing whatever the update
        /// put at that path. Entries with no backed-up copy, such as files that were new in this
        /// update, are logged and passed over.
        /// </summary>
        static void RestoreBackup(string backupDir, List<FileUpdate> files, string appDir)
        {
            // Picks the newest backup by name. The "yyyyMMdd_HHmmss_fff" folder names sort lexically
            // in time order, so this is the folder CreateBackup just made, provided no other
            // subfolder of backup sorts later.
            string latestBackup = Directory.GetDirectories(backupDir)
                                          .OrderByDescending(d => d)
                                          .FirstOrDefault();

            // Also reached when the backup root has no subfolders at all.
            if (latestBackup == null)
            {
                LogMessage("Brak kopii zapasowej do przywrócenia");
                return;
            }


            foreach (var file in files)
            {
                var backupPath = CombineWithin(latestBackup, file.path);
                if (!File.Exists(backupPath))
                {
                    LogMessage($"Plik {file.path} nie istnieje w kopii zapasowej");
                    continue;
                }

                var destPath = CombineWithin(appDir, file.path);
                Directory.CreateDirectory(Path.GetDirectoryName(destPath));

                if (File.Exists(destPath))
                    File.Delete(destPath);

                File.Move(backupPath, destPath);
                LogMessage($"Przywrócono plik z kopii zapasowej: {file.path}");
            }
        }

        /// <summary>
        /// Polls up to maxAttempts times for processes named after the executable without its
        /// extension. It returns true once none remain or once the executable can be opened with no
        /// sharing. On the last two attempts with forceClose it kills every match and checks again
        /// after 500 ms. With 10 attempts these are the zero-based attempts 8 and 9.
        /// </summary>
        static bool WaitForAppToClose(string appExePath, int maxAttempts = 10, int delayMs = 1000, bool forceClose = true)
        {
            string appName = Path.GetFileNameWithoutExtension(appExePath);
            Process[] processes = null;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                processes = Process.GetProcessesByName(appName);

                if (processes.Length == 0)
                {
                    LogMessage("Aplikacja DrariRex została zamknięta");
                    return true;
                }

                try
                {
                    // An exclusive open succeeding means no running process holds the executable,
                    // which is treated as closed even though a matching process is still listed.
                    using (File.Open(appExePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        LogMessage("Aplikacja DrariRex nie blokuje plików");
                        return true;
                    }
                }
                catch
                {
                    LogMessage($"Próba {attempt + 1}/{maxAttempts}: Aplikacja jeszcze działa...");
                }

                if (forceClose && attempt >= maxAttempts - 2)
                {
                    try
                    {
                        LogMessage("Próba wymuszenia zamknięcia aplikacji...");

                        foreach (var process in processes)
                        {
                            try
                            {
                                process.Kill();
                                LogMessage($"Zamknięto proces (PID: {process.Id})");
                            }
                            catch (Exception ex)
                            {
                                LogMessage($"Błąd przy zamykaniu procesu {process.Id}: {ex.Message}");
                            }
                        }

                        Thread.Sleep(500);

                        processes = Process.GetProcessesByName(appName);
                        if (processes.Length == 0)
                        {
                            LogMessage("Aplikacja została pomyślnie zamknięta");
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Błąd podczas wymuszania zamknięcia: {ex.Message}");
                    }
                }
                // Still waits after a kill that did not clear every process, giving the system
                // time before the next poll.
                Thread.Sleep(delayMs);
            }

            return false;
        }

        /// <summary>
        /// Launches the executable through the shell and rethrows every failure after logging it,
        /// including a false return from Start, so Main can set exit code 5 and tell the user.
        /// </summary>
        static void StartApplication(string appExePath)
        {

            try
            {
                LogMessage($"Próba uruchomienia: {appExePath}");
                var startInfo = new ProcessStartInfo
                {
                    FileName = appExePath,
                    UseShellExecute = true, // Dla .NET Framework
                };

                var process = new Process { StartInfo = startInfo };
                bool started = process.Start();

                if (started)
                {
                    LogMessage($"Aplikacja uruchomiona (PID: {process.Id})");
                }
                else
                {
                    LogMessage("Nie udało się uruchomić aplikacji (Start() zwrócił false)");
                    throw new Exception("Process.Start() returned false");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Błąd uruchamiania: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the file's contents as 64 lowercase hex digits; for example,
        /// bytes AB 01 become "AB-01" from BitConverter and then "ab01".
        /// </summary>
        static string ComputeFileSha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Joins a manifest path to a base folder and throws InvalidDataException if the result
        /// resolves outside that folder. For example, "..\x.dll" under C:\App resolves to C:\x.dll,
        /// which does not start with "C:\App\", so it throws.
        /// </summary>
        private static string CombineWithin(string baseDir, string relativePath)
        {
            string combined = Path.Combine(baseDir, relativePath);
            // An empty base, as produced from a bare exe name, is treated as the current
            // directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(combined);
            // The trailing separator added above stops C:\App2\x.dll from passing as inside
            // C:\App, and the comparison ignores case.
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Nieprawidłowa ścieżka pliku: {relativePath}");
            // Returns the combined path as built, not the resolved full path, so callers see paths
            // in the same form as the base they passed in.
            return combined;
        }

        /// <summary>
        /// Throws FileNotFoundException, carrying the path, when the manifest is absent, which Main
        /// reports with exit code 3.
        /// </summary>
        static UpdateInfo ReadUpdateInfo(string jsonPath)
        {
            if (!File.Exists(jsonPath))
            {
                throw new FileNotFoundException("Plik z informacjami o aktualizacji nie został znaleziony", jsonPath);
            }

            string json = File.ReadAllText(jsonPath);            
            // Json.NET maps the JSON keys onto the properties; a manifest holding only "null"
            // gives null, and Main then fails on the next line.
            return JsonConvert.DeserializeObject<UpdateInfo>(json);
        }
    }
}
