using System;
using RenroRo.Tasks;

namespace Routing
{
    internal static class SearchConstants
    {
        /// <summary>
        /// The value is negative, -0.0000001, just below zero, not a positive epsilon.
        /// </summary>
        public const double Tolerance = -1e-07;
        public const int MaxIterations = 10000;
    }

    internal interface IRoutePlanner
    {
        int Count { get; }
        double CostOf(int index);
        int Find(int index);
        int Current();
        void Execute();
    }

    internal enum Priority
    {
        Lowest = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Critical = 5
    }

    internal enum ScanMode
    {
        Idle = 0,
        Scanning = 1,
        Paused = 2,
        Resumed = 3,
        Stopped = 4,
        /// <summary>
        /// Where a stop's cargo may go on its route: anywhere, only first, only last, never first,
        /// never last. Perfect is the plain stop category.
        /// </summary>
        None = Idle,
        Perfect = None,
        First = Scanning,
        Last = Paused,
        NotFirst = Resumed,
        NotLast = Stopped
    }

    internal delegate bool NodeFilter(FleetRouteCalculator calculator);

    internal delegate void ResultCallback(TaskJob job);

    [Flags]
    internal enum NodeFlags : byte
    {
        None = 0,
        Bit5 = 32,
        Bit6 = 64,
        Bit7 = 128,
        /// <summary>
        /// The result is final: no search may take it as a candidate again.
        /// </summary>
        Terminal = Bit7,
        /// <summary>
        /// LowerBits is 31 (0x1F), masking bits 0 to 4; together with Bit5 to Bit7 the flags cover
        /// all 8 bits.
        /// </summary>
        LowerBits = 31
    }

    /// <summary>
    /// Value type: reading a point from a list yields a copy, so changing that copy leaves the
    /// stored point unchanged.
    /// </summary>
    internal struct RoutePoint
    {
        public double X;
        public double Y;
        public int Index;
        public ulong Key;
    }

    internal enum ToggleState
    {
        Off = 0,
        On = 1,
        seconds = Off
    }

    internal enum Phase
    {
        Initial = 0,
        Middle = 1,
        Late = 2,
        Final = 3,
        /// <summary>
        /// Group match rules: no rule, same group, different group, exactly the same groups.
        /// </summary>
        Unlimited = Initial,
        Same = Middle,
        Different = Late,
        Exact = Final
    }

    internal enum BinaryMode
    {
        Disabled = 0,
        Enabled = 1
    }

    internal enum DetailLevel
    {
        Low = 1,
        Medium = 2,
        High = 3,
        Approximate = Low,
        Full = High
    }

    internal enum SearchStage
    {
        Start = 0,
        Expanding = 1,
        Refining = 2,
        Verifying = 3,
        Converging = 4,
        Done = 5,
        /// <summary>
        /// Outcome of a transition check, in the order the checks run.
        /// </summary>
        Passable = Start,
        None = Passable,
        NodeUnavailable = Expanding,
        LinkClosed = Refining,
        ForbiddenRoadType = Verifying,
        WrongWay = Converging,
        ForbiddenTurn = Done
    }

    [Serializable]
    internal enum ComputeMode
    {
        Fast = 0,
        Normal = 1,
        Slow = 2,
        Exhaustive = 3,
        /// <summary>
        /// Route kind: what a search minimises. Distance is link length, Time is travel time,
        /// Cost is money from distance and time (CostFunction), Custom leaves the cost to the
        /// options' handlers. The other names are the same kinds as the callers name them.
        /// </summary>
        Distance = Fast,
        Time = Normal,
        Cost = Slow,
        Custom = Exhaustive,
        RUNS_DISTANCE = Distance,
        MatrixCost = Distance,
        Cars = Distance,
        Fastest = Time,
        Shortest = Time,
        RUNS_TIME = Time,
        TimeBased = Time,
        EuclideanCost = Time,
        Trucks = Time,
        TimeAndDistance = Cost,
        Best = Cost,
        RUNS_TOLL_EURO = Cost,
        SegmentBased = Cost,
        Euclidean3DCost = Cost,
        Bicycles = Cost,
        FUEL = Custom,
        Pedestrians = Custom
    }

    internal enum Orientation
    {
        Forward = 0,
        Backward = 1,
        /// <summary>
        /// How a road class setting applies its factor: added, or multiplied.
        /// </summary>
        Add = Forward,
        Multiply = Backward
    }

    [Flags]
    internal enum SolverOptions
    {
        /// <summary>
        /// 2147483647 is int.MaxValue, all 31 non-sign bits set, so it contains every named flag.
        /// </summary>
        AllBits = 2147483647,
        None = 0,
        Bit1 = 1,
        Bit2 = 2,
        Bit4 = 4,
        Bit8 = 8,
        Bit16 = 16,
        Bit32 = 32,
        Bit64 = 64,
        Bit128 = 128,
        Bit256 = 256,
        All = AllBits,
        /// <summary>
        /// Which cost terms GetLinkCost applies. The Extra bits (mask 168) add each class
        /// setting's extra on top of its factor.
        /// </summary>
        SpeedOverrides = Bit1,
        NodeCosts = Bit2,
        BaseRoads = Bit4,
        BaseRoadsExtra = Bit8,
        ExtraClasses = Bit16,
        ExtraClassesExtra = Bit32,
        CustomClasses = Bit64,
        CustomClassesExtra = Bit128,
        TurnCosts = Bit256
    }
}
