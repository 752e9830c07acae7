/*
 * Holds the updater configuration: manifest addresses to fetch, cleanup patterns for deletion, and
 * the launch target. Both lists start empty, so Run's loops need no null checks for them.
 */
using System.Collections.Generic;

namespace Plutonium.Updater.Core.Models
{
    public class UpdaterInfo
    {
        public List<string> Manifests { get; set; } = new List<string>();

        public List<string> Yeet { get; set; } = new List<string>();

        public string Ref { get; set; }

        public string Hash { get; set; }

        public string Url { get; set; }

        public string LaunchTarget { get; set; }
    }
}
