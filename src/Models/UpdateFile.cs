/*
 * Describes one manifest file: name, size and hex SHA-1 come from JSON, while URL and attempt
 * count exist only at runtime.
 */
using System.Text.Json.Serialization;

namespace Plutonium.Updater.Core.Models
{
    public class UpdateFile
    {
        public string Name { get; set; }

        public long Size { get; set; }

        public string Hash { get; set; }

        [JsonIgnore]
        public string Url { get; set; }

        [JsonIgnore]
        public int DownloadAttempts { get; set; }
    }
}
