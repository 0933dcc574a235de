/*
 * Lists the yt-dlp browser names whose profile folders exist, checking a fixed table of
 * Chromium-family and Firefox profile paths under the user's local and roaming application-data
 * folders.
 */
using System.IO;

namespace DrariRex.Helpers
{
    public static class RALVORIA_WebBrowsers
    {
        /// <summary>
        /// The names yt-dlp's --cookies-from-browser takes, of the browsers whose profile folders
        /// exist for this user.
        /// </summary>
        public static List<string> GetInstalledBrowsersForYtDlp()
        {
            // Most Chromium-family browsers keep profiles under local application data, while
            // Firefox and Opera use the roaming folder, so both roots are needed.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var profileFolders = new List<(string browser, string folder)>
            {
                ("chrome", Path.Combine(local, "Google", "Chrome", "User Data")),
                ("edge", Path.Combine(local, "Microsoft", "Edge", "User Data")),
                ("firefox", Path.Combine(roaming, "Mozilla", "Firefox", "Profiles")),
                ("brave", Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data")),
                ("opera", Path.Combine(roaming, "Opera Software", "Opera Stable")),
                ("vivaldi", Path.Combine(local, "Vivaldi", "User Data")),
                ("chromium", Path.Combine(local, "Chromium", "User Data")),
            };
            // Only the folder's existence is tested, so a profile folder left behind after an
            // uninstall still counts; results keep the table's order, Chrome first.
            return profileFolders.Where(p => Directory.Exists(p.folder)).Select(p => p.browser).ToList();
        }
    }
}
