/*
 * Reads JSON, bytes and streams from the CDN stand-in through HTTP, including a non-JSON media type
 * and a missing file.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Plutonium.Updater.Core.Models;
using Xunit;

namespace Plutonium.Updater.Core.Tests
{
    [Collection("cdn")]
    public class HttpTests
    {
        private readonly CdnFixture _cdn;

        public HttpTests(CdnFixture cdn)
        {
            _cdn = cdn;
        }

        [Fact]
        public async Task GetJsonAsyncReadsOnlyJsonBodies()
        {
            var json = "{\"manifests\":[\"m.json\"],\"yeet\":[\"*.tmp\"],\"launchTarget\":\"run.sh\"}";
            File.WriteAllText(Path.Combine(_cdn.Root, "info.json"), json);
            // The same body under .txt is served with a non-JSON media type; GetJsonAsync is
            // expected to return null for it rather than parse it.
            File.WriteAllText(Path.Combine(_cdn.Root, "info.txt"), json);

            var info = await HTTP.GetJsonAsync<UpdaterInfo>(_cdn.Url + "info.json");

            Assert.Equal(new[] { "m.json" }, info.Manifests);
            Assert.Equal(new[] { "*.tmp" }, info.Yeet);
            Assert.Equal("run.sh", info.LaunchTarget);
            Assert.Null(await HTTP.GetJsonAsync<UpdaterInfo>(_cdn.Url + "info.txt"));
            await Assert.ThrowsAsync<HttpRequestException>(() => HTTP.GetJsonAsync<UpdaterInfo>(_cdn.Url + "missing.json"));
        }

        [Fact]
        public async Task GetBytesAsyncAndDownloadAsyncDeliverTheBody()
        {
            // AddFile stores the body under its SHA-1 hex, so the file's address is the base URL
            // plus the hash.
            var url = _cdn.Url + _cdn.AddFile("body.bin", "body").Hash;
            var body = Encoding.UTF8.GetBytes("body");
            var destination = new MemoryStream();

            await HTTP.DownloadAsync(url, destination);

            Assert.Equal(body, destination.ToArray());
            Assert.Equal(body, await HTTP.GetBytesAsync(url));
            await Assert.ThrowsAsync<HttpRequestException>(() => HTTP.GetBytesAsync(_cdn.Url + "missing"));
        }
    }
}
