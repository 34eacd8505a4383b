/*
 * Speed units, numbered from 10, so a default 0 names none.
 */
namespace RenroRo.Network
{
    public enum SpeedUnit
    {
        KmPerHour = 10,

        MilesPerHour = 11,

        MetersPerSecond = 12,

        YardsPerSecond = 13,
    };
}
