using System;

namespace RenroRo.Network
{
    /// <summary>
    /// Each value is the bit position of the same-named RoadAccess flag, e.g. Horse 9 gives 0x200.
    /// </summary>
    [Serializable]
    public enum Vehicles : byte
    {
        Car = 0,
        Taxi = 1,
        Bus = 2,
        Bicycle = 3,
        Pedestrian = 4,
        Motorcycle = 5,
        Emergency = 6,
        HeavyVehicle = 7,
        LongerHeavyVehicle = 8,
        Horse = 9,
        Agriculture = 10,
        Forestry = 11,

        // Other names for the vehicles above: a van or automobile drives as a car, a truck as a
        // heavy vehicle, and construction and maintenance machines as slow work vehicles.
        Automobile = Car,
        Van = Car,
        Truck = HeavyVehicle,
        ConstructionMaintenance = Agriculture
    };
}
