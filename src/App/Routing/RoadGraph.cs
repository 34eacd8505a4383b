using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Resources;
using Routing;
using RenroRo.Network;
using RenroRo.Shared;

namespace App.Routing
{
    /// <summary>
    /// Stores the nodes and links of a road network: coordinates, states, weights and flags of nodes,
    /// and lengths, states, road types and subnet bits of links.
    /// </summary>
    internal sealed partial class RoadGraph : IProgressProducer, IReadWriteLocker
    {
        #region MEMBERS
        private DistanceCalculator calculator;
        private Bounds bounds;
        private const int DefaultNodeCapacity = 10000;
        private const double Tolerance = 0.001;
        private const int DefaultLinkCapacity = 10000;
        private const byte LowNibbleMask = 15;
        private const byte HighNibbleMask = 240;
        public const string SettingsFileName = "_settings.xml";
        internal int NodeCount;
        internal int LinkCount;
        internal int NodeCapacity;
        internal int LinkCapacity;
        internal int DeletedNodeCount;
        internal int DeletedLinkCount;
        private int Generation;
        private int peakMegabytes;
        private CharArrayTable linkNameTable;
        private double averageLinkWeight;
        private ushort maxLinkWeight;
        private ushort minLinkWeight;
        private bool isLogging;
        private bool autoIndex;
        private bool compactFile;
        private bool cacheValid;
        private bool isMerging;
        private bool isPendingMerge;
        private List<ChangeLogEntry> changeLog;
        private StorageInfo storageInfo;
        private IRouteProgress progressReporter;
        private RoadTypes roadTypes;
        private DateTime lastModified;
        private ReadWriteLocker rwLock;
        private List<ColumnKind> columnKinds;
        private DynamicLoaderSettings loaderSettings;
        private DynamicLoaderCell[,] loaderCells;
        private bool hasAttributeData;
        private bool hasFlags;
        private bool hasExtraFlags;

        //Pool of link ids for nodes with more than four links
        internal int[] AdjacencyPool;
        private int adjacencyPoolLength;

        //The node data
        internal NodeRecord[] Nodes;
        internal double[] NodeX;
        internal double[] NodeY;
        internal double[] NodeCosts;
        internal object[] ExtraNodeData;
        internal int[] NodeFlags;

        //The link data
        internal LinkRecord[] Links;
        internal object[] ExtraLinkData;
        internal char[][] LinkNames;
        internal PointD[][] LinkShapes;
        internal int[] LinkBits;
        internal BaseRoadType[] LinkRoadTypes;

        private FetchHandler fetchHandler;
        private ConverterSettings nodeDataHandler;
        private LinkFilter linkFilter;
        private ImporterSettings linkDataHandler;
        private int memoryAfterCollect;

        private int maxDegree = 250;
        private int memoryLimitMegabytes = -1;
        private int[] defaultPair = new int[] { 1, 2 };
        private ColumnDescriptor[] columnDescriptors = new ColumnDescriptor[]
        {
            new ColumnDescriptor(ColumnKind.Header, StringTable.CachedString601(), null, true),
            new ColumnDescriptor(ColumnKind.Nodes, StringTable.CachedString602(), null, true),
            new ColumnDescriptor(ColumnKind.Links, StringTable.CachedString603(), null, true),
            new ColumnDescriptor(ColumnKind.LoaderCells, StringTable.CachedString604(), StringTable.CachedString605(), false),
            new ColumnDescriptor(ColumnKind.RoadTypes, StringTable.CachedString606(), StringTable.CachedString607(), true),
            new ColumnDescriptor(ColumnKind.NodeX, StringTable.CachedString608(), StringTable.CachedString609(), true),
            new ColumnDescriptor(ColumnKind.NodeY, StringTable.CachedString610(), StringTable.CachedString609(), true),
            new ColumnDescriptor(ColumnKind.NodeData, StringTable.CachedString611(), StringTable.CachedString612(), true),
            new ColumnDescriptor(ColumnKind.LinkData, StringTable.CachedString613(), StringTable.CachedString614(), true),
            new ColumnDescriptor(ColumnKind.NodeCosts, StringTable.CachedString615(), StringTable.CachedString616(), true),
            new ColumnDescriptor(ColumnKind.NodeFlags, StringTable.CachedString617(), StringTable.CachedString618(), true),
            new ColumnDescriptor(ColumnKind.LinkNames, StringTable.CachedString619(), StringTable.CachedString620(), true),
            new ColumnDescriptor(ColumnKind.LinkShapes, StringTable.CachedString621(), StringTable.CachedString622(), true),
            new ColumnDescriptor(ColumnKind.LinkSubnets, StringTable.CachedString623(), StringTable.CachedString624(), true)
        };
        #endregion

        #region CONSTRUCTORS & INITIALIZATION

        //Gets the list of node data arrays
        private Array[] GetNodeArrays()
        {
            // Entries for optional arrays that were never allocated are null.
            return new Array[] { Nodes, NodeX, NodeY, NodeCosts, ExtraNodeData, NodeFlags };
        }

        //Gets the list of link data arrays
        private Array[] GetLinkArrays()
        {
            // Entries for optional link arrays that were never allocated are null.
            return new Array[] { Links, ExtraLinkData, LinkNames, LinkShapes, LinkBits, LinkRoadTypes };
        }

        /// <summary>
        /// Creates an empty road graph with the given distance calculator and bounds.
        /// </summary>
        public RoadGraph(DistanceCalculator distanceCalculator, Bounds graphBounds)
        {
            Initialize(distanceCalculator, graphBounds, null);
        }

        /// <summary>
        /// Creates an empty road graph covering the given area.
        /// </summary>
        public RoadGraph(DistanceCalculator distanceCalculator, double minX, double minY, double maxX, double maxY)
        {
            // The lock is created before Bounds is built, and Bounds receives this graph before
            // Initialize has set up the arrays.
            rwLock = new ReadWriteLocker();
            Initialize(distanceCalculator, new Bounds(this, distanceCalculator, minX, minY, maxX, maxY), null);
        }

        /// <summary>
        /// Creates a road graph from a specific file path and filename
        /// </summary>
        /// <param name="folderPath">Path where the file is stored.</param>
        /// <param name="fileName">Name of file</param>
        public RoadGraph(string folderPath, string fileName) : this(folderPath, fileName, null, null, null)
        {
        }

        /// <summary>
        /// Creates a road graph from a specific file path and filename
        /// </summary>
        /// <param name="folderPath">Path where the file is stored.</param>
        /// <param name="fileName">Name of file</param>
        /// <param name="progress">The progress reporting information.</param>
        public RoadGraph(string folderPath, string fileName, IRouteProgress progress) : this(folderPath, fileName, null, null, progress)
        {
        }

