/*
 * Road users as one bit each in a uint, so they combine with bitwise OR and are tested with a
 * mask. NoAccess is the empty set, and OpenToAll sets all 32 bits, unassigned ones included.
 */
using System;

namespace RenroRo.Network
{
    [Flags]
    [Serializable]
    public enum RoadAccess : uint
    {
        NoAccess =              0x0,
        OpenToAll =             0xFFFFFFFF,

        Car =                   0x1,
        Taxi =                  0x2,
        Bus =                   0x4,
        Bicycle =               0x8,
        Pedestrian =            0x10,
        Motorcycle =            0x20,
        Emergency =             0x40,
        HeavyVehicle =          0x80,
        LongerHeavyVehicle =    0x100,
        Horse =                 0x200,
        Agriculture =           0x400,
        Forestry =              0x800,

        AllMotorVehicles =      0xdef,
        /// <summary>
        /// 0x67 is Car, Taxi, Bus, Motorcycle and Emergency.
        /// </summary>
        NormalMotorVehicles =   0x67,
        /// <summary>
        /// 0x218 is Bicycle, Pedestrian and Horse.
        /// </summary>
        NonMotor =              0x218,
    };
}
