/*
 * Holds one release manifest: its revision, the base URL that file hashes are appended to, and its
 * files.
 */
using System.Collections.Generic;

namespace Plutonium.Updater.Core.Models
{
    public class UpdateManifest
    {
        public string Product { get; set; }

        public int Revision { get; set; }

        public string BaseUrl { get; set; }

        public List<UpdateFile> Files { get; set; }
    }
}
