namespace RenroRo.Shared
{
    /// <summary>
    /// Stored in a byte; Inbound, being 0, is the default value.
    /// </summary>
    public enum FleetRouteType : byte { Inbound = 0, Outbound = 1, Roundtrip = 2 }
}
