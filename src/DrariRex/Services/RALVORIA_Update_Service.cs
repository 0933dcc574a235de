/*
 * Compares version.json on the update server with this assembly's version, stages the new
 * version's changed files under updater/, then asks the user and hands over to updater.exe. The
 * calls build on shared static state and must come in order: CheckUpdate sets Status and
 * LatestVersionInfo, DownloadAndVerifyUpdates needs Status IsUpdate and records _stagedVersion
 * only when every file passes, and NotifyAndLaunchUpdate acts only when that staged version still
 * matches the latest check. Each request uses one shared cancellation token.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrariRex.Services
{
    /// <summary>
    /// Checks the update source, stages a new version in the layout updater.exe reads
    /// (updater/VERSION.json and the files under updater/VERSION/) and hands over to the updater.
    /// </summary>
    public static class RALVORIA_Update_Service
    {
        // Serves version.json, VERSION.json (the updater's manifest) and the files under VERSION/.
        private const string UpdateServer = "https://update.example/drarirex/";
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// One source for the whole process and never replaced, so after Cancel every later check
        /// or download fails at once.
        /// </summary>
        private static readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        // The version whose files are staged and verified.
        private static string? _stagedVersion;

        public enum EUpdate_Status
        {
            NotChecked,
            NoUpdate,
            IsUpdate,
            /// <summary>
            /// An alias with the same value as IsUpdate, so either name matches the same status.
            /// </summary>
            Available = IsUpdate,
            Error,
            Mandatory_Update_Required
        }

        public class VersionInfo
        {
            public string VersionStr { get; set; } = "";
            public string? Description { get; set; }
            public Dictionary<string, string>? Description_Lang { get; set; }
        }

        public static EUpdate_Status Status { get; private set; } = EUpdate_Status.NotChecked;
        public static VersionInfo LatestVersionInfo { get; private set; } = new VersionInfo();
        public static string AppDir => AppContext.BaseDirectory;

        public static CancellationToken GetCancellationToken => _cancellationTokenSource.Token;
        public static void Cancel() => _cancellationTokenSource.Cancel();
        public static bool IsCanceled() => _cancellationTokenSource.IsCancellationRequested;

        public static string GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
        }

        public static async Task CheckUpdate()
        {
            try
            {
                string json = await _httpClient.GetStringAsync(UpdateServer + "version.json", GetCancellationToken);
                LatestVersionInfo = JsonConvert.DeserializeObject<VersionInfo>(json)!;
                // Version compares part by part as numbers, so "1.0.10" is newer than "1.0.9",
                // which plain string order would get wrong; a malformed VersionStr throws and
                // lands in the catch as Error.
                Status = Version.Parse(LatestVersionInfo.VersionStr) > Version.Parse(GetCurrentVersion()) ? EUpdate_Status.IsUpdate : EUpdate_Status.NoUpdate;
            }
            catch (Exception ex)
            {
                Status = EUpdate_Status.Error;
                RALVORIA_GlobalLogger.Logger.Error("CheckUpdate: {message}", ex.Message);
            }
        }

        /// <summary>
        /// Downloads the manifest and each listed file outside updater/ whose installed copy is
        /// missing or differs, checking every download's size and SHA-256; a bad one is deleted
        /// and the status set to Error.
        /// </summary>
        public static async Task DownloadAndVerifyUpdates(IProgress<double>? progress = null)
        {
            // Skips unless the last check found an update, and skips a version already staged and
            // verified, so repeated calls don't download again.
            if (Status != EUpdate_Status.IsUpdate || _stagedVersion == LatestVersionInfo.VersionStr)
            {
                return;
            }
            string version = LatestVersionInfo.VersionStr;
            try
            {
                string updaterDir = Path.Combine(AppDir, "updater");
                string versionDir = Path.Combine(updaterDir, version);
                // The manifest is saved as updater/VERSION.json, where updater.exe reads it,
                // before any file is fetched.
                string manifest = await _httpClient.GetStringAsync(UpdateServer + version + ".json", GetCancellationToken);
                Directory.CreateDirectory(updaterDir);
                await File.WriteAllTextAsync(Path.Combine(updaterDir, version + ".json"), manifest);

                // The manifest must hold DiffUpdater_Data.updater as an array of path, size and
                // sha256; a missing key throws and ends as Error. Entries under updater/, with
                // either slash, are left out, so the updater's own files are never staged.
                var files = JObject.Parse(manifest)["DiffUpdater_Data"]!["updater"]!
                    .Select(f => (path: (string)f["path"]!, size: (long)f["size"]!, sha256: (string)f["sha256"]!))
                    .Where(f => !f.path.StartsWith("updater/", StringComparison.OrdinalIgnoreCase) && !f.path.StartsWith("updater\\", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                int done = 0;
                foreach (var file in files)
                {
                    string stagedPath = Path.Combine(versionDir, file.path);
                    // A file is fetched only when neither the installed copy nor an earlier staged
                    // copy matches, so a run resumed after a failure downloads just what is left.
                    if (!IsSameFile(Path.Combine(AppDir, file.path), file.size, file.sha256) && !IsSameFile(stagedPath, file.size, file.sha256))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
                        // Manifest paths may use backslashes; the URL needs forward slashes.
                        byte[] data = await _httpClient.GetByteArrayAsync(UpdateServer + version + "/" + file.path.Replace('\\', '/'), GetCancellationToken);
                        await File.WriteAllBytesAsync(stagedPath, data);
                        // On a mismatch the bad file is removed and _stagedVersion stays unset;
                        // Status becomes Error, so a new CheckUpdate is needed before another
                        // attempt.
                        if (!IsSameFile(stagedPath, file.size, file.sha256))
                        {
                            File.Delete(stagedPath);
                            RALVORIA_GlobalLogger.Logger.Error("DownloadAndVerifyUpdates: {path} failed verification", file.path);
                            Status = EUpdate_Status.Error;
                            return;
                        }
                    }
                    // Skipped files count too: with 4 entries the reports are 25, 50, 75 and 100.
                    // An empty list reports nothing and still marks the version staged.
                    progress?.Report(++done * 100.0 / files.Count);
                }
                _stagedVersion = version;
            }
            catch (Exception ex)
            {
                Status = EUpdate_Status.Error;
                RALVORIA_GlobalLogger.Logger.Error("DownloadAndVerifyUpdates: {message}", ex.Message);
            }
        }

        /// <summary>
        /// The updater's own test: same size and lowercase hex SHA-256.
        /// </summary>
        private static bool IsSameFile(string path, long size, string sha256)
        {
            // The size test comes first so a file of the wrong length is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != size)
            {
                return false;
            }
            using FileStream stream = File.OpenRead(path);
            // ToHexString gives uppercase hex, lowered here; the compare is exact, so a manifest
            // hash in uppercase never matches.
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == sha256;
        }

        /// <summary>
        /// With a verified update staged, asks the user; Yes starts the updater and closes the app
        /// so its files can be replaced.
        /// </summary>
        public static Task NotifyAndLaunchUpdate()
        {
            string? version = _stagedVersion;
            // A version staged before a newer check found a later one is not launched.
            if (version == null || version != LatestVersionInfo.VersionStr)
            {
                return Task.CompletedTask;
            }
            MessageBoxResult result = MessageBox.Show(
                RALVORIA_LocalizationManager.GetFormattedString("Update_Prompt_Text", version),
                RALVORIA_LocalizationManager.GetString("Update_Prompt_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                string appExePath = Environment.ProcessPath ?? Path.Combine(AppDir, "DrariRex.exe");
                // The updater takes the version and the quoted app path, the form its usage line
                // prints, and runs inside updater/ so its relative paths resolve there.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDir, "updater", "updater.exe"),
                    Arguments = $"{version} \"{appExePath}\"",
                    WorkingDirectory = Path.Combine(AppDir, "updater"),
                    UseShellExecute = false,
                });
                // The app exits so the updater can replace its files.
                Application.Current.Shutdown();
            }
            return Task.CompletedTask;
        }
    }
}
