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
        Stopped = 4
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
        On = 1
    }

    internal enum Phase
    {
        Initial = 0,
        Middle = 1,
        Late = 2,
        Final = 3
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
        High = 3
    }

    internal enum SearchStage
    {
        Start = 0,
        Expanding = 1,
        Refining = 2,
        Verifying = 3,
        Converging = 4,
        Done = 5
    }

    [Serializable]
    internal enum ComputeMode
    {
        Fast = 0,
        Normal = 1,
        Slow = 2,
        Exhaustive = 3
    }

    internal enum Orientation
    {
        Forward = 0,
        Backward = 1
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
        Bit256 = 256
    }
}
