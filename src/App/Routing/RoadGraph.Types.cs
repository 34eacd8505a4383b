/*
 * Holds the nested types RoadGraph shares across its parts, plus ApplyUpdate, which waits for
 * update jobs while the graph's read locks are let go. GraphSource bundles a progress sink, a list
 * of ColumnKind steps and two callbacks. ColumnKind numbers fourteen steps and gives each step
 * extra names for the descriptor table, the storage arrays and the section codes, so one value
 * serves all three roles. LinkRecord and NodeRecord fix exact byte layouts. ColumnDescriptor ties
 * a step to its label and, through ReadPropertyFlag, to the StorageInfo flag that says whether
 * that column exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

using RenroRo.Network;
using RenroRo.Shared;
using RenroRo.Tasks;


using Resources;
using Routing;

namespace App.Routing
{
    internal sealed partial class RoadGraph : IProgressProducer, IReadWriteLocker        
    {
        /// <summary>
        /// Lets the TaskPool jobs run while this graph's read locks are exited. WakeOnlyAppend is
        /// set before the locks are exited and cleared only after they are re-entered, so the flag
        /// covers the whole time the locks are released.
        /// </summary>
        public void ApplyUpdate(TaskPool pool, TaskJob[] jobs)
        {
            rwLock.WakeOnlyAppend = true;
            rwLock.ExitAllReadLocks();
            // If WaitForTasks throws, the finally still re-enters the read locks and clears the
            // flag, so the lock state is put back before the exception leaves this method.
            try
            {
                pool.WaitForTasks(jobs);
            }
            finally
            {
                rwLock.ReEnterAllReadLocks();
                rwLock.WakeOnlyAppend = false;
            }
        }

        /// <summary>
        /// Carries the inputs for building the graph. Entries starts as an empty list, so callers
        /// can add steps without a null check; the setter still accepts null.
        /// </summary>
        public class GraphSource
        {
            IRouteProgress progress;

            public IRouteProgress Progress
            {
                get { return progress; }
                set { progress = value; }
            }

            List<ColumnKind> entries;

            public List<ColumnKind> Entries
            {
                get { return entries; }
                set { entries = value; }
            }

            FetchHandler fetcher;

            public FetchHandler Fetcher
            {
                get { return fetcher; }
                set { fetcher = value; }
            }

            LinkFilter lookup;

            public LinkFilter Lookup
            {
                get { return lookup; }
                set { lookup = value; }
            }

            public GraphSource()
            {
                this.Entries = new List<ColumnKind>();
            }

            /// <summary>
            /// A null entries argument keeps the empty list made by the default constructor instead
            /// of storing null. Fetcher and Lookup have the same signature but are different
            /// delegate types, so one cannot be assigned to the other without wrapping.
            /// </summary>
            public GraphSource(IRouteProgress progress, List<ColumnKind> entries,
                FetchHandler fetcher, LinkFilter lookup)
                : this()
            {
                this.Progress = progress;
                if (entries != null)
                    this.Entries = entries;
                this.Fetcher = fetcher;
                this.Lookup = lookup;
            }
        }

        /// <summary>
        /// Aliases are equal values, not separate members: Header, Adjacency and LinkIdList all
        /// compare equal, and a switch can list only one of them. For a value with aliases,
        /// ToString may return any of its names, so the text form does not tell the roles apart.
        /// </summary>
        public enum ColumnKind
        {
            Step0,
            Step1,
            Step2,
            Step3,
            Step4,
            Step5,
            Step6,
            Step7,
            Step8,
            Step9,
            Step10,
            Step11,
            Step12,
            Step13,

            // Names of the descriptor table (RoadGraph.cs), one per step in table order.
            Header = Step0,
            Nodes = Step1,
            Links = Step2,
            LoaderCells = Step3,
            RoadTypes = Step4,
            NodeX = Step5,
            NodeY = Step6,
            NodeData = Step7,
            LinkData = Step8,
            NodeCosts = Step9,
            NodeFlags = Step10,
            LinkNames = Step11,
            LinkShapes = Step12,
            LinkSubnets = Step13,

            // Names used by ClearStorageSection for the arrays the steps hold.
            Adjacency = Header,
            LinkRoadTypes = LoaderCells,
            LinkBits = LinkSubnets,

            // Section codes of ReadSection, ParseSection and WriteSection.
            LinkIdList = Header,
            NodeList = Nodes,
            LinkList = Links,
            BaseRoadTypes = LoaderCells,
            Dynamics = RoadTypes,
            /// <summary>
            /// YList is the same value as NodeX, and XList is the same value as NodeY, so the
            /// section names and the step names cross over on these two.
            /// </summary>
            YList = NodeX,
            XList = NodeY,
            TrajsSubStore = NodeData,
            TurnRestrictionsSubStore = LinkData,
            LengthList = NodeCosts,
            NodeIdList = NodeFlags,
            RoadNames = LinkNames,
            Geometries = LinkShapes,
            FirstLinkChainId = LinkSubnets
        }

        /// <summary>
        /// 24 bytes per link with no padding: the length as a double, the two node indexes, the
        /// lane count and a 16-bit flag word, then one byte each at 22 and 23. Because Priority
        /// sits at 23, LinkStatus is given one byte of room. Changing a type or an offset changes
        /// this size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        internal struct LinkRecord
        {
            [FieldOffset(0)]
            public double Length;

            [FieldOffset(8)]
            public int FromNode;

            [FieldOffset(12)]
            public int ToNode;

            [FieldOffset(16)]
            public int Lanes;

            [FieldOffset(20)]
            public ushort Flags;

            [FieldOffset(22)]
            public LinkState LinkStatus;

            [FieldOffset(23)]
            public byte Priority;
        }

        /// <summary>
        /// 18 bytes per node: four ints at offsets 0 to 12, then one byte each for NodeStatus and
        /// Marker.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 18)]
        internal struct NodeRecord
        {
            [FieldOffset(0)]
            public int Row;

            [FieldOffset(4)]
            public int Column;

            [FieldOffset(8)]
            public int Section;

            [FieldOffset(12)]
            public int Index;

            [FieldOffset(16)]
            public NodeState NodeStatus;

            [FieldOffset(17)]
            public byte Marker;
        }

        public delegate object[] FetchHandler(string directory, string name);

        public delegate void ConverterSettings(string directory, string name, object[] values);

        public delegate object[] LinkFilter(string directory, string name);

        public delegate void ImporterSettings(string directory, string name, object[] values);

        /// <summary>
        /// A default ClipPoint has Zone First (which is also Inside), X and Y of 0, and IsValid
        /// false. IsValid is a separate flag, so a zero point cannot be told from an unset one
        /// without it.
        /// </summary>
        private struct ClipPoint
        {
            public Mode Zone;
            public double X;
            public double Y;
            public bool IsValid;

            public override string ToString()
            {
                // X and Y are rounded to 7 decimal places for display only; the stored values keep
                // full precision.
                return Zone.ToString() + StringTable.GetString121() + Math.Round(X, 7) + StringTable.GetString121() + Math.Round(Y, 7) + StringTable.GetEntry950() + IsValid.ToString();
            }

        }

        /// <summary>
        /// Inside, OnEdge and Outside are the same values as First, Second and Third, numbered 0, 1
        /// and 2.
        /// </summary>
        private enum Mode
        {
            First,
            Second,
            Third,
            Inside = First,
            OnEdge = Second,
            Outside = Third
        }

        /// <summary>
        /// A plain property bag filled by ComputeStatistics. Most public names do not say what they
        /// hold; each backing field is named for its content (Cost2 wraps shortestLinkLength).
        /// </summary>
        public class NetworkStatistics
        {
            private int nodeCount;
            private int linkCount;
            private int deletedNodeCount;
            private int deletedLinkCount;
            private int oneWayLinkCount;
            private double averageLinkLength;
            private double shortestLinkLength;
            private double longestLinkLength;
            private double totalLinkLength;
            private int shortestLinkId;
            private int longestLinkId;
            private double averageSpeed;
            private ushort minSpeed;
            private ushort maxSpeed;
            private int maxNodeLinkCount;
            private double averageNodeLinkCount;
            private int junctionCount;
            private double linkDensity;
            /// <summary>
            /// Path2 and Sequence2 hand these arrays out and take them in by reference, so a change
            /// made through the array shows in every holder of this object.
            /// </summary>
            private int[] path;
            private int[] sequence;

            public int NodeCount
            {
                get { return nodeCount; }
                set { nodeCount = value; }
            }

            public int LinkCount
            {
                get { return linkCount; }
                set { linkCount = value; }
            }

            public int Depth
            {
                get { return deletedNodeCount; }
                set { deletedNodeCount = value; }
            }

            public int Width
            {
                get { return deletedLinkCount; }
                set { deletedLinkCount = value; }
            }

            public int Height2
            {
                get { return oneWayLinkCount; }
                set { oneWayLinkCount = value; }
            }

            public double Weight2
            {
                get { return averageLinkLength; }
                set { averageLinkLength = value; }
            }

            public double Cost2
            {
                get { return shortestLinkLength; }
                set { shortestLinkLength = value; }
            }

            public double Distance2
            {
                get { return longestLinkLength; }
                set { longestLinkLength = value; }
            }

            public double Latency2
            {
                get { return totalLinkLength; }
                set { totalLinkLength = value; }
            }

            public int Rank2
            {
                get { return shortestLinkId; }
                set { shortestLinkId = value; }
            }

            public int Level2
            {
                get { return longestLinkId; }
                set { longestLinkId = value; }
            }

            public double Score2
            {
                get { return averageSpeed; }
                set { averageSpeed = value; }
            }

            public ushort Port2
            {
                get { return minSpeed; }
                set { minSpeed = value; }
            }

            public ushort SourcePort2
            {
                get { return maxSpeed; }
                set { maxSpeed = value; }
            }

            public int Capacity2
            {
                get { return maxNodeLinkCount; }
                set { maxNodeLinkCount = value; }
            }

            public double Ratio2
            {
                get { return averageNodeLinkCount; }
                set { averageNodeLinkCount = value; }
            }

            public int Total2
            {
                get { return junctionCount; }
                set { junctionCount = value; }
            }

            public double Threshold2
            {
                get { return linkDensity; }
                set { linkDensity = value; }
            }

            public int[] Path2
            {
                get { return path; }
                set { path = value; }
            }

            public int[] Sequence2
            {
                get { return sequence; }
                set { sequence = value; }
            }
        }

        /// <summary>
        /// Enabled is set only by the constructor, and ReadPropertyFlag does not read it. Whether a
        /// column is wanted and whether the stored data has it are therefore separate answers.
        /// </summary>
        private struct ColumnDescriptor
        {
            public ColumnKind Stage;
            public string Label;
            public string PropertyName;
            public bool Enabled;

            public ColumnDescriptor(ColumnKind stage, string label, string propertyName, bool enabled)
            {
                this.Stage = stage;
                this.Label = label;
                this.PropertyName = propertyName;
                this.Enabled = enabled;
            }

            /// <summary>
            /// Reads the storage info flag that tells whether this column is present. PropertyName
            /// comes from the hidden string store, so the flag is picked by the column it belongs to.
            /// </summary>
            public bool ReadPropertyFlag(StorageInfo info)
            {
                // NodeX and NodeY share NodesHasCoord, so both coordinate columns are present or
                // absent together. Header, Nodes and Links have no case and fall to the default,
                // so they count as always present; a new ColumnKind step also lands there until it
                // gets its own case.
                switch (Stage)
                {
                    case ColumnKind.LoaderCells: return info.LinksHasRoadTypes;
                    case ColumnKind.RoadTypes: return info.HasRoadTypeList;
                    case ColumnKind.NodeX:
                    case ColumnKind.NodeY: return info.NodesHasCoord;
                    case ColumnKind.NodeData: return info.NodesHasExtraData;
                    case ColumnKind.LinkData: return info.LinksHasExtraData;
                    case ColumnKind.NodeCosts: return info.NodesHasCost;
                    case ColumnKind.NodeFlags: return info.NodesHasFlag;
                    case ColumnKind.LinkNames: return info.LinksHasName;
                    case ColumnKind.LinkShapes: return info.LinksHasGeometry;
                    case ColumnKind.LinkSubnets: return info.LinksHasFlag;
                    default: return true;
                }
            }
        }
    }
}
