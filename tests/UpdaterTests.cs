/*
 * Runs Updater against the CDN stand-in: an install into an empty folder, an update of an existing
 * one, fast verify, the failure paths, a manifest that is not JSON, an unnamed cache and Launch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Plutonium.Updater.Core.Models;
using Xunit;

namespace Plutonium.Updater.Core.Tests
{
    /// <summary>
    /// Shares the one CdnFixture; each manifest gets a new Guid name, so tests writing into the
    /// same served folder don't clash.
    /// </summary>
    [Collection("cdn")]
    public class UpdaterTests : IDisposable
    {
        private readonly CdnFixture _cdn;
        private readonly string _temp = Directory.CreateTempSubdirectory().FullName;
        private readonly string _install;

        public UpdaterTests(CdnFixture cdn)
        {
            _cdn = cdn;
            // The install folder is not created here, so tests that don't make it themselves rely
            // on Updater to create it.
            _install = Path.Combine(_temp, "install");
        }

        public void Dispose()
        {
            Directory.Delete(_temp, true);
        }

        private string Local(string name)
        {
            return Path.Combine(_install, name);
        }

        [Fact]
        public async Task RunInstallsEveryFileIntoAnEmptyFolder()
        {
            // Two manifests with revisions 12 and 3; the cached revision is expected to be their
            // sum, 12 + 3 = 15.
            var info = new UpdaterInfo
            {
                Manifests =
                {
                    _cdn.AddManifest(12, _cdn.AddFile("a.txt", "alpha"), _cdn.AddFile("sub/b.txt", "beta")),
                    _cdn.AddManifest(3, _cdn.AddFile("c.txt", "gamma"))
                },
                LaunchTarget = "a.txt"
            };
            var updater = new Updater(info, _install, "cache.json");
            var fileCount = 0;
            var filesLeft = new List<int>();
            var progressReports = 0;
            updater.DownloadStarting += (sender, count) => fileCount = count;
            updater.DownloadingFile += (sender, e) => filesLeft.Add(e.Item2);
            updater.DownloadProgress += (sender, percent) => progressReports++;
            // Before Run, with a cache name and no install folder, the updater reports a first
            // install and has no cache to read.
            Assert.True(updater.IsFirstInstall());
            Assert.Null(updater.ReadInfoCache());

            await updater.Run();

            Assert.Equal("alpha", File.ReadAllText(Local("a.txt")));
            Assert.Equal("beta", File.ReadAllText(Local("sub/b.txt")));
            Assert.Equal("gamma", File.ReadAllText(Local("c.txt")));
            Assert.False(updater.IsFirstInstall());
            var cache = updater.ReadInfoCache();
            Assert.Equal(15, cache.Revision);
            Assert.Equal("a.txt", cache.LaunchTarget);
            Assert.True(updater.CanLaunch());
            Assert.Equal(3, fileCount);
            // Item2 is the count still left after the file being fetched, so three files report 2,
            // 1, 0 in that order.
            Assert.Equal(new[] { 2, 1, 0 }, filesLeft);
            Assert.True(progressReports > 0);
        }

        [Fact]
        public async Task RunBringsAnExistingFolderIntoLine()
        {
            // The folder mixes the cases: a matching file with a set write time, a stale one, an
            // unlisted .tmp in a subfolder, a listed .tmp and an unrelated file.
            Directory.CreateDirectory(Local("logs"));
            var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.WriteAllText(Local("current.txt"), "same");
            File.SetLastWriteTimeUtc(Local("current.txt"), stamp);
            File.WriteAllText(Local("changed.txt"), "old");
            File.WriteAllText(Local("logs/stray.tmp"), "stray");
            File.WriteAllText(Local("listed.tmp"), "listed");
            File.WriteAllText(Local("other.dat"), "other");
            var info = new UpdaterInfo
            {
                Manifests = { _cdn.AddManifest(1, _cdn.AddFile("current.txt", "same"), _cdn.AddFile("changed.txt", "new"), _cdn.AddFile("listed.tmp", "listed")) },
                Yeet = { "*.tmp" }
            };

            await new Updater(info, _install, null).Run();

            // An unchanged write time shows that a file whose content already matches is not
            // rewritten.
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(Local("current.txt")));
            Assert.Equal("new", File.ReadAllText(Local("changed.txt")));
            // Yeet patterns remove matching files the manifests don't list, in subfolders too,
            // while a listed match is kept.
            Assert.False(File.Exists(Local("logs/stray.tmp")));
            Assert.True(File.Exists(Local("listed.tmp")));
            Assert.True(File.Exists(Local("other.dat")));
        }

        /// <summary>
        /// "wrong" and "right" are both five bytes, so with fast verify the size check alone keeps
        /// the old file, and without it the hash check replaces it.
        /// </summary>
        [Theory]
        [InlineData(true, "wrong")]
        [InlineData(false, "right")]
        public async Task FastVerifyKeepsAFileOfTheListedSize(bool fastVerify, string expected)
        {
            Directory.CreateDirectory(_install);
            File.WriteAllText(Local("sized.txt"), "wrong");
            var info = new UpdaterInfo { Manifests = { _cdn.AddManifest(1, _cdn.AddFile("sized.txt", "right")) } };

            await new Updater(info, _install, null, fastVerify).Run();

            Assert.Equal(expected, File.ReadAllText(Local("sized.txt")));
        }

        /// <summary>
        /// One entry's served body doesn't match its hash; the other keeps a correct body but its
        /// name climbs out of the install folder.
        /// </summary>
        [Theory]
        [InlineData("mismatch.txt", "not the listed body")]
        [InlineData("../x", null)]
        public async Task RunFailsAfterThreeAttemptsAndWritesNothing(string name, string servedBody)
        {
            var file = _cdn.AddFile(name, name);
            if (servedBody != null)
            {
                // Overwrites the hash-named file so the downloaded bytes no longer have the
                // manifest's SHA-1.
                File.WriteAllText(Path.Combine(_cdn.Root, file.Hash), servedBody);
            }
            var info = new UpdaterInfo { Manifests = { _cdn.AddManifest(1, file) } };
            var updater = new Updater(info, _install, "cache.json");

            var exc = await Assert.ThrowsAsync<UpdateException>(updater.Run);

            Assert.Equal(name, exc.File.Name);
            // Three attempts are expected, and neither the file nor a cache is left, so the folder
            // still counts as a first install.
            Assert.Equal(3, exc.File.DownloadAttempts);
            Assert.False(File.Exists(Local(name)));
            Assert.True(updater.IsFirstInstall());
        }

        [Fact]
        public async Task RunRejectsAManifestThatIsNotJson()
        {
            // "{}" is valid JSON but is served as .txt, a non-JSON type, which Run is expected to
            // reject with InvalidDataException.
            File.WriteAllText(Path.Combine(_cdn.Root, "manifest.txt"), "{}");
            var updater = new Updater(new UpdaterInfo { Manifests = { _cdn.Url + "manifest.txt" } }, _install, "cache.json");

            await Assert.ThrowsAsync<InvalidDataException>(updater.Run);

            Assert.True(updater.IsFirstInstall());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public async Task WithoutACacheNameNothingIsRecorded(string cacheName)
        {
            var info = new UpdaterInfo { Manifests = { _cdn.AddManifest(1, _cdn.AddFile("plain.txt", "plain")) } };
            var updater = new Updater(info, _install, cacheName);
            // Without a cache name, IsFirstInstall is false even before anything is installed.
            Assert.False(updater.IsFirstInstall());

            await updater.Run();

            Assert.False(updater.IsFirstInstall());
            Assert.Null(updater.ReadInfoCache());
        }

        [Fact]
        public async Task LaunchStartsTheTargetInTheInstallFolder()
        {
            Directory.CreateDirectory(_install);
            var output = Path.Combine(_temp, "launched.txt");
            // The script writes its working folder and arguments to a .part file and then renames
            // it, so the poll below never reads it half-written.
            File.WriteAllText(Local("run.sh"), "#!/bin/sh\necho \"$(pwd) $*\" > " + output + ".part && mv " + output + ".part " + output + "\n");
            // Launch starts the file itself, so the script needs the run bit.
            File.SetUnixFileMode(Local("run.sh"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var updater = new Updater(new UpdaterInfo(), _install, null);
            updater.SetLaunchTarget("missing.sh");
            // Assert.Throws matches the exact type, so a missing target must throw Exception
            // itself, not a subclass.
            Assert.Throws<Exception>(() => updater.Launch());
            updater.SetLaunchTarget("run.sh");

            updater.Launch("one two");

            // Launch doesn't wait for the process; this polls up to 100 times at 100 ms, about ten
            // seconds.
            for (var i = 0; i < 100 && !File.Exists(output); i++)
            {
                await Task.Delay(100);
            }
            // The working folder must be the install folder, and the argument string reaches the
            // script as given.
            Assert.Equal(_install + " one two\n", File.ReadAllText(output));
        }
    }
}
