using System;

namespace RenroRo.Network
{
    /// <summary>
    /// One cell of a divided network: its file name, its extent and whether its part is loaded or
    /// known to hold no nodes.
    /// </summary>
    public struct DynamicLoaderCell
    {
        public string Name;
        public double XMin;
        public double YMin;
        public double XMax;
        public double YMax;
        public bool IsLoaded;
        public bool IsEmpty;
    }
}
