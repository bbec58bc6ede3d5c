using System.IO;
using System.Text.Json;

namespace PririRo
{
    /// <summary>
    /// Process-wide settings. ApiUrl and PluginSigningThumbprints come from appsettings.json at
    /// start; the Auth values and CompanyId are set at sign-in.
    /// </summary>
    public static class AppConfig
    {
        public static string ApiUrl { get; set; } = "http://localhost:5080/";
        public static string PluginSigningThumbprints { get; set; } = "";
        public static string AuthUser { get; set; } = "";
        public static string AuthToken { get; set; } = "";
        public static int CompanyId { get; set; }

        /// <summary>
        /// A missing file, or a setting the file leaves out, keeps the default above.
        /// </summary>
        public static void Load(string path)
        {
            if (!File.Exists(path)) return;

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.TryGetProperty("ApiUrl", out var apiUrl) && !string.IsNullOrWhiteSpace(apiUrl.GetString()))
            {
                ApiUrl = apiUrl.GetString()!;
            }
            if (root.TryGetProperty("PluginSigningThumbprints", out var thumbprints))
            {
                PluginSigningThumbprints = thumbprints.GetString() ?? "";
            }
        }
    }
}
