using System.Windows;

namespace DrariRex.Services
{
    /// <summary>
    /// Swaps the language dictionary (Languages/CODE.xaml) in the application's resources, so
    /// {DynamicResource key} texts follow the choice.
    /// </summary>
    public static class RALVORIA_LocalizationManager
    {
        private static readonly string[] _languages = { "en", "pl", "es" };
        private static ResourceDictionary? _loadedDictionary;

        public static string LoadedLanguage { get; private set; } = "";

        public static event EventHandler? LanguageChanged;

        /// <summary>
        /// An unknown or missing code falls back to "en". The choice is stored in the settings.
        /// </summary>
        public static void ChangeLanguage(string? code)
        {
            if (code == null || !_languages.Contains(code))
            {
                code = "en";
            }
            ResourceDictionary dictionary = new ResourceDictionary
            {
                Source = new Uri($"/DrariRex;component/Languages/{code}.xaml", UriKind.Relative)
            };
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            if (_loadedDictionary != null)
            {
                mergedDictionaries.Remove(_loadedDictionary);
            }
            mergedDictionaries.Add(dictionary);
            _loadedDictionary = dictionary;
            LoadedLanguage = code;
            RALVORIA_SettingsManager.Current.UI.Language = code;
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// The loaded text, or the key itself when the dictionary lacks it.
        /// </summary>
        public static string GetString(string key)
        {
            return _loadedDictionary?[key] as string ?? key;
        }

        public static string GetFormattedString(string key, params object[] args)
        {
            return string.Format(GetString(key), args);
        }
    }
}