        public RoadGraph(string folderPath, string fileName, FetchHandler fetcher, LinkFilter lookup) : this(folderPath, fileName, fetcher, lookup, null)
        {
        }

        public RoadGraph(string folderPath, string fileName, GraphSource source) : this(folderPath, fileName, source.Fetcher, source.Lookup, source.Progress, source.Entries)
        {
        }

        public RoadGraph(string folderPath, string fileName, FetchHandler fetcher, LinkFilter lookup, IRouteProgress progress) : this(folderPath, fileName, fetcher, lookup, progress, null)
        {
        }

        public RoadGraph(string path) : this(new FileInfo(path).DirectoryName, new FileInfo(path).Name.Replace(StringTable.CachedString451(), StringTable.GetString113()))
        {
        }

        public RoadGraph(string path, IRouteProgress progress) : this(new FileInfo(path).DirectoryName, new FileInfo(path).Name.Replace(StringTable.CachedString451(), StringTable.GetString113()), progress)
        {
        }

        /// <summary>
        /// Creates a road graph from a specific location and file name, with progress reporting
        /// </summary>
        /// <param name="folderPath">path where the graph is located.</param>
        /// <param name="fileName">file name of the graph</param>
        /// <param name="fetcher">Fetch handler or null</param>
        /// <param name="lookup">Link filter or null</param>
        /// <param name="progress">Progress reporter for monitoring the loading process</param>
        /// <param name="list">Column kinds to load or null</param>
        public RoadGraph(string folderPath, string fileName, FetchHandler fetcher, LinkFilter lookup, IRouteProgress progress, List<ColumnKind> list)
        {
            progressReporter = progress;
            SetValidationHandler(lookup);
            fetchHandler = fetcher;
            columnKinds = list;
            // The lock and a non-null column list must exist before LoadStorage runs.
            rwLock = new ReadWriteLocker();

            // A null column list is replaced with an empty one.
            if (columnKinds == null)
                columnKinds = new List<ColumnKind>();

            LoadStorage(folderPath, fileName);
        }

