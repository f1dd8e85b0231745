/*
 * Runs the service on a real Kestrel host built by Program.CreateHostBuilder and drives it over
 * HTTP, checking the upload session, stored file names and times, the admin actions, the upload
 * page and the not-found and error pages. Before each test, InitializeAsync starts the host with
 * its own target and temp folders; after each test, DisposeAsync ends the static session, stops
 * the host and deletes the folders. Tests read UploadViewModel.Key directly, because the key the
 * server makes is not returned by start.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PhotoUploader.Controllers;
using PhotoUploader.Models;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PhotoUploader.Tests
{
    /// <summary>
    /// Each test runs the service as Program builds it, on Kestrel at 127.0.0.1 with its own
    /// folders. The session state is static, so the tests stay in this one class, which xunit
    /// runs one test at a time.
    /// </summary>
    public class ServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets a fresh random folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private IHost host;
        private HttpClient client;

        private string Target => Path.Combine(folder, "target");
        private string Temp => Path.Combine(folder, "temp");

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(folder);
            // Port 0 lets Kestrel pick a free port, and the two settings point the target and temp
            // folders inside this test's folder.
            host = Program.CreateHostBuilder(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--ApplicationInsights:TargetFolder=" + Target,
                "--ApplicationInsights:TempFolder=" + Temp,
            }).Build();
            await host.StartAsync();
            // The bound address, with its real port, is known only after StartAsync has run.
            string address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            client = new HttpClient { BaseAddress = new Uri(address) };
        }

        public async Task DisposeAsync()
        {
            // The session state is static and outlives the host, so it is stopped here before the
            // next test starts.
            UploadViewModel.Stop();
            await host.StopAsync();
            host.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Posts the form the upload page sends for session 5; the file's content is its name.
        /// </summary>
        private Task<HttpResponseMessage> PostAsync(string key, string fileName, long lastModified = 0)
        {
            // lastModified is in milliseconds since the Unix epoch: 1000 is stored as one second
            // after the epoch.
            MultipartFormDataContent form = new MultipartFormDataContent
            {
                { new StringContent("5"), "id" },
                { new StringContent(key), "key" },
                { new StringContent(lastModified.ToString()), "lastModified" },
            };
            // With a null name no file part is sent, which the service answers with 400.
            if (fileName != null)
            {
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(fileName)), "file", fileName);
            }
            return client.PostAsync("upload", form);
        }

        [Fact]
        public async Task SessionStoresEachUploadInItsOwnFolderUntilStopped()
        {
            Assert.Equal("Start", await client.GetStringAsync("start/5"));
            string key = UploadViewModel.Key;
            // Each accepted upload answers with its running count and is stored in a folder named
            // by its zero-based index: a.jpg gets "1" and folder 0, b.jpg gets "2" and folder 1.
            Assert.Equal("1", await (await PostAsync(key, "a.jpg", 1000)).Content.ReadAsStringAsync());
            Assert.Equal("2", await (await PostAsync(key, "b.jpg", 1000)).Content.ReadAsStringAsync());
            Assert.Equal("a.jpg", File.ReadAllText(Path.Combine(Target, "0", "a.jpg")));
            Assert.Equal("b.jpg", File.ReadAllText(Path.Combine(Target, "1", "b.jpg")));
            Assert.Equal(DateTime.UnixEpoch.AddSeconds(1), File.GetLastWriteTimeUtc(Path.Combine(Target, "1", "b.jpg")));
            // A successful upload leaves nothing behind in the temp folder.
            Assert.Empty(Directory.GetFiles(Temp));
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync("wrong", "a.jpg")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(key, null)).StatusCode);

            // Once stopped, the old key is refused and GET upload answers an empty body.
            Assert.Equal("Stop", await client.GetStringAsync("stop"));
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(key, "a.jpg")).StatusCode);
            Assert.Equal("", await client.GetStringAsync("upload"));
        }

        [Fact]
        public async Task StoredNamesKeepOnlyTheLastPathPartAndNeverStartWithADot()
        {
            await client.GetStringAsync("start/5");
            // "C:\photos\a.jpg" is stored as "a.jpg", and ".hidden" is stored with a leading "_".
            await PostAsync(UploadViewModel.Key, "C:\\photos\\a.jpg");
            await PostAsync(UploadViewModel.Key, ".hidden");
            Assert.True(File.Exists(Path.Combine(Target, "0", "a.jpg")));
            Assert.True(File.Exists(Path.Combine(Target, "1", "_.hidden")));
        }

        [Fact]
        public async Task UploadAfterAFailedOneStoresOnlyItsOwnBytes()
        {
            // A last-modified time out of range fails the upload after its temp file "0" is written.
            await client.GetStringAsync("start/5");
            await PostAsync(UploadViewModel.Key, "a longer name.jpg", long.MaxValue);
            await client.GetStringAsync("start/5");
            // The failed upload left 17 bytes in temp file "0". If "b.jpg" (5 bytes) were written
            // over them without truncating, the stored text would keep the old tail.
            await PostAsync(UploadViewModel.Key, "b.jpg");
            Assert.Equal("b.jpg", File.ReadAllText(Path.Combine(Target, "0", "b.jpg")));
        }

        [Fact]
        public async Task VersionAnswersTheAssemblyVersionAndShutdownStopsTheHost()
        {
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), await client.GetStringAsync("version"));
            Assert.Equal("Shutdown", await client.GetStringAsync("shutdown"));
            // WaitAsync makes the test fail after 10 seconds instead of hanging when the host
            // never stops.
            await host.WaitForShutdownAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task AdminActionsShowNotFoundToCallersOffTheLoopbackAddress()
        {
            await client.GetStringAsync("start/5");
            string key = UploadViewModel.Key;
            AdminController admin = ActivatorUtilities.CreateInstance<AdminController>(host.Services);
            admin.ControllerContext.HttpContext = new DefaultHttpContext();
            admin.HttpContext.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.1");
            foreach (IActionResult result in new[] { admin.Start(6), admin.Stop(), admin.Version(), admin.Shutdown() })
            {
                Assert.Equal("NotFound", Assert.IsType<ViewResult>(result).ViewName);
            }
            // An unchanged id and key, and a lifetime that is not stopping, show that the refused
            // actions changed nothing.
            Assert.Equal(5, UploadViewModel.Id);
            Assert.Equal(key, UploadViewModel.Key);
            Assert.False(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        }

        [Fact]
        public async Task UploadPageIsServedOnlyForTheRunningSession()
        {
            await client.GetStringAsync("start/5");
            string page = await client.GetStringAsync("u/5");
            Assert.Contains("\"5\"", page);
            Assert.Contains(UploadViewModel.Key, page);
            // The page is served at u/5, so "../upload" resolves to /upload.
            Assert.Contains("\"../upload\"", page);
            // Another id, or the same id once stopped, gets the thank-you page instead.
            Assert.Contains("Thank you", await client.GetStringAsync("u/6"));
            await client.GetStringAsync("stop");
            Assert.Contains("Thank you", await client.GetStringAsync("u/5"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("no/such/page")]
        [InlineData("Home/Error")]
        public async Task OtherPathsServeTheNotFoundPage(string path)
        {
            Assert.Contains("Not found", await client.GetStringAsync(path));
        }

        [Fact]
        public async Task FailedUploadServesTheErrorPageWithItsRequestId()
        {
            // A file where the temp folder should be made lets the upload throw.
            File.WriteAllText(Temp, "");
            await client.GetStringAsync("start/5");
            HttpResponseMessage response = await PostAsync(UploadViewModel.Key, "a.jpg");
            // The exception handler re-runs the request as /Home/Error, which keeps the 500 status
            // and shows the request ID.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Request ID", await response.Content.ReadAsStringAsync());
        }
    }
}
