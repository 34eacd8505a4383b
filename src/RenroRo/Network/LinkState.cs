/*
 * Link state held in a byte; the default 0 is TwoWay, also named Normal.
 */
namespace RenroRo.Network
{
    public enum LinkState : byte
    {
        TwoWay = 0,
        Normal = TwoWay,
        OneWayFromTo = 1,
        OneWayToFrom = 2,
        Disabled = 3,
        Deleted = 4,
        NonExistant = 5
    };
}
