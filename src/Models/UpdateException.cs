/*
 * Raised after a file's third failed attempt, keeping that file and the last error as inner
 * exception.
 */
using System;

namespace Plutonium.Updater.Core.Models
{
    public class UpdateException : Exception
    {
        public UpdateFile File { get; set; }

        public UpdateException(UpdateFile file, Exception ex) : base("Failed to update file " + file.Name, ex)
        {
            File = file;
        }
    }
}
