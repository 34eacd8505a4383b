/*
 * Accuracy levels run from 1 to 3, so a default 0 names none.
 */
namespace RenroRo.Network
{
    public enum DistanceMatrixAccuracy
    {
        StraightLine = 1,
        Approximated = 2,
        Accurate = 3
    }
}
