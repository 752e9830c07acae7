/*
 * Records the summed revision and launch target after a complete run.
 */
namespace Plutonium.Updater.Core.Models
{
    public class InfoCache
    {
        public int Revision { get; set; }

        public string LaunchTarget { get; set; }
    }
}
