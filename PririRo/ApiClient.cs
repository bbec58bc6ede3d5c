using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace PririRo
{
    /// <summary>
    /// The one HttpClient that the main window and every plugin share. Paths are relative to
    /// AppConfig.ApiUrl; JSON is read case-insensitively.
    /// </summary>
    public static class ApiClient
    {
        private const string TenantHeader = "X-Company-Id";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static HttpClient? _http;

        /// <summary>
        /// Created on first use, so the settings are loaded before the base address is read.
        /// </summary>
        private static HttpClient Http => _http ??= new HttpClient { BaseAddress = new Uri(AppConfig.ApiUrl.TrimEnd('/') + "/") };

        public static void SetAuthToken(string token)
        {
            Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public static void ClearAuthToken()
        {
            Http.DefaultRequestHeaders.Authorization = null;
        }

        public static void UpdateTenantHeader()
        {
            Http.DefaultRequestHeaders.Remove(TenantHeader);
            Http.DefaultRequestHeaders.Add(TenantHeader, AppConfig.CompanyId.ToString());
        }

        public static Task<T?> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path, null);

        public static Task<T?> PostAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Post, path, body);

        public static Task<T?> PutAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Put, path, body);

        public static Task<T?> DeleteAsync<T>(string path) => SendAsync<T>(HttpMethod.Delete, path, null);

        public static async Task<byte[]> DownloadBytesAsync(string path)
        {
            using var response = await Http.GetAsync(path);
            await EnsureSuccessAsync(response);
            return await response.Content.ReadAsByteArrayAsync();
        }

        private static async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }

            using var response = await Http.SendAsync(request);
            await EnsureSuccessAsync(response);
            var json = await response.Content.ReadAsStringAsync();
            // An empty body, as a 204 or a bare 200 gives, yields the type's default.
            return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOptions);
        }

        /// <summary>
        /// Throws with the server's own message, taken from a JSON "message" (or "detail" or
        /// "title") field, else the raw body, else the status line, so callers can show it.
        /// </summary>
        private static async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;

            var body = (await response.Content.ReadAsStringAsync()).Trim();
            var message = ReadJsonMessage(body) ?? body;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = $"{(int)response.StatusCode} {response.ReasonPhrase}";
            }
            throw new HttpRequestException(message, null, response.StatusCode);
        }

        private static string? ReadJsonMessage(string body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
                foreach (var name in new[] { "message", "detail", "title" })
                {
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                            property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                        {
                            return property.Value.GetString();
                        }
                    }
                }
            }
            catch (JsonException) { }
            return null;
        }
    }
}
