/*
 * Runs the bookkeeping of an improvement search. Offer records each candidate the caller produces,
 * NextResult hands back a pooled copy of a stored result to start the next attempt from, and
 * CalculateProgress decides when the time or iteration budget is spent. Stored results sit in
 * ResultBucket objects, whose slots Offer and NextResult index by route count. In multi-bucket
 * mode the buckets form a list ranked by their fewest-route result, and NextResult cycles through
 * it; single mode keeps one bucket. The cheapest result is tracked separately, and when
 * parallelism exceeds one, Offer and NextResult run under a monitor on syncRoot.
 */
using System;
using System.Threading;
using Resources;
using RenroRo.Shared;

namespace Routing
{
    /// <summary>
    /// MinRoutes and MaxRoutes bound the filled slots. They start at int.MaxValue and int.MinValue,
    /// so the first entry sets both. In multi-bucket mode the constructor takes over the entries of
    /// the caller's history array.
    /// </summary>
    internal class ResultBucket
    {
        public RenroRo.FleetRoute.FleetResult[] Results;
        public int MinRoutes;
        public int MaxRoutes;
        public ResultBucket(RenroRo.FleetRoute.FleetResult result, ref RenroRo.FleetRoute.FleetResult[] history, ObjectPool<RenroRo.FleetRoute.FleetResult> pool, bool single)
        {
            this.Results = new RenroRo.FleetRoute.FleetResult[result.Options.Constraints.Length];
            this.MinRoutes = int.MaxValue;
            this.MaxRoutes = int.MinValue;
            if (!single)
            {
                // The walk runs from the last slot down and stops at the first entry whose route
                // count matches result, which is then replaced by a clone of result. Entries
                // passed before that are stored at the same index and widen the range. Example: a
                // history with 3-route and 1-route entries in slots 3 and 1, plus a 2-route
                // result, keeps both entries and then fills slot 2 below.
                for (int i = history.Length - 1; i >= 0; i--)
                {
                    if (history[i] != null)
                    {
                        if (this.MinRoutes > history[i].NrRoutes)
                        {
                            this.MinRoutes = history[i].NrRoutes;
                        }
                        if (this.MaxRoutes < history[i].NrRoutes)
                        {
                            this.MaxRoutes = history[i].NrRoutes;
                        }
                        if (history[i].NrRoutes == result.NrRoutes)
                        {
                            this.Results[i] = result.CloneResult(pool, false);
                            break;
                        }
                        this.Results[i] = history[i];
                    }
                }
                if (this.Results[result.NrRoutes] == null)
                {
                    this.Results[result.NrRoutes] = result.CloneResult(pool, false);
                    if (this.MinRoutes > result.NrRoutes)
                    {
                        this.MinRoutes = result.NrRoutes;
                    }
                    if (this.MaxRoutes < result.NrRoutes)
                    {
                        this.MaxRoutes = result.NrRoutes;
                    }
                }
                // The caller gets a fresh empty array, so the entries now held here are no longer
                // reachable through its history.
                history = new RenroRo.FleetRoute.FleetResult[history.Length];
            }
        }
        public RenroRo.FleetRoute.FleetResult Best()
        {
            // This is the entry with the fewest routes, so the bucket must hold at least one
            // result.
            return this.Results[this.MinRoutes];
        }
        public void Release(ObjectPool<RenroRo.FleetRoute.FleetResult> pool)
        {
            for (int i = 0; i < this.Results.Length; i++)
            {
                if (this.Results[i] != null)
                {
                    // Return nulls each slot through the ref and hands its result back to the
                    // pool; the bucket is unusable afterwards.
                    pool.Return(ref this.Results[i]);
                }
            }
            this.Results = null;
            this.MinRoutes = this.MaxRoutes = -1;
        }
    }
    internal class SolutionPool
    {
        /// <summary>
        /// This is the lock object for Offer and NextResult. Locking is skipped entirely when
        /// parallelism is 0 or 1.
        /// </summary>
        private int[] syncRoot = new int[] { 1 };
        private byte parallelism;
        private FleetCalculationTiming timing;
        private Watch watch;
        private int iterations;
        private int minRoutes;
        private int lowestRoutes;
        private int generationIndex;
        private int nextBucket;
        private int bucketCount;
        private int maxBuckets;
        private int liveBuckets;
        private ResultFlagTable flags;
        private RenroRo.FleetRoute.FleetResult best;
        private bool finished;
        private bool singleBucket;
        private ResultBucket[] buckets;

