/*
 * Numbers road classes in one byte from 0 to 23, with NrRoadTypes set to 24 as their count. The
 * second block gives other names that reuse those same byte values, so an alias and its target
 * convert to the same value and compare equal. Marked Serializable for binary serialization.
 */
using System;

namespace RenroRo.Network
{
    [Serializable]
    public enum BaseRoadType : byte
    {
        /// <summary>
        /// Unknown is 0, so an unset or default BaseRoadType reads as Unknown.
        /// </summary>
        Unknown = 0,
        Motorway = 1,
        MotorwayRamp = 2,
        Trunk = 3,
        TrunkRamp = 4,
        Primary = 5,
        PrimaryRamp = 6,
        Secondary = 7,
        Tertiary = 8,
        Quarternary = 9,
        Buslane = 10,
        Roundabout = 11,
        Unpaved = 12,
        Residential = 13,
        Service = 14,
        LivingStreet = 15,
        ResidentialNarrow = 16,
        LivingStreetNarrow = 17,
        Private = 18,
        Track = 19,
        Path = 20,
        Bikeway = 21,
        Footpath = 22,
        Closed = 23,
        /// <summary>
        /// NrRoadTypes is a count, not a road class, and Last names the same value.
        /// </summary>
        NrRoadTypes = 24,

        // Names of the default RoadTypes table, one declared type each, near in meaning, so the
        // table covers all 24 slots that road-class settings index.
        Motorroad = Trunk,
        Interchange = MotorwayRamp,
        Crossing = Roundabout,
        InRamp = TrunkRamp,
        OutRamp = PrimaryRamp,
        PeripheralRingRoad = Primary,
        MainRoad = Secondary,
        FirstClassRoad = Tertiary,
        SecondClassRoad = Quarternary,
        PreferredRoadM = Private,
        MotorizedTrafficArea = Unpaved,
        BuiltUpAreaRoad = Residential,
        NonMotorizedTrafficArea = LivingStreet,
        PreferredRoadU = ResidentialNarrow,
        Lane = LivingStreetNarrow,
        Parking = Closed,
        BusLane = Buslane,
        OtherNS = Path,
        Cycleway = Bikeway,
        Footway = Footpath,
        Last = NrRoadTypes
    }
}
