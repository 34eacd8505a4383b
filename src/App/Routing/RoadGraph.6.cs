using Routing;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using RenroRo.Network;
using RenroRo.Shared;
using RenroRo.Tasks;

namespace App.Routing
{
    internal sealed partial class RoadGraph : IProgressProducer, IReadWriteLocker
    {
        /// <summary>
        /// Loads every cell whose rectangle lies within distance e of point (a, b), with g forcing
        /// a reload of cells already loaded. The result is true only if at least one cell actually
        /// merged data, not merely when a cell is near.
        /// </summary>
        public bool HasCellNear(double a, double b, double e, bool g) {
            bool anyLoaded = false;
            // Generation is raised for the whole call and lowered in finally, so it counts calls
            // still in progress.
            Interlocked.Increment(ref this.Generation);
            this.rwLock.EnterReadLock();
            try {
                // halfWidth and halfHeight give the half-width and half-height of the search box
                // around the point. The box is clipped to the network bounds so both corners map to
                // valid cell indices.
                this.calculator.GetScalesAt(a, b, out double halfWidth, out double halfHeight);
                double minX = a - halfWidth;
                double minY = b - halfHeight;
                double maxX = a + halfWidth;
                double maxY = b + halfHeight;
                if (minX < this.bounds.MinX) {
                    minX = this.bounds.MinX;
                }
                if (minX > this.bounds.MaxX) {
                    minX = this.bounds.MaxX;
                }
                if (minY < this.bounds.MinY) {
                    minY = this.bounds.MinY;
                }
                if (minY > this.bounds.MaxY) {
                    minY = this.bounds.MaxY;
                }
                if (maxX < this.bounds.MinX) {
                    maxX = this.bounds.MinX;
                }
                if (maxX > this.bounds.MaxX) {
                    maxX = this.bounds.MaxX;
                }
                if (maxY < this.bounds.MinY) {
                    maxY = this.bounds.MinY;
                }
                if (maxY > this.bounds.MaxY) {
                    maxY = this.bounds.MaxY;
                }
                this.FindCellIndex(minX, minY, out int firstColumn, out int firstRow);
                this.FindCellIndex(maxX, maxY, out int lastColumn, out int lastRow);
                for (int column = firstColumn; column <= lastColumn; column++) {
                    for (int row = firstRow; row <= lastRow; row++) {
                        // Clamps the point into the cell rectangle to find the cell's nearest
                        // point. For a cell spanning X 10 to 20 and Y 0 to 5, point (25, 3) gives
                        // (20, 3) at a planar distance of 5. A point inside the cell gives
                        // distance 0 without calling the calculator.
                        double nearestX;
                        if (this.loaderCells[column, row].XMax < a) {
                            nearestX = this.loaderCells[column, row].XMax;
                        } else {
                            nearestX = ((this.loaderCells[column, row].XMin <= a) ? a : this.loaderCells[column, row].XMin);
                        }
                        double nearestY;
                        if (this.loaderCells[column, row].YMax < b) {
                            nearestY = this.loaderCells[column, row].YMax;
                        } else {
                            nearestY = ((this.loaderCells[column, row].YMin <= b) ? b : this.loaderCells[column, row].YMin);
                        }
                        double distance = (nearestX == a && nearestY == b) ? 0.0 : this.calculator.GetPlanarDistance(a, b, nearestX, nearestY);
                        if (distance <= e && this.LoadCell(column, row, g)) {
                            anyLoaded = true;
                        }
                    }
                }
            } finally {
                this.rwLock.ExitReadLock();
                Interlocked.Decrement(ref this.Generation);
            }
            return anyLoaded;
        }
        /// <summary>
        /// Loads every cell overlapping the rectangle from (a, b) to (e, g), clipped to the network
        /// bounds. i forces a reload of cells already loaded.
        /// </summary>
        public bool LoadRegion(double a, double b, double e, double g, bool i) {
            bool anyLoaded = false;
            Interlocked.Increment(ref this.Generation);
            this.rwLock.EnterReadLock();
            try {
                a = Math.Max(a, this.bounds.MinX);
                b = Math.Max(b, this.bounds.MinY);
                e = Math.Min(e, this.bounds.MaxX);
                g = Math.Min(g, this.bounds.MaxY);
                this.FindCellIndex(a, b, out int firstColumn, out int firstRow);
                this.FindCellIndex(e, g, out int lastColumn, out int lastRow);
                for (int column = firstColumn; column <= lastColumn; column++) {
                    for (int row = firstRow; row <= lastRow; row++) {
                        if (this.LoadCell(column, row, i)) {
                            anyLoaded = true;
                        }
                    }
                }
            } finally {
                this.rwLock.ExitReadLock();
                Interlocked.Decrement(ref this.Generation);
            }
            return anyLoaded;
        }
        public bool LoadCellAt(double a, double b, bool e) {
            bool result;
            // A point outside the bounds returns false without touching the cell table; points on
            // the edges count as inside. Locking is left to LoadCell.
            if (a < this.bounds.MinX || a > this.bounds.MaxX || b < this.bounds.MinY || b > this.bounds.MaxY) {
                result = false;
            } else {
                this.FindCellIndex(a, b, out int column, out int row);
                result = this.LoadCell(column, row, e);
            }
            return result;
        }
        /// <summary>
        /// Returns true only when the cell's file was found and merged. A cell marked empty is
        /// never tried again, and an already loaded cell is skipped unless e is true.
        /// </summary>
        public bool LoadCell(int a, int b, bool e) {
            bool result;
            Interlocked.Increment(ref this.Generation);
            this.rwLock.EnterReadLock();
            try {
                if (this.loaderCells == null || this.loaderSettings == null) {
                    throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry740());
                }
                if (this.loaderCells[a, b].IsEmpty) {
                    result = false;
                } else {
                    if (this.loaderCells[a, b].IsLoaded && !e) {
                        result = false;
                    } else {
                        // The cell is marked loaded before the file check, so a cell whose file is
                        // missing is not looked up on later calls. It is also marked empty.
                        this.loaderCells[a, b].IsLoaded = true;
                        string cellFile = this.loaderSettings.DataDirectory + this.loaderCells[a, b].Name + StringTable.CachedString451();
                        if (!File.Exists(cellFile)) {
                            this.loaderCells[a, b].IsEmpty = true;
                            result = false;
                        } else {
                            // The cell is opened as a separate graph with the same filters and
                            // skip list and no progress reporter, then merged into this one.
                            RoadGraph graph = new RoadGraph(this.loaderSettings.DataDirectory, this.loaderCells[a, b].Name, this.nodeFilter, this.linkFilter, null, this.columnKinds);
                            this.Merge(graph);
                            result = true;
                        }
                    }
                }
            } finally {
                this.rwLock.ExitReadLock();
                Interlocked.Decrement(ref this.Generation);
            }
            return result;
        }
        /// <summary>
        /// True when the kind is listed in columnKinds, and LoadStorage treats a listed section as
        /// one to skip. A null or empty list skips nothing.
        /// </summary>
        private bool IsSectionLoaded(ColumnKind a) {
            bool result;
            if (this.columnKinds == null || this.columnKinds.Count == 0) {
                result = false;
            } else {
                for (int i = 0; i < this.columnKinds.Count; i++) {
                    if (a == this.columnKinds[i]) {
                        result = true;
                        return result;
                    }
                }
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Loads the network stored in directory a under base name b, replacing everything held
        /// now. Progress always ends with 1.0 and the finished flag, even when loading throws.
        /// </summary>
        public StorageInfo LoadStorage(string a, string b) {
            BinaryReader binaryReader = null;
            StorageInfo result;
            this.rwLock.EnterWriteLock(false);
            try {
                if (this.progressReporter != null) {
                    this.progressReporter.RaiseEvent(this, StringTable.GetEntry741(), 0.0, false, null);
                }
                if (!a.EndsWith(StringTable.GetEntry736())) {
                    a += StringTable.GetEntry736();
                }
                string basePath = a + b;
                // Old data is dropped before anything new is read.
                this.Clear();
                this.routeSnapshot = new CharArrayTable();
                this.storageInfo = this.LoadStorageInfo(basePath + StringTable.CachedString451());
                this.calculator = new DistanceCalculator(this.storageInfo);
                // In divided mode only the road types and the cell table are read here. Node and
                // link data arrive cell by cell through LoadCell.
                if (this.loaderSettings != null && this.loaderSettings.IsDivided) {
                    this.Initialize(this.calculator, new Bounds(this, this.calculator, this.storageInfo.XMin, this.storageInfo.YMin, this.storageInfo.XMax, this.storageInfo.YMax), this.storageInfo);
                    ColumnDescriptor descriptor = this.FindStorageEntry(ColumnKind.Dynamics);
                    if (descriptor.ReadPropertyFlag(this.storageInfo)) {
                        this.ReadSectionFile(ColumnKind.Dynamics, basePath + descriptor.Label);
                    }
                    this.loaderCells = this.BuildLoaderCells();
                } else {
                    // A shared file holds the sections back to back in descriptor order, so every
                    // enabled section must be either parsed or skipped to keep the stream position
                    // right.
                    if (this.compactFile) {
                        binaryReader = new BinaryReader(File.Open(basePath + StringTable.GetEntry738(), FileMode.Open, FileAccess.Read));
                    }
                    for (int i = 0; i < this.columnDescriptors.Length; i++) {
                        ColumnDescriptor column = this.columnDescriptors[i];
                        // Columns without a property name are always taken. The rest are taken
                        // only when the storage info flags them present.
                        if (column.PropertyName == null || column.ReadPropertyFlag(this.storageInfo)) {
                            if (column.Stage == ColumnKind.TrajsSubStore) {
                                if (this.GetSaveStartedHandler() != null) {
                                    this.ExtraNodeData = this.GetSaveStartedHandler()(a, b);
                                    // The arrays from the handlers are resized to the current
                                    // capacities, so the node and link lists must come before
                                    // these sub-stores in descriptor order.
                                    Array.Resize<object>(ref this.ExtraNodeData, this.NodeCapacity);
                                }
                            } else if (column.Stage == ColumnKind.TurnRestrictionsSubStore) {
                                if (this.GetValidationHandler() != null) {
                                    this.ExtraLinkData = this.GetValidationHandler()(a, b);
                                    Array.Resize<object>(ref this.ExtraLinkData, this.LinkCapacity);
                                }
                            } else if (this.compactFile && column.Enabled) {
                                if (this.IsSectionLoaded(column.Stage)) {
                                    this.ReadSection(column.Stage, binaryReader);
                                } else {
                                    this.ParseSection(column.Stage, binaryReader);
                                }
                            } else if (!this.IsSectionLoaded(column.Stage)) {
                                this.ReadSectionFile(column.Stage, basePath + column.Label);
                            }
                        }
                        if (this.progressReporter != null) {
                            // Progress is the share of descriptors handled; after 3 of 13 it
                            // reports about 0.23.
                            this.progressReporter.RaiseEvent(this, StringTable.GetEntry741(), (double)(i + 1) / this.columnDescriptors.Length, false, null);
                        }
                    }
                    // Without node coordinates there are no bounds, and Extent then reports an
                    // all-zero rectangle.
                    if (this.storageInfo.NodesHasCoord) {
                        this.bounds = new Bounds(this, this.calculator, this.storageInfo.XMin, this.storageInfo.YMin, this.storageInfo.XMax, this.storageInfo.YMax);
                    } else {
                        this.bounds = null;
                    }
                }
                if (this.autoIndex) {
                    this.ValidateIntegrity();
                }
                // A freshly loaded network counts as unchanged.
                this.changeCount = 0;
                this.CheckMemoryUsage(true);
                this.lastModified = DateTime.Now;
                result = this.storageInfo;
            } finally {
                if (this.progressReporter != null) {
                    this.progressReporter.RaiseEvent(this, StringTable.GetEntry741(), 1.0, true, null);
                }
                if (binaryReader != null) {
                    binaryReader.Close();
                }
                this.rwLock.ExitWriteLock();
            }
            return result;
        }
        public static RoadGraph Open(string a, string b) {
            return RoadGraph.Open(a, b, null, null, null);
        }

        public static RoadGraph Open(string a, string b, IRouteProgress e) {
            return RoadGraph.Open(a, b, null, null, e);
        }


        public static RoadGraph Open(string a, string b, FetchHandler e, LinkFilter g) {
            return RoadGraph.Open(a, b, e, g, null);
        }

        /// <summary>
        /// The directory gets the same trailing separator that LoadStorage appends, so callers may
        /// pass it with or without one.
        /// </summary>
        public static RoadGraph Open(string a, string b, FetchHandler e, LinkFilter g, IRouteProgress i) {
            if (!a.EndsWith(StringTable.GetEntry736())) {
                a += StringTable.GetEntry736();
            }
            return new RoadGraph(a, b, e, g, i);
        }



        /// <summary>
        /// Skips one section in a shared stream without keeping its data. Each case must advance
        /// the stream by the same number of bytes the matching ParseSection case reads.
        /// </summary>
        public void ReadSection(ColumnKind a, BinaryReader b) {
            this.rwLock.EnterWriteLock(false);
            try {
                if (this.changeLog != null) {
                    this.changeLog.Clear();
                }
                switch (a) {
                    case ColumnKind.YList:
                        this.SkipArray<double>(b);
                        break;
                    case ColumnKind.XList:
                        this.SkipArray<double>(b);
                        break;
                    case ColumnKind.NodeIdList:
                        this.SkipArray<int>(b);
                        break;
                    case ColumnKind.LinkIdList:
                        this.SkipArray<int>(b);
                        break;
                    case ColumnKind.LengthList:
                        this.SkipArray<double>(b);
                        break;
                    case ColumnKind.NodeList:
                        this.SkipArray<NodeRecord>(b);
                        break;
                    case ColumnKind.LinkList:
                        this.SkipArray<LinkRecord>(b);
                        break;
                    case ColumnKind.FirstLinkChainId:
                        this.SkipArray<int>(b);
                        break;
                    case ColumnKind.BaseRoadTypes:
                        this.SkipArray<byte>(b);
                        break;
                    // The two sub-stores are supplied by handlers in LoadStorage and never pass
                    // through section reading.
                    case ColumnKind.TrajsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry742());
                    case ColumnKind.TurnRestrictionsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry742());
                    case ColumnKind.Geometries:
                        this.SkipNodeLinks(b);
                        break;
                    case ColumnKind.RoadNames:
                        this.SkipLinkNames(b);
                        break;
                    default:
                        throw new InvalidArgumentRouteException(StringTable.GetEntry743() + a.ToString());
                    // Dynamics reads nothing here, so the stream is not moved.
                    case ColumnKind.Dynamics:
                        break;
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Replaces the in-memory data of one section with what b holds. Any recorded changes are
        /// dropped first, and the memory check in finally runs even when parsing throws.
        /// </summary>
        public void ParseSection(ColumnKind a, BinaryReader b) {
            this.rwLock.EnterWriteLock(false);
            try {
                if (this.changeLog != null) {
                    this.changeLog.Clear();
                }
                switch (a) {
                    // YList fills NodeX and XList fills NodeY. WriteSection uses the same pairing,
                    // and both must change together or coordinates come back swapped.
                    case ColumnKind.YList:
                        this.NodeX = this.ReadArray<double>(b);
                        break;
                    case ColumnKind.XList:
                        this.NodeY = this.ReadArray<double>(b);
                        break;
                    case ColumnKind.NodeIdList:
                        this.NodeFlags = this.ReadArray<int>(b);
                        break;
                    case ColumnKind.LengthList:
                        this.NodeCosts = this.ReadArray<double>(b);
                        break;
                    case ColumnKind.TrajsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry744());
                    case ColumnKind.NodeList:
                        // Deleted nodes stay in the array and are only counted, so NodeCount
                        // includes them.
                        this.Nodes = this.ReadArrayWithCount<NodeRecord>(b, out this.NodeCount);
                        this.DeletedNodeCount = 0;
                        for (int i = 0; i < this.NodeCount; i++) {
                            if (this.Nodes[i].NodeStatus == NodeState.Deleted) {
                                this.DeletedNodeCount++;
                            }
                        }
                        // Capacity includes the 10000 spare slots added by ReadArrayWithCount.
                        this.NodeCapacity = this.Nodes.Length;
                        break;
                    case ColumnKind.LinkIdList:
                        this.AdjacencyPool = this.ReadArrayWithCount<int>(b, out this.adjacencyPoolLength);
                        break;
                    case ColumnKind.LinkList:
                        // The three flags become true when any link, deleted ones included, has a
                        // non-zero value in the matching field.
                        this.Links = this.ReadArrayWithCount<LinkRecord>(b, out this.LinkCount);
                        this.DeletedLinkCount = 0;
                        this.hasAttributeData = false;
                        this.hasFlags = false;
                        this.hasExtraFlags = false;
                        for (int j = 0; j < this.LinkCount; j++) {
                            if (this.Links[j].LinkStatus == LinkState.Deleted) {
                                this.DeletedLinkCount++;
                            }
                            if (this.Links[j].Flags > 0) {
                                this.hasAttributeData = true;
                            }
                            if (this.Links[j].Lanes > 0) {
                                this.hasFlags = true;
                            }
                            if (this.Links[j].Priority != 0) {
                                this.hasExtraFlags = true;
                            }
                        }
                        this.LinkCapacity = this.Links.Length;
                        // The cached weight statistics belong to the previous link list, so they
                        // are invalidated before being rebuilt.
                        this.cacheValid = false;
                        if (this.hasAttributeData) {
                            this.ComputeLinkWeights();
                        }
                        break;
                    case ColumnKind.FirstLinkChainId:
                        this.LinkBits = this.ReadArray<int>(b);
                        break;
                    case ColumnKind.BaseRoadTypes: {
                        byte[] roadTypeBytes = this.ReadArray<byte>(b);
                        this.LinkRoadTypes = new BaseRoadType[roadTypeBytes.Length];
                        for (int k = 0; k < roadTypeBytes.Length; k++) {
                            this.LinkRoadTypes[k] = (BaseRoadType)roadTypeBytes[k];
                        }
                        break;
                    }
                    case ColumnKind.TurnRestrictionsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry745());
                    case ColumnKind.Geometries:
                        this.ReadLinkShapes(b);
                        break;
                    case ColumnKind.RoadNames:
                        this.ReadLinkNames(b);
                        break;
                    case ColumnKind.Dynamics:
                        this.roadTypes = this.ReadRoadTypes(b.BaseStream);
                        break;
                    default:
                        throw new InvalidArgumentRouteException(StringTable.GetEntry743() + a.ToString());
                }
            } finally {
                this.CheckMemoryUsage(true);
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// ParseSection enters the write lock again while this call holds it, so rwLock must allow
        /// the same thread to take it recursively.
        /// </summary>
        public void ReadSectionFile(ColumnKind a, string b) {
            this.rwLock.EnterWriteLock(false);
            try {
                using (FileStream fileStream = new FileStream(b, FileMode.Open, FileAccess.Read)) {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream)) {
                        this.ParseSection(a, binaryReader);
                    }
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }

        private void ReadSectionFrom(ColumnKind a, string b, BinaryReader e) {
            this.rwLock.EnterWriteLock(false);
            try {
                if (e != null) {
                    this.ParseSection(a, e);
                } else {
                    this.ReadSectionFile(a, b);
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Must consume exactly what WriteArray wrote, the Int32 count and count times
        /// Marshal.SizeOf(T) bytes, or every later section in a shared file is read from the wrong
        /// offset.
        /// </summary>
        private void SkipArray<T>(BinaryReader a) where T : struct {
            int count = a.ReadInt32();
            int elementSize = Marshal.SizeOf(typeof(T));
            a.BaseStream.Seek(count * elementSize, SeekOrigin.Current);
        }
        private T[] ReadArray<T>(BinaryReader a) where T : struct {
            return this.ReadArrayWithCount<T>(a, out _);
        }
        /// <summary>
        /// Reads the layout WriteArray produces: an Int32 element count followed by count raw
        /// structs of Marshal.SizeOf(T) bytes each. The result is count plus 10000 elements long,
        /// and b reports how many were filled; for the node and link lists that length becomes the
        /// capacity.
        /// </summary>
        private T[] ReadArrayWithCount<T>(BinaryReader a, out int b) where T : struct {
            GCHandle gchandle = default(GCHandle);
            try {
                b = 0;
                // Define and instantiate current size of T
                int sizeT = Marshal.SizeOf(typeof(T));
                //读取我们要使用的Array的数目，当我们写入的时候，先是写入数目然后是结构体
                int count = a.ReadInt32();

                //我们使用一个缓冲数组，有那么些成员，当最后一次读的时候，大小自动调整
                int chunkLength = 100000;
                // Bytes arrive in chunks of at most 100000 elements. With 250000 doubles the reads
                // are 800000, 800000 and 400000 bytes, the last cut to (250000 - 200000) * 8.
                byte[] byteBuffer = new byte[sizeT * chunkLength];

                //我们命名一个目标数组（就是复制内存的时候用，复制到数组去的内存）
                T[] result = new T[count + 10000];
                //我们命名一个接收数组（就是复制内存的时候用，从数组复制出来的内存）

                T[] chunk = new T[chunkLength];
                //然后固定接受数组的内存
                gchandle = GCHandle.Alloc(chunk, GCHandleType.Pinned);
                //接受数组内存地址
                IntPtr chunkAddress = gchandle.AddrOfPinnedObject();

                //以缓冲大小循环读取，可能一次读完，可能读几次，直到把预期的内存大小读出来为止
                while (b < count) {
                    //定义预期大小，如果预期大小大于了缓冲大小，则预期大小为缓冲大小
                    int wantedBytes = sizeT * chunkLength;
                    //如果下次循环读取已经剩余的数目小于预期值，则修改预期值
                    if (b + chunkLength > count) {
                        //获取剩余数目（转为内存大小）
                        wantedBytes = count * sizeT - b * sizeT;
                    }
                    //每次读取内存大小为预期大小（如果上述循环判定没修改预期值）
                    int received = 0;
                    while (received < wantedBytes) {
                        int lastRead = a.Read(byteBuffer, received, wantedBytes - received);
                        if (lastRead == 0) {
                            throw new EndOfStreamException();
                        }
                        received += lastRead;
                    }
                    //从缓冲数组将前预期大小的内存复制给我们要用的接受数组
                    Marshal.Copy(byteBuffer, 0, chunkAddress, received);
                    // Turns the byte count of this read into an element count before copying.
                    received /= sizeT;
                    //将接受数组复制到目标数组
                    for (int i = 0; i < received; i++) {
                        result[b++] = chunk[i];
                    }
                }
                return result;
            } finally {
                if (gchandle.IsAllocated) {
                    gchandle.Free();
                }
            }
        }
        /// <summary>
        /// Writes an Int32 count e, then the first e elements of b as raw bytes through a pinned
        /// staging array, 100000 at a time. Slots past e are never written, and an e of zero writes
        /// only the count.
        /// </summary>
        private void WriteArray<T>(BinaryWriter a, T[] b, int e) where T : struct {
            GCHandle gchandle = default(GCHandle);
            try {
                int written = 0;
                int sizeT = Marshal.SizeOf(typeof(T));
                int chunkLength = 100000;
                byte[] byteBuffer = new byte[sizeT * chunkLength];
                T[] chunk = new T[chunkLength];
                a.Write(e);
                gchandle = GCHandle.Alloc(chunk, GCHandleType.Pinned);
                IntPtr chunkAddress = gchandle.AddrOfPinnedObject();
                while (written < e) {
                    int chunkCount = chunkLength;
                    if (written + chunkLength > e) {
                        chunkCount = e - written;
                    }
                    for (int i = written; i < written + chunkCount; i++) {
                        chunk[i - written] = b[i];
                    }
                    Marshal.Copy(chunkAddress, byteBuffer, 0, chunkCount * sizeT);
                    a.Write(byteBuffer, 0, chunkCount * sizeT);
                    written += chunkCount;
                }
            } finally {
                if (gchandle.IsAllocated) {
                    gchandle.Free();
                }
            }
        }
        /// <summary>
        /// Skips the shape section: the stored count, LinkCount point counts, then an X and a Y
        /// double for each point. Points of 2, 0 and 5 give 7 points and a 112 byte seek. The
        /// current LinkCount must match the count the section was written with.
        /// </summary>
        private void SkipNodeLinks(BinaryReader a) {
            BufferedReader reader = new BufferedReader(a, 100000, 0);
            reader.ReadInt32();
            int[] pointCounts = (int[])reader.ReadArray(this.LinkCount, typeof(int));
            long totalPoints = 0L;
            for (int i = 0; i < pointCounts.Length; i++) {
                totalPoints += pointCounts[i];
            }
            // Hands back bytes the buffered reader fetched past the counts, so the seek starts
            // right after them.
            reader.SeekBackUnread();
            a.BaseStream.Seek(totalPoints * 8L * 2L, SeekOrigin.Current);
        }
        /// <summary>
        /// Layout as written by WriteLinkShapes: link count, one point count per link, then for
        /// each link with points all its X values followed by all its Y values. A link with zero
        /// points reads no coordinates and keeps a null shape.
        /// </summary>
        private void ReadLinkShapes(BinaryReader a) {
            BufferedReader reader = new BufferedReader(a, 100000, 0);
            int storedCount = reader.ReadInt32();
            // Point counts are read for LinkCount links while the loop runs over the stored count,
            // so the stored count must not exceed LinkCount.
            int[] pointCounts = (int[])reader.ReadArray(this.LinkCount, typeof(int));
            this.LinkShapes = new PointD[this.LinkCount + 10000][];
            double[] xValues = new double[1000];
            double[] yValues = new double[1000];
            for (int j = 0; j < storedCount; j++) {
                if (pointCounts[j] > 0) {
                    // The scratch buffers start at 1000 values and are replaced by larger ones
                    // only when a link has more points.
                    if (pointCounts[j] > xValues.Length) {
                        xValues = new double[pointCounts[j]];
                        yValues = new double[pointCounts[j]];
                    }
                    this.LinkShapes[j] = new PointD[pointCounts[j]];
                    reader.ReadDoubleArray(pointCounts[j], xValues);
                    reader.ReadDoubleArray(pointCounts[j], yValues);
                    for (int k = 0; k < this.LinkShapes[j].Length; k++) {
                        this.LinkShapes[j][k].X = xValues[k];
                        this.LinkShapes[j][k].Y = yValues[k];
                    }
                } else {
                    this.LinkShapes[j] = null;
                }
            }
            // Only a shared file has further sections after this one, so only then must the
            // unconsumed buffered bytes go back to the stream.
            if (this.compactFile) {
                reader.SeekBackUnread();
            }
        }
        /// <summary>
        /// Skips the name section: link count and that many name indices, then the name count and
        /// one ushort length per name, then all name characters back to back. The seek assumes two
        /// bytes per stored character.
        /// </summary>
        private void SkipLinkNames(BinaryReader a) {
            BufferedReader reader = new BufferedReader(a, 100000, 0);
            int linkCount = reader.ReadInt32();
            reader.ReadArray(linkCount, typeof(int));
            int nameCount = reader.ReadInt32();
            ushort[] nameLengths = (ushort[])reader.ReadArray(nameCount, typeof(ushort));
            int totalChars = 0;
            for (int i = 0; i < nameCount; i++) {
                totalChars += nameLengths[i];
            }
            reader.SeekBackUnread();
            a.BaseStream.Seek(totalChars * 2, SeekOrigin.Current);
        }
        /// <summary>
        /// Names are stored once and shared. Each link holds an index into the name table, or a
        /// negative value for no name. With lengths 3, 0 and 4 the character block holds 7
        /// characters: name 0 takes characters 0 to 2, name 1 stays null and name 2 takes
        /// characters 3 to 6.
        /// </summary>
        private void ReadLinkNames(BinaryReader a) {
            BufferedReader reader = new BufferedReader(a, 100000, 0);
            int linkCount = reader.ReadInt32();
            int[] nameIndices = (int[])reader.ReadArray(linkCount, typeof(int));
            int nameCount = reader.ReadInt32();
            ushort[] nameLengths = (ushort[])reader.ReadArray(nameCount, typeof(ushort));
            int totalChars = 0;
            for (int i = 0; i < nameCount; i++) {
                totalChars += nameLengths[i];
            }
            char[] chars = (char[])reader.ReadArray(totalChars, typeof(char));
            char[][] names = new char[nameCount][];
            int charOffset = 0;
            int totalLength = 0;
            for (int j = 0; j < nameCount; j++) {
                if (nameLengths[j] > 0) {
                    names[j] = new char[nameLengths[j]];
                    totalLength += nameLengths[j];
                    for (int k = 0; k < nameLengths[j]; k++) {
                        names[j][k] = chars[k + charOffset];
                    }
                    charOffset += nameLengths[j];
                }
            }
            this.routeSnapshot = new CharArrayTable(names, totalLength);
            // The link name array gets 10000 spare slots beyond the stored count, like the other
            // per-link arrays.
            this.LinkNames = new char[linkCount + 10000][];
            for (int l = 0; l < linkCount; l++) {
                if (nameIndices[l] >= 0) {
                    this.LinkNames[l] = this.routeSnapshot[nameIndices[l]];
                } else {
                    this.LinkNames[l] = null;
                }
            }
            if (this.compactFile) {
                reader.SeekBackUnread();
            }
        }
        /// <summary>
        /// Writes the in-memory data of one section in the layout ParseSection reads. Only the
        /// first NodeCount or LinkCount entries are written, so the spare slots are not stored.
        /// </summary>
        public void WriteSection(ColumnKind a, BinaryWriter b) {
            this.rwLock.EnterWriteLock(false);
            try {
                switch (a) {
                    case ColumnKind.YList:
                        this.WriteArray<double>(b, this.NodeX, this.NodeCount);
                        break;
                    case ColumnKind.XList:
                        this.WriteArray<double>(b, this.NodeY, this.NodeCount);
                        break;
                    case ColumnKind.NodeIdList:
                        this.WriteArray<int>(b, this.NodeFlags, this.NodeCount);
                        break;
                    case ColumnKind.LengthList:
                        this.WriteArray<double>(b, this.NodeCosts, this.NodeCount);
                        break;
                    case ColumnKind.TrajsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry746());
                    case ColumnKind.NodeList:
                        this.WriteArray<NodeRecord>(b, this.Nodes, this.NodeCount);
                        break;
                    case ColumnKind.LinkIdList:
                        this.WriteArray<int>(b, this.AdjacencyPool, this.adjacencyPoolLength);
                        break;
                    case ColumnKind.LinkList:
                        this.WriteArray<LinkRecord>(b, this.Links, this.LinkCount);
                        break;
                    case ColumnKind.FirstLinkChainId:
                        this.WriteArray<int>(b, this.LinkBits, this.LinkCount);
                        break;
                    case ColumnKind.BaseRoadTypes:
                        // Nothing is written when there are no base road types, leaving an empty
                        // section.
                        if (this.LinkRoadTypes != null && this.LinkRoadTypes.Length != 0) {
                            byte[] roadTypeBytes = new byte[this.LinkCount];
                            Array.Copy(this.LinkRoadTypes, roadTypeBytes, this.LinkCount);
                            this.WriteArray<byte>(b, roadTypeBytes, this.LinkCount);
                        }
                        break;
                    case ColumnKind.TurnRestrictionsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry747());
                    case ColumnKind.Geometries:
                        this.WriteLinkShapes(b);
                        break;
                    case ColumnKind.RoadNames:
                        this.WriteLinkNames(b);
                        break;
                    case ColumnKind.Dynamics:
                        this.SaveRoadTypes(b);
                        break;
                    default:
                        throw new InvalidArgumentRouteException(StringTable.GetEntry743() + a.ToString());
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Any previous file is removed first. A section that wrote no bytes leaves no file at all,
        /// so an absent file stands for an empty section.
        /// </summary>
        public void WriteSectionFile(ColumnKind a, string b) {
            this.rwLock.EnterWriteLock(false);
            try {
                if (File.Exists(b)) {
                    File.Delete(b);
                }
                using (FileStream fileStream = new FileStream(b, FileMode.Create)) {
                    using (BinaryWriter binaryWriter = new BinaryWriter(fileStream)) {
                        this.WriteSection(a, binaryWriter);
                    }
                }
                FileInfo fileInfo = new FileInfo(b);
                if (fileInfo.Length == 0L) {
                    File.Delete(b);
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Writes nothing when there are no names. This leaves a zero-length file, which
        /// WriteSectionFile removes.
        /// </summary>
        private void WriteLinkNames(BinaryWriter a) {
            if (this.LinkNames != null && this.LinkNames.Length != 0) {
                BufferedWriter writer = new BufferedWriter(a, 100000);
                writer.Write(this.LinkCount);
                for (int i = 0; i < this.LinkCount; i++) {
                    if (this.LinkNames[i] == null || this.LinkNames[i].Length == 0) {
                        // An empty name is stored as -1, so after reading it comes back as null
                        // rather than as an empty array.
                        writer.Write(-1);
                    } else {
                        writer.Write(this.routeSnapshot.IndexOf(this.LinkNames[i]));
                    }
                }
                writer.Write(this.routeSnapshot.Count());
                ushort[] nameLengths = new ushort[this.routeSnapshot.Count()];
                char[][] names = this.routeSnapshot.GetEntries();
                for (int j = 0; j < this.routeSnapshot.Count(); j++) {
                    int length = (names[j] == null) ? 0 : names[j].Length;
                    // Lengths are stored as ushort, so only the first 65535 characters of a longer
                    // name are written.
                    nameLengths[j] = (ushort)Math.Min(length, ushort.MaxValue);
                }
                writer.Write(nameLengths, this.routeSnapshot.Count());
                for (int k = 0; k < this.routeSnapshot.Count(); k++) {
                    if (nameLengths[k] > 0) {
                        writer.Write(names[k], nameLengths[k]);
                    }
                }
                writer.Flush();
            }
        }
        /// <summary>
        /// Null and empty shapes are written as a zero point count and contribute no coordinates,
        /// matching what ReadLinkShapes expects.
        /// </summary>
        private void WriteLinkShapes(BinaryWriter a) {
            if (this.LinkShapes != null && this.LinkShapes.Length != 0) {
                BufferedWriter writer = new BufferedWriter(a, 100000);
                writer.Write(this.LinkCount);
                for (int i = 0; i < this.LinkCount; i++) {
                    writer.Write((this.LinkShapes[i] != null) ? this.LinkShapes[i].Length : 0);
                }
                double[] xValues = new double[10000];
                double[] yValues = new double[10000];
                for (int k = 0; k < this.LinkCount; k++) {
                    if (this.LinkShapes[k] != null && this.LinkShapes[k].Length != 0) {
                        PointD[] shape = this.LinkShapes[k];
                        if (xValues.Length < shape.Length) {
                            xValues = new double[shape.Length];
                            yValues = new double[shape.Length];
                        }
                        for (int j = 0; j < shape.Length; j++) {
                            xValues[j] = shape[j].X;
                            yValues[j] = shape[j].Y;
                        }
                        writer.Write(xValues, shape.Length);
                        writer.Write(yValues, shape.Length);
                    }
                }
                writer.Flush();
            }
        }
        [SpecialName]
        public int LinkCount2 {
            get { return this.LinkCount; }
        }
        [SpecialName]
        public int DeletedLinkCount2 {
            get { return this.DeletedLinkCount; }
        }
        [SpecialName]
        public int ActiveLinkCount() {
            return this.LinkCount - this.DeletedLinkCount;
        }
        [SpecialName]
        public int NodeCount2 {
            get { return this.NodeCount; }
        }
        [SpecialName]
        public int DeletedNodeCount2 {
            get { return this.DeletedNodeCount; }
        }
        [SpecialName]
        public int ActiveNodeCount() {
            return this.NodeCount - this.DeletedNodeCount;
        }
        [SpecialName]
        public NetworkNode[] Nodes2() {
            return this.GetAllNodeHandles();
        }
        [SpecialName]
        public RouteLink[] Links2() {
            return this.GetAllLinkHandles();
        }
        [SpecialName]
        public bool HasLengths {
            get { return this.NodeCosts != null; }
        }
        [SpecialName]
        public DistanceCalculator DistanceGrid {
            get { return this.calculator; }
            set { this.calculator = value; }
        }
        [SpecialName]
        public RenroRo.Network.Unit LengthUnit {
            get { return this.calculator.GetCoordinateUnit(); }
        }
        [SpecialName]
        public RenroRo.Network.Unit ElevationUnit {
            get { return this.calculator.GetDistanceUnit(); }
        }
        [SpecialName]
        public SpeedUnit SpeedMeasure() {
            return this.calculator.GetSpeedUnit();
        }
        [SpecialName]
        public void SpeedMeasure(SpeedUnit a) {
            this.calculator.SetSpeedUnit(a);
        }
        [SpecialName]
        public RoadTypes RoadClasses {
            get { return this.roadTypes; }
            set { this.roadTypes = value; }
        }
        [SpecialName]
        public Bounds Bounds {
            get { return this.bounds; }
        }
        [SpecialName]
        public DateTime LastModified() {
            return this.lastModified;
        }
        [SpecialName]
        public void LastModified(DateTime a) {
            this.lastModified = a;
        }
        [SpecialName]
        public bool HasNodeTypes {
            get { return this.NodeFlags != null; }
        }
        [SpecialName]
        public bool HasCoordinates {
            get { return this.NodeX != null && this.NodeY != null; }
        }
        [SpecialName]
        public bool HasExtraNodeData {
            get { return this.ExtraNodeData != null; }
        }
        [SpecialName]
        public bool HasLinkIndices {
            get { return this.LinkBits != null; }
        }
        [SpecialName]
        public bool HasWeights {
            get { return this.hasAttributeData; }
        }
        [SpecialName]
        public bool HasLinkShapes {
            get { return this.LinkShapes != null; }
        }
        [SpecialName]
        public bool HasExtraLinkData {
            get { return this.ExtraLinkData != null; }
        }
        [SpecialName]
        public bool HasLinkNames {
            get { return this.LinkNames != null; }
        }
        [SpecialName]
        public bool HasExtraFlags {
            get { return this.hasExtraFlags; }
        }
        [SpecialName]
        public bool HasBaseRoadTypes {
            get { return this.LinkRoadTypes != null; }
        }
        [SpecialName]
        public bool HasFlags {
            get { return this.hasFlags; }
        }
        [SpecialName]
        public bool HasRoadClasses {
            get { return this.roadTypes != null; }
        }
        [SpecialName]
        public RectangleD Extent() {
            if (this.bounds != null) {
                return new RectangleD(this.bounds.MinX, this.bounds.MinY, this.bounds.MaxX, this.bounds.MaxY);
            }
            return new RectangleD(0.0, 0.0, 0.0, 0.0);
        }
        [SpecialName]
        public bool HasExternalData {
            get { return this.compactFile; }
            set { this.compactFile = value; }
        }
        [SpecialName]
        public List<ColumnKind> SkippedSections() {
            return this.columnKinds;
        }
        [SpecialName]
        public void SkippedSections(List<ColumnKind> a) {
            this.columnKinds = a;
        }
        /// <summary>
        /// Computes the minimum, maximum and mean of Flags over normal and one-way links, leaving
        /// deleted links out. Flags of 4, 10 and 7 give a minimum of 4, a maximum of 10 and a mean
        /// of 7. Throws when no link has a non-zero Flags value, so the three accessors below throw
        /// then too.
        /// </summary>
        private void ComputeLinkWeights() {
            if (!this.hasAttributeData) {
                throw new InvalidOperationRouteException(StringTable.GetEntry748());
            }
            if (!this.cacheValid) {
                this.maxLinkWeight = 0;
                // The minimum is kept in maxSpeed and starts at ushort.MaxValue so any real value
                // replaces it.
                this.maxSpeed = ushort.MaxValue;
                double weightSum = 0.0;
                int weightCount = 0;
                for (int i = 0; i < this.LinkCount; i++) {
                    if (this.Links[i].LinkStatus == LinkState.Normal || this.Links[i].LinkStatus == LinkState.OneWayFromTo || this.Links[i].LinkStatus == LinkState.OneWayToFrom) {
                        if (this.Links[i].Flags > this.maxLinkWeight) {
                            this.maxLinkWeight = this.Links[i].Flags;
                        }
                        if (this.Links[i].Flags < this.maxSpeed) {
                            this.maxSpeed = this.Links[i].Flags;
                        }
                        weightSum += this.Links[i].Flags;
                        weightCount++;
                    }
                }
                // With no qualifying links weightCount is 0, so the mean is NaN, the minimum stays
                // 65535 and the maximum stays 0.
                this.averageLinkWeight = weightSum / weightCount;
                this.cacheValid = true;
            }
        }
        [SpecialName]
        public ushort MinLinkWeight() {
            if (!this.cacheValid) {
                this.ComputeLinkWeights();
            }
            return this.maxSpeed;
        }
        [SpecialName]
        public ushort MaxLinkWeight {
            get {
                if (!this.cacheValid) {
                    this.ComputeLinkWeights();
                }
                return this.maxLinkWeight;
            }
        }
        [SpecialName]
        public int ScaleFactor() {
            return this.maxDegree;
        }
        /// <summary>
        /// Accepts 1 to 255 inclusive; anything else throws before the field changes.
        /// </summary>
        [SpecialName]
        public void ScaleFactor(int a) {
            if (a > byte.MaxValue) {
                throw new InvalidArgumentRouteException(StringTable.GetEntry749());
            }
            if (a < 1) {
                throw new InvalidArgumentRouteException(StringTable.GetEntry750());
            }
            this.maxDegree = a;
        }
        [SpecialName]
        public int LinkOffset() {
            return this.lastIndex;
        }
        [SpecialName]
        public void LinkOffset(int a) {
            this.lastIndex = a;
        }
        [SpecialName]
        public int ChangeCount() {
            return this.changeCount;
        }
        [SpecialName]
        public double AverageLinkWeight {
            get {
                if (!this.cacheValid) {
                    this.ComputeLinkWeights();
                }
                return this.averageLinkWeight;
            }
        }
        /// <summary>
        /// Reads the settings through the accessor, so this is false when no settings are set.
        /// </summary>
        [SpecialName]
        public bool HasDividedLoader {
            get { return this.LoaderSettings() != null && this.loaderSettings.IsDivided; }
        }
        [SpecialName]
        public DynamicLoaderSettings LoaderSettings() {
            return this.loaderSettings;
        }
        [SpecialName]
        public void LoaderSettings(DynamicLoaderSettings a) {
            this.loaderSettings = a;
        }
        [SpecialName]
        public DynamicLoaderCell[,] Cells() {
            return this.loaderCells;
        }
        [SpecialName]
        public void Cells(DynamicLoaderCell[,] a) {
            this.loaderCells = a;
        }
        [SpecialName]
        public bool IsModified() {
            return this.autoIndex;
        }
        [SpecialName]
        public void IsModified(bool a) {
            this.autoIndex = a;
        }
        /// <summary>
        /// Null or empty input gives null rather than an empty array. The same holds for the two
        /// methods below.
        /// </summary>
        public int[] NodeIds(NetworkNode[] a) {
            if (a == null || a.Length == 0) {
                return null;
            }
            int[] ids = new int[a.Length];
            for (int i = 0; i < a.Length; i++) {
                ids[i] = a[i].Index;
            }
            return ids;
        }

        public int[] CollectStartNodeIds(RouteStop[] a) {
            if (a == null || a.Length == 0) {
                return null;
            }
            int[] ids = new int[a.Length];
            for (int i = 0; i < a.Length; i++) {
                ids[i] = a[i].Node.Index;
            }
            return ids;
        }

        public NetworkNode[] ToNodes(int[] a) {
            if (a == null || a.Length == 0) {
                return null;
            }
            NetworkNode[] nodes = new NetworkNode[a.Length];
            for (int i = 0; i < a.Length; i++) {
                nodes[i] = NetworkNode.Create(this, a[i]);
            }
            return nodes;
        }

        [SpecialName]
        public NetworkNode GetNode(int a) {
            this.CheckNodeIndex(a);
            return NetworkNode.Create(this, a);
        }
        [SpecialName]
        public RouteLink GetNodeLink(int a, int b) {
            this.CheckNodeIndex(a);
            return RouteLink.FromId(this, this.GetNodeLinkId(a, b));
        }
        [SpecialName]
        public IRouteProgress ProgressReporter() {
            return this.progressReporter;
        }
        [SpecialName]
        public void ProgressReporter(IRouteProgress a) {
            this.progressReporter = a;
        }
        /// <summary>
        /// Write locks take precedence over read locks in the reported status.
        /// </summary>
        [SpecialName]
        public ReadWriteLockStatus LockStatus() {
            if (this.rwLock.TotalWriteCount > 0) {
                return ReadWriteLockStatus.WriteLock;
            }
            if (this.rwLock.TotalReadCount > 0) {
                return ReadWriteLockStatus.ReadLocks;
            }
            return ReadWriteLockStatus.NotLocked;
        }
        [SpecialName]
        public ReadWriteLocker LockHandle {
            get { return this.rwLock; }
            set { this.rwLock = value; }
        }
        public void ApplySections(SingleInstanceGuard a, TaskJob[] b) {
            this.ApplyUpdate(a.Worker, b);
        }
    }
}
