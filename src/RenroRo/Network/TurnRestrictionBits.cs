/*
 * One bit per illegal turn. The low four bits cover the start link and the high four cover the end
 * link, so a full set fits in one byte.
 */
namespace RenroRo.Network
{
    public enum TurnRestrictionBits
    {
        IllegalLeftStartLink = 0x01,
        IllegalRightStartLink = 0x02,
        IllegalUTurnStartLink = 0x04,
        IllegalStraightStartLink = 0x08,
        IllegalLeftEndLink = 0x10,
        IllegalRightEndLink = 0x20,
        IllegalUTurnEndLink = 0x40,
        IllegalStraightEndLink = 0x80,
    };
}
