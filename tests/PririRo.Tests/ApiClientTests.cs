/*
 * Runs ApiClient against a real HTTP listener on loopback and checks AppConfig.Load against
 * temporary files. The static constructor picks a free port, starts the listener, points
 * AppConfig.ApiUrl at it and serves requests on a background loop. Serve records each request in
 * _last and answers with whatever _respond returns, so each test sets _respond, calls ApiClient,
 * then asserts on _last and on the result. Both test classes share the non-parallel "AppConfig"
 * collection because they mutate the same static settings and the static _respond and _last
 * fields.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PririRo.Tests
{
    /// <summary>
    /// AppConfig and ApiClient are process-wide, so the tests that touch them run one at a time.
    /// </summary>
    [CollectionDefinition("AppConfig", DisableParallelization = true)]
    public class AppConfigCollection
    {
    }

    [Collection("AppConfig")]
    public class ApiClientTests
    {
        /// <summary>
        /// Snapshot of one request as the listener received it; missing headers stay null.
        /// </summary>
        private sealed class Exchange
        {
            public string Method { get; init; } = "";
            public string Path { get; init; } = "";
            public string? Authorization { get; init; }
            public string? Tenant { get; init; }
            public string Body { get; init; } = "";
        }

        /// <summary>
        /// Canned reply, defaulting to 200 with an empty body, that tests replace before each call.
        /// </summary>
        private static Func<Exchange, (int Status, string Body)> _respond = _ => (200, "");
        /// <summary>
        /// Overwritten by every request, so assertions only see the most recent call.
        /// </summary>
        private static Exchange _last = new Exchange();

        /// <summary>
        /// One listener on 127.0.0.1 for the whole class, since ApiClient binds its one HttpClient
        /// to the first ApiUrl it sees.
        /// </summary>
        static ApiClientTests()
        {
            // Binding to port 0 makes the OS choose a free port, which is then released so
            // HttpListener can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Set here so the URL is in place before any test in this class reaches ApiClient.
            AppConfig.ApiUrl = $"http://127.0.0.1:{port}";
            // Each context is handled synchronously before the next is awaited, so requests are
            // served one at a time.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening) Serve(await listener.GetContextAsync());
            });
        }

        private static void Serve(HttpListenerContext ctx)
        {
            // The request body is read completely before any reply is written.
            using var reader = new StreamReader(ctx.Request.InputStream);
            _last = new Exchange
            {
                Method = ctx.Request.HttpMethod,
                Path = ctx.Request.Url!.PathAndQuery,
                Authorization = ctx.Request.Headers["Authorization"],
                Tenant = ctx.Request.Headers["X-Company-Id"],
                Body = reader.ReadToEnd()
            };
            var (status, body) = _respond(_last);
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            // An explicit length lets an empty body go out as a zero-length response, which the
            // empty-answer tests depend on.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }

        [Fact]
        public async Task SignedInCallsCarryTheBearerAndTenantHeadersAndReadJsonCaseInsensitively()
        {
            // Setting CompanyId to 7 and then 8 checks that the tenant header holds the latest
            // value rather than the first.
            ApiClient.SetAuthToken("token-1");
            AppConfig.CompanyId = 7;
            ApiClient.UpdateTenantHeader();
            AppConfig.CompanyId = 8;
            ApiClient.UpdateTenantHeader();
            // Upper-case and camel-case keys check that DashboardDto is filled regardless of key
            // casing.
            _respond = _ => (200, "{\"HEADCOUNT\":3,\"latestPeriod\":{\"NAME\":\"December 2026\"}}");

            var dashboard = await ApiClient.GetAsync<DashboardDto>("api/dashboard/8");

            Assert.Equal("GET /api/dashboard/8", _last.Method + " " + _last.Path);
            Assert.Equal("Bearer token-1", _last.Authorization);
            Assert.Equal("8", _last.Tenant);
            Assert.Equal(3, dashboard!.Headcount);
            Assert.Equal("December 2026", dashboard.LatestPeriod!.Name);

            // After the token is cleared, the next request must carry no Authorization header at
            // all.
            ApiClient.ClearAuthToken();
            await ApiClient.GetAsync<DashboardDto>("api/dashboard/8");
            Assert.Null(_last.Authorization);
        }

        [Fact]
        public async Task BodiesAreSentAsJsonAndAnEmptyAnswerGivesDefault()
        {
            // An empty 200 body must produce default(bool), false, rather than a parse error.
            _respond = _ => (200, "");
            bool updateAvailable = await ApiClient.PostAsync<bool>("api/plugins/check", new[] { new { Name = "PririRo.Tools", Version = "1.0.0.0" } });
            Assert.False(updateAvailable);
            Assert.Equal("POST", _last.Method);
            Assert.Contains("\"PririRo.Tools\"", _last.Body);

            // A 204 with no content must make PutAsync return null.
            _respond = _ => (204, "");
            var profile = await ApiClient.PutAsync<CompanyProfileDto>("api/companies/profile", new CompanyProfileUpdateDto { Name = "Adeola Foods" });
            Assert.Null(profile);
            Assert.Equal("PUT", _last.Method);
            Assert.Contains("\"Adeola Foods\"", _last.Body);
        }

        [Fact]
        public async Task AnErrorStatusThrowsWithTheServersMessage()
        {
            // When the error body has a "message" field, that text becomes the exception message
            // and the status goes into StatusCode.
            _respond = _ => (409, "{\"message\":\"Only pending claims can be approved.\"}");
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => ApiClient.PostAsync<object>("api/expenses/1/approve", new { }));
            Assert.Equal("Only pending claims can be approved.", ex.Message);
            Assert.Equal(HttpStatusCode.Conflict, ex.StatusCode);

            // When the body is not JSON, the raw text is used as the message.
            _respond = _ => (500, "database offline");
            ex = await Assert.ThrowsAsync<HttpRequestException>(() => ApiClient.DeleteAsync<object>("api/companies/profile/logo"));
            Assert.Equal("database offline", ex.Message);

            // When the body is empty, the message falls back to the status code and reason phrase,
            // giving "404 Not Found".
            _respond = _ => (404, "");
            ex = await Assert.ThrowsAsync<HttpRequestException>(() => ApiClient.DownloadBytesAsync("api/plugins/PririRo.Tools/download"));
            Assert.Equal("404 Not Found", ex.Message);
        }

        [Fact]
        public async Task DownloadBytesReturnsTheBody()
        {
            _respond = _ => (200, "MZ plugin bytes");

            var bytes = await ApiClient.DownloadBytesAsync("api/plugins/PririRo.Tools/download");

            Assert.Equal("/api/plugins/PririRo.Tools/download", _last.Path);
            Assert.Equal(Encoding.UTF8.GetBytes("MZ plugin bytes"), bytes);
        }
    }

    [Collection("AppConfig")]
    public class AppConfigTests
    {
        [Fact]
        public void LoadReadsTheSettingsAndKeepsWhatTheFileLeavesOut()
        {
            // The originals are restored in finally because ApiClientTests need ApiUrl to keep
            // pointing at the listener.
            var saved = (AppConfig.ApiUrl, AppConfig.PluginSigningThumbprints);
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "{\"ApiUrl\":\"http://localhost:5999/\",\"PluginSigningThumbprints\":\"AB:CD\"}");
                AppConfig.Load(path);
                Assert.Equal(("http://localhost:5999/", "AB:CD"), (AppConfig.ApiUrl, AppConfig.PluginSigningThumbprints));

                // A file that only sets the thumbprints replaces them with an empty string but
                // leaves ApiUrl alone, and a missing file changes nothing.
                File.WriteAllText(path, "{\"PluginSigningThumbprints\":\"\"}");
                AppConfig.Load(path);
                AppConfig.Load(path + ".missing");
                Assert.Equal(("http://localhost:5999/", ""), (AppConfig.ApiUrl, AppConfig.PluginSigningThumbprints));
            }
            finally
            {
                (AppConfig.ApiUrl, AppConfig.PluginSigningThumbprints) = saved;
                File.Delete(path);
            }
        }
    }
}
