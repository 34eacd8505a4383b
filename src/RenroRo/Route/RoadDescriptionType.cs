/*
 * Entry kinds implicitly numbered 0 to 4, so the default is RoadSegment.
 */
using System;

namespace RenroRo.Route
{
    [Serializable]
    public enum RoadDescriptionType
    {
        RoadSegment,
        Start,
        Stop,
        ServiceStation,
        DriverBreak
    };
}
