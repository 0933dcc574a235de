using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace DrariRex.Helpers
{
    public static class RALVORIA_Utils
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// True only for an absolute http or https address.
        /// </summary>
        public static bool IsUrl(string? text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The image is frozen, so any thread may hand it on; null when it can't be fetched.
        /// </summary>
        public static async Task<BitmapImage?> LoadImageFromUrl(string url)
        {
            try
            {
                byte[] data = await _httpClient.GetByteArrayAsync(url);
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes a title safe as a Windows file name: characters it refuses become '_', and the
        /// trailing dots and spaces it drops are cut.
        /// </summary>
        public static string NormalizeFilename(string? filename)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            string normalized = new string((filename ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
            return normalized.Trim().TrimEnd('.', ' ');
        }

        /// <summary>
        /// True when a file was deleted.
        /// </summary>
        public static bool RemoveFileFromDisk(string? path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("RemoveFileFromDisk: " + ex.Message);
            }
            return false;
        }
    }
}
