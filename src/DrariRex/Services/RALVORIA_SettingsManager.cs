using DrariRex.Models;
using Newtonsoft.Json;
using System.IO;

namespace DrariRex.Services
{
    /// <summary>
    /// The application settings, read on first use from settings.json beside the download list.
    /// </summary>
    public static class RALVORIA_SettingsManager
    {
        private static readonly string _settingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrariRex", "settings.json");
        private static readonly object _lock = new object();
        private static AppSettings? _current;

        public static AppSettings Current
        {
            get
            {
                lock (_lock)
                {
                    if (_current == null)
                    {
                        _current = LoadSettings();
                    }
                    return _current;
                }
            }
        }

        /// <summary>
        /// Defaults when the file is missing or unreadable; they are saved at once so the UID made
        /// for them is kept.
        /// </summary>
        private static AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsFileName))
                {
                    AppSettings? settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(_settingsFileName));
                    if (settings != null && !string.IsNullOrEmpty(settings.UID))
                    {
                        settings.Download ??= new DownloadSettings();
                        settings.UI ??= new UISettings();
                        return settings;
                    }
                }
            }
            catch (Exception)
            {
            }
            _current = new AppSettings();
            SaveSettings();
            return _current;
        }

        public static void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsFileName)!);
                File.WriteAllText(_settingsFileName, JsonConvert.SerializeObject(Current, Formatting.Indented));
            }
            catch (Exception ex)
            {
                RALVORIA_GlobalLogger.Logger?.Error("SaveSettings: {message}", ex.Message);
            }
        }

        /// <summary>
        /// Takes a copy of the edited settings as the current ones; the live cookie state stays.
        /// </summary>
        public static void NewSettings(AppSettings settings)
        {
            lock (_lock)
            {
                AppSettings newSettings = settings.Clone();
                newSettings.YTDLPCookies = Current.YTDLPCookies;
                _current = newSettings;
            }
        }
    }
}
