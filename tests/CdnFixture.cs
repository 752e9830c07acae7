/*
 * Starts the CDN stand-in once for the tests on a free loopback port, over a temporary folder that
 * the tests fill with their own manifests and files named by their SHA-1.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Plutonium.Updater.Core.Models;
using Plutonium.Updater.Stubs.Cdn;
using Xunit;

namespace Plutonium.Updater.Core.Tests
{
    [CollectionDefinition("cdn")]
    public class CdnCollection : ICollectionFixture<CdnFixture>
    {
    }

    public class CdnFixture : IAsyncLifetime
    {
        private WebApplication _app;

        public string Root { get; } = Directory.CreateTempSubdirectory().FullName;

        public string Url { get; private set; }

        public async Task InitializeAsync()
        {
            _app = await CdnServer.Start(Root, 0);
            Url = _app.Urls.First() + "/";
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Serves the content under its SHA-1 and returns the manifest entry for it.
        /// </summary>
        public UpdateFile AddFile(string name, string content)
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            var hash = Convert.ToHexStringLower(SHA1.HashData(bytes));
            File.WriteAllBytes(Path.Combine(Root, hash), bytes);
            return new UpdateFile { Name = name, Size = bytes.Length, Hash = hash };
        }

        /// <summary>
        /// Serves a manifest of the files under a new name and returns its address.
        /// </summary>
        public string AddManifest(int revision, params UpdateFile[] files)
        {
            var name = Guid.NewGuid() + ".json";
            var manifest = new UpdateManifest { Revision = revision, BaseUrl = Url, Files = files.ToList() };
            File.WriteAllText(Path.Combine(Root, name), JsonSerializer.Serialize(manifest, JsonSerializerOptions.Web));
            return Url + name;
        }
    }
}
