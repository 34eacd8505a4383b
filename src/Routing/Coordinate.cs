/*
 * Holds a mutable pair of X and Y doubles; ToString joins both values with two resource strings.
 */
using RenroRo.Shared;
using Resources;
namespace Routing
{
	internal struct Coordinate
	{
		public double X;

		public double Y;

		public override string ToString()
		{
			return StringTable.GetString261() + X + StringTable.GetString216() + Y;
		}
	}
}
