/*
 * Supplies the environment profile (install folder name, updater-info address and CDN key), built
 * as a new object on every read.
 */
using Plutonium.Updater.Core.Models;

namespace Plutonium.Updater.Core
{
    public static class Environ
    {
		public static EnvironmentProfile Profile => new EnvironmentProfile()
		{
			PlutoniumFolderName = "Plutonium-oldstable",
			UpdaterInfoUrl = "https://cdn.updates.example/updater/oldstable.json",
			CdnKey = "",
		};
	}
}
