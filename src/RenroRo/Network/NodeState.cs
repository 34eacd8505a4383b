/*
 * Node state held in a byte; the default 0 is Open, also named Normal.
 */
namespace RenroRo.Network
{
    public enum NodeState : byte
    {
        Open = 0,
        Normal = Open,
        Disabled = 1,
        Deleted = 2,
        NonExistant = 3,
        Edge = 4
    };
}
