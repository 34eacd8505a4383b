namespace RenroRo.Shared
{
    /// <summary>
    /// Stored in a byte; Inbound, being 0, is the default value. TwoWay is another name for
    /// Roundtrip: the depot leg is kept at both ends.
    /// </summary>
    public enum FleetRouteType : byte { Inbound = 0, Outbound = 1, Roundtrip = 2, TwoWay = Roundtrip }
}
