/*
 * Stands in for the updater's CDN, which can't be reached here: serves the files of one folder over
 * HTTP on 127.0.0.1, .json as application/json, any other file as its bytes, 404 for a missing one.
 * Usage: CdnStandIn <folder> <port>
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace Plutonium.Updater.Stubs.Cdn
{
    public static class CdnServer
    {
        /// <summary>
        /// Starts serving the folder at the given port (0 picks a free one); the returned app's Urls
        /// hold the address it is bound to.
        /// </summary>
        public static async Task<WebApplication> Start(string folder, int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            var app = builder.Build();
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream"
            });
            await app.StartAsync();
            return app;
        }

        public static async Task Main(string[] args)
        {
            var app = await Start(args[0], int.Parse(args[1]));
            Console.WriteLine("Serving " + args[0] + " at " + app.Urls.First());
            await app.WaitForShutdownAsync();
        }
    }
}
