/*
 * Finds short visiting orders over a square distance matrix for three route kinds: a path pinned
 * between a start and an end city, a closed cycle, and an open route from a start city. Setting
 * Distances makes the matrix symmetric and builds per-city neighbor lists; this must happen before
 * any Solve call, which otherwise throws. Each public Solve method stores the route kind in a
 * field that every builder and improver reads, then calls Solve. Solve answers tiny inputs
 * directly and otherwise runs construction heuristics followed by 2-opt and relocation passes, in
 * sequence or as parallel jobs, and keeps the tour with the lowest TourCost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Resources;
using Routing;
using RenroRo.Tasks;
using RenroRo.Shared;

namespace App.Routing
{
    /// <summary>
    /// Each solve on one instance overwrites tourKind and tour, and the builders, improvers and
    /// worker jobs of that solve read them.
    /// </summary>
    internal sealed class TravelingSalesmanSolver : ContourBase, IDisposable
    {
        /// <summary>
        /// Improvement threshold: a 2-opt or relocation move is applied only when it changes the
        /// cost by less than -0.00001, so moves whose gain is only rounding noise are not taken.
        /// </summary>
        private const double Epsilon = -0.00001;

        /// <summary>
        /// Distance matrix
        /// </summary>
        private double[][] distances;
        /// <summary>
        /// Tour
        /// </summary>
        private int[] tour;
        /// <summary>
        /// Number of rows and columns
        /// </summary>
        private int cityCount;
        /// <summary>
        /// Tour type.
        /// </summary>
        private TourKind tourKind;
        /// <summary>
        /// Nearest Neighbor.
        /// </summary>
        private int[][] neighbors;
        /// <summary>
        /// Number of neighbor-list stripes built by Distances and number of solve jobs started by
        /// Solve; the Executor setter resets it to 1 when given null.
        /// </summary>
        private int parallelism;
        /// <summary>
        /// When this is null or has no Worker, neighbor lists and solving run on the calling
        /// thread.
        /// </summary>
        private SingleInstanceGuard executor;
        /// <summary>
        /// Set by the first Dispose call, so later calls do nothing.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Seeded with 1, so a fresh instance draws the same random sequence every run; it is
        /// shared by worker jobs, so each use is wrapped in a lock on it.
        /// </summary>
        private Random random;
        /// <summary>
        /// Receives the job array, together with the executor, through ApplySections whenever work
        /// is run as jobs.
        /// </summary>
        private RoadGraph graph;
        /// <summary>
        /// Count of sweep jobs still running. Solve sets it to 2 before starting parallel jobs and
        /// to 0 in sequential mode. Each SolveSweep decrements it once, and SolveRepeated keeps
        /// restarting while it is above zero.
        /// </summary>
        private int pendingWorkers;
        /// <summary>
        /// Passed to the diagnostic trace when Parallelism changes.
        /// </summary>
        private string label = StringTable.GetEntry935();

        /// <summary>
        /// Starts in Path mode with one stripe and no matrix; Distances must be assigned before any
        /// Solve call.
        /// </summary>
        public TravelingSalesmanSolver(RoadGraph graph)
        {
            this.tourKind = TourKind.Path;
            this.parallelism = 1;
            this.distances = null;
            this.random = new Random(1);
            this.graph = graph;
        }

        /// <summary>
        /// The executor is assigned before Parallelism because assigning a null executor resets
        /// parallelism to 1, which would otherwise overwrite the requested value.
        /// </summary>
        public TravelingSalesmanSolver(SingleInstanceGuard executor, int parallelism, RoadGraph graph)
            : this(graph)
        {
            this.Executor = executor;
            this.Parallelism = parallelism;
        }

        /// <summary>
        /// Parallelism is already set when Distances runs, which matters because the matrix setter
        /// splits neighbor-list building into that many stripes.
        /// </summary>
        public TravelingSalesmanSolver(SingleInstanceGuard executor, int parallelism, RoadGraph graph, double[][] distances)
            : this(executor, parallelism, graph)
        {
            this.Distances = distances;
        }

        public string Label
        {
            get { return this.label; }
            set { this.label = value; }
        }

        public int Parallelism
        {
            get { return this.parallelism; }
            // Accepts any value: Distances builds stripes 0 to value-1, and Solve treats values
            // below 2 as a request for sequential work.
            set
            {
                Diagnostics2.Trace(this.Label, value, this.parallelism, this.executor);
                this.parallelism = value;
            }
        }

        public SingleInstanceGuard Executor
        {
            get { return this.executor; }
            set
            {
                // Without an executor there is nothing to spread work over, so a single stripe and
                // a single job are forced, matching the sequential branches.
                if (value == null)
                {
                    this.parallelism = 1;
                }
                Diagnostics2.Trace(value);
                this.executor = value;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once. The managed part only clears the executor, which through its setter also sets
        /// parallelism to 1.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
                if (disposing)
                {
                    this.Executor = null;
                }
            }
        }

        public double[][] Distances
        {
            get
            {
                return this.distances;
            }
            set
            {
                // A null or empty matrix is rejected. cityCount is taken from the row count alone,
                // so each row must have that many entries.
                if (value == null || value.Length == 0)
                {
                    throw new InvalidArgumentRouteException(StringTable.GetEntry936());
                }
                this.cityCount = value.Length;
                this.distances = value;
                // Symmetrizes in place, so the caller's array changes too. Unequal d[i][j]=4 and
                // d[j][i]=6 both become 5, and when the loop later reaches (j, i) the values
                // already match and are left alone.
                for (int i = 0; i < this.cityCount; i++)
                {
                    for (int j = 0; j < this.cityCount; j++)
                    {
                        if (this.distances[i][j] != this.distances[j][i])
                        {
                            this.distances[i][j] = this.distances[j][i] = (this.distances[i][j] + this.distances[j][i]) * 0.5;
                        }
                    }
                }
                // Rows are filled by stripes: stripe k handles rows k, k+parallelism and so on.
                // Stripes therefore write disjoint rows of the shared array.
                this.neighbors = new int[this.cityCount][];
                // Without a worker the stripes run one after another on this thread, which still
                // covers every row.
                if (this.executor == null || this.executor.Worker == null)
                {
                    for (int k = 0; k < this.parallelism; k++)
                    {
                        this.BuildNeighborLists(k);
                    }
                    return;
                }
                // One job per stripe, with the stripe number as its argument; the jobs then go to
                // ApplySections together with the executor.
                TaskJob[] jobs = new TaskJob[this.parallelism];
                for (int k = 0; k < this.parallelism; k++)
                {
                    jobs[k] = this.executor.Worker.Enqueue(new TaskJob(new TaskDelegateArg(this.BuildNeighborLists), k));
                }
                this.graph.ApplySections(this.executor, jobs);
            }
        }

        public double Cost
        {
            get
            {
                // Cost needs a matrix and reports -1 when no tour has been solved yet.
                if (this.distances == null)
                {
                    throw new ArgumentNullRouteException(StringTable.GetEntry937());
                }
                if (this.tour != null)
                {
                    return this.TourCost(this.tour, this.cityCount);
                }
                return -1.0;
            }
        }

        public int[] Tour
        {
            get { return this.tour; }
        }

        public int CityCount
        {
            get { return this.cityCount; }
        }

        /// <summary>
        /// Job body for one stripe. For each of its rows, every other city is enqueued keyed by its
        /// distance and dequeued again, so neighbors[row] holds the cityCount-1 other cities in the
        /// queue's key order. The builders' forward and backward scans read these lists in that
        /// order. One queue is created per stripe and reused across its rows.
        /// </summary>
        private object BuildNeighborLists(object state)
        {
            KeyPriorityQueue queue = new KeyPriorityQueue();
            // state is the stripe number given when the job was queued.
            int row = (int)state;
            while (row < this.cityCount)
            {
                double[] rowDistances = this.distances[row];
                for (int i = 0; i < this.cityCount; i++)
                {
                    if (row != i)
                    {
                        queue.Enqueue(i, rowDistances[i]);
                    }
                }
                this.neighbors[row] = new int[this.cityCount - 1];
                for (int j = 0; j < this.cityCount - 1; j++)
                {
                    this.neighbors[row][j] = queue.Dequeue();
                }
                queue.Execute();
                // Steps by the stripe count: with parallelism 3, stripe 1 fills rows 1, 4, 7 and
                // so on.
                row += this.parallelism;
            }
            return null;
        }

        /// <summary>
        /// Writes 0 to cityCount-1 into the first cityCount slots.
        /// </summary>
        private void FillIdentity(int[] cities)
        {
            int index = 0;
            while (index < this.cityCount)
            {
                cities[index] = index;
                index++;
            }
        }

        /// <summary>
        /// Grows a tour by cheapest insertion, choosing the next city to insert from the start
        /// city's neighbor list. Forward takes the first unused entry, Backward the last unused
        /// one, and Scan the highest-numbered unused city. For Path the end is pinned in the last
        /// slot and excluded, so only cityCount-2 cities are placed besides it; the other kinds
        /// fill every slot.
        /// </summary>
        private void BuildNearestTour(int[] cities, ScanDirection direction, int start, int end)
        {
            int index;
            int count = 1;
            int next = 0;
            int limit = this.cityCount;
            int[] startNeighbors;
            bool[] used = new bool[this.cityCount];
            if (this.tourKind == TourKind.Path)
            {
                cities[0] = start;
                cities[this.cityCount - 1] = end;
                used[start] = true;
                used[end] = true;
                limit--;
            }
            else
            {
                cities[0] = start;
                used[start] = true;
            }
            startNeighbors = this.neighbors[start];
            // The first city after start comes from the matching end of start's list. If that city
            // is already used, which can only be the pinned Path end, the next entry in the same
            // direction is taken.
            if (direction == ScanDirection.Backward)
            {
                if (!used[startNeighbors[startNeighbors.Length - 1]])
                {
                    next = startNeighbors[startNeighbors.Length - 1];
                }
                else
                {
                    next = startNeighbors[startNeighbors.Length - 2];
                }
            }
            else if (!used[startNeighbors[0]])
            {
                next = startNeighbors[0];
            }
            else
            {
                next = startNeighbors[1];
            }
            cities[count++] = next;
            used[next] = true;
            // Each round inserts one more city, so the loop ends once count reaches limit.
            while (count < limit)
            {
                switch (direction)
                {
                    case ScanDirection.Forward:
                        for (index = 0; index < (this.cityCount - 1); index++)
                        {
                            if (!used[startNeighbors[index]])
                            {
                                next = startNeighbors[index];
                                break;
                            }
                        }
                        break;

                    case ScanDirection.Backward:
                        for (index = startNeighbors.Length - 1; index >= 0; index--)
                        {
                            if (!used[startNeighbors[index]])
                            {
                                next = startNeighbors[index];
                                break;
                            }
                        }
                        break;

                    case ScanDirection.Scan:
                        // There is no break here, so the loop leaves next at the highest-numbered
                        // unused city.
                        for (index = 0; index < this.cityCount; index++)
                        {
                            if (!used[index])
                            {
                                next = index;
                            }
                        }
                        break;
                }
                // Puts next at the cheapest spot inside the placed prefix and increments count.
                // For Path, count stays below cityCount-1, so the right shift never reaches the
                // pinned end.
                this.InsertCheapest(cities, ref count, next, true);
                used[next] = true;
            }
        }

        /// <summary>
        /// Initial tour.
        /// </summary>
        private void BuildGreedyTour(int[] cities, int start, int end)
        {
            // Nearest-neighbor construction from a plain list. After the identity fill,
            // remaining[start] is start itself, so the list can be read by index and later pruned
            // by value.
            this.FillIdentity(cities);
            List<int> remaining = new List<int>();
            remaining.AddRange(cities);
            cities[0] = remaining[start];
            // For Path the end is pinned last and removed from the pool, so the loop fills
            // positions 1 to cityCount-2 and stops just before it.
            if (this.tourKind == TourKind.Path)
            {
                cities[this.cityCount - 1] = remaining[end];
                remaining.Remove(end);
            }
            remaining.Remove(start);
            int i = 1;
            // Each pass appends the remaining city closest to the last placed one. Ties keep the
            // earliest city in the list because the test is strict.
            while (remaining.Count > 0)
            {
                double nearest = double.MaxValue;
                int index = 0;
                for (int j = 0; j < remaining.Count; j++)
                {
                    if (this.distances[cities[i - 1]][remaining[j]] < nearest)
                    {
                        nearest = this.distances[cities[i - 1]][remaining[j]];
                        index = j;
                    }
                }
                cities[i] = remaining[index];
                remaining.RemoveAt(index);
                i++;
            }
        }

        /// <summary>
        /// Nearest-neighbor construction that follows neighbor lists: each step takes the first
        /// unused entry of the last placed city's list. An optional second city is forced into slot
        /// 1 so callers can vary the tour from a fixed start; it is ignored when negative or equal
        /// to start or end. For Path the end is pinned last and marked used, so the walk never
        /// picks it.
        /// </summary>
        private void BuildNearestNeighborTour(int[] cities, int start, int end, int second)
        {
            int index;
            int count = 1;
            int limit = this.cityCount;
            int next = 0;
            bool[] used = new bool[this.cityCount];
            cities[0] = start;
            used[start] = true;
            if (this.tourKind == TourKind.Path)
            {
                used[end] = true;
                cities[this.cityCount - 1] = end;
                limit = this.cityCount - 1;
            }
            if (second >= 0 && second != start && second != end)
            {
                cities[count++] = second;
                used[second] = true;
            }
            while (count < limit)
            {
                // The value -1 would remain only if every entry were used. That cannot happen
                // while count < limit, because each list holds all other cities.
                next = -1;
                int[] candidates = this.neighbors[cities[count - 1]];
                for (index = 0; index < candidates.Length; index++)
                {
                    if (!used[candidates[index]])
                    {
                        next = candidates[index];
                        break;
                    }
                }
                cities[count++] = next;
                used[next] = true;
            }
        }

        /// <summary>
        /// Returns the smallest added length for putting city into the prefix cities[0..count-1]
        /// and, when apply is true, also inserts it there. Position p means between cities[p-1] and
        /// cities[p]; for Cycle the extra position p = count uses the closing edge back to
        /// cities[0]. The cost is d(prev, city) + d(city, next) - d(prev, next): with d(A,X)=2,
        /// d(X,B)=3 and d(A,B)=4 the delta is 1.
        /// </summary>
        private double InsertCheapest(int[] cities, ref int count, int city, bool apply)
        {
            double delta;
            int position;
            double best = double.MaxValue;
            int last = 0;
            int bestPosition = 0;
            // Path and Open test positions 1 to count-1 only, so a city never lands before
            // cities[0] or after cities[count-1]. Callers place two cities before inserting.
            if (this.tourKind == TourKind.Cycle)
            {
                last = count;
            }
            else
            {
                last = count - 1;
            }
            position = 1;
            while (position <= last)
            {
                delta = this.distances[cities[position - 1]][city];
                if (position >= count)
                {
                    delta -= this.distances[cities[position - 1]][cities[0]];
                    delta += this.distances[city][cities[0]];
                }
                else
                {
                    delta -= this.distances[cities[position - 1]][cities[position]];
                    delta += this.distances[city][cities[position]];
                }
                if (delta < best)
                {
                    bestPosition = position;
                    best = delta;
                }
                position++;
            }
            // Shifts cities[bestPosition..count-1] one slot right, so the array needs room at
            // index count.
            if (apply)
            {
                position = count;
                while (position >= (bestPosition + 1))
                {
                    cities[position] = cities[position - 1];
                    position--;
                }
                cities[bestPosition] = city;
                count = count + 1;
            }
            return best;
        }

        /// <summary>
        /// Cheapest-insertion path. Starting from [start, end], each round tries every remaining
        /// city with InsertCheapest in dry-run mode and inserts the one with the lowest added cost.
        /// Because non-Cycle insertion never goes past the last prefix city, end stays last. Valid
        /// only in Path mode.
        /// </summary>
        private int[] BuildInsertionPath(int start, int end)
        {
            if (this.tourKind != TourKind.Path)
            {
                throw new InternalErrorRouteException(StringTable.GetEntry938());
            }
            int[] cities = new int[this.cityCount];
            cities[0] = start;
            cities[1] = end;
            int count = 2;
            List<int> list = new List<int>();
            for (int i = 0; i < this.cityCount; i++)
            {
                if (i != start && i != end)
                {
                    list.Add(i);
                }
            }
            while (count < this.cityCount)
            {
                double bestCost = double.MaxValue;
                int bestIndex = -1;
                for (int j = 0; j < list.Count; j++)
                {
                    double cost = this.InsertCheapest(cities, ref count, list[j], false);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestIndex = j;
                    }
                }
                this.InsertCheapest(cities, ref count, list[bestIndex], true);
                list.RemoveAt(bestIndex);
            }
            return cities;
        }

        /// <summary>
        /// Classifies edge (from, to) against the chain in cities[0..count-1], where used marks
        /// chain members. It returns 1 if the edge extends the tail (from is the tail and to is
        /// new) or the head (to is the head and from is new). It returns -1 if either end is
        /// already in the chain in any other way, and 0 if both ends lie outside the chain.
        /// Example: for chain [4,7], edges (7,2) and (3,4) give 1 and edge (4,9) gives -1.
        /// </summary>
        private int GetEdgeStatus(int[] cities, int count, int from, int to, bool[] used)
        {
            if (cities[count - 1] == from && !used[to])
            {
                return 1;
            }
            if (cities[0] == to && !used[from])
            {
                return 1;
            }
            if (used[from] || used[to])
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Greedy-edge construction of one chain. All ordered city pairs are queued keyed by
        /// distance and taken in that order. The first pair starts the chain, and a pair touching
        /// an end is attached there. A pair disjoint from the chain is parked in a pending buffer,
        /// and a pair with any other endpoint already in the chain is dropped. After each
        /// attachment the pending pairs are retried until a pass changes nothing.
        /// </summary>
        private void BuildGreedyEdgeTour(int[] cities)
        {
            int shift;
            int status;
            int count = 0;
            int pendingCount = 0;
            KeyPriorityQueue queue = new KeyPriorityQueue();
            // Pending pairs live in two int buffers used alternately, two slots per pair. Both
            // grow by 100000 slots together, so either can take a full copy of the other.
            int blockSize = 100000;
            int[] first = new int[blockSize];
            int[] second = new int[blockSize];
            int[] pending = first;
            ushort from = 0;
            ushort to = 0;
            bool extended = false;
            bool changed = false;
            bool[] used = new bool[this.cityCount];
            int index = 0;
            while (index < this.cityCount)
            {
                int other = 0;
                while (other < this.cityCount)
                {
                    if (index != other)
                    {
                        // Packing keeps each city number in 16 bits, so cities must be numbered
                        // below 65536.
                        queue.Enqueue(this.PackPair((ushort)index, (ushort)other), this.distances[index][other]);
                    }
                    other++;
                }
                index++;
            }
            while (count < this.cityCount)
            {
                // Retry pass: pairs that are still disjoint (status 0) are copied to the other
                // buffer. At the first attachable pair the chain grows, the rest of the buffer is
                // copied unexamined and the pass ends. Passes repeat while one attached something
                // and the chain is not yet full.
                if (extended && (pendingCount > 0))
                {
                    do
                    {
                        int[] target;
                        changed = false;
                        int targetCount = 0;
                        if (pending == first)
                        {
                            target = second;
                        }
                        else
                        {
                            target = first;
                        }
                        index = 0;
                        while (index < pendingCount)
                        {
                            from = (ushort)pending[index];
                            to = (ushort)pending[index + 1];
                            status = this.GetEdgeStatus(cities, count, from, to, used);
                            if (status == 0)
                            {
                                target[targetCount++] = from;
                                target[targetCount++] = to;
                            }
                            else if (status == 1)
                            {
                                changed = true;
                                if (from == cities[count - 1])
                                {
                                    cities[count++] = to;
                                    used[to] = true;
                                }
                                else
                                {
                                    // Prepending shifts the whole chain one slot right to free
                                    // index 0.
                                    int move = count;
                                    while (move > 0)
                                    {
                                        cities[move] = cities[move - 1];
                                        move--;
                                    }
                                    cities[0] = from;
                                    count++;
                                    used[from] = true;
                                }
                                if ((pendingCount - index) - 2 <= 0)
                                {
                                    break;
                                }
                                Array.Copy(pending, index + 2, target, targetCount, (pendingCount - index) - 2);
                                targetCount += (pendingCount - index) - 2;
                                break;
                            }
                            index += 2;
                        }
                        // The buffer just written becomes the pending one for the next pass.
                        if (target == first)
                        {
                            pending = first;
                        }
                        else
                        {
                            pending = second;
                        }
                        pendingCount = targetCount;
                    } while (changed && (count < this.cityCount));
                    extended = false;
                }
                this.UnpackPair(queue.Dequeue(), out from, out to);
                // The very first dequeued pair becomes the whole chain.
                if (count == 0)
                {
                    cities[0] = from;
                    cities[1] = to;
                    count += 2;
                    used[from] = true;
                    used[to] = true;
                }
                else
                {
                    status = this.GetEdgeStatus(cities, count, from, to, used);
                    if (status >= 0)
                    {
                        if (status == 1)
                        {
                            extended = true;
                            if (from == cities[count - 1])
                            {
                                cities[count++] = to;
                                used[to] = true;
                            }
                            else
                            {
                                shift = count;
                                while (shift > 0)
                                {
                                    cities[shift] = cities[shift - 1];
                                    shift--;
                                }
                                cities[0] = from;
                                count++;
                                used[from] = true;
                            }
                        }
                        else
                        {
                            // Grows the buffers before they run out of room for a pair.
                            // Array.Resize replaces the arrays, so pending is pointed at the new
                            // array again.
                            if (pendingCount >= (first.Length - 1))
                            {
                                if (pending == first)
                                {
                                    Array.Resize<int>(ref first, first.Length + blockSize);
                                    Array.Resize<int>(ref second, second.Length + blockSize);
                                    pending = first;
                                }
                                else
                                {
                                    Array.Resize<int>(ref first, first.Length + blockSize);
                                    Array.Resize<int>(ref second, second.Length + blockSize);
                                    pending = second;
                                }
                            }
                            // A disjoint pair is parked. extended is cleared, so no retry pass
                            // runs until the chain grows.
                            pending[pendingCount++] = from;
                            pending[pendingCount++] = to;
                            extended = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Packs two 16-bit values into one int key, with first in the high half: (3, 7) gives
        /// 3*65536+7 = 196615. A first value of 32768 or more sets the sign bit.
        /// </summary>
        private int PackPair(ushort first, ushort second)
        {
            return (((first << 16) | second));
        }

        /// <summary>
        /// Recovers both halves even when the packed int is negative, because each cast keeps only
        /// the low 16 bits.
        /// </summary>
        private void UnpackPair(int packed, out ushort first, out ushort second)
        {
            first = (ushort)(packed >> 16);
            second = (ushort)(packed & 0xffff);
        }

        /// <summary>
        /// Arithmetic shift: when the high half is below 32768 the packed value is non-negative,
        /// and this returns the original numbers.
        /// </summary>
        private void UnpackPair(int packed, out int first, out int second)
        {
            first = packed >> 16;
            second = packed & 0xffff;
        }

        /// <summary>
        /// Queues every ordered pair (i, j) of non-hub cities by its saving relative to the hub,
        /// d(hub, j) + d(i, hub) - d(i, j). The key is the negated saving, so a queue yielding the
        /// smallest key first returns the largest savings first. Example: d(hub,j)=5, d(i,hub)=4
        /// and d(i,j)=3 give a saving of 6 and a key of -6. Negative savings are skipped.
        /// </summary>
        private KeyPriorityQueue BuildSavingsQueue(int hub)
        {
            KeyPriorityQueue queue = new KeyPriorityQueue();
            for (ushort i = 0; i < this.cityCount; i++)
            {
                if (i != hub)
                {
                    for (ushort j = 0; j < this.cityCount; j++)
                    {
                        if (i != j && j != hub)
                        {
                            double saving = ((this.distances[hub][j] + this.distances[i][hub]) - this.distances[i][j]);
                            if (saving >= 0.0)
                            {
                                queue.Enqueue(this.PackPair(i, j), -saving);
                            }
                        }
                    }
                }
            }
            return queue;
        }

        /// <summary>
        /// Savings-style cycle construction around a hub. Each non-hub city starts as a one-node
        /// chain, and pairs are taken from the savings queue. When (first, second) names the head
        /// of one chain and the tail of another, the chain ending in second is followed by the
        /// chain starting with first. Pairs without such a match are discarded. When one chain is
        /// left, the tour is the hub followed by that chain. Cycle only.
        /// </summary>
        private void BuildFragmentTour(int[] cities, int hub)
        {
            int index;
            if (this.tourKind != TourKind.Cycle)
            {
                throw new InternalErrorRouteException(StringTable.GetEntry939());
            }
            Fragment[] fragments = new Fragment[this.cityCount];
            int count = 0;
            for (index = 0; index < this.cityCount; index++)
            {
                if (index != hub)
                {
                    Fragment fragment = new Fragment();
                    fragment.Head = new FragmentNode(index);
                    fragment.Tail = fragment.Head;
                    fragments[count++] = fragment;
                }
            }
            KeyPriorityQueue queue = this.BuildSavingsQueue(hub);
            ushort first = 0;
            ushort second = 0;
            int headIndex = 0;
            while (count > 1)
            {
                this.UnpackPair(queue.Dequeue(), out first, out second);
                Fragment headFragment = null;
                Fragment tailFragment = null;
                for (index = 0; index < count; index++)
                {
                    Fragment candidate = fragments[index];
                    // The else-if stops one chain from matching both roles, so a merge never joins
                    // a chain to itself.
                    if (candidate.Head.City == first)
                    {
                        headIndex = index;
                        headFragment = candidate;
                    }
                    else if (candidate.Tail.City == second)
                    {
                        tailFragment = candidate;
                    }
                    if ((headFragment != null) && (tailFragment != null))
                    {
                        break;
                    }
                }
                if ((headFragment != null) && (tailFragment != null))
                {
                    count--;
                    // The head chain's slot is closed up; the tail chain object stays in the array
                    // and now spans both chains.
                    for (int i = headIndex; i < count; i++)
                    {
                        fragments[i] = fragments[i + 1];
                    }
                    tailFragment.Tail.Next = headFragment.Head;
                    tailFragment.Tail = headFragment.Tail;
                }
            }
            cities[0] = hub;
            FragmentNode node = fragments[0].Head;
            index = 1;
            while (node != null)
            {
                cities[index++] = node.City;
                node = node.Next;
            }
        }

        /// <summary>
        /// Farthest-insertion cycle. successors[c] is the city after c in the partial cycle, or -1
        /// while c is outside it, and nearest[c] is c's distance to the closest tour city. Each
        /// step adds the outside city with the largest nearest value at the edge where it raises
        /// the length least. The remaining cities' nearest values are then lowered using the new
        /// city's row.
        /// </summary>
        private void BuildFarthestInsertionTour(int[] cities, int start)
        {
            if (this.tourKind != TourKind.Cycle)
            {
                throw new InternalErrorRouteException(StringTable.GetEntry940());
            }
            int insertAfter = 0;
            int insertBefore = 0;
            int farthest = 0;
            int current;
            double[] nearest = new double[this.cityCount];
            int[] successors = new int[this.cityCount];
            int step = 0;
            while (step < this.cityCount)
            {
                successors[step] = -1;
                step++;
            }
            // The start begins as a one-city cycle pointing to itself, so the first insertion
            // turns it into a two-city loop.
            successors[start] = start;
            step = 0;
            while (step < this.cityCount)
            {
                nearest[step] = this.distances[start][step];
                step++;
            }
            step = 0;
            while (step < (this.cityCount - 1))
            {
                double farthestDistance = double.MinValue;
                int inner = 0;
                while (inner < this.cityCount)
                {
                    if ((successors[inner] == -1) && (nearest[inner] > farthestDistance))
                    {
                        farthestDistance = nearest[inner];
                        farthest = inner;
                    }
                    inner++;
                }
                double bestIncrease = double.MaxValue;
                current = start;
                inner = 0;
                // After step s the cycle holds s+1 cities, so walking s+1 successor links visits
                // every edge once.
                while (inner <= step)
                {
                    int successor = successors[current];
                    double increase = ((this.distances[current][farthest] + this.distances[farthest][successor]) - this.distances[current][successor]);
                    if (increase < bestIncrease)
                    {
                        bestIncrease = increase;
                        insertAfter = current;
                        insertBefore = successor;
                    }
                    current = successor;
                    inner++;
                }
                successors[farthest] = insertBefore;
                successors[insertAfter] = farthest;
                double[] row = this.distances[farthest];
                inner = 0;
                while (inner < this.cityCount)
                {
                    if ((successors[inner] == -1) && (row[inner] < nearest[inner]))
                    {
                        nearest[inner] = row[inner];
                    }
                    inner++;
                }
                step++;
            }
            // Unrolls the successor links from start into array order.
            current = start;
            step = 0;
            while (step < this.cityCount)
            {
                cities[step] = current;
                current = successors[current];
                step++;
            }
        }

        /// <summary>
        /// Sums consecutive edges over the whole array, ignoring count, and adds the closing edge
        /// only for Cycle. For [0, 2, 1] a cycle costs d(0,2)+d(2,1)+d(1,0), while a path or open
        /// route costs only the first two terms.
        /// </summary>
        private double TourCost(int[] cities, int count)
        {
            double cost = 0.0;
            int index = 0;
            while (index < (cities.Length - 1))
            {
                cost += this.distances[cities[index]][cities[index + 1]];
                index++;
            }
            if (this.tourKind == TourKind.Cycle)
            {
                cost += this.distances[cities[cities.Length - 1]][cities[0]];
            }
            return cost;
        }

        /// <summary>
        /// Moves cities[from] so that it ends up between the cities that were at to-1 and to. It is
        /// removed by shifting left, to drops by one when it lay after from, and then the tail is
        /// shifted right. Example: [a,b,c,d,e] with from 1 and to 4 gives [a,c,d,b,e].
        /// </summary>
        private void MoveCity(int[] cities, int from, int to)
        {
            int moved = cities[from];
            for (int i = from; i < (this.cityCount - 1); i++)
            {
                cities[i] = cities[i + 1];
            }
            if (from < to)
            {
                to--;
            }
            for (int j = this.cityCount - 2; j >= to; j--)
            {
                cities[j + 1] = cities[j];
            }
            cities[to] = moved;
        }

        /// <summary>
        /// Exchange move. For positions first and second at least two apart, delta removes the four
        /// edges around both cities and adds the four edges with the cities swapped; after wraps to
        /// 0 at the last slot. Any pair with a negative delta replaces the stored one, so the swap
        /// applied is the last such pair in scan order.
        /// </summary>
        private bool SwapImprove(int[] cities)
        {
            double bestDelta = 0.0;
            int firstLimit = this.cityCount - 2;
            int secondLimit = this.cityCount - 1;
            int bestFirst = -1;
            int bestSecond = -1;
            // Cycle widens both ranges by one so pairs touching the last slot and the closing edge
            // are tried. Position 0 is never chosen.
            if (this.tourKind == TourKind.Cycle)
            {
                firstLimit = this.cityCount - 1;
                secondLimit = this.cityCount;
            }
            for (int first = 1; first < firstLimit; first++)
            {
                for (int second = first + 2; second < secondLimit; second++)
                {
                    int after = ((second == (this.cityCount - 1)) ? 0 : (second + 1));
                    double delta = ((((-this.distances[cities[first - 1]][cities[first]] - this.distances[cities[first]][cities[first + 1]]) - this.distances[cities[second - 1]][cities[second]]) - this.distances[cities[second]][cities[after]]) + (((this.distances[cities[first - 1]][cities[second]] + this.distances[cities[second]][cities[first + 1]]) + this.distances[cities[second - 1]][cities[first]]) + this.distances[cities[first]][cities[after]]));
                    if (delta < bestDelta)
                    {
                        bestFirst = first;
                        bestSecond = second;
                    }
                }
            }
            if (bestFirst >= 0)
            {
                int saved = cities[bestFirst];
                cities[bestFirst] = cities[bestSecond];
                cities[bestSecond] = saved;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Single-city relocation. For each position, removeGain is what the tour saves by dropping
        /// the city and joining its neighbors, and bestInsert is the cheapest reinsertion between
        /// two other adjacent cities. The move with the most negative bestInsert - removeGain below
        /// Epsilon is applied with MoveCity. Example: removing x from a-x-b with d(a,x)=3, d(x,b)=4
        /// and d(a,b)=5 saves 2, and reinserting at cost 1 gives -1.
        /// </summary>
        private bool RelocateImprove(int[] cities)
        {
            double bestDelta = Epsilon;
            int bestCity = -1;
            int bestPosition = -1;
            // Position 0 is never moved. In Path and Open, positions and targets stop short of the
            // last slot, so the first city and, for Path, the end keep their slots.
            int cityLimit = this.cityCount - 2;
            int positionLimit = this.cityCount - 1;
            if (this.tourKind == TourKind.Cycle)
            {
                cityLimit = this.cityCount - 1;
                positionLimit = this.cityCount;
            }
            int position = 1;
            while (position < cityLimit)
            {
                double removeGain = (this.distances[cities[position - 1]][cities[position]] + this.distances[cities[position]][cities[position + 1]]) - this.distances[cities[position - 1]][cities[position + 1]];
                double[] row = this.distances[cities[position]];
                double bestInsert = double.MaxValue;
                int bestTarget = 0;
                int target = 1;
                while (target < positionLimit)
                {
                    // Targets within one of the city's own position are skipped, since those slots
                    // touch the edges being removed.
                    if ((position < (target - 1)) || (position > (target + 1)))
                    {
                        double insertCost = (this.distances[cities[target - 1]][cities[position]] + row[cities[target]]) - this.distances[cities[target - 1]][cities[target]];
                        if (insertCost < bestInsert)
                        {
                            bestInsert = insertCost;
                            bestTarget = target;
                        }
                    }
                    target++;
                }
                if ((bestInsert - removeGain) < bestDelta)
                {
                    bestCity = position;
                    bestPosition = bestTarget;
                    bestDelta = bestInsert - removeGain;
                }
                position++;
            }
            if (bestCity >= 0)
            {
                this.MoveCity(cities, bestCity, bestPosition);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reverses the slots after the lower index up to and including the higher one. This is the
        /// 2-opt reversal for edges (low, low+1) and (high, high+1). Example: [A,B,C,D,E] with 0
        /// and 3 becomes [A,D,C,B,E]. The lower slot itself is never moved.
        /// </summary>
        private void ReverseSegment(int[] cities, int first, int second)
        {
            if (first < second)
            {
                while ((first = first + 1) < second)
                {
                    int saved = cities[first];
                    cities[first] = cities[second];
                    cities[second--] = saved;
                }
            }
            else
            {
                while ((second = second + 1) < first)
                {
                    int saved = cities[second];
                    cities[second] = cities[first];
                    cities[first--] = saved;
                }
            }
        }

        /// <summary>
        /// Scores triples i &lt; j &lt; k. baseDelta is the 2-opt change for the edges after i and
        /// after j, and optionA and optionB are two further edge exchanges involving the edge after
        /// k. The cheaper option is added, and the best combined change below zero is applied as
        /// two ReverseSegment calls using the recorded index pairs.
        /// </summary>
        private bool ThreeOptImprove(int[] cities)
        {
            double bestDelta = 0.0;
            bool improved = false;
            int firstStart = 0;
            int firstEnd = 0;
            int secondStart = 0;
            int secondEnd = 0;
            int iLimit = this.cityCount - 3;
            int jLimit = this.cityCount - 2;
            int kLimit = this.cityCount;
            if (this.tourKind == TourKind.Cycle)
            {
                iLimit = this.cityCount - 2;
                jLimit = this.cityCount - 1;
                kLimit = this.cityCount;
            }
            int i = 0;
            while (i < iLimit)
            {
                // Wrapped successor indices let the closing edge count in Cycle mode.
                int iNext = (i == (this.cityCount - 1)) ? 0 : (i + 1);
                double[] iRow = this.distances[cities[i]];
                double[] iNextRow = this.distances[cities[iNext]];
                int j = i + 2;
                while (j < jLimit)
                {
                    int jNext = (j == (this.cityCount - 1)) ? 0 : (j + 1);
                    double[] jRow = this.distances[cities[j]];
                    double baseDelta = ((-iRow[cities[iNext]] - jRow[cities[jNext]]) + iRow[cities[j]]) + iNextRow[cities[jNext]];
                    int k = j + 2;
                    while (k < kLimit)
                    {
                        int kNext = (k == (this.cityCount - 1)) ? 0 : (k + 1);
                        double optionA = ((-this.distances[cities[i]][cities[j]] - this.distances[cities[k]][cities[kNext]]) + this.distances[cities[i]][cities[k]]) + this.distances[cities[j]][cities[kNext]];
                        double optionB = ((-this.distances[cities[iNext]][cities[jNext]] - this.distances[cities[k]][cities[kNext]]) + this.distances[cities[iNext]][cities[k]]) + this.distances[cities[jNext]][cities[kNext]];
                        if (optionA < optionB)
                        {
                            if ((baseDelta + optionA) < bestDelta)
                            {
                                firstStart = i;
                                firstEnd = j;
                                secondStart = i;
                                secondEnd = k;
                                bestDelta = baseDelta + optionA;
                                improved = true;
                            }
                        }
                        else if ((baseDelta + optionB) < bestDelta)
                        {
                            firstStart = i;
                            firstEnd = j;
                            if (firstStart < firstEnd)
                            {
                                secondStart = j;
                            }
                            else
                            {
                                secondStart = iNext;
                            }
                            secondEnd = k;
                            bestDelta = baseDelta + optionB;
                            improved = true;
                        }
                        k++;
                    }
                    j++;
                }
                i++;
            }
            if (improved)
            {
                this.ReverseSegment(cities, firstStart, firstEnd);
                this.ReverseSegment(cities, secondStart, secondEnd);
            }
            return improved;
        }

        /// <summary>
        /// Batch 2-opt. Every pair (i, j) whose reversal gains more than the Epsilon margin is
        /// queued by its delta. Each queued move is then re-checked against the current tour before
        /// it is applied, because earlier reversals in the same batch may have changed the edges
        /// involved. The caller's queue is left empty, so it can be reused. Delta = -d(i,i+1) -
        /// d(j,j+1) + d(i,j) + d(i+1,j+1): with 5, 6, 3 and 4 that is -4.
        /// </summary>
        private bool TwoOptImprove(KeyPriorityQueue queue, int[] cities)
        {
            int first = -1;
            int second = -1;
            int next;
            int after;
            int firstLimit = this.cityCount - 2;
            int secondLimit = this.cityCount - 1;
            bool improved = false;
            // Cycle adds pairs that use the closing edge through after = 0. In Path and Open the
            // last slot never falls inside a reversal.
            if (this.tourKind == TourKind.Cycle)
            {
                firstLimit = this.cityCount - 1;
                secondLimit = this.cityCount;
            }
            for (int i = 0; i < firstLimit; i++)
            {
                next = i + 1;
                double[] firstRow = this.distances[cities[i]];
                double[] nextRow = this.distances[cities[next]];
                for (int j = i + 2; j < secondLimit; j++)
                {
                    after = (j == (this.cityCount - 1)) ? 0 : (j + 1);
                    double delta = ((-firstRow[cities[next]] + nextRow[cities[after]]) + -this.distances[cities[j]][cities[after]]) + firstRow[cities[j]];
                    if (delta < Epsilon)
                    {
                        queue.Enqueue(this.PackPair((ushort)i, (ushort)j), delta);
                    }
                }
            }
            while (queue.Count > 0)
            {
                // Positions were packed as 16-bit halves and are read back with the int overload.
                this.UnpackPair(queue.Dequeue(), out first, out second);
                next = first + 1;
                after = (second == (this.cityCount - 1)) ? 0 : (second + 1);
                if (((-this.distances[cities[first]][cities[next]] + this.distances[cities[next]][cities[after]]) + -this.distances[cities[second]][cities[after]]) + this.distances[cities[first]][cities[second]] < Epsilon)
                {
                    this.ReverseSegment(cities, first, second);
                    improved = true;
                }
            }
            return improved;
        }

        /// <summary>
        /// Best-improvement 2-opt: scans the same pairs as TwoOptImprove but applies only the
        /// single reversal with the most negative delta, using zero rather than Epsilon as the bar.
        /// </summary>
        private bool BestTwoOptImprove(int[] cities)
        {
            double bestDelta = 0.0;
            bool improved = false;
            int bestFirst = 0;
            int bestSecond = 0;
            int firstLimit = this.cityCount - 2;
            int secondLimit = this.cityCount - 1;
            if (this.tourKind == TourKind.Cycle)
            {
                firstLimit = this.cityCount - 1;
                secondLimit = this.cityCount;
            }
            int first = 0;
            while (first < firstLimit)
            {
                int next = (first == (this.cityCount - 1)) ? 0 : (first + 1);
                double[] firstRow = this.distances[cities[first]];
                double[] nextRow = this.distances[cities[next]];
                int second = first + 2;
                while (second < secondLimit)
                {
                    int after = (second == (this.cityCount - 1)) ? 0 : (second + 1);
                    double delta = ((-firstRow[cities[next]] + -this.distances[cities[second]][cities[after]]) + firstRow[cities[second]]) + nextRow[cities[after]];
                    if (delta < bestDelta)
                    {
                        bestFirst = first;
                        bestSecond = second;
                        bestDelta = delta;
                        improved = true;
                    }
                    second++;
                }
                first++;
            }
            if (improved)
            {
                this.ReverseSegment(cities, bestFirst, bestSecond);
            }
            return improved;
        }

        /// <summary>
        /// First-improvement 2-opt: applies the first reversal found with a negative delta and
        /// returns at once, so each call makes at most one change.
        /// </summary>
        private bool FirstTwoOptImprove(int[] cities)
        {
            int next;
            int after;
            int firstLimit = this.cityCount - 2;
            int secondLimit = this.cityCount - 1;
            if (this.tourKind == TourKind.Cycle)
            {
                firstLimit = this.cityCount - 1;
                secondLimit = this.cityCount;
            }
            int first = 0;
            while (first < firstLimit)
            {
                next = (first == (this.cityCount - 1)) ? 0 : (first + 1);
                double[] firstRow = this.distances[cities[first]];
                double[] nextRow = this.distances[cities[next]];
                int second = first + 2;
                while (second < secondLimit)
                {
                    after = (second == (this.cityCount - 1)) ? 0 : (second + 1);
                    double delta = ((-firstRow[cities[next]] + -this.distances[cities[second]][cities[after]]) + firstRow[cities[second]]) + nextRow[cities[after]];
                    if (delta < 0.0)
                    {
                        this.ReverseSegment(cities, first, second);
                        return true;
                    }
                    second++;
                }
                first++;
            }
            return false;
        }

        /// <summary>
        /// Random changes to vary restarts: each move reverses slots between two distinct random
        /// indices drawn from 0 to cityCount-2, because Random.Next excludes its upper bound.
        /// ReverseSegment never moves the lower index or anything above the higher one, so slot 0
        /// and the last slot stay put. This preserves the start and, for Path, the end. The lock
        /// keeps parallel jobs from using the shared Random at the same time.
        /// </summary>
        private void Perturb(int[] cities, int moves)
        {
            // With two cities both draws would always be 0, and the do-while looking for a
            // different index would never end.
            if (cities.Length > 2)
            {
                lock (this.random)
                {
                    int i = 0;
                    while (i < moves)
                    {
                        int second;
                        int first = this.random.Next(0, this.cityCount - 1);
                        do
                        {
                            second = this.random.Next(0, this.cityCount - 1);
                        }
                        while (second == first);
                        this.ReverseSegment(cities, first, first + 1);
                        this.ReverseSegment(cities, first, second);
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Job entry point: the three restart kinds go to SolveRepeated and the sweep kinds to
        /// SolveSweep. The tour is stored on the task so Solve can collect it from the task array.
        /// </summary>
        private object RunSolveTask(object state)
        {
            SolveTask task = (SolveTask)state;
            if (((task.Kind == ConstructionKind.InsertionPerturbed) || (task.Kind == ConstructionKind.NearestPerturbed)) || (task.Kind == ConstructionKind.BestScan))
            {
                task.Result = this.SolveRepeated(task.Kind, task.Start, task.End, task.Budget, task.Index);
            }
            else
            {
                task.Result = this.SolveSweep(task.Kind, task.Start, task.End, task.Budget, task.Threshold, task.Index);
            }
            return task.Result;
        }

        /// <summary>
        /// Chooses one of the three restart kinds with equal chance; Random.Next(0, 3) yields 0, 1
        /// or 2.
        /// </summary>
        private ConstructionKind PickRandomKind()
        {
            int pick;
            lock (this.random)
            {
                pick = this.random.Next(0, 3);
            }
            switch (pick)
            {
                case 0:
                    return ConstructionKind.NearestPerturbed;

                case 1:
                    return ConstructionKind.BestScan;

                case 2:
                    return ConstructionKind.InsertionPerturbed;
            }
            throw new InvalidOperationRouteException(StringTable.GetEntry941());
        }

        /// <summary>
        /// Restart loop. Each round builds a fresh tour with the given kind and perturbs it for the
        /// two perturbed kinds. It then runs 2-opt batches and relocations and keeps a copy of the
        /// cheapest tour. Rounds continue while sweep jobs are still counted in pendingWorkers or
        /// while a positive budget is not used up; with neither, exactly one round runs.
        /// </summary>
        private int[] SolveRepeated(ConstructionKind kind, int start, int end, double budget, int index)
        {
            Watch watch = new Watch();
            int[] best = null;
            int[] current = new int[this.cityCount];
            KeyPriorityQueue queue = new KeyPriorityQueue();
            int startCity = 0;
            int perturbations = 3;
            do
            {
                int second;
                // Cycle varies the start city each round. Path and Open keep the given start and
                // vary the forced second city instead, which only BuildNearestNeighborTour reads.
                if (this.tourKind == TourKind.Cycle)
                {
                    start = startCity;
                    second = -1;
                }
                else
                {
                    second = startCity;
                }
                switch (kind)
                {
                    case ConstructionKind.NearestPerturbed:
                        this.BuildNearestTour(current, ScanDirection.Backward, start, end);
                        this.Perturb(current, perturbations);
                        break;

                    case ConstructionKind.BestScan:
                        this.BuildNearestTour(current, ScanDirection.Scan, start, end);
                        break;

                    case ConstructionKind.InsertionPerturbed:
                        this.BuildNearestNeighborTour(current, start, end, second);
                        this.Perturb(current, perturbations);
                        break;

                    default:
                        throw new InternalErrorRouteException(StringTable.GetEntry942());
                }
                // Local search tries 2-opt first and relocation only when 2-opt found nothing. It
                // stops early when pendingWorkers is exactly zero or the budget is spent.
                while (this.TwoOptImprove(queue, current) || this.RelocateImprove(current))
                {
                    if ((this.pendingWorkers == 0) || ((budget > 0.0) && (watch.Seconds >= budget)))
                    {
                        break;
                    }
                }
                // current is overwritten in the next round, so the winner is copied rather than
                // referenced.
                if ((best == null) || (this.TourCost(best, this.cityCount) > this.TourCost(current, this.cityCount)))
                {
                    if (best == null)
                    {
                        best = (int[])current.Clone();
                    }
                    else
                    {
                        Array.Copy(current, best, this.cityCount);
                    }
                }
                // startCity cycles through 0 to cityCount-1 and wraps.
                if (++startCity >= this.cityCount)
                {
                    startCity = 0;
                }
            }
            while ((this.pendingWorkers > 0) || ((budget > 0.0) && (watch.Seconds < budget)));
            return best;
        }

        /// <summary>
        /// Sweep run. Insertion rebuilds from every city in turn (as start for Cycle, as forced
        /// second city otherwise) until all are done or threshold time passes; the other kinds
        /// build once. Afterwards the sweep counts itself out of pendingWorkers. If another sweep
        /// is still running or budget time remains, it runs SolveRepeated with a random kind and
        /// keeps whichever tour is cheaper.
        /// </summary>
        private int[] SolveSweep(ConstructionKind kind, int start, int end, double budget, double threshold, int index)
        {
            Watch watch = new Watch();
            int[] best = null;
            int[] current = new int[this.cityCount];
            KeyPriorityQueue queue = new KeyPriorityQueue();
            int startCity = 0;
            do
            {
                int second;
                if (this.tourKind == TourKind.Cycle)
                {
                    start = startCity;
                    second = -1;
                }
                else
                {
                    second = startCity;
                }
                switch (kind)
                {
                    case ConstructionKind.NearestBackward:
                        this.BuildNearestTour(current, ScanDirection.Backward, start, end);
                        break;

                    case ConstructionKind.NearestForward:
                        this.BuildNearestTour(current, ScanDirection.Forward, start, end);
                        break;

                    case ConstructionKind.Insertion:
                        this.BuildNearestNeighborTour(current, start, end, second);
                        break;

                    case ConstructionKind.Fragment:
                        this.BuildFragmentTour(current, start);
                        break;

                    default:
                        throw new InternalErrorRouteException(StringTable.GetEntry943());
                }
                while (this.TwoOptImprove(queue, current) || this.RelocateImprove(current))
                {
                    // A positive threshold also caps local-search time, so one long improvement
                    // run cannot hold up the sweep.
                    if (((threshold > 0.0) && (watch.Seconds >= threshold)) || (startCity >= this.cityCount))
                    {
                        break;
                    }
                }
                if ((best == null) || (this.TourCost(best, this.cityCount) > this.TourCost(current, this.cityCount)))
                {
                    if (best == null)
                    {
                        best = (int[])current.Clone();
                    }
                    else
                    {
                        Array.Copy(current, best, this.cityCount);
                    }
                }
                // Every kind but Insertion stops after its first build.
                if (kind != ConstructionKind.Insertion)
                {
                    break;
                }
                startCity++;
                if ((threshold > 0.0) && (watch.Seconds >= threshold))
                {
                    break;
                }
            }
            while (startCity < this.cityCount);
            // Interlocked keeps the count right when two sweep jobs finish together; the restart
            // workers watch this counter to know when to stop.
            Interlocked.Decrement(ref this.pendingWorkers);
            if ((this.pendingWorkers > 0) || ((budget > 0.0) && (watch.Seconds < budget)))
            {
                int[] extra = this.SolveRepeated(this.PickRandomKind(), start, end, budget, index);
                if (this.TourCost(extra, this.cityCount) < this.TourCost(best, this.cityCount))
                {
                    best = extra;
                }
            }
            return best;
        }

        /// <summary>
        /// Top-level search for the current tourKind. Tiny inputs are answered directly. Otherwise
        /// the work runs either sequentially on this thread or as one job per worker on the
        /// executor, and the tour with the lowest TourCost is returned.
        /// </summary>
        private int[] Solve(int start, int end, double budget, double threshold, int workers)
        {
            if ((this.tourKind == TourKind.Cycle) || (this.tourKind == TourKind.Open))
            {
                // For Cycle and Open with two cities, the start goes first; with one city the tour
                // is just the start.
                if (this.cityCount <= 2)
                {
                    if (this.cityCount == 2)
                    {
                        if (start == 0)
                        {
                            return new int[] { 0, 1 };
                        }
                        return new int[] { 1, 0 };
                    }
                    return new int[] { start };
                }
            }
            if ((this.tourKind == TourKind.Path) && (this.cityCount <= 3))
            {
                if (this.cityCount <= 2)
                {
                    return new int[] { start, end };
                }
                // With three cities the middle one is 3 - start - end, chosen by the sum: start 2
                // and end 0 sum to 2, giving [2, 1, 0]. Any other sum reaches the throw.
                switch ((start + end))
                {
                    case 1:
                        return new int[] { start, 2, end };

                    case 2:
                        return new int[] { start, 1, end };

                    case 3:
                        return new int[] { start, 0, end };
                }
                throw new InternalErrorRouteException(StringTable.GetEntry944());
            }
            int[] best = null;
            SolveTask[] tasks;
            TaskJob[] jobs;
            // Sequential plan: an Insertion sweep, a NearestBackward sweep, then three
            // InsertionPerturbed restart runs. Each restart run's budget is the time the first
            // sweep took, and the cheapest of the five tours is kept.
            if (((this.executor == null) || (this.executor.Worker == null)) || (workers < 2))
            {
                // No sweep jobs run alongside, so the counter starts at zero.
                this.pendingWorkers = 0;
                Watch watch = new Watch();
                int[] candidate = this.SolveSweep(ConstructionKind.Insertion, start, end, budget, threshold, 0);
                best = candidate;
                double elapsed = watch.Seconds;
                candidate = this.SolveSweep(ConstructionKind.NearestBackward, start, end, budget, threshold, 0);
                if (this.TourCost(best, this.cityCount) > this.TourCost(candidate, this.cityCount))
                {
                    best = candidate;
                }
                candidate = this.SolveRepeated(ConstructionKind.InsertionPerturbed, start, end, elapsed, 0);
                if (this.TourCost(best, this.cityCount) > this.TourCost(candidate, this.cityCount))
                {
                    best = candidate;
                }
                candidate = this.SolveRepeated(ConstructionKind.InsertionPerturbed, start, end, elapsed, 0);
                if (this.TourCost(best, this.cityCount) > this.TourCost(candidate, this.cityCount))
                {
                    best = candidate;
                }
                candidate = this.SolveRepeated(ConstructionKind.InsertionPerturbed, start, end, elapsed, 0);
                if (this.TourCost(best, this.cityCount) > this.TourCost(candidate, this.cityCount))
                {
                    best = candidate;
                }
                return best;
            }
            // Parallel plan: jobs 0 and 1 are the two sweeps counted in pendingWorkers = 2. Every
            // further job runs InsertionPerturbed restarts that continue until both sweeps have
            // counted down or the budget is spent. The branch above guarantees at least two
            // workers.
            tasks = new SolveTask[workers];
            this.pendingWorkers = 2;
            tasks[0] = new SolveTask(ConstructionKind.Insertion, budget, threshold, start, end, 0);
            tasks[1] = new SolveTask(ConstructionKind.NearestBackward, budget, threshold, start, end, 1);
            for (int i = 2; i < workers; i++)
            {
                tasks[i] = new SolveTask(ConstructionKind.InsertionPerturbed, budget, threshold, start, end, i);
            }
            jobs = new TaskJob[workers];
            for (int j = 0; j < workers; j++)
            {
                jobs[j] = this.executor.Worker.Enqueue(new TaskJob(new TaskDelegateArg(this.RunSolveTask), tasks[j]));
            }
            // Results are read from the tasks right after ApplySections returns.
            this.graph.ApplySections(this.executor, jobs);
            for (int k = 0; k < workers; k++)
            {
                if ((best == null) || (this.TourCost(best, this.cityCount) > this.TourCost(tasks[k].Result, this.cityCount)))
                {
                    best = tasks[k].Result;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns a new array rotated so that city comes first, keeping cyclic order, or null when
        /// city is not in the first count slots. Example: [3, 0, 2, 1] rotated to 2 gives [2, 1, 3,
        /// 0].
        /// </summary>
        private int[] RotateTo(int[] cities, int count, int city)
        {
            int index = 0;
            while (index < count)
            {
                if (cities[index] == city)
                {
                    break;
                }
                index++;
            }
            if (index < count)
            {
                int[] rotated = new int[count];
                int position = 0;
                for (int i = index; i < count; i++)
                {
                    rotated[position++] = cities[i];
                }
                for (int j = 0; j < index; j++)
                {
                    rotated[position++] = cities[j];
                }
                return rotated;
            }
            return null;
        }

        /// <summary>
        /// Improves a caller-supplied tour in place with 2-opt batches and relocations until
        /// neither finds a move, then returns the final cost. It uses whatever tourKind the last
        /// solve set, or Path on a new instance. The loop body is empty because the condition
        /// itself applies the moves.
        /// </summary>
        public double OptimizeTour(int[] cities)
        {
            if (this.distances == null)
            {
                throw new ArgumentNullRouteException(StringTable.GetEntry946());
            }
            KeyPriorityQueue queue = new KeyPriorityQueue();
            do
            {
            }
            while (this.TwoOptImprove(queue, cities) || this.RelocateImprove(cities));
            return this.TourCost(cities, this.cityCount);
        }

        /// <summary>
        /// Untimed entry point: dispatches on kind and passes zero budget and threshold, which
        /// turns off every time check. The end city is used only for Path.
        /// </summary>
        public TourResult SolveWith(TourKind kind, int start, int end)
        {
            switch (kind)
            {
                case TourKind.Cycle:
                    return this.SolveFromCity(start);

                case TourKind.Path:
                    return this.SolvePathBetween(start, end);

                case TourKind.Open:
                    return this.SolveOpenTourFrom(start);
            }
            throw new InvalidArgumentRouteException(StringTable.GetEntry945() + (int)kind);
        }

        /// <summary>
        /// Timed entry point: a positive budget bounds how long restart loops continue, and a
        /// positive threshold bounds each sweep and its local search, both measured with
        /// Watch.Seconds.
        /// </summary>
        public TourResult SolveWithTimeLimit(TourKind kind, int start, int end, double budget, double threshold)
        {
            switch (kind)
            {
                case TourKind.Cycle:
                    return this.SolveTour(start, budget, threshold);

                case TourKind.Path:
                    return this.SolvePath(start, end, budget, threshold);

                case TourKind.Open:
                    return this.SolveOpenTour(start, budget, threshold);
            }
            throw new InvalidArgumentRouteException(StringTable.GetEntry945() + (int)kind);
        }

        /// <summary>
        /// Cycle results are rotated so the requested start comes first; rotation does not change
        /// the cycle's cost.
        /// </summary>
        public TourResult SolveTour(int start, double budget, double threshold)
        {
            if (this.distances == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry947());
            }
            this.tourKind = TourKind.Cycle;
            this.tour = this.Solve(start, -1, budget, threshold, this.parallelism);
            this.tour = this.RotateTo(this.tour, this.cityCount, start);
            return new TourResult(this.TourCost(this.tour, this.cityCount), this.tour);
        }

        public TourResult SolveFromCity(int start)
        {
            if (this.distances == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry947());
            }
            this.tourKind = TourKind.Cycle;
            this.tour = this.Solve(start, -1, 0.0, 0.0, this.parallelism);
            this.tour = this.RotateTo(this.tour, this.cityCount, start);
            return new TourResult(this.TourCost(this.tour, this.cityCount), this.tour);
        }

        /// <summary>
        /// No rotation is needed here: the builders pin start in slot 0 and end in the last slot,
        /// and the improvers and Perturb never move either slot.
        /// </summary>
        public TourResult SolvePath(int start, int end, double budget, double threshold)
        {
            if (this.distances == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry947());
            }
            this.tourKind = TourKind.Path;
            this.tour = this.Solve(start, end, budget, threshold, this.parallelism);
            return new TourResult(this.TourCost(this.tour, this.cityCount), this.tour);
        }

        public TourResult SolvePathBetween(int start, int end)
        {
            if (this.distances == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry947());
            }
            this.tourKind = TourKind.Path;
            this.tour = this.Solve(start, end, 0.0, 0.0, this.parallelism);
            return new TourResult(this.TourCost(this.tour, this.cityCount), this.tour);
        }

        /// <summary>
        /// Open routes keep start in slot 0; with no fixed end, TourCost leaves out the return
        /// edge.
        /// </summary>
        public TourResult SolveOpenTour(int start, double budget, double threshold)
        {
            if (this.distances == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry947());
            }
            this.tourKind = TourKind.Open;
            this.tour = this.Solve(start, -1, budget, threshold, this.parallelism);
            return new TourResult(this.TourCost(this.tour, this.cityCount), this.tour);
        }

        public TourResult SolveOpenTourFrom(int start)
        {
            if (this.distances == null)
            {
                throw new InvalidOperationRouteException(StringTable.GetEntry947());
            }
            this.tourKind = TourKind.Open;
            this.tour = this.Solve(start, -1, 0.0, 0.0, this.parallelism);
            return new TourResult(this.TourCost(this.tour, this.cityCount), this.tour);
        }

        /// <summary>
        /// Pairs a cost with a city order. The solve methods pass the solver's own tour array, so
        /// Cities and Tour refer to the same array.
        /// </summary>
        public class TourResult
        {
            private double cost;
            private int[] cities;

            public double Cost
            {
                get { return this.cost; }
                set { this.cost = value; }
            }

            public int[] Cities
            {
                get { return this.cities; }
                set { this.cities = value; }
            }

            public TourResult(double cost, int[] cities)
            {
                this.Cost = cost;
                this.Cities = cities;
            }
        }

        /// <summary>
        /// Singly linked node of a chain built by BuildFragmentTour.
        /// </summary>
        private class FragmentNode
        {
            public int City;
            public FragmentNode Next;

            public FragmentNode(int city)
            {
                this.City = city;
            }
        }

        /// <summary>
        /// Keeps both ends of a chain, so merging two chains takes one link change without walking
        /// either list.
        /// </summary>
        private class Fragment
        {
            public FragmentNode Head;
            public FragmentNode Tail;

            public Fragment()
            {
            }
        }

        /// <summary>
        /// Input and output of one parallel solve job; RunSolveTask writes Result and Solve reads
        /// it.
        /// </summary>
        private class SolveTask
        {
            public ConstructionKind Kind;
            public double Budget;
            public double Threshold;
            public int[] Result;
            public int Start;
            public int End;
            public int Index;

            public SolveTask(ConstructionKind kind, double budget, double threshold, int start, int end, int index)
            {
                this.Kind = kind;
                this.Budget = budget;
                this.Threshold = threshold;
                this.Start = start;
                this.End = end;
                this.Index = index;
            }
        }

        /// <summary>
        /// Tour type.
        /// </summary>
        public enum TourKind
        {
            /// <summary>
            /// Values start at 10. Each alias below shares the number of one of the three kinds, so
            /// a switch over TourKind sees only Path, Cycle and Open.
            /// </summary>
            Path = 10,
            Cycle = 11,
            Open = 12,
            StartToEnd = Path,
            RoundTrip = Cycle,
            OpenEnd = Open,
            YankedTo = Path,
        }

        private enum ScanDirection
        {
            /// <summary>
            /// Forward reads the start city's neighbor list from the front and Backward from the
            /// back; Scan ignores the list and walks city numbers.
            /// </summary>
            Forward = 0,
            Backward = 1,
            Scan = 2,
        }

        private enum ConstructionKind
        {
            /// <summary>
            /// Insertion and InsertionPerturbed run BuildNearestNeighborTour, the Nearest kinds and
            /// BestScan run BuildNearestTour, and Fragment runs BuildFragmentTour. The Perturbed
            /// kinds and BestScan go through SolveRepeated; the rest go through SolveSweep.
            /// </summary>
            Insertion = 0,
            InsertionPerturbed = 1,
            NearestBackward = 2,
            NearestPerturbed = 3,
            NearestForward = 4,
            BestScan = 5,
            Fragment = 6,
        }
    }
}
