/*
 * Length units plus LatLong, numbered from 10, so a default 0 names none.
 */
namespace RenroRo.Network
{
    public enum Unit
    {
        Meter = 10,

        LatLong = 11,

        Yard = 12,

        Kilometer = 13,

        Mile = 14
    };
}
