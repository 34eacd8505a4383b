/*
 * Loads, skips and writes the binary sections of a road network, and reports counts, flags and
 * statistics about what is held in memory. A divided network reads only its storage info, bounds
 * and Dynamics section, then builds a grid of loader cells. HasCellNear, LoadRegion, LoadCellAt
 * and LoadCell later fill those cells by opening a RoadGraph per cell file and merging it. Any
 * other network is read by LoadStorage, which walks the column descriptors and takes each section
 * either from its own file or from one shared compact stream. Node and link arrays share one
 * layout, an Int32 count followed by raw struct bytes, written by WriteArray and read back by
 * ReadArrayWithCount or passed over by SkipArray. Section reads and writes hold the write lock,
 * while cell loading holds the read lock and raises Generation for as long as it runs.
 */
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
        /// Loads every cell whose rectangle lies within distance maxDistance of point (x, y), with
        /// forceReload forcing a reload of cells already loaded. The result is true only if at
        /// least one cell actually merged data, not merely when a cell is near.
        /// </summary>
        public bool HasCellNear(double x, double y, double maxDistance, bool forceReload) {
            // Accumulates over all visited cells, so a single successful merge is enough to make
            // the result true.
            bool anyLoaded = false;
            // Generation rises by one for the span of the call and is lowered again in finally,
            // even when a cell load throws; each nested LoadCell call adds its own increment on
            // top.
            Interlocked.Increment(ref this.Generation);
            this.rwLock.EnterReadLock();
            try {
                // halfWidth and halfHeight give the half-width and half-height of the search box
                // around the point: maxDistance in map units, through the distance per map unit
                // there. The box is clipped to the network bounds so both corners map to valid
                // cell indices.
                this.calculator.GetScalesAt(x, y, out double xScale, out double yScale);
                double halfWidth = maxDistance / xScale;
                double halfHeight = maxDistance / yScale;
                // Example: with x = 10 and halfWidth = 5, the box spans 5 to 15 in x before
                // clipping.
                double minX = x - halfWidth;
                double minY = y - halfHeight;
                double maxX = x + halfWidth;
                double maxY = y + halfHeight;
                // Each box edge is clamped to both ends of the bounds. For a point outside the
                // network, the box therefore collapses onto the nearest edge instead of giving
                // cell indices out of range. Example: bounds 0 to 100 in x, x = 120, halfWidth =
                // 5: minX 115 and maxX 125 both become 100, so only the last column is scanned.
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
                // The loops that follow are inclusive at both ends, so the cell holding the max
                // corner is visited as well as the one holding the min corner.
                this.FindCellIndex(minX, minY, out int firstColumn, out int firstRow);
                this.FindCellIndex(maxX, maxY, out int lastColumn, out int lastRow);
                for (int column = firstColumn; column <= lastColumn; column++) {
                    for (int row = firstRow; row <= lastRow; row++) {
                        // The nearest point of the cell rectangle to (x, y) is found by clamping
                        // each coordinate into the cell's range. Example: cell XMin 10, XMax 20; x
                        // = 25 gives 20, x = 5 gives 10, x = 15 stays 15.
                        double nearestX;
                        if (this.loaderCells[column, row].XMax < x) {
                            nearestX = this.loaderCells[column, row].XMax;
                        } else {
                            nearestX = ((this.loaderCells[column, row].XMin <= x) ? x : this.loaderCells[column, row].XMin);
                        }
                        double nearestY;
                        if (this.loaderCells[column, row].YMax < y) {
                            nearestY = this.loaderCells[column, row].YMax;
                        } else {
                            nearestY = ((this.loaderCells[column, row].YMin <= y) ? y : this.loaderCells[column, row].YMin);
                        }
                        // A point inside the cell gets distance 0 without calling the calculator.
                        // Otherwise the planar distance is in the same units as maxDistance, which
                        // the box was built from.
                        double distance = (nearestX == x && nearestY == y) ? 0.0 : this.calculator.GetPlanarDistance(x, y, nearestX, nearestY);
                        // The box is rectangular but this test is a distance. Corner cells of the
                        // box can lie farther away than maxDistance and are then skipped. With
                        // equal scales, a cell whose nearest point sits at the box corner is about
                        // 1.41 times maxDistance away. The && means LoadCell is never called for
                        // such cells.
                        if (distance <= maxDistance && this.LoadCell(column, row, forceReload)) {
                            anyLoaded = true;
                        }
                    }
                }
            } finally {
                this.rwLock.ExitReadLock();
                Interlocked.Decrement(ref this.Generation);
            }
            // False when no cell is near enough, or when every near cell is empty or already
            // loaded without forceReload.
            return anyLoaded;
        }
        /// <summary>
        /// Loads every cell overlapping the rectangle from (minX, minY) to (maxX, maxY), clipped to
        /// the network bounds. forceReload forces a reload of cells already loaded.
        /// </summary>
        public bool LoadRegion(double minX, double minY, double maxX, double maxY, bool forceReload) {
            bool anyLoaded = false;
            Interlocked.Increment(ref this.Generation);
            this.rwLock.EnterReadLock();
            try {
                // Each edge is clamped on one side only: the minimum corner is raised to the
                // bounds and the maximum lowered, so a rectangle inside the bounds passes
                // unchanged. Example: bounds 0 to 100, a rectangle from -20 to 40 becomes 0 to 40.
                minX = Math.Max(minX, this.bounds.MinX);
                minY = Math.Max(minY, this.bounds.MinY);
                maxX = Math.Min(maxX, this.bounds.MaxX);
                maxY = Math.Min(maxY, this.bounds.MaxY);
                this.FindCellIndex(minX, minY, out int firstColumn, out int firstRow);
                this.FindCellIndex(maxX, maxY, out int lastColumn, out int lastRow);
                for (int column = firstColumn; column <= lastColumn; column++) {
                    for (int row = firstRow; row <= lastRow; row++) {
                        // There is no distance test here; every cell in the index range is
                        // attempted, and empty or already loaded cells simply return false.
                        if (this.LoadCell(column, row, forceReload)) {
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
        /// Loads the single cell containing (x, y). The bounds test is inclusive, so a point
        /// exactly on the max edge is accepted. A point outside returns false without taking the
        /// lock or touching the grid.
        /// </summary>
        public bool LoadCellAt(double x, double y, bool forceReload) {
            bool result;
            if (x < this.bounds.MinX || x > this.bounds.MaxX || y < this.bounds.MinY || y > this.bounds.MaxY) {
                result = false;
            } else {
                this.FindCellIndex(x, y, out int column, out int row);
                result = this.LoadCell(column, row, forceReload);
            }
            return result;
        }
        /// <summary>
        /// Returns true only when the cell's file was found and merged. A cell marked empty is
        /// never tried again, and an already loaded cell is skipped unless forceReload is true.
        /// </summary>
        public bool LoadCell(int column, int row, bool forceReload) {
            bool result;
            // Same Generation bracketing as HasCellNear; the count is restored in finally whatever
            // the outcome.
            Interlocked.Increment(ref this.Generation);
            this.rwLock.EnterReadLock();
            try {
                // Both fields come from a divided LoadStorage or from the Cells and LoaderSettings
                // setters; calling before either is set throws.
                if (this.loaderCells == null || this.loaderSettings == null) {
                    throw new RenroRo.Shared.InvalidOperationRouteException(StringTable.GetEntry740());
                }
                // An empty cell returns false at once, even with forceReload, so a missing file is
                // probed only once.
                if (this.loaderCells[column, row].IsEmpty) {
                    result = false;
                } else {
                    if (this.loaderCells[column, row].IsLoaded && !forceReload) {
                        result = false;
                    } else {
                        // IsLoaded is set before the file check. A cell whose file is missing
                        // therefore ends up both loaded and empty, and later calls stop at the
                        // IsEmpty test.
                        this.loaderCells[column, row].IsLoaded = true;
                        // The path is DataDirectory, the cell name and the same suffix LoadStorage
                        // uses for storage info, joined without adding a separator.
                        string cellFile = this.loaderSettings.DataDirectory + this.loaderCells[column, row].Name + StringTable.CachedString451();
                        if (!File.Exists(cellFile)) {
                            this.loaderCells[column, row].IsEmpty = true;
                            result = false;
                        } else {
                            // The cell is built as a separate graph from the same directory, with
                            // this graph's fetch handler, link filter and section list but no
                            // progress reporter. Merge then folds its nodes and links into this
                            // graph.
                            RoadGraph graph = new RoadGraph(this.loaderSettings.DataDirectory, this.loaderCells[column, row].Name, this.fetchHandler, this.linkFilter, null, this.columnKinds);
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
        /// Reports whether kind appears in columnKinds, the list exposed as SkippedSections; a null
        /// or empty list gives false. LoadStorage passes over the kinds listed here instead of
        /// parsing them.
        /// </summary>
        private bool IsSectionLoaded(ColumnKind kind) {
            bool result;
            if (this.columnKinds == null || this.columnKinds.Count == 0) {
                result = false;
            } else {
                // Linear scan; a duplicate entry makes no difference to the result.
                for (int i = 0; i < this.columnKinds.Count; i++) {
                    if (kind == this.columnKinds[i]) {
                        result = true;
                        return result;
                    }
                }
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Loads the network stored in directory folderPath under base name fileName, replacing
        /// everything held now. Progress always ends with 1.0 and the finished flag, even when
        /// loading throws.
        /// </summary>
        public StorageInfo LoadStorage(string folderPath, string fileName) {
            // Opened only for a compact file and closed in finally, so the stream is released even
            // when a section fails to parse.
            BinaryReader binaryReader = null;
            StorageInfo result;
            // The write lock keeps cell loading and other readers out for the whole reload,
            // because Clear and the section parsers replace the arrays they read.
            this.rwLock.EnterWriteLock(false);
            try {
                // Progress starts at 0.0 and unfinished; each descriptor step below raises it.
                if (this.progressReporter != null) {
                    this.progressReporter.RaiseEvent(this, StringTable.GetEntry741(), 0.0, false, null);
                }
                // The folder gets the same terminator that Open appends, so basePath can be built
                // by plain concatenation.
                if (!folderPath.EndsWith(StringTable.GetEntry736())) {
                    folderPath += StringTable.GetEntry736();
                }
                string basePath = folderPath + fileName;
                // Everything held is dropped first, and an empty name table is put in place; a
                // RoadNames section parsed below replaces it again.
                this.Clear();
                this.linkNameTable = new CharArrayTable();
                // Storage info is read first because the distance calculator, the bounds and every
                // ReadPropertyFlag test below depend on it.
                this.storageInfo = this.LoadStorageInfo(basePath + StringTable.CachedString451());
                this.calculator = new DistanceCalculator(this.storageInfo);
                // A divided network reads only Dynamics here. Node and link data arrive later, one
                // cell at a time, through LoadCell.
                if (this.loaderSettings != null && this.loaderSettings.IsDivided) {
                    this.Initialize(this.calculator, new Bounds(this, this.calculator, this.storageInfo.XMin, this.storageInfo.YMin, this.storageInfo.XMax, this.storageInfo.YMax), this.storageInfo);
                    ColumnDescriptor descriptor = this.FindStorageEntry(ColumnKind.Dynamics);
                    if (descriptor.ReadPropertyFlag(this.storageInfo)) {
                        this.ReadSectionFile(ColumnKind.Dynamics, basePath + descriptor.Label);
                    }
                    this.loaderCells = this.BuildLoaderCells();
                } else {
                    // In compact mode all sections come from one stream in descriptor order. Each
                    // section is therefore either parsed or skipped, so the reader ends up at the
                    // start of the next one.
                    if (this.compactFile) {
                        binaryReader = new BinaryReader(File.Open(basePath + StringTable.GetEntry738(), FileMode.Open, FileAccess.Read));
                    }
                    // Descriptors are handled in array order, and progress is reported after each
                    // one whether or not it was read.
                    for (int i = 0; i < this.columnDescriptors.Length; i++) {
                        ColumnDescriptor column = this.columnDescriptors[i];
                        // A descriptor with no PropertyName is always handled; the others only
                        // when the storage info flags the section as present.
                        if (column.PropertyName == null || column.ReadPropertyFlag(this.storageInfo)) {
                            // The two sub-stores are not read from the section files but produced
                            // by handler callbacks given the folder and file name. They are then
                            // resized to NodeCapacity or LinkCapacity as those stand at this
                            // point; NodeCapacity and LinkCapacity are set when the NodeList and
                            // LinkList sections are parsed.
                            if (column.Stage == ColumnKind.TrajsSubStore) {
                                if (this.GetSaveStartedHandler() != null) {
                                    this.ExtraNodeData = this.GetSaveStartedHandler()(folderPath, fileName);
                                    Array.Resize<object>(ref this.ExtraNodeData, this.NodeCapacity);
                                }
                            } else if (column.Stage == ColumnKind.TurnRestrictionsSubStore) {
                                if (this.GetValidationHandler() != null) {
                                    this.ExtraLinkData = this.GetValidationHandler()(folderPath, fileName);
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
                            // Example: with 13 descriptors, progress after the third is 3 / 13,
                            // about 0.23.
                            this.progressReporter.RaiseEvent(this, StringTable.GetEntry741(), (double)(i + 1) / this.columnDescriptors.Length, false, null);
                        }
                    }
                    // Bounds exist only when the nodes carry coordinates; with null bounds, Extent
                    // returns an all-zero rectangle.
                    if (this.storageInfo.NodesHasCoord) {
                        this.bounds = new Bounds(this, this.calculator, this.storageInfo.XMin, this.storageInfo.YMin, this.storageInfo.XMax, this.storageInfo.YMax);
                    } else {
                        this.bounds = null;
                    }
                }
                // autoIndex, exposed through IsModified, decides whether ValidateIntegrity runs on
                // the freshly loaded data.
                if (this.autoIndex) {
                    this.ValidateIntegrity();
                }
                // The peak reported by ChangeCount is reset before the forced memory check, so it
                // counts from this load.
                this.peakMegabytes = 0;
                this.CheckMemoryUsage(true);
                this.lastModified = DateTime.Now;
                result = this.storageInfo;
            } finally {
                // Progress always ends at 1.0 with the finished flag. The compact reader is
                // closed, and the write lock is released last.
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
        /// <summary>
        /// Each shorter overload forwards null for the fetcher, filter or progress reporter it does
        /// not take.
        /// </summary>
        public static RoadGraph Open(string folderPath, string fileName) {
            return RoadGraph.Open(folderPath, fileName, null, null, null);
        }

        public static RoadGraph Open(string folderPath, string fileName, IRouteProgress progress) {
            return RoadGraph.Open(folderPath, fileName, null, null, progress);
        }


        public static RoadGraph Open(string folderPath, string fileName, FetchHandler fetcher, LinkFilter linkFilter) {
            return RoadGraph.Open(folderPath, fileName, fetcher, linkFilter, null);
        }

        /// <summary>
        /// Appends the folder terminator when missing, then leaves all loading to the constructor.
        /// </summary>
        public static RoadGraph Open(string folderPath, string fileName, FetchHandler fetcher, LinkFilter linkFilter, IRouteProgress progress) {
            if (!folderPath.EndsWith(StringTable.GetEntry736())) {
                folderPath += StringTable.GetEntry736();
            }
            return new RoadGraph(folderPath, fileName, fetcher, linkFilter, progress);
        }



        /// <summary>
        /// Moves binaryReader past one section without keeping its data. LoadStorage uses this for
        /// compact-file kinds in the skipped list. The element types match ParseSection, so the
        /// bytes skipped equal the bytes parsing would consume.
        /// </summary>
        public void ReadSection(ColumnKind kind, BinaryReader binaryReader) {
            this.rwLock.EnterWriteLock(false);
            try {
                // Recorded changes are dropped even though nothing in memory is replaced.
                if (this.changeLog != null) {
                    this.changeLog.Clear();
                }
                switch (kind) {
                    case ColumnKind.YList:
                        this.SkipArray<double>(binaryReader);
                        break;
                    case ColumnKind.XList:
                        this.SkipArray<double>(binaryReader);
                        break;
                    case ColumnKind.NodeIdList:
                        this.SkipArray<int>(binaryReader);
                        break;
                    case ColumnKind.LinkIdList:
                        this.SkipArray<int>(binaryReader);
                        break;
                    case ColumnKind.LengthList:
                        this.SkipArray<double>(binaryReader);
                        break;
                    case ColumnKind.NodeList:
                        this.SkipArray<NodeRecord>(binaryReader);
                        break;
                    case ColumnKind.LinkList:
                        this.SkipArray<LinkRecord>(binaryReader);
                        break;
                    case ColumnKind.FirstLinkChainId:
                        this.SkipArray<int>(binaryReader);
                        break;
                    case ColumnKind.BaseRoadTypes:
                        this.SkipArray<byte>(binaryReader);
                        break;
                    case ColumnKind.TrajsSubStore:
                        // The sub-stores never live in the section stream, so skipping them is
                        // refused.
                        throw new InvalidOperationRouteException(StringTable.GetEntry742());
                    case ColumnKind.TurnRestrictionsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry742());
                    case ColumnKind.Geometries:
                        // Geometry and name sections have their own variable-length layouts and
                        // need their own skip routines.
                        this.SkipNodeLinks(binaryReader);
                        break;
                    case ColumnKind.RoadNames:
                        this.SkipLinkNames(binaryReader);
                        break;
                    default:
                        throw new InvalidArgumentRouteException(StringTable.GetEntry743() + kind.ToString());
                    // Dynamics reads nothing here, so the stream position is left unchanged.
                    case ColumnKind.Dynamics:
                        break;
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Replaces the in-memory data of one section with what binaryReader holds. Any recorded
        /// changes are dropped first, and the memory check in finally runs even when parsing
        /// throws.
        /// </summary>
        public void ParseSection(ColumnKind kind, BinaryReader binaryReader) {
            this.rwLock.EnterWriteLock(false);
            try {
                if (this.changeLog != null) {
                    this.changeLog.Clear();
                }
                switch (kind) {
                    case ColumnKind.YList:
                        // Each array section replaces its field with the padded array from
                        // ReadArray; the field's previous contents are discarded.
                        this.NodeX = this.ReadArray<double>(binaryReader);
                        break;
                    case ColumnKind.XList:
                        this.NodeY = this.ReadArray<double>(binaryReader);
                        break;
                    case ColumnKind.NodeIdList:
                        this.NodeFlags = this.ReadArray<int>(binaryReader);
                        break;
                    case ColumnKind.LengthList:
                        this.NodeCosts = this.ReadArray<double>(binaryReader);
                        break;
                    case ColumnKind.TrajsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry744());
                    case ColumnKind.NodeList:
                        // NodeCount takes the stored element count, and deleted nodes are counted
                        // afresh. NodeCapacity becomes the padded length. Example: 250000 stored
                        // nodes give Nodes.Length 260000, NodeCapacity 260000 and NodeCount
                        // 250000.
                        this.Nodes = this.ReadArrayWithCount<NodeRecord>(binaryReader, out this.NodeCount);
                        this.DeletedNodeCount = 0;
                        for (int i = 0; i < this.NodeCount; i++) {
                            if (this.Nodes[i].NodeStatus == NodeState.Deleted) {
                                this.DeletedNodeCount++;
                            }
                        }
                        this.NodeCapacity = this.Nodes.Length;
                        break;
                    case ColumnKind.LinkIdList:
                        // adjacencyPoolLength records the filled count, which WriteSection later
                        // uses as the number of entries to write.
                        this.AdjacencyPool = this.ReadArrayWithCount<int>(binaryReader, out this.adjacencyPoolLength);
                        break;
                    case ColumnKind.LinkList:
                        this.Links = this.ReadArrayWithCount<LinkRecord>(binaryReader, out this.LinkCount);
                        this.DeletedLinkCount = 0;
                        // The three flags are reset and recomputed in one pass: Flags above zero
                        // sets hasAttributeData, Lanes above zero sets hasFlags, and a nonzero
                        // Priority sets hasExtraFlags.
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
                        // cacheValid is cleared so the weight statistics reflect the new links.
                        // They are computed at once only when some link has Flags above zero,
                        // because ComputeLinkWeights throws otherwise.
                        this.cacheValid = false;
                        if (this.hasAttributeData) {
                            this.ComputeLinkWeights();
                        }
                        break;
                    case ColumnKind.FirstLinkChainId:
                        this.LinkBits = this.ReadArray<int>(binaryReader);
                        break;
                    case ColumnKind.BaseRoadTypes: {
                        // Road types are stored one byte per link and cast to BaseRoadType. The
                        // result keeps ReadArray's padded length, so it has 10000 more slots than
                        // links stored.
                        byte[] roadTypeBytes = this.ReadArray<byte>(binaryReader);
                        this.LinkRoadTypes = new BaseRoadType[roadTypeBytes.Length];
                        for (int k = 0; k < roadTypeBytes.Length; k++) {
                            this.LinkRoadTypes[k] = (BaseRoadType)roadTypeBytes[k];
                        }
                        break;
                    }
                    case ColumnKind.TurnRestrictionsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry745());
                    case ColumnKind.Geometries:
                        // Both readers size their work from LinkCount, so the LinkList section has
                        // to be parsed before geometries or names.
                        this.ReadLinkShapes(binaryReader);
                        break;
                    case ColumnKind.RoadNames:
                        this.ReadLinkNames(binaryReader);
                        break;
                    case ColumnKind.Dynamics:
                        // Dynamics is read straight from the underlying stream rather than through
                        // the BinaryReader.
                        this.roadTypes = this.ReadRoadTypes(binaryReader.BaseStream);
                        break;
                    default:
                        throw new InvalidArgumentRouteException(StringTable.GetEntry743() + kind.ToString());
                }
            } finally {
                this.CheckMemoryUsage(true);
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// FileMode.Open throws when the file is missing. The stream and reader are disposed after
        /// parsing, even when ParseSection throws.
        /// </summary>
        public void ReadSectionFile(ColumnKind kind, string filePath) {
            this.rwLock.EnterWriteLock(false);
            try {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream)) {
                        this.ParseSection(kind, binaryReader);
                    }
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// A supplied reader takes precedence; filePath is used only when binaryReader is null.
        /// </summary>
        private void ReadSectionFrom(ColumnKind kind, string filePath, BinaryReader binaryReader) {
            this.rwLock.EnterWriteLock(false);
            try {
                if (binaryReader != null) {
                    this.ParseSection(kind, binaryReader);
                } else {
                    this.ReadSectionFile(kind, filePath);
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Reads the Int32 count, then seeks past count elements of Marshal.SizeOf(T) bytes each.
        /// Example: 1000 doubles move the stream 8000 bytes. The base stream has to support
        /// seeking.
        /// </summary>
        private void SkipArray<T>(BinaryReader binaryReader) where T : struct {
            int count = binaryReader.ReadInt32();
            int elementSize = Marshal.SizeOf(typeof(T));
            binaryReader.BaseStream.Seek(count * elementSize, SeekOrigin.Current);
        }
        private T[] ReadArray<T>(BinaryReader binaryReader) where T : struct {
            return this.ReadArrayWithCount<T>(binaryReader, out _);
        }
        /// <summary>
        /// Reads the layout WriteArray produces: an Int32 element count followed by count raw
        /// structs of Marshal.SizeOf(T) bytes each. The result is count plus 10000 elements long,
        /// and readCount reports how many were filled; for the node and link lists that length
        /// becomes the capacity.
        /// </summary>
        private T[] ReadArrayWithCount<T>(BinaryReader binaryReader, out int readCount) where T : struct {
            GCHandle gchandle = default(GCHandle);
            try {
                readCount = 0;
                // Define and instantiate current size of T
                int sizeT = Marshal.SizeOf(typeof(T));
                //读取我们要使用的Array的数目，当我们写入的时候，先是写入数目然后是结构体
                int count = binaryReader.ReadInt32();

                //我们使用一个缓冲数组，有那么些成员，当最后一次读的时候，大小自动调整
                int chunkLength = 100000;
                // The byte buffer holds one full chunk. For doubles that is 800000 bytes, reused
                // for every pass.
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
                while (readCount < count) {
                    //定义预期大小，如果预期大小大于了缓冲大小，则预期大小为缓冲大小
                    int wantedBytes = sizeT * chunkLength;
                    //如果下次循环读取已经剩余的数目小于预期值，则修改预期值
                    if (readCount + chunkLength > count) {
                        //获取剩余数目（转为内存大小）
                        wantedBytes = count * sizeT - readCount * sizeT;
                    }
                    //每次读取内存大小为预期大小（如果上述循环判定没修改预期值）
                    int received = 0;
                    // Read may return fewer bytes than asked, so the loop keeps reading until the
                    // chunk is complete. A zero return means the stream ended early and throws
                    // instead of returning a partly filled array.
                    while (received < wantedBytes) {
                        int lastRead = binaryReader.Read(byteBuffer, received, wantedBytes - received);
                        if (lastRead == 0) {
                            throw new EndOfStreamException();
                        }
                        received += lastRead;
                    }
                    //从缓冲数组将前预期大小的内存复制给我们要用的接受数组
                    Marshal.Copy(byteBuffer, 0, chunkAddress, received);
                    // Converts the byte total back to elements. Example: count 250000 reads chunks
                    // of 100000, 100000 and then 50000 elements.
                    received /= sizeT;
                    //将接受数组复制到目标数组
                    for (int i = 0; i < received; i++) {
                        result[readCount++] = chunk[i];
                    }
                }
                // Slots from readCount to the end hold default values and serve as room to grow.
                return result;
            } finally {
                // The pinned handle is freed on every path, including EndOfStreamException.
                if (gchandle.IsAllocated) {
                    gchandle.Free();
                }
            }
        }
        /// <summary>
        /// Writes the Int32 count, then the first count elements of items as raw bytes through a
        /// pinned staging array, 100000 at a time. Slots past count are never written, and a count
        /// of zero writes only the count.
        /// </summary>
        private void WriteArray<T>(BinaryWriter binaryWriter, T[] items, int count) where T : struct {
            GCHandle gchandle = default(GCHandle);
            try {
                int written = 0;
                int sizeT = Marshal.SizeOf(typeof(T));
                int chunkLength = 100000;
                byte[] byteBuffer = new byte[sizeT * chunkLength];
                T[] chunk = new T[chunkLength];
                binaryWriter.Write(count);
                gchandle = GCHandle.Alloc(chunk, GCHandleType.Pinned);
                IntPtr chunkAddress = gchandle.AddrOfPinnedObject();
                while (written < count) {
                    int chunkCount = chunkLength;
                    // Example: count 250000 writes chunks of 100000, 100000 and 50000. The final
                    // chunk copies and writes only its own elements.
                    if (written + chunkLength > count) {
                        chunkCount = count - written;
                    }
                    // Copying through the chunk means items may be longer than count; only its
                    // first count elements are written.
                    for (int i = written; i < written + chunkCount; i++) {
                        chunk[i - written] = items[i];
                    }
                    Marshal.Copy(chunkAddress, byteBuffer, 0, chunkCount * sizeT);
                    binaryWriter.Write(byteBuffer, 0, chunkCount * sizeT);
                    written += chunkCount;
                }
            } finally {
                if (gchandle.IsAllocated) {
                    gchandle.Free();
                }
            }
        }
        /// <summary>
        /// The geometry section holds an Int32 link count, one Int32 point count per link, then for
        /// each link its x doubles followed by its y doubles. This skip reads the counts for this
        /// graph's LinkCount and seeks 16 bytes per point. Example: counts 3, 0 and 5 give 8 points
        /// and a 128-byte seek.
        /// </summary>
        private void SkipNodeLinks(BinaryReader binaryReader) {
            BufferedReader reader = new BufferedReader(binaryReader, 100000, 0);
            reader.ReadInt32();
            int[] pointCounts = (int[])reader.ReadArray(this.LinkCount, typeof(int));
            long totalPoints = 0L;
            for (int i = 0; i < pointCounts.Length; i++) {
                totalPoints += pointCounts[i];
            }
            reader.SeekBackUnread();
            binaryReader.BaseStream.Seek(totalPoints * 8L * 2L, SeekOrigin.Current);
        }
        private void ReadLinkShapes(BinaryReader binaryReader) {
            BufferedReader reader = new BufferedReader(binaryReader, 100000, 0);
            int storedCount = reader.ReadInt32();
            // Point counts are read for LinkCount links but indexed up to storedCount, so
            // storedCount must not exceed LinkCount.
            int[] pointCounts = (int[])reader.ReadArray(this.LinkCount, typeof(int));
            // Padded by 10000 slots like the other link arrays; slots past storedCount stay null.
            this.LinkShapes = new PointD[this.LinkCount + 10000][];
            double[] xValues = new double[1000];
            double[] yValues = new double[1000];
            for (int j = 0; j < storedCount; j++) {
                if (pointCounts[j] > 0) {
                    // The scratch arrays grow to the longest shape seen and are reused; a link
                    // with zero points gets a null shape.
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
            // Only a compact stream has another section after this one. A stand-alone file is
            // disposed by ReadSectionFile.
            if (this.compactFile) {
                reader.SeekBackUnread();
            }
        }
        /// <summary>
        /// The name section holds an Int32 link count, one Int32 name index per link, an Int32 name
        /// count, one UInt16 length per name, then all name characters back to back at 2 bytes
        /// each. Example: lengths 4, 0 and 6 give 10 characters, a 20-byte seek.
        /// </summary>
        private void SkipLinkNames(BinaryReader binaryReader) {
            BufferedReader reader = new BufferedReader(binaryReader, 100000, 0);
            int linkCount = reader.ReadInt32();
            reader.ReadArray(linkCount, typeof(int));
            int nameCount = reader.ReadInt32();
            ushort[] nameLengths = (ushort[])reader.ReadArray(nameCount, typeof(ushort));
            int totalChars = 0;
            for (int i = 0; i < nameCount; i++) {
                totalChars += nameLengths[i];
            }
            reader.SeekBackUnread();
            binaryReader.BaseStream.Seek(totalChars * 2, SeekOrigin.Current);
        }
        private void ReadLinkNames(BinaryReader binaryReader) {
            BufferedReader reader = new BufferedReader(binaryReader, 100000, 0);
            int linkCount = reader.ReadInt32();
            int[] nameIndices = (int[])reader.ReadArray(linkCount, typeof(int));
            int nameCount = reader.ReadInt32();
            ushort[] nameLengths = (ushort[])reader.ReadArray(nameCount, typeof(ushort));
            int totalChars = 0;
            for (int i = 0; i < nameCount; i++) {
                totalChars += nameLengths[i];
            }
            char[] chars = (char[])reader.ReadArray(totalChars, typeof(char));
            // A name of length zero leaves its slot null and takes no characters, so charOffset
            // moves only past non-empty names.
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
            // The table receives the distinct names and their total character count, and replaces
            // the one LoadStorage created.
            this.linkNameTable = new CharArrayTable(names, totalLength);
            this.LinkNames = new char[linkCount + 10000][];
            for (int l = 0; l < linkCount; l++) {
                // A negative index marks a link with no name, matching the -1 that WriteLinkNames
                // writes.
                if (nameIndices[l] >= 0) {
                    this.LinkNames[l] = this.linkNameTable[nameIndices[l]];
                } else {
                    this.LinkNames[l] = null;
                }
            }
            if (this.compactFile) {
                reader.SeekBackUnread();
            }
        }
        /// <summary>
        /// Mirrors ParseSection. Arrays are written only up to NodeCount, LinkCount or
        /// adjacencyPoolLength, so the padding slots never reach the file.
        /// </summary>
        public void WriteSection(ColumnKind kind, BinaryWriter binaryWriter) {
            this.rwLock.EnterWriteLock(false);
            try {
                switch (kind) {
                    case ColumnKind.YList:
                        this.WriteArray<double>(binaryWriter, this.NodeX, this.NodeCount);
                        break;
                    case ColumnKind.XList:
                        this.WriteArray<double>(binaryWriter, this.NodeY, this.NodeCount);
                        break;
                    case ColumnKind.NodeIdList:
                        this.WriteArray<int>(binaryWriter, this.NodeFlags, this.NodeCount);
                        break;
                    case ColumnKind.LengthList:
                        this.WriteArray<double>(binaryWriter, this.NodeCosts, this.NodeCount);
                        break;
                    case ColumnKind.TrajsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry746());
                    case ColumnKind.NodeList:
                        this.WriteArray<NodeRecord>(binaryWriter, this.Nodes, this.NodeCount);
                        break;
                    case ColumnKind.LinkIdList:
                        this.WriteArray<int>(binaryWriter, this.AdjacencyPool, this.adjacencyPoolLength);
                        break;
                    case ColumnKind.LinkList:
                        this.WriteArray<LinkRecord>(binaryWriter, this.Links, this.LinkCount);
                        break;
                    case ColumnKind.FirstLinkChainId:
                        this.WriteArray<int>(binaryWriter, this.LinkBits, this.LinkCount);
                        break;
                    case ColumnKind.BaseRoadTypes:
                        // Absent road types write nothing at all; WriteSectionFile then deletes
                        // the empty file.
                        if (this.LinkRoadTypes != null && this.LinkRoadTypes.Length != 0) {
                            byte[] roadTypeBytes = new byte[this.LinkCount];
                            // Each of the first LinkCount road types is stored in one byte, the
                            // layout ParseSection casts back.
                            Array.Copy(this.LinkRoadTypes, roadTypeBytes, this.LinkCount);
                            this.WriteArray<byte>(binaryWriter, roadTypeBytes, this.LinkCount);
                        }
                        break;
                    case ColumnKind.TurnRestrictionsSubStore:
                        throw new InvalidOperationRouteException(StringTable.GetEntry747());
                    case ColumnKind.Geometries:
                        this.WriteLinkShapes(binaryWriter);
                        break;
                    case ColumnKind.RoadNames:
                        this.WriteLinkNames(binaryWriter);
                        break;
                    case ColumnKind.Dynamics:
                        this.SaveRoadTypes(binaryWriter);
                        break;
                    default:
                        throw new InvalidArgumentRouteException(StringTable.GetEntry743() + kind.ToString());
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Any existing file is deleted and a new one created. A section that wrote nothing, such
        /// as absent names, shapes or road types, leaves no file behind.
        /// </summary>
        public void WriteSectionFile(ColumnKind kind, string filePath) {
            this.rwLock.EnterWriteLock(false);
            try {
                if (File.Exists(filePath)) {
                    File.Delete(filePath);
                }
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create)) {
                    using (BinaryWriter binaryWriter = new BinaryWriter(fileStream)) {
                        this.WriteSection(kind, binaryWriter);
                    }
                }
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Length == 0L) {
                    File.Delete(filePath);
                }
            } finally {
                this.rwLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Writes the layout SkipLinkNames and ReadLinkNames expect; nothing is written when
        /// LinkNames is null or empty.
        /// </summary>
        private void WriteLinkNames(BinaryWriter binaryWriter) {
            if (this.LinkNames != null && this.LinkNames.Length != 0) {
                BufferedWriter writer = new BufferedWriter(binaryWriter, 100000);
                writer.Write(this.LinkCount);
                for (int i = 0; i < this.LinkCount; i++) {
                    // Null and empty names both write -1, so both read back as null.
                    if (this.LinkNames[i] == null || this.LinkNames[i].Length == 0) {
                        writer.Write(-1);
                    } else {
                        writer.Write(this.linkNameTable.IndexOf(this.LinkNames[i]));
                    }
                }
                writer.Write(this.linkNameTable.Count());
                ushort[] nameLengths = new ushort[this.linkNameTable.Count()];
                char[][] names = this.linkNameTable.GetEntries();
                for (int j = 0; j < this.linkNameTable.Count(); j++) {
                    int length = (names[j] == null) ? 0 : names[j].Length;
                    // Lengths are capped at 65535 to fit a UInt16. Only that many characters of a
                    // longer name are written, which keeps the character block consistent with the
                    // lengths.
                    nameLengths[j] = (ushort)Math.Min(length, ushort.MaxValue);
                }
                writer.Write(nameLengths, this.linkNameTable.Count());
                for (int k = 0; k < this.linkNameTable.Count(); k++) {
                    if (nameLengths[k] > 0) {
                        writer.Write(names[k], nameLengths[k]);
                    }
                }
                writer.Flush();
            }
        }
        /// <summary>
        /// Writes the layout SkipNodeLinks and ReadLinkShapes expect. A link with a null or empty
        /// shape writes a count of 0 and no coordinates, and reads back as null.
        /// </summary>
        private void WriteLinkShapes(BinaryWriter binaryWriter) {
            if (this.LinkShapes != null && this.LinkShapes.Length != 0) {
                BufferedWriter writer = new BufferedWriter(binaryWriter, 100000);
                writer.Write(this.LinkCount);
                for (int i = 0; i < this.LinkCount; i++) {
                    writer.Write((this.LinkShapes[i] != null) ? this.LinkShapes[i].Length : 0);
                }
                // The scratch arrays start at 10000 points and grow only for a longer shape; each
                // call writes just shape.Length values.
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
        /// <summary>
        /// Deleted records stay in the arrays, so the active count is the difference. Example: 120
        /// links with 20 deleted gives 100.
        /// </summary>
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
        /// <summary>
        /// Same subtraction for nodes; NodeCount includes the deleted records.
        /// </summary>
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
        /// <summary>
        /// True once a LengthList section has filled NodeCosts.
        /// </summary>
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
        public void SpeedMeasure(SpeedUnit value) {
            this.calculator.SetSpeedUnit(value);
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
        public void LastModified(DateTime value) {
            this.lastModified = value;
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
        /// <summary>
        /// Without bounds, as after loading nodes with no coordinates, the rectangle is all zeros.
        /// </summary>
        [SpecialName]
        public RectangleD Extent() {
            if (this.bounds != null) {
                return new RectangleD(this.bounds.MinX, this.bounds.MinY, this.bounds.MaxX, this.bounds.MaxY);
            }
            return new RectangleD(0.0, 0.0, 0.0, 0.0);
        }
        /// <summary>
        /// Selects single-stream loading in LoadStorage and the SeekBackUnread calls in the shape
        /// and name readers.
        /// </summary>
        [SpecialName]
        public bool HasExternalData {
            get { return this.compactFile; }
            set { this.compactFile = value; }
        }
        /// <summary>
        /// Returns the list instance itself, so changes made through it affect later loads.
        /// </summary>
        [SpecialName]
        public List<ColumnKind> SkippedSections() {
            return this.columnKinds;
        }
        [SpecialName]
        public void SkippedSections(List<ColumnKind> value) {
            this.columnKinds = value;
        }
        /// <summary>
        /// Weight statistics use the Flags of normal and one-way links only; deleted and other
        /// states are left out. The result is cached until a LinkList parse clears cacheValid.
        /// Example: normal links with Flags 10 and 30 and a deleted one with 90 give minimum 10,
        /// maximum 30 and mean 20.
        /// </summary>
        private void ComputeLinkWeights() {
            if (!this.hasAttributeData) {
                throw new InvalidOperationRouteException(StringTable.GetEntry748());
            }
            if (!this.cacheValid) {
                this.maxLinkWeight = 0;
                // The minimum starts at ushort.MaxValue so any real value
                // replaces it.
                this.minLinkWeight = ushort.MaxValue;
                double weightSum = 0.0;
                int weightCount = 0;
                for (int i = 0; i < this.LinkCount; i++) {
                    if (this.Links[i].LinkStatus == LinkState.Normal || this.Links[i].LinkStatus == LinkState.OneWayFromTo || this.Links[i].LinkStatus == LinkState.OneWayToFrom) {
                        if (this.Links[i].Flags > this.maxLinkWeight) {
                            this.maxLinkWeight = this.Links[i].Flags;
                        }
                        if (this.Links[i].Flags < this.minLinkWeight) {
                            this.minLinkWeight = this.Links[i].Flags;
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
        /// <summary>
        /// Computed on demand; throws when no link has Flags above zero.
        /// </summary>
        [SpecialName]
        public ushort MinLinkWeight() {
            if (!this.cacheValid) {
                this.ComputeLinkWeights();
            }
            return this.minLinkWeight;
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
        /// Accepts 1 to 255 and rejects anything else with an argument exception before the field
        /// changes.
        /// </summary>
        [SpecialName]
        public void ScaleFactor(int value) {
            if (value > byte.MaxValue) {
                throw new InvalidArgumentRouteException(StringTable.GetEntry749());
            }
            if (value < 1) {
                throw new InvalidArgumentRouteException(StringTable.GetEntry750());
            }
            this.maxDegree = value;
        }
        [SpecialName]
        public int LinkOffset() {
            return this.memoryLimitMegabytes;
        }
        [SpecialName]
        public void LinkOffset(int value) {
            this.memoryLimitMegabytes = value;
        }
        /// <summary>
        /// Returns the peak reset to zero by LoadStorage and updated by CheckMemoryUsage.
        /// </summary>
        [SpecialName]
        public int ChangeCount() {
            return this.peakMegabytes;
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
        /// True only with loader settings that mark the network as divided, the case where
        /// LoadStorage builds loader cells.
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
        public void LoaderSettings(DynamicLoaderSettings value) {
            this.loaderSettings = value;
        }
        [SpecialName]
        public DynamicLoaderCell[,] Cells() {
            return this.loaderCells;
        }
        [SpecialName]
        public void Cells(DynamicLoaderCell[,] value) {
            this.loaderCells = value;
        }
        /// <summary>
        /// Backs autoIndex, which LoadStorage checks before calling ValidateIntegrity.
        /// </summary>
        [SpecialName]
        public bool IsModified() {
            return this.autoIndex;
        }
        [SpecialName]
        public void IsModified(bool value) {
            this.autoIndex = value;
        }
        /// <summary>
        /// Null or empty input gives null rather than an empty array; otherwise the node indices
        /// come back in input order.
        /// </summary>
        public int[] NodeIds(NetworkNode[] nodes) {
            if (nodes == null || nodes.Length == 0) {
                return null;
            }
            int[] ids = new int[nodes.Length];
            for (int i = 0; i < nodes.Length; i++) {
                ids[i] = nodes[i].Index;
            }
            return ids;
        }

        /// <summary>
        /// Takes the node index of each stop's Node in order; null or empty input returns null.
        /// </summary>
        public int[] CollectStartNodeIds(RouteStop[] stops) {
            if (stops == null || stops.Length == 0) {
                return null;
            }
            int[] ids = new int[stops.Length];
            for (int i = 0; i < stops.Length; i++) {
                ids[i] = stops[i].Node.Index;
            }
            return ids;
        }

        /// <summary>
        /// Builds node handles from indices without range checks, unlike GetNode; null or empty
        /// input returns null.
        /// </summary>
        public NetworkNode[] ToNodes(int[] nodeIds) {
            if (nodeIds == null || nodeIds.Length == 0) {
                return null;
            }
            NetworkNode[] nodes = new NetworkNode[nodeIds.Length];
            for (int i = 0; i < nodeIds.Length; i++) {
                nodes[i] = NetworkNode.Create(this, nodeIds[i]);
            }
            return nodes;
        }

        [SpecialName]
        public NetworkNode GetNode(int nodeIndex) {
            // The index is checked before a handle is created, so an out-of-range index fails here
            // rather than on later use.
            this.CheckNodeIndex(nodeIndex);
            return NetworkNode.Create(this, nodeIndex);
        }
        [SpecialName]
        public RouteLink GetNodeLink(int nodeIndex, int slot) {
            this.CheckNodeIndex(nodeIndex);
            return RouteLink.FromId(this, this.GetNodeLinkId(nodeIndex, slot));
        }
        [SpecialName]
        public IRouteProgress ProgressReporter() {
            return this.progressReporter;
        }
        [SpecialName]
        public void ProgressReporter(IRouteProgress value) {
            this.progressReporter = value;
        }
        /// <summary>
        /// A held write lock takes precedence: any write count reports WriteLock whatever the read
        /// count.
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
        /// <summary>
        /// Runs the update jobs on the executor's Worker through ApplyUpdate.
        /// </summary>
        public void ApplySections(SingleInstanceGuard executor, TaskJob[] jobs) {
            this.ApplyUpdate(executor.Worker, jobs);
        }
    }
}
