/*
 * Runs the updater as a caller would: reads the updater info, brings the install folder into line
 * with its manifests while printing the events, prints the recorded info cache, then starts the
 * launch target with the remaining arguments.
 * Usage: Example [updater-info address] [install folder] [launch arguments...]
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Plutonium.Updater.Core;
using Plutonium.Updater.Core.Models;

var profile = Environ.Profile;
var infoUrl = args.Length > 0 ? args[0] : profile.UpdaterInfoUrl;
var folder = args.Length > 1 ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), profile.PlutoniumFolderName);
try
{
    var info = await HTTP.GetJsonAsync<UpdaterInfo>(infoUrl) ?? throw new InvalidDataException(infoUrl + " is not JSON");
    var updater = new Updater(info, folder, "info-cache.json");
    Console.WriteLine("First install: " + updater.IsFirstInstall());
    updater.DownloadStarting += (sender, count) => Console.WriteLine("Checking " + count + " files");
    updater.DownloadingFile += (sender, e) => Console.WriteLine(e.Item1.Name + " (" + e.Item2 + " left)");
    updater.DownloadProgress += (sender, percent) => Console.WriteLine("  " + percent + "%");
    await updater.Run();
    var cache = updater.ReadInfoCache();
    Console.WriteLine("Revision " + cache.Revision + ", launch target " + cache.LaunchTarget);
    if (updater.CanLaunch())
    {
        var target = Path.Combine(updater.GetInstallPath(), info.LaunchTarget);
        // A downloaded file has no run bit on Linux, and Launch starts the file itself.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute);
        updater.Launch(string.Join(" ", args.Skip(2)));
    }
    return 0;
}
catch (Exception exc) when (exc is UpdateException || exc is HttpRequestException || exc is InvalidDataException)
{
    Console.Error.WriteLine(exc.Message);
    return 1;
}
