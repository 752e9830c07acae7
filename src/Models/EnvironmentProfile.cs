/*
 * Holds one environment's install folder name, updater-info address and CDN key.
 */
namespace Plutonium.Updater.Core.Models
{
	public class EnvironmentProfile
	{
		public string UpdaterInfoUrl { get; set; }

		public string PlutoniumFolderName { get; set; }

		public string CdnKey { get; set; }
	}
}