        /// <summary>
        /// Rebuilds the graph data. Only allowed for graphs with a divided loader.
        /// </summary>
        public void Rebuild()
        {
            rwLock.EnterWriteLock(false);
            try
            {
                // Only a graph loaded with a divided loader can be rebuilt. Any other graph gets
                // an exception before anything is reset.
                if (!HasDividedLoader)
                    throw new InvalidOperationRouteException(StringTable.CachedString625());

                // Bounds is emptied before Initialize resets the node arrays, so it holds no node
                // ids left over from the old data.
                if (bounds != null)
                    bounds.Clear();

                Initialize(calculator, bounds, storageInfo);
                // Loader cells are rebuilt only after Initialize has reset the arrays.
                loaderCells = BuildLoaderCells();
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        private void Initialize(DistanceCalculator distanceCalculator, Bounds graphBounds, StorageInfo info)
        {
            if (rwLock == null)
                rwLock = new ReadWriteLocker();

            rwLock.EnterWriteLock(false);
            try
            {
                bounds = graphBounds;
                calculator = distanceCalculator;
                isLogging = false;
                cacheValid = false;

                if (columnKinds == null)
                    columnKinds = new List<ColumnKind>();

                linkNameTable = new CharArrayTable();
                // Capacities are reset here. Every per-node array is sized by NodeCapacity and
                // every per-link array by LinkCapacity.
                LinkCapacity = 15000;
                NodeCapacity = DefaultNodeCapacity;
                Nodes = new NodeRecord[NodeCapacity];

                //Pool sized to 10% of the node capacity, filled with -1
                AdjacencyPool = new int[NodeCapacity / 10];
                ArrayMethods.Fill(AdjacencyPool, -1);
                adjacencyPoolLength = 0;

                Links = new LinkRecord[LinkCapacity];
                // Counts restart at zero, so the records left in the old arrays are unreachable.
                NodeCount = LinkCount = DeletedNodeCount = DeletedLinkCount = 0;
                hasAttributeData = hasFlags = hasExtraFlags = false;

                // The log is emptied but not removed. Logging itself is left off by the reset of
                // isLogging above.
                if (changeLog != null)
                    changeLog.Clear();

                // Optional arrays are created only when storage info is given and the matching Has
                // test passes. Otherwise they stay null. Getters then return defaults, and setters
                // allocate the array on first write.
                if (info != null)
                {
                    //Describing the arrays used with nodes
                    if (HasCoordinates)
                    {
                        NodeX = new double[NodeCapacity];
                        NodeY = new double[NodeCapacity];
                    }
                    if (HasLengths)
                        NodeCosts = new double[NodeCapacity];
                    if (HasExtraNodeData)
                        ExtraNodeData = new object[NodeCapacity];
                    if (HasNodeTypes)
                        NodeFlags = new int[NodeCapacity];

                    //Describing the arrays used with links
                    if (HasExtraLinkData)
                        ExtraLinkData = new object[LinkCapacity];
                    if (HasLinkIndices)
                        LinkBits = new int[LinkCapacity];
                    if (HasLinkShapes)
                        LinkShapes = new PointD[LinkCapacity][];
                    if (HasLinkNames)
                        LinkNames = new char[LinkCapacity][];
                    if (HasBaseRoadTypes)
                        LinkRoadTypes = new BaseRoadType[LinkCapacity];

                    // The three attribute flags come straight from the storage info. Without
                    // storage info they are all false.
                    hasAttributeData = info.LinksHasSpeed;
                    hasFlags = info.LinksHasSubnetId;
                    hasExtraFlags = info.LinksHasTurnRestrictions;
                }
                else
                {
                    hasFlags = hasAttributeData = hasExtraFlags = false;
                    NodeCosts = null;
                    NodeFlags = null;
                    ExtraNodeData = null;
                    NodeX = null;
                    NodeY = null;
                    ExtraLinkData = null;
                    LinkNames = null;
                    LinkShapes = null;
                    LinkBits = null;
                    LinkRoadTypes = null;
                }

                CheckMemoryUsage(true);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }
        #endregion

        #region CHANGE LOG
        /// <summary>
        /// Gets the entries of the change log, or null when logging is off.
        /// </summary>
        public ChangeLogEntry[] ChangeLogEntries
        {
            get
            {
                rwLock.EnterReadLock();
                try
                {
                    // Returns a copy, so callers cannot change the log itself. Null means logging
                    // is off, not that the log is empty.
                    return changeLog == null ? null : changeLog.ToArray();
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Describes the change log, latest change first.
        /// </summary>
        public string DescribeChangeLog()
        {
            rwLock.EnterWriteLock(false);
            try
            {
                if (changeLog == null)
                    return StringTable.CachedString626();

                if (changeLog.Count == 0)
                    return StringTable.CachedString627();

                StringBuilder builder = new StringBuilder();

                // Walks from the end of the log, so the latest change is listed first. Each line
                // is the method name followed by its arguments, separated by a table string.
                for (int i = changeLog.Count - 1; i >= 0; i--)
                {
                    builder.Append(changeLog[i].Method);
                    builder.Append(StringTable.CachedString628());

                    // An entry without arguments writes just the name and the closing text.
                    int count = changeLog[i].MethodArguments == null ? 0 : changeLog[i].MethodArguments.Length;
                    for (int j = 0; j < count; j++)
                    {
                        builder.Append(changeLog[i].MethodArguments[j]);
                        if (j < count - 1)
                            builder.Append(StringTable.CachedString575());
                    }

                    builder.Append(StringTable.CachedString393() + Environment.NewLine);
                }

                return builder.ToString();
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Gets whether changes are logged.
        /// </summary>
        public bool IsLogging
        {
            get
            {
                return isLogging;
            }
        }

        /// <summary>
        /// Turns the change log on or off. Turning it off drops the logged changes.
        /// </summary>
        public void SetLogging(bool enabled)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                // Setters read isLogging before recording a change.
                isLogging = enabled;

                if (enabled)
                {
                    // Enabling logging keeps any entries already logged. Disabling it discards the
                    // whole log.
                    if (changeLog == null)
                        changeLog = new List<ChangeLogEntry>();
                }
                else
                {
                    if (changeLog != null)
                        changeLog.Clear();

                    changeLog = null;
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The undo entry names the same setter with the values read before the change. Replaying
        /// it therefore restores the earlier state. Nothing is stored unless logging is on.
        /// </summary>
        private void RecordChange(string method, object[] arguments, string undoMethod, object[] undoArguments)
        {
            if (isLogging)
            {
                ChangeLogEntry entry = new ChangeLogEntry();
                entry.MethodArguments = arguments;
                entry.Method = method;
                entry.UndoArguments = undoArguments;
                entry.UndoMethod = undoMethod;

                // The lock covers only the list append. The entry is built before the lock is
                // taken.
                rwLock.EnterWriteLock(false);
                try
                {
                    changeLog.Add(entry);
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Gets the number of logged changes.
        /// </summary>
        public int ChangeLogCount
        {
            get
            {
                rwLock.EnterReadLock();
                try
                {
                    return changeLog == null ? 0 : changeLog.Count;
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Undoes the last logged change.
        /// </summary>
        /// <returns>False if there was nothing to undo.</returns>
        public bool UndoLastChange()
        {
            rwLock.EnterWriteLock(false);
            try
            {
                if (changeLog == null || changeLog.Count == 0)
                    return false;

                // Logging is switched off while the undo call runs. Otherwise the setter being
                // invoked would log its own call as a new change. It is switched back on once the
                // undo succeeds.
                isLogging = false;

                ChangeLogEntry entry = changeLog[changeLog.Count - 1];
                // The entry is removed before its undo runs, so each change can be undone at most
                // once.
                changeLog.RemoveAt(changeLog.Count - 1);

                // The undo method is found by name on this type, so it must stay a public instance
                // method whose parameters match the logged undo arguments. Renaming a setter
                // breaks undo of any entries already logged under the old name.
                try
                {
                    GetType().InvokeMember(entry.UndoMethod, BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, this, entry.UndoArguments);
                }
                finally
                {
                    isLogging = true;
                }
                return true;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Undoes up to the given number of logged changes.
        /// </summary>
        /// <returns>Number of changes undone.</returns>
        public int UndoChanges(int count)
        {
            rwLock.EnterWriteLock(false);
            try
            {
                if (changeLog == null)
                    return 0;

                // The count is capped at the log size, so asking for more than were logged undoes
                // everything and returns the real number.
                count = Math.Min(count, changeLog.Count);

                for (int i = 0; i < count; i++)
                    UndoLastChange();

                return count;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Undoes all logged changes.
        /// </summary>
        /// <returns>Number of changes undone.</returns>
        public int UndoAllChanges()
        {
            rwLock.EnterWriteLock(false);
            try
            {
                if (changeLog == null)
                    return 0;

                // Undoes every entry, latest first, through the same path as UndoChanges.
                return UndoChanges(changeLog.Count);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }
        #endregion

        #region RANGE CHECKS
        private void CheckNodeIndex(int index)
        {
            // Valid node indexes run from 0 to NodeCount - 1. Deleted nodes keep their indexes and
            // still pass this check.
            if (index < 0 || index >= NodeCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString629() + index);
        }

        private void CheckNodeIndexes(int index1, int index2)
        {
            if (index1 < 0 || index1 >= NodeCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString629() + index1);

            if (index2 < 0 || index2 >= NodeCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString629() + index2);
        }

        private void CheckLinkIndex(int index)
        {
            // Valid link indexes run from 0 to LinkCount - 1, deleted links included.
            if (index < 0 || index >= LinkCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString630() + index);
        }

        private void CheckLinkIndexes(int index1, int index2)
        {
            if (index1 < 0 || index1 >= LinkCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString630() + index1);

            if (index2 < 0 || index2 >= LinkCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString630() + index2);
        }

        private void CheckNodeAndLinkIndex(int nodeIndex, int linkIndex)
        {
            if (nodeIndex < 0 || nodeIndex >= NodeCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString629() + nodeIndex);

            if (linkIndex < 0 || linkIndex >= LinkCount)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString630() + linkIndex);
        }
        #endregion

        #region GET & SET NODES METHODS
        /// <summary>
        /// Gets handles to the nodes, optionally only the active ones.
        /// </summary>
        public NetworkNode[] GetNodeHandles(bool activeOnly)
        {
            // When activeOnly is false, deleted nodes are included too.
            List<NetworkNode> nodes = new List<NetworkNode>();

            for (int i = 0; i < NodeCount; i++)
                if (!activeOnly || IsNodeActive(i))
                    nodes.Add(NetworkNode.Create(this, i));

            return nodes.ToArray();
        }

        /// <summary>
        /// Gets handles to all nodes.
        /// </summary>
        public NetworkNode[] GetAllNodeHandles()
        {
            return GetNodeHandles(false);
        }

        /// <summary>
        /// Checks the range only. A deleted node still counts as valid.
        /// </summary>
        public bool IsNodeIndexValid(int index)
        {
            return index >= 0 && index < NodeCount;
        }

        public bool IsNodeActive(int index)
        {
            // Only Normal and Edge nodes are active. An out-of-range index gives false rather than
            // an exception.
            return index >= 0 && index < NodeCount && (Nodes[index].NodeStatus == NodeState.Normal || Nodes[index].NodeStatus == NodeState.Edge);
        }

        /// <summary>
        /// Gets the state of the node.
        /// </summary>
        /// <param name="index">Id of the node</param>
        /// <returns>The state of node, NonExistant if the index is out of range.</returns>
        public NodeState GetNodeState(int index)
        {
            // Out-of-range indexes report NonExistant instead of throwing.
            if (index < 0 || index >= NodeCount)
                return NodeState.NonExistant;

            return Nodes[index].NodeStatus;
        }

        /// <summary>
        /// Sets the State of a node.
        /// </summary>
        /// <param name="index">Id of node</param>
        /// <param name="value">State of node</param>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Node index out of bounds.</exception>
        /// <exception cref="RenroRo.Shared.InvalidOperationRouteException">State cannot be <see cref="RenroRo.Network.NodeState.NonExistant"/>.</exception>
        public void SetNodeState(int index, NodeState value)
        {
            CheckNodeIndex(index);

            // NonExistant only describes an out-of-range index and can never be stored.
            if (value == NodeState.NonExistant)
                throw new InvalidOperationRouteException(StringTable.CachedString631());

            if (Nodes[index].NodeStatus != value)
            {
                NodeState oldState = Nodes[index].NodeStatus;

                // DeletedNodeCount moves only when the state crosses into or out of Deleted.
                // Switching between two live states leaves it unchanged.
                if (value == NodeState.Deleted)
                {
                    DeletedNodeCount++;
                }
                else if (oldState == NodeState.Deleted)
                {
                    DeletedNodeCount--;
                }

                Nodes[index].NodeStatus = value;

                // Deleting a node also clears its links. This happens after the new state is
                // stored.
                if (value == NodeState.Deleted)
                    ClearNodeLinksByIndex(index);

                // Bounds tracks only active nodes. A node is added when it becomes Normal or Edge,
                // and removed for any other state.
                if (bounds != null)
                {
                    if (IsNodeActive(index))
                    {
                        if (!bounds.ContainsNode(index))
                            bounds.AddNode(index);
                    }
                    else
                    {
                        bounds.RemoveNode(index);
                    }
                }

                // Setup for Undo
                if (isLogging)
                    RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, oldState });
            }
        }

        public double GetNodeWeight(int index)
        {
            // Without a weight array every node weighs 0. In that case the index is not checked at
            // all.
            if (NodeCosts == null)
                return 0d;

            CheckNodeIndex(index);
            return NodeCosts[index];
        }

        public void SetNodeWeight(int index, double value)
        {
            // A negative weight is rejected before the index is checked. Zero is allowed.
            if (value < 0d)
                throw new InvalidArgumentRouteException(StringTable.CachedString632());

            CheckNodeIndex(index);

            // The weight array is allocated on first write at NodeCapacity, so an index below
            // NodeCount always fits.
            if (NodeCosts == null)
                NodeCosts = new double[NodeCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, NodeCosts[index] });

            NodeCosts[index] = value;
        }

        public int GetNodeFlags(int index)
        {
            // Without a flag array every node has flags 0, and the index is not checked.
            if (NodeFlags == null)
                return 0;

            CheckNodeIndex(index);
            return NodeFlags[index];
        }

        public void SetNodeFlags(int index, int value)
        {
            CheckNodeIndex(index);

            if (NodeFlags == null)
                NodeFlags = new int[NodeCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, NodeFlags[index] });

            NodeFlags[index] = value;
        }

        public void SetNodeFlagBit(int index, int bit, bool value)
        {
            CheckNodeIndex(index);

            if (NodeFlags == null)
                NodeFlags = new int[NodeCapacity];

            if (value)
            {
                // The shift count is taken modulo 32 by C#, so bit 32 acts as bit 0.
                SetNodeFlags(index, NodeFlags[index] | 1 << bit);
                return;
            }

            // Clearing a bit on a node whose flags are already zero does nothing and logs nothing.
            // Setting a bit always goes through SetNodeFlags and is logged, even when the bit was
            // already set.
            if (NodeFlags[index] != 0)
                SetNodeFlags(index, NodeFlags[index] & ~(1 << bit));
        }

        /// <summary>
        /// Counts the active nodes that have the given flag bit set.
        /// </summary>
        public int CountNodesWithFlag(int bit)
        {
            // Only active nodes are counted. Without a flag array the result is 0.
            if (NodeFlags == null)
                return 0;

            int mask = 1 << bit;
            int count = 0;

            for (int i = 0; i < NodeCount; i++)
                if (IsNodeActive(i) && (NodeFlags[i] & mask) > 0)
                    count++;

            return count;
        }

        /// <summary>
        /// Gets the number of links connected to a node.
        /// </summary>
        public int GetNodeLinkCount(int index)
        {
            CheckNodeIndex(index);
            // Marker holds the link count, deleted links included.
            return Nodes[index].Marker;
        }

        /// <summary>
        /// Counts the active links connected to a node.
        /// </summary>
        public int CountActiveLinks(int index)
        {
            CheckNodeIndex(index);

            int count = 0;

            // Deleted links stay in the node's slots and are skipped here by their state.
            for (int i = 0; i < Nodes[index].Marker; i++)
                if (IsLinkActive(GetNodeLinkId(index, i)))
                    count++;

            return count;
        }

        /// <summary>
        /// Gets the ids of the links connected to a node.
        /// </summary>
        public int[] GetNodeLinkIds(int index)
        {
            CheckNodeIndex(index);

            int[] linkIds = new int[Nodes[index].Marker];

            for (int i = 0; i < Nodes[index].Marker; i++)
                linkIds[i] = GetNodeLinkId(index, i);

            return linkIds;
        }

        /// <summary>
        /// Gets the ids of the active links connected to a node, or null if there are none.
        /// </summary>
        public int[] GetActiveLinkIds(int index)
        {
            CheckNodeIndex(index);

            // Null rather than an empty array is returned when the node has no links, or when none
            // of them are active.
            if (Nodes[index].Marker == 0)
                return null;

            int count = 0;
            int linkId;
            int[] linkIds;

            for (int i = 0; i < Nodes[index].Marker; i++)
                if (IsLinkActive(GetNodeLinkId(index, i)))
                    count++;

            if (count == 0)
                return null;

            // The second pass fills an array sized by the first pass, so both passes must apply
            // the same active test.
            linkIds = new int[count];
            count = 0;

            for (int i = 0; i < Nodes[index].Marker; i++)
                if (IsLinkActive(linkId = GetNodeLinkId(index, i)))
                    linkIds[count++] = linkId;

            return linkIds;
        }

        /// <summary>
        /// Gets the id of a link connected to a node.
        /// </summary>
        /// <param name="nodeIndex">Id of node.</param>
        /// <param name="slot">Position of the link at the node.</param>
        /// <returns>Id of link.</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Node index or position out of bounds.</exception>
        public int GetNodeLinkId(int nodeIndex, int slot)
        {
            CheckNodeIndex(nodeIndex);

            if (slot < 0 || slot >= Nodes[nodeIndex].Marker)
                throw new ArgumentOutOfRangeRouteException(StringTable.CachedString633() + slot);

            // Slots 0, 1 and 2 live in Row, Column and Section. Slot 3 and beyond depend on
            // Marker, the node's link count. With exactly four links, Index is itself the fourth
            // link id. With more, Index is a start offset into AdjacencyPool. Example: Marker 6
            // and Index 40 put slot 3 at AdjacencyPool[40] and slot 5 at AdjacencyPool[42].
            if (slot < 3)

                switch (slot)
                {
                    case 1:
                        return Nodes[nodeIndex].Column;
                    case 0:
                        return Nodes[nodeIndex].Row;
                    default:
                        return Nodes[nodeIndex].Section;
                }
            else if (Nodes[nodeIndex].Marker > 4)
                return AdjacencyPool[Nodes[nodeIndex].Index + slot - 3];

            return Nodes[nodeIndex].Index;
        }

        public object GetNodeTag(int index)
        {
            CheckNodeIndex(index);

            // The index is checked before the absent array is handled, so an out-of-range index
            // throws even when no tags exist.
            if (ExtraNodeData == null)
                return null;

            return ExtraNodeData[index];
        }

        public void SetNodeTag(int index, object value)
        {
            CheckNodeIndex(index);

            if (ExtraNodeData == null)
                ExtraNodeData = new object[NodeCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, ExtraNodeData[index] });

            ExtraNodeData[index] = value;
        }

        public double GetNodeX(int index)
        {
            CheckNodeIndex(index);

            // Unlike weights and flags, a missing coordinate array throws instead of giving a
            // default.
            if (NodeX == null)
                throw new InvalidOperationRouteException(StringTable.CachedString634());

            return NodeX[index];
        }

        public void SetNodeX(int index, double value)
        {
            CheckNodeIndex(index);

            if (NodeX == null)
                NodeX = new double[NodeCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, NodeX[index] });

            // The value is stored before Bounds is told, so Bounds sees the new position.
            NodeX[index] = value;

            if (bounds != null)
                bounds.UpdateNode(index);
        }

        public double GetNodeY(int index)
        {
            CheckNodeIndex(index);

            if (NodeY == null)
                throw new InvalidOperationRouteException(StringTable.CachedString634());

            return NodeY[index];
        }

        public void SetNodeY(int index, double value)
        {
            CheckNodeIndex(index);

            if (NodeY == null)
                NodeY = new double[NodeCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, NodeY[index] });

            NodeY[index] = value;

            if (bounds != null)
                bounds.UpdateNode(index);
        }

        public void GetNodeCoordinates(int index, out double x, out double y)
        {
            CheckNodeIndex(index);

            // Only NodeX is checked for null and length. NodeY is read as if it were allocated
            // alongside it.
            if (NodeX == null || NodeX.Length <= index)
                throw new InvalidOperationRouteException(StringTable.CachedString634());

            x = NodeX[index];
            y = NodeY[index];
        }

        public void SetNodeCoordinates(int index, double x, double y)
        {
            CheckNodeIndex(index);

            if (NodeX == null)
                NodeX = new double[NodeCapacity];

            if (NodeY == null)
                NodeY = new double[NodeCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, x, y }, MethodBase.GetCurrentMethod().Name, new object[] { index, NodeX[index], NodeY[index] });

            NodeX[index] = x;
            NodeY[index] = y;

            if (bounds != null)
                bounds.UpdateNode(index);
        }

        /// <summary>
        /// Gets the node at the other end of a link connected to a node.
        /// </summary>
        /// <param name="nodeIndex">Id of node.</param>
        /// <param name="slot">Position of the link at the node.</param>
        /// <returns>Id of the other node.</returns>
        public int GetLinkOtherNode(int nodeIndex, int slot)
        {
            CheckNodeIndex(nodeIndex);

            int linkId = GetNodeLinkId(nodeIndex, slot);

            // If the node is not the link's FromNode, FromNode is taken as the other end. For a
            // link whose two ends are the same node, that node is returned.
            if (Links[linkId].FromNode == nodeIndex)
                return Links[linkId].ToNode;
            else
                return Links[linkId].FromNode;
        }

        /// <summary>
        /// Gets the neighbours of a node, or null if it has no links.
        /// </summary>
        public int[] GetNodeNeighbours(int index)
        {
            CheckNodeIndex(index);

            // Null rather than an empty array when the node has no links. Neighbours follow slot
            // order and may repeat when several links join the same pair of nodes.
            if (Nodes[index].Marker == 0)
                return null;

            int[] neighbours = new int[Nodes[index].Marker];

            for (int i = 0; i < Nodes[index].Marker; i++)
                neighbours[i] = GetLinkOtherNode(index, i);

            return neighbours;
        }

        /// <summary>
        /// Gets the bounding box of a set of nodes.
        /// </summary>
        public void GetNodesBounds(int[] nodeIds, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = maxX = maxY = 0d;

            // An empty graph gives all zeros and does not look at nodeIds.
            if (NodeCount == 0)
                return;

            if (NodeX == null || NodeY == null)
                throw new InvalidOperationRouteException(StringTable.CachedString634());

            if (nodeIds == null || nodeIds.Length == 0)
                throw new InvalidArgumentRouteException(StringTable.CachedString635());

            // Starts from the first id and widens the box with the rest. The ids are not checked
            // against NodeCount.
            minX = maxX = NodeX[nodeIds[0]];
            minY = maxY = NodeY[nodeIds[0]];

            for (int i = 1; i < nodeIds.Length; i++)
            {
                if (NodeX[nodeIds[i]] < minX)
                    minX = NodeX[nodeIds[i]];

                if (NodeX[nodeIds[i]] > maxX)
                    maxX = NodeX[nodeIds[i]];

                if (NodeY[nodeIds[i]] < minY)
                    minY = NodeY[nodeIds[i]];

                if (NodeY[nodeIds[i]] > maxY)
                    maxY = NodeY[nodeIds[i]];
            }
        }

        /// <summary>
        /// Gets the bounds of the map.
        /// </summary>
        public void GetMapBounds(out double minX, out double minY, out double maxX, out double maxY)
        {
            // Throws when the graph has no bounds object.
            if (bounds == null)
                throw new InvalidOperationRouteException(StringTable.CachedString636());

            minX = bounds.MinX;
            maxX = bounds.MaxX;
            minY = bounds.MinY;
            maxY = bounds.MaxY;
        }
        #endregion

        #region GET & SET LINKS METHODS
        /// <summary>
        /// Gets handles to the links, optionally only the active ones.
        /// </summary>
        public RouteLink[] GetLinkHandles(bool activeOnly)
        {
            List<RouteLink> links = new List<RouteLink>();

            for (int i = 0; i < LinkCount2; i++)
                if (!activeOnly || IsLinkActive(i))
                    links.Add(RouteLink.FromId(this, i));

            return links.ToArray();
        }

        /// <summary>
        /// Gets handles to all links.
        /// </summary>
        public RouteLink[] GetAllLinkHandles()
        {
            return GetLinkHandles(false);
        }

        /// <summary>
        /// Gets the ids of the links, optionally only the active ones.
        /// </summary>
        public int[] GetLinkIds(bool activeOnly)
        {
            List<int> linkIds = new List<int>();

            // When activeOnly is false, the ids of deleted links are included as well.
            for (int i = 0; i < LinkCount2; i++)
                if (!activeOnly || IsLinkActive(i))
                    linkIds.Add(i);

            return linkIds.ToArray();
        }

        /// <summary>
        /// Checks the range only. A deleted link still counts as valid.
        /// </summary>
        public bool IsLinkIndexValid(int index)
        {
            return index >= 0 && index < LinkCount;
        }

        /// <summary>
        /// Tests if two links share an end node.
        /// </summary>
        public bool AreLinksConnected(int index1, int index2)
        {
            // No index checks here. The links count as connected when any end of one equals any
            // end of the other, whatever their direction.
            return Links[index1].FromNode == Links[index2].FromNode || Links[index1].ToNode == Links[index2].FromNode || Links[index1].FromNode == Links[index2].ToNode || Links[index1].ToNode == Links[index2].ToNode;
        }

        /// <summary>
        /// Tests if a link can be travelled from one node to another.
        /// </summary>
        public bool IsLinkTraversable(int fromNode, int toNode)
        {
            CheckNodeIndexes(fromNode, toNode);
            return CanTraverseLink(fromNode, toNode, false);
        }

        /// <summary>
        /// Tests if a link can be travelled from one node to another.
        /// </summary>
        /// <param name="fromNode">Id of the start node</param>
        /// <param name="toNode">Id of the end node</param>
        /// <param name="ignoreDirection">Also accept one-way links in either direction.</param>
        public bool CanTraverseLink(int fromNode, int toNode, bool ignoreDirection)
        {
            CheckNodeIndexes(fromNode, toNode);

            // Only the target node has to be active. The start node's state is not tested.
            if (!IsNodeActive(toNode))
                return false;

            int linkId = FindLinkBetween(fromNode, toNode);

            if (linkId < 0)
                return false;

            LinkState state = Links[linkId].LinkStatus;

            if (state == LinkState.TwoWay)
                return true;

            // With ignoreDirection set, a one-way link passes in both directions.
            if (ignoreDirection)
            {
                if (state == LinkState.OneWayFromTo || state == LinkState.OneWayToFrom || state == LinkState.TwoWay)
                    return true;
            }

            // Direction follows the stored ends. OneWayFromTo allows travel from FromNode to
            // ToNode only, and OneWayToFrom allows only the reverse. Example: a link from node 3
            // to node 8 marked OneWayFromTo passes for 3 to 8 but not for 8 to 3. Any other state
            // gives false here.
            if (Links[linkId].ToNode == toNode)
                return state == LinkState.OneWayFromTo;
            else
                return state == LinkState.OneWayToFrom;
        }

        /// <summary>
        /// Tests if a link is in use (two-way or one-way).
        /// </summary>
        public bool IsLinkActive(int index)
        {
            CheckLinkIndex(index);

            LinkState state = Links[index].LinkStatus;

            // Deleted links and any other state count as inactive. Out-of-range indexes throw.
            return state == LinkState.TwoWay || state == LinkState.OneWayFromTo || state == LinkState.OneWayToFrom;
        }

        /// <summary>
        /// Tests if there exists a link between two nodes.
        /// </summary>
        /// <param name="index1">First node</param>
        /// <param name="index2">Second node</param>
        /// <returns>Link exists flag.</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Node index out of bounds.</exception>
        public bool AreNodesLinked(int index1, int index2)
        {
            CheckNodeIndexes(index1, index2);

            return FindLinkBetween(index1, index2) >= 0;
        }

        /// <summary>
        /// Gets the position of a link at a node. If the link can't be found -1 is returned.
        /// </summary>
        /// <param name="nodeIndex">Id of node.</param>
        /// <param name="linkId">Id of link.</param>
        /// <returns>Position of the link at the node</returns>
        public int GetLinkSlot(int nodeIndex, int linkId)
        {
            // There is no range check here. A link that is not attached to the node gives -1.
            if (Nodes[nodeIndex].Marker > 0)
            {
                if (Nodes[nodeIndex].Row == linkId)
                    return 0;
                else if (Nodes[nodeIndex].Marker > 1)
                {
                    if (Nodes[nodeIndex].Column == linkId)
                        return 1;
                    else if (Nodes[nodeIndex].Marker > 2)
                    {
                        if (Nodes[nodeIndex].Section == linkId)
                            return 2;
                        else if (Nodes[nodeIndex].Marker == 4)
                        {
                            if (Nodes[nodeIndex].Index == linkId)
                                return 3;
                        }
                        else if (Nodes[nodeIndex].Marker > 4)
                        {
                            // Scans the node's run in AdjacencyPool, which holds its links from
                            // slot 3 onward. Example: Index 40 and Marker 6 scan positions 40 to
                            // 42 and map a hit at 41 to slot 4.
                            for (int i = Nodes[nodeIndex].Index; i < Nodes[nodeIndex].Index + Nodes[nodeIndex].Marker - 3; i++)
                            {
                                if (AdjacencyPool[i] == linkId)
                                    return 3 + i - Nodes[nodeIndex].Index;
                            }
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets the node that two links hold in common.
        /// </summary>
        /// <param name="index1">First link to ask for.</param>
        /// <param name="index2">Second link to ask for.</param>
        /// <returns>Returns the node that both links hold in common. If they don't have anything in common, -1 is returned.</returns>
        public int GetSharedNode(int index1, int index2)
        {
            // When the links share both ends, the first link's FromNode is returned.
            if (Links[index1].FromNode == Links[index2].FromNode || Links[index1].FromNode == Links[index2].ToNode)
                return Links[index1].FromNode;
            else if (Links[index1].ToNode == Links[index2].FromNode || Links[index1].ToNode == Links[index2].ToNode)
                return Links[index1].ToNode;
            return -1;
        }

        /// <summary>
        /// Gets the id of the link between two nodes, or -1 if there is none.
        /// </summary>
        public int FindLinkBetween(int index1, int index2)
        {
            CheckNodeIndexes(index1, index2);

            int linkId = -1;

            // A node is never reported as linked to itself, and a node with no links gives -1.
            if (index1 != index2 && Nodes[index1].Marker > 0)
            {
                if (Links[Nodes[index1].Row].ToNode == index2 || Links[Nodes[index1].Row].FromNode == index2)
                    linkId = Nodes[index1].Row;

                if (Nodes[index1].Marker > 1)
                {
                    if (Links[Nodes[index1].Column].ToNode == index2 || Links[Nodes[index1].Column].FromNode == index2)
                        linkId = Nodes[index1].Column;

                    if (Nodes[index1].Marker > 2)
                    {
                        if (Links[Nodes[index1].Section].ToNode == index2 || Links[Nodes[index1].Section].FromNode == index2)
                            linkId = Nodes[index1].Section;

                        if (Nodes[index1].Marker == 4)
                        {
                            if (Links[Nodes[index1].Index].ToNode == index2 || Links[Nodes[index1].Index].FromNode == index2)
                                linkId = Nodes[index1].Index;
                        }
                        else if (Nodes[index1].Marker > 4)
                        {
                            // Any link with either end at the second node counts, whatever its
                            // direction or state. Later matches overwrite earlier ones, so when
                            // several links join the two nodes the one in the highest slot is
                            // returned.
                            for (int i = Nodes[index1].Index; i < Nodes[index1].Index + Nodes[index1].Marker - 3; i++)
                            {
                                if (Links[AdjacencyPool[i]].FromNode == index2 || Links[AdjacencyPool[i]].ToNode == index2)
                                    linkId = AdjacencyPool[i];
                            }
                        }
                    }
                }
            }

            return linkId;
        }

        /// <summary>
        /// Gets the end nodes of a link in the given direction, and the far node of the previous link.
        /// </summary>
        /// <param name="previousLink">Id of the previous link</param>
        /// <param name="link">Id of link</param>
        /// <param name="forward">Direction of link</param>
        /// <param name="otherNode">Returns the node of the previous link that is not the start node.</param>
        /// <param name="startNode">Returns the start node of the link.</param>
        /// <param name="endNode">Returns the end node of the link.</param>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        public void GetLinkEnds(int previousLink, int link, bool forward, out int otherNode, out int startNode, out int endNode)
        {
            CheckLinkIndexes(previousLink, link);

            if (forward)
            {
                startNode = Links[link].FromNode;
                endNode = Links[link].ToNode;
            }
            else
            {
                startNode = Links[link].ToNode;
                endNode = Links[link].FromNode;
            }

            // The previous link's end that is not the start node is taken. If the previous link
            // does not touch the start node, its FromNode is returned.
            otherNode = Links[previousLink].FromNode == startNode ? Links[previousLink].ToNode : Links[previousLink].FromNode;
        }

        /// <summary>
        /// Gets the nodes along two adjacent links.
        /// </summary>
        /// <param name="index1">Id of first link</param>
        /// <param name="index2">Id of second link</param>
        /// <param name="startNode">Returns the node of the first link that is not shared.</param>
        /// <param name="commonNode">Returns the common node of both links.</param>
        /// <param name="endNode">Returns the node of the second link that is not shared.</param>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        /// <exception cref="RenroRo.Shared.InvalidOperationRouteException">Links do not intersect.</exception>
        public void GetAdjacentLinkEnds(int index1, int index2, out int startNode, out int commonNode, out int endNode)
        {
            CheckLinkIndexes(index1, index2);

            // The first link's ToNode is tried as the shared node before its FromNode. Links that
            // share both ends therefore report ToNode as common.
            if (Links[index1].ToNode == Links[index2].ToNode || Links[index1].ToNode == Links[index2].FromNode)
            {
                startNode = Links[index1].FromNode;
                commonNode = Links[index1].ToNode;
                endNode = commonNode == Links[index2].FromNode ? Links[index2].ToNode : Links[index2].FromNode;
                return;
            }

            if (Links[index1].FromNode == Links[index2].ToNode || Links[index1].FromNode == Links[index2].FromNode)
            {
                startNode = Links[index1].ToNode;
                commonNode = Links[index1].FromNode;
                endNode = commonNode == Links[index2].FromNode ? Links[index2].ToNode : Links[index2].FromNode;
                return;
            }

            // Throws when the two links have no end in common.
            throw new InvalidOperationRouteException(StringTable.CachedString637() + index1 + StringTable.CachedString638() + index2 + StringTable.CachedString639());
        }

        /// <summary>
        /// Tests if a link connects two nodes.
        /// </summary>
        /// <param name="index1">First node to ask for.</param>
        /// <param name="index2">Second node to ask for.</param>
        /// <returns>True if a link of the first node ends at the second node.</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Node index out of bounds.</exception>
        public bool AreNodesAdjacent(int index1, int index2)
        {
            CheckNodeIndexes(index1, index2);

            // Unlike FindLinkBetween, this accepts the same node twice. It then returns true when
            // the node has a link ending at itself.
            for (int i = 0; i < Nodes[index1].Marker; i++)
            {
                int linkId = GetNodeLinkId(index1, i);

                if (Links[linkId].FromNode == index2 || Links[linkId].ToNode == index2)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the state of the link.
        /// </summary>
        /// <param name="index">Id of link.</param>
        /// <returns>State of this link.</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        public LinkState GetLinkState(int index)
        {
            CheckLinkIndex(index);

            if (index < 0 || index >= LinkCount)
                return LinkState.NonExistant;
            else
                return Links[index].LinkStatus;
        }

        /// <summary>
        /// Sets the state of a link.
        /// </summary>
        /// <param name="index">Id of link</param>
        /// <param name="value">State of link</param>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index out of bounds.</exception>
        /// <exception cref="RenroRo.Shared.InvalidOperationRouteException">State cannot be <see cref="RenroRo.Network.LinkState.NonExistant"/>.</exception>
        /// <exception cref="RenroRo.Shared.InvalidOperationRouteException">Link cannot be restored while an end node is deleted.</exception>
        public void SetLinkState(int index, LinkState value)
        {
            CheckLinkIndex(index);

            if (value == LinkState.NonExistant)
                throw new InvalidOperationRouteException(StringTable.CachedString640());

            if (Links[index].LinkStatus != value)
            {
                // A link can be set to a live state only while neither end node is deleted.
                if (value != LinkState.Deleted)
                {
                    // Test if adding link with deleted endpoints
                    if (Nodes[Links[index].FromNode].NodeStatus == NodeState.Deleted || Nodes[Links[index].ToNode].NodeStatus == NodeState.Deleted)
                        throw new InvalidOperationRouteException(StringTable.CachedString641());
                }

                // Setup for Undo
                if (isLogging)
                    RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, Links[index].LinkStatus });

                // Keeps DeletedLinkCount in step when a link enters or leaves the Deleted state.
                if (value == LinkState.Deleted)
                    DeletedLinkCount++;
                else if (Links[index].LinkStatus == LinkState.Deleted)
                    DeletedLinkCount--;

                // Any state change marks cached data as stale.
                cacheValid = false;

                // Set new state
                Links[index].LinkStatus = value;
            }
        }

        /// <summary>
        /// Calculates the travel time along this link, considering only the link itself.
        /// </summary>
        /// <param name="index">Id of the link</param>
        /// <returns>Returns the travel time for the link in seconds.</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        /// <exception cref="RenroRo.Shared.InvalidOperationRouteException">The link has no speed.</exception>
        public double GetLinkTravelTime(int index)
        {
            CheckLinkIndex(index);

            ushort speed = GetSpeedLimit(index);
            // A zero speed is rejected before it can be used as a divisor.
            if (speed == 0)
                throw new InvalidOperationRouteException(StringTable.CachedString642());

            // The stored speed is converted to metres per second and the length to metres, so the
            // result is in seconds. Example: a 1000 m link at a speed converting to 25 m/s gives
            // 40 s.
            double speedMetersPerSec = calculator.ConvertSpeed(speed, calculator.GetSpeedUnit(), SpeedUnit.MetersPerSecond);

            return calculator.ConvertDistance(GetLinkLength(index), calculator.GetDistanceUnit(), Unit.Meter) / speedMetersPerSec;
        }

        /// <summary>
        /// Gets the length of the link.
        /// </summary>
        /// <param name="index">Id of link</param>
        /// <returns>Returns the length of the link.</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index out of bounds.</exception>
        public double GetLinkLength(int index)
        {
            CheckLinkIndex(index);
            return Links[index].Length;
        }

        /// <summary>
        /// Sets the length of a link.
        /// </summary>
        /// <param name="index">Id of link.</param>
        /// <param name="value">Length of this link.</param>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        /// <exception cref="RenroRo.Shared.InvalidArgumentRouteException">The length of a link cannot be less than or equal to zero.</exception>
        public void SetLinkLength(int index, double value)
        {
            CheckLinkIndex(index);

            // Lengths must be strictly positive.
            if (value <= 0d)
                throw new InvalidArgumentRouteException(StringTable.CachedString643());

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, Links[index].Length });

            Links[index].Length = value;
        }

        /// <summary>
        /// Returns the road type for a specific link.
        /// </summary>
        /// <param name="index">Id of link.</param>
        /// <returns>The road type</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        public BaseRoadType GetRoadType(int index)
        {
            CheckLinkIndex(index);

            // Links read as Unknown when no road type array exists.
            if (LinkRoadTypes == null)
                return BaseRoadType.Unknown;

            return LinkRoadTypes[index];
        }

        /// <summary>
        /// Counts the links of a road type.
        /// </summary>
        /// <param name="type">Road type whose occurance to test for.</param>
        /// <returns>Number of links classified as this road type.</returns>
        public int CountRoadType(BaseRoadType type)
        {
            if (LinkRoadTypes == null || LinkRoadTypes.Length == 0)
                return 0;

            int count = 0;

            // Counts over all links up to LinkCount, deleted ones included.
            for (int i = 0; i < LinkCount; i++)
                if (LinkRoadTypes[i] == type)
                    count++;

            return count;
        }

        /// <summary>
        /// Returns the distribution of road types of the links.
        /// </summary>
        /// <returns>Distribution of road types</returns>
        public int[] CountRoadTypes()
        {
            if (LinkRoadTypes == null || LinkRoadTypes.Length == 0)
                return null;

            // There is one bucket per road type value, so every BaseRoadType value stored must be
            // below 24. Deleted links are counted too.
            int[] distribution = new int[24];

            for (int i = 0; i < LinkCount; i++)
                distribution[(int)LinkRoadTypes[i]]++;

            return distribution;
        }

        /// <summary>
        /// Sets the road type for a specific link
        /// </summary>
        /// <param name="index">Id of link</param>
        /// <param name="value">Road type</param>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        public void SetRoadType(int index, BaseRoadType value)
        {
            CheckLinkIndex(index);

            // Optimization
            if (value == BaseRoadType.Unknown && LinkRoadTypes == null)
                return;

            // Create Array if necessary
            if (LinkRoadTypes == null)
                LinkRoadTypes = new BaseRoadType[LinkCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, LinkRoadTypes[index] });

            // Set road type
            LinkRoadTypes[index] = value;
        }

        /// <summary>
        /// Gets the subnet bits of a link
        /// </summary>
        /// <param name="index">Id of link</param>
        /// <returns>The subnet bits of the link</returns>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        public int GetLinkSubnet(int index)
        {
            CheckLinkIndex(index);

            // Links have subnet bits 0 when no subnet array exists.
            if (LinkBits == null)
                return 0;

            return LinkBits[index];
        }

        /// <summary>
        /// Tests if a bit of the link's subnet bits is set.
        /// </summary>
        public bool HasTurnRestriction(int index, int bit)
        {
            CheckLinkIndex(index);

            // Without a subnet array no bit is set.
            if (LinkBits == null)
                return false;

            return (LinkBits[index] & 1 << bit) != 0;
        }

        /// <summary>
        /// Sets the subnet bits for a link
        /// </summary>
        /// <param name="index">Id of link</param>
        /// <param name="value">Subnet bits</param>
        /// <exception cref="RenroRo.Shared.ArgumentOutOfRangeRouteException">Link index is out of bounds.</exception>
        public void SetLinkSubnet(int index, int value)
        {
            CheckLinkIndex(index);

            // Create Array if necessary
            if (LinkBits == null)
                LinkBits = new int[LinkCapacity];

            // Setup for Undo
            if (isLogging)
                RecordChange(MethodBase.GetCurrentMethod().Name, new object[] { index, value }, MethodBase.GetCurrentMethod().Name, new object[] { index, LinkBits[index] });

            LinkBits[index] = value;
        }
        #endregion
    }
}
