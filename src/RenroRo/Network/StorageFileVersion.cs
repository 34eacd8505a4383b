using System;

namespace RenroRo.Network
{
    /// <summary>
    /// The format version written into a settings file. A new instance carries the version this
    /// code writes; files below GetRequiredVersion are refused when loading.
    /// </summary>
    [Serializable]
    public class StorageFileVersion
    {
        private const int CurrentVersion = 2;
        private const int RequiredVersion = 2;

        public StorageFileVersion()
        {
            VersionNumber = CurrentVersion;
        }

        public int VersionNumber { get; set; }

        public static int GetRequiredVersion()
        {
            return RequiredVersion;
        }
    }
}
