using System;

namespace RenroRo.Network
{
    /// <summary>
    /// How a network is saved and loaded in parts: divided into GridWidth x GridHeight cells, each
    /// cell a sub-network of its own in DataDirectory, loaded when needed.
    /// </summary>
    [Serializable]
    public class DynamicLoaderSettings
    {
        public bool IsDivided { get; set; }
        public int GridWidth { get; set; }
        public int GridHeight { get; set; }

        /// <summary>
        /// Folder of the cell files; when empty, saving puts them into a folder named after the
        /// network.
        /// </summary>
        public string DataDirectory { get; set; }

        /// <summary>
        /// Node and link counts of the whole network, the cells together.
        /// </summary>
        public int TotalNrNodes { get; set; }
        public int TotalNrLinks { get; set; }

        /// <summary>
        /// Saves each cell as one compact file.
        /// </summary>
        public bool SavePartsPacked { get; set; }
    }
}
