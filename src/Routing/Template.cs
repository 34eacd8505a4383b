namespace Routing
{
	using System;

	using System.Windows;           // DependecyProperty, DependecyObject
	using System.Windows.Media;     // FormattedText
	using System.Windows.Documents; // Flow Document Objects

	using RenroRo.Shared;
	using global::Resources;

	/// <summary>
	/// מבנה המחזיק מרחק, משקל ומספר סידורי
	/// </summary>
	internal class Measurement
	{
		/// <summary>
		/// Plain holder; the fields and properties are interchangeable and nothing is validated.
		/// </summary>
		internal double distance;
		internal double weight;
		internal int order;

		/// <summary>
		/// המרחק
		/// </summary>
		public double Distance
		{
			get { return distance; }
			set { distance = value; }
		}

		/// <summary>
		/// המשקל
		/// </summary>
		public double Weight
		{
			get { return weight; }
			set { weight = value; }
		}

		/// <summary>
		/// המספר הסידורי
		/// </summary>
		public int Order
		{
			get { return order; }
			set { order = value; }
		}

		/// <summary>
		/// בנאי המחלקה
		/// </summary>
		public Measurement()
		{
		}

		/// <summary>
		/// בנאי המחלקה עם פרמטרים: מרחק, משקל ומספר סידורי
		/// </summary>
		public Measurement(double distanceValue, double weightValue, int orderValue)
		{
			Distance = distanceValue;
			Weight = weightValue;
			Order = orderValue;
		}
	}

	/// <summary>
	/// טווח עם גבול תחתון, גבול עליון ועומק
	/// </summary>
	internal class DepthRange
	{
		/// <summary>
		/// הגבול התחתון
		/// </summary>
		private double lower;

		/// <summary>
		/// הגבול העליון
		/// </summary>
		private double upper;

		/// <summary>
		/// העומק
		/// </summary>
		private int depth;

		/// <summary>
		/// הגבול התחתון
		/// </summary>
		public double Lower
		{
			get { return lower; }
			set { lower = value; }
		}

		/// <summary>
		/// הגבול העליון
		/// </summary>
		public double Upper
		{
			get { return upper; }
			set { upper = value; }
		}

		/// <summary>
		/// העומק
		/// </summary>
		public int Depth
		{
			get { return depth; }
			set { depth = value; }
		}
	}

	/// <summary>
	/// שלושה ערכים הנשמרים גם בסדר ממוין
	/// </summary>
	internal class SortedTriple
	{
		/// <summary>
		/// הערכים בסדר יורד
		/// </summary>
		private double largest, middle, smallest;

		/// <summary>
		/// הערכים כפי שהוגדרו
		/// </summary>
		private double x, y, z;

		/// <summary>
		/// הערך הראשון
		/// </summary>
		public double X
		{
			get { return x; }
			// Every setter re-sorts, so largest, middle and smallest always match the current X, Y
			// and Z. A default instance has all six values at zero.
			set { x = value; Sort(); }
		}

		/// <summary>
		/// הערך השני
		/// </summary>
		public double Y
		{
			get { return y; }
			set { y = value; Sort(); }
		}

		/// <summary>
		/// הערך השלישי
		/// </summary>
		public double Z
		{
			get { return z; }
			set { z = value; Sort(); }
		}

		/// <summary>
		/// בנאי המחלקה
		/// </summary>
		public SortedTriple()
		{

		}

		/// <summary>
		/// יצירה משלושה ערכים
		/// </summary>
		public SortedTriple(double first, double second, double third)
		{
			x = first;
			y = second;
			z = third;
			Sort();
		}

		/// <summary>
		/// מיון הערכים בסדר יורד
		/// </summary>
		private void Sort()
		{
			// Ties fall to the else branches, which is harmless because equal values are
			// interchangeable. Example: (2, 5, 3) gives largest 5, middle 3, smallest 2.
			if (x > y)
			{
				if (x > z)
				{
					largest = x;

					if (y > z)
					{
						middle = y;
						smallest = z;
					}
					else
					{
						middle = z;
						smallest = y;
					}
				}
				else
				{
					middle = x;
					largest = z;
					smallest = y;
				}
			}
			else
			{
				if (y > z)
				{
					largest = y;
					if (x > z)
					{
						middle = x;
						smallest = z;
					}
					else
					{
						middle = z;
						smallest = x;
					}
				}
				else
				{
					middle = y;
					largest = z;
					smallest = x;
				}
			}
		}

		/// <summary>
		/// העתקה
		/// </summary>
		public SortedTriple(SortedTriple source): this(source.X,source.Y,source.Z)
		{
		}

		/// <summary>
		/// האם כל ערך ממוין של האחר גדול או שווה לערך המקביל כאן
		/// </summary>
		public bool IsAtLeast(SortedTriple other)
		{
			// Compares position by position after sorting, so the order of X, Y and Z is ignored.
			// A null other counts as satisfied.
			if (other == null) return true;

			return other.largest >= largest && other.middle >= middle && other.smallest >= smallest;
		}

		/// <summary>
		/// האם כל ערך ממוין של האחר קטן או שווה לערך המקביל כאן
		/// </summary>
		public bool IsAtMost(SortedTriple other)
		{
			if (other == null) return true;

			return other.largest <= largest && other.middle <= middle && other.smallest <= smallest;
		}

		/// <summary>
		/// האם הערכים הממוינים שווים
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;

			// Equal when the sorted values match, so (1, 2, 3) equals (3, 1, 2).
			SortedTriple other = (SortedTriple)obj;

			return other.smallest == smallest && other.middle == middle && other.largest == largest;
		}

		/// <summary>
		/// העתקת ערך HashCode
		/// </summary>
		public override int GetHashCode()
		{
			return (int)((X * Y * Z) % int.MaxValue);
		}
	}
}
