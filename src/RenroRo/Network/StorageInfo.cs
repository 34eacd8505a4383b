using System;

namespace RenroRo.Network
{
    /// <summary>
    /// The settings file of a saved network, written and read with XmlSerializer. The bool Has
    /// properties tell which optional sections were saved; the column descriptors of RoadGraph
    /// read them by name through reflection, so their names must not change.
    /// </summary>
    [Serializable]
    public class StorageInfo
    {
        public string Name { get; set; }
        public StorageFileVersion Version { get; set; }
        public int NrNodes { get; set; }
        public int NrLinks { get; set; }

        public Unit CoordinateUnit { get; set; }
        public Unit DistanceUnit { get; set; }
        public SpeedUnit SpeedUnit { get; set; }

        /// <summary>
        /// True when all sections are in one compact file instead of one file per section.
        /// </summary>
        public bool CompactNetworkFile { get; set; }

        public double MapWidth { get; set; }
        public double MapHeight { get; set; }
        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }
        public double DistanceUnitsPerXCoord { get; set; }
        public double DistanceUnitsPerYCoord { get; set; }
        public bool XIsReversed { get; set; }
        public bool YIsReversed { get; set; }

        public bool NodesHasCoord { get; set; }
        public bool NodesHasCost { get; set; }
        public bool NodesHasFlag { get; set; }
        public bool NodesHasExtraData { get; set; }
        public bool LinksHasFlag { get; set; }
        public bool LinksHasExtraData { get; set; }
        public bool LinksHasGeometry { get; set; }
        public bool LinksHasName { get; set; }
        public bool LinksHasSpeed { get; set; }
        public bool LinksHasRoadTypes { get; set; }
        public bool LinksHasTurnRestrictions { get; set; }
        public bool LinksHasSubnetId { get; set; }
        public bool HasRoadTypeList { get; set; }

        /// <summary>
        /// Null unless the network is saved divided into grid cells.
        /// </summary>
        public DynamicLoaderSettings DynamicLoader { get; set; }

        public string CreatedByUser { get; set; }
        public DateTime CreationDate { get; set; }
        public string ImportedFromFile { get; set; }
        public string ProjectionDefinition { get; set; }
    }
}