        public SolutionPool(ResultFlagTable flags, byte parallelism, FleetCalculationTiming timing, short routeCount, bool single)
        {
            this.parallelism = parallelism;
            this.timing = timing;
            this.singleBucket = single;
            this.iterations = 0;
            this.flags = flags;
            if (single)
            {
                this.maxBuckets = -1;
                this.buckets = new ResultBucket[1];
            }
            else
            {
                // The limit grows as the route count shrinks. Math.Sqrt is truncated before the
                // integer division by 3. For routeCount 200, sqrt(1800) = 42.4, which truncates to
                // 42, and 42 / 3 = 14, giving 19 buckets. Any routeCount of 2000 or more gives 5.
                this.maxBuckets = 5 + (int)Math.Sqrt(2000 - Math.Min((int)routeCount, 2000)) / 3;
                this.buckets = new ResultBucket[this.maxBuckets];
            }
            // Both values start at routeCount and only move down as Offer sees results with fewer
            // routes.
            this.minRoutes = this.lowestRoutes = routeCount;
            this.watch = new Watch();
            this.generationIndex = 1;
            this.finished = false;
            this.nextBucket = 0;
            this.bucketCount = 0;
            this.liveBuckets = 0;
        }
        public void Reset(ObjectPool<RenroRo.FleetRoute.FleetResult> pool)
        {
            if (this.buckets != null)
            {
                for (int i = 0; i < this.buckets.Length; i++)
                {
                    this.buckets[i] = null;
                }
            }
            this.buckets = null;
            if (this.flags != null)
            {
                this.flags.Reset();
            }
            this.flags = null;
            this.best = null;
            this.liveBuckets = 0;
        }
        public double Progress
        {
            get
            {
                bool dummy;
                return this.CalculateProgress(out dummy);
            }
        }
        /// <summary>
        /// Progress is the used share of the seconds or iterations budget, capped at 1: 4 of 10
        /// seconds gives 0.4, and 125 of 500 iterations gives 0.25. The quick search types count as
        /// done at once, so NextResult never returns a result for them.
        /// </summary>
        public double CalculateProgress(out bool done)
        {
            double result;
            switch (this.timing.TimeType)
            {
            case TimingType.CalculationTime:
            case TimingType.SecondsSinceLastImprovement:
                done = (this.watch.Seconds > this.timing.NrSeconds);
                result = Math.Min(this.watch.Seconds / this.timing.NrSeconds, 1.0);
                break;
            case TimingType.NumberOfIterations:
            case TimingType.IterationsSinceLastImprovement:
                done = (this.iterations >= this.timing.NrIterations);
                result = Math.Min(this.iterations / (double)this.timing.NrIterations, 1.0);
                break;
            case TimingType.QuickSearch:
            case TimingType.VeryQuickSearch:
                done = true;
                result = 1.0;
                break;
            default:
                throw new InvalidArgumentRouteException(StringTable.GetString189() + this.timing.TimeType.ToString());
            }
            // finished latches done. Once the budget has been reached, the search still reports
            // done even after Offer restarts the watch or reduces iterations.
            if (done)
            {
                this.finished = true;
            }
            else if (this.finished)
            {
                done = true;
            }
            return result;
        }
        public RenroRo.FleetRoute.FleetResult BestResult()
        {
            return this.best;
        }
        /// <summary>
        /// Returns null when the budget is spent, when the chosen bucket does not exist yet, or
        /// when no unmarked result exists from the target route count upward. Otherwise the caller
        /// gets its own clone taken from pool.
        /// </summary>
        public RenroRo.FleetRoute.FleetResult NextResult(ObjectPool<RenroRo.FleetRoute.FleetResult> pool)
        {
            bool done;
            double progress = this.CalculateProgress(out done);
            RenroRo.FleetRoute.FleetResult result;
            if (done)
            {
                result = null;
            }
            else
            {
                if (this.parallelism > 1)
                {
                    Monitor.Enter(this.syncRoot);
                }
                try
                {
                    ResultBucket bucket;
                    if (this.singleBucket)
                    {
                        bucket = this.buckets[0];
                    }
                    else
                    {
                        // Buckets are served round-robin, and Offer sets nextBucket back to 0
                        // whenever it inserts a bucket.
                        if (this.nextBucket >= this.bucketCount)
                        {
                            this.nextBucket = 0;
                        }
                        bucket = this.buckets[this.nextBucket++];
                    }
                    if (bucket == null)
                    {
                        result = null;
                    }
                    else
                    {
                        switch (this.timing.TimeType)
                        {
                        case TimingType.CalculationTime:
                        case TimingType.NumberOfIterations:
                        case TimingType.SecondsSinceLastImprovement:
                        case TimingType.IterationsSinceLastImprovement:
                        {
                            int routeCount = 0;
                            // The target route count slides from the top of the bucket's range
                            // toward MinRoutes + 3 as progress grows. Example: MinRoutes 10,
                            // MaxRoutes 20 and progress 0.5 give 8 * 0.5 + 3 + 10 = 17. Progress 0
                            // gives 21, which is cut to the last slot if Results is shorter.
                            routeCount = (int)((bucket.MaxRoutes - bucket.MinRoutes - 2) * (1.0 - progress)) + 3;
                            routeCount += bucket.MinRoutes;
                            this.generationIndex = (int)(progress * this.maxBuckets);
                            if (this.generationIndex < 1)
                            {
                                this.generationIndex = 1;
                            }
                            if (this.generationIndex >= this.maxBuckets)
                            {
                                this.generationIndex = this.maxBuckets - 1;
                            }
                            // The upper clamp keeps the index inside Results, and the lower clamp
                            // keeps it at or above MinRoutes.
                            if (routeCount >= bucket.Results.Length)
                            {
                                routeCount = bucket.Results.Length - 1;
                            }
                            if (routeCount < bucket.MinRoutes)
                            {
                                routeCount = bucket.MinRoutes;
                            }
                            // Every served request is counted. Under an iteration budget, the
                            // request that reaches the limit already gets null; the early return
                            // still passes through finally, so the lock is released.
                            this.iterations++;
                            if (this.timing.TimeType == TimingType.NumberOfIterations || this.timing.TimeType == TimingType.IterationsSinceLastImprovement)
                            {
                                if (this.iterations >= this.timing.NrIterations)
                                {
                                    result = null;
                                    return result;
                                }
                            }
                            // Scans upward past empty slots and past results that flags marks,
                            // taking the nearest usable one at or above the target.
                            while (routeCount < bucket.Results.Length && (bucket.Results[routeCount] == null || this.flags.IsMarked(bucket.Results[routeCount])))
                            {
                                routeCount++;
                            }
                            if (routeCount == bucket.Results.Length || bucket.Results[routeCount] == null)
                            {
                                result = null;
                            }
                            else
                            {
                                // Cloning keeps the bucket's stored result from being shared with
                                // the caller.
                                result = bucket.Results[routeCount].CloneResult(pool, false);
                            }
                            break;
                        }
                        default:
                        {
                            throw new InvalidArgumentRouteException(StringTable.GetString190() + this.timing.TimeType.ToString());
                        }
                        }
                    }
                }
                finally
                {
                    if (this.parallelism > 1)
                    {
                        Monitor.Exit(this.syncRoot);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Offer never stores result itself; every copy it keeps is a clone from pool.
        /// </summary>
        public void Offer(RenroRo.FleetRoute.FleetResult result, ref RenroRo.FleetRoute.FleetResult[] history, ObjectPool<RenroRo.FleetRoute.FleetResult> pool)
        {
            if (result == null) {
                return;
            }
            try
            {
                if (this.parallelism > 1)
                {
                    Monitor.Enter(this.syncRoot);
                }
                // CompareByCost returning -1 means result is cheaper, and the replaced best goes
                // back to the pool.
                if (this.best == null || RouteSearch.CompareByCost(result, this.best) == -1)
                {
                    if (this.best != null)
                    {
                        pool.Return(ref this.best);
                    }
                    this.best = result.CloneResult(pool, false);
                    if (this.timing.TimeType == TimingType.SecondsSinceLastImprovement)
                    {
                        this.watch.Reset();
                    }
                    if (this.timing.TimeType == TimingType.IterationsSinceLastImprovement)
                    {
                        // An improvement refunds 20% of the used iterations, truncated: 100
                        // becomes 80, while counts below 5 stay unchanged.
                        this.iterations -= (int)(0.2 * this.iterations);
                        if (this.iterations < 0)
                        {
                            this.iterations = 0;
                        }
                    }
                }
                if (result.NrRoutes < this.minRoutes)
                {
                    this.minRoutes = result.NrRoutes;
                }
                if (this.minRoutes < this.lowestRoutes)
                {
                    this.lowestRoutes = this.minRoutes;
                }
                // In single mode the first Offer creates the bucket without touching history.
                // After that, result replaces the slot for its route count only if that slot is
                // empty or CompareFull ranks result better.
                if (this.singleBucket)
                {
                    if (this.buckets[0] == null)
                    {
                        this.buckets[0] = new ResultBucket(result, ref history, pool, this.singleBucket);
                    }
                    ResultBucket bucket = this.buckets[0];
                    if (bucket.Results[result.NrRoutes] == null || RouteSearch.CompareFull(result, bucket.Results[result.NrRoutes]) == -1)
                    {
                        if (bucket.Results[result.NrRoutes] != null)
                        {
                            pool.Return(ref bucket.Results[result.NrRoutes]);
                        }
                        bucket.Results[result.NrRoutes] = result.CloneResult(pool, false);
                        if (bucket.MinRoutes > result.NrRoutes)
                        {
                            bucket.MinRoutes = result.NrRoutes;
                        }
                        if (bucket.MaxRoutes < result.NrRoutes)
                        {
                            bucket.MaxRoutes = result.NrRoutes;
                        }
                    }
                }
                else
                {
                    // Buckets stay ordered by CompareFull of their Best, best first. A full list
                    // admits result only if it beats the last bucket's Best, and the short-circuit
                    // means that slot is read only when bucketCount equals maxBuckets.
                    if (this.bucketCount < this.maxBuckets || RouteSearch.CompareFull(result, this.buckets[this.bucketCount - 1].Best()) == -1)
                    {
                        int i = 0;
                        if (this.bucketCount == 0)
                        {
                            i = 0;
                        }
                        else
                        {
                            int count = this.bucketCount;
                            if (this.bucketCount == this.maxBuckets)
                            {
                                this.buckets[this.bucketCount - 1].Release(pool);
                                this.buckets[this.bucketCount - 1] = null;
                                count--;
                                this.liveBuckets--;
                            }
                            i = count;
                            for (int j = 0; j < count; j++)
                            {
                                // A result equal to some bucket's Best is not inserted. If the
                                // worst bucket was already released above, bucketCount drops by
                                // one so it again counts only filled slots.
                                if (result.Equals(this.buckets[j].Best()))
                                {
                                    if (this.bucketCount == this.maxBuckets)
                                    {
                                        this.bucketCount--;
                                    }
                                    return;
                                }
                                // i becomes the first bucket that result beats, or count if it
                                // beats none. Example: with three buckets where result beats
                                // buckets[1] and buckets[2] but not buckets[0], i is 1.
                                if (RouteSearch.CompareFull(result, this.buckets[j].Best()) == -1)
                                {
                                    i = j;
                                    break;
                                }
                            }
                            // Moves buckets i through count-1 one place down the list to open slot
                            // i, and the guard keeps k + 1 inside the array.
                            for (int k = count - 1; k >= i; k--)
                            {
                                if (k < this.maxBuckets - 1)
                                {
                                    this.buckets[k + 1] = this.buckets[k];
                                }
                            }
                        }
                        // The new bucket takes over the caller's history. nextBucket is then
                        // reset, so NextResult starts again from the best bucket.
                        this.buckets[i] = new ResultBucket(result, ref history, pool, this.singleBucket);
                        this.liveBuckets++;
                        if (this.bucketCount < this.maxBuckets)
                        {
                            this.bucketCount++;
                        }
                        this.nextBucket = 0;
                    }
                }
            }
            finally
            {
                if (this.parallelism > 1)
                {
                    Monitor.Exit(this.syncRoot);
                }
            }
        }
    }
}
