/*
 * Describes road categories for routing. Each RoadType bundles a base category, four speeds, a
 * relative size, an availability flag and a bit mask of permitted road users. RoadTypes holds the
 * table of these entries plus a fallback speed set and speed caps. Speed lookups pick the km/h or
 * mph pair by unit, then the rural or urban value, and throw for any other unit. Access checks
 * test bits of the RoadAccess mask, either against another mask or against the single bit a
 * Vehicles value selects. RoadTypes finds an entry by trying the slot equal to the enum value
 * first and scanning only if that misses.
 */
using System;
using RenroRo.Shared;

namespace RenroRo.Network
{
	/// <summary>
	/// One road category with its speeds and access rules. Equality and hashing use only relative
	/// size, access and base type, so two entries that differ only in speed, availability or tag
	/// compare equal.
	/// </summary>
	[Serializable]public class RoadType
	{
		private BaseRoadType baseRoadType;
		private RoadTypeSpeed speed;
		private RoadAccess access;
		private bool available;
		private int relativeSize;
		private object tag;

		/// <summary>
		/// Speed keeps the struct default, so every speed reads 0 until Speed is set; the entry
		/// starts open to all with relative size 50.
		/// </summary>
		public RoadType()
		{
			baseRoadType = BaseRoadType.Unknown;
			access = RoadAccess.OpenToAll;
			relativeSize = 50;
			available = true;
		}

		public RoadType( BaseRoadType roadType, RoadTypeSpeed speed, int relativeSize, bool available, RoadAccess access )
		{
			baseRoadType = roadType;
			this.speed = speed;
			this.relativeSize = relativeSize;
			this.access = access;
			this.available = available;
		}

		/// <summary>
		/// You may store any additional object associated with this road type.
		/// </summary>
		public object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}

		public BaseRoadType BaseRoadType
		{
			get
			{
				return baseRoadType;
			}
			set
			{
				baseRoadType = value;
			}
		}

		public RoadTypeSpeed Speed
		{
			get
			{
				return speed;
			}
			set
			{
				speed = value;
			}
		}

		public int RelativeSize
		{
			get
			{
				return relativeSize;
			}
			set
			{
				relativeSize = value;
			}
		}

		public bool Available
		{
			get
			{
				// A Closed base type always reports unavailable, so setting Available to true on a
				// Closed entry still reads false.
				return available && baseRoadType != BaseRoadType.Closed;
			}
			set
			{
				available = value;
			}
		}

		/// <summary>
		/// Unit picks the km/h or mph pair and isRural picks within it. With speeds (80, 50, 50,
		/// 30), KmPerHour rural gives 80 and MilesPerHour urban gives 30.
		/// </summary>
		public ushort GetSpeed( SpeedUnit speedUnit, bool isRural )
		{
			if ( speedUnit == SpeedUnit.KmPerHour )
			{
				return isRural ? speed.SpeedRuralKPH : speed.SpeedUrbanKPH;
			}
			else if ( speedUnit == SpeedUnit.MilesPerHour )
			{
				return isRural ? speed.SpeedRuralMPH : speed.SpeedUrbanMPH;
			}
			else
			{
				throw new InvalidArgumentRouteException( Resources.StringTable.GetString54() );
			}
		}

		public RoadAccess Access
		{
			get
			{
				return access;
			}
			set
			{
				access = value;
			}
		}

		/// <summary>
		/// True when the two masks share at least one bit, so passing several access kinds asks
		/// whether any of them, not all, may use the road.
		/// </summary>
		public bool Allowed( RoadAccess access )
		{
			return (access & this.access) != 0;
		}

		public bool Allowed( Vehicles vehicle )
		{
			// The vehicle's numeric value is a bit position: a vehicle value of 3 tests mask 8.
			return ((1 << (byte)vehicle) & (int)access) > 0;
		}

		public override bool Equals( object obj )
		{
			if ( !(obj is RoadType) )
			{
				return false;
			}

			RoadType other = ( RoadType )obj;
			return other.relativeSize == relativeSize && other.access == access && other.baseRoadType == baseRoadType;
		}

		public override int GetHashCode()
		{
			// Example: relative size 74, access 5 and base type 2 give 888 + 5 + 862 = 1755;
			// unequal entries may share a hash.
			return (relativeSize * 12) + (int)access + ((byte)baseRoadType * 431);
		}

		public override string ToString()
		{
			return Resources.StringTable.GetString55() + baseRoadType.ToString() + Resources.StringTable.GetString56() + relativeSize;
		}
	}

	/// <summary>
	/// Four independent speeds. The constructor order is rural km/h, urban km/h, rural mph, urban
	/// mph, and the table rows in RoadTypes follow that order.
	/// </summary>
	[Serializable]
	public struct RoadTypeSpeed
	{
		private ushort speedRuralKPH;
		private ushort speedUrbanKPH;
		private ushort speedRuralMPH;
		private ushort speedUrbanMPH;

		public RoadTypeSpeed( ushort speedRuralKPH, ushort speedUrbanKPH, ushort speedRuralMPH, ushort speedUrbanMPH )
		{
			this.speedRuralKPH = speedRuralKPH;
			this.speedUrbanKPH = speedUrbanKPH;
			this.speedRuralMPH = speedRuralMPH;
			this.speedUrbanMPH = speedUrbanMPH;
		}

		public ushort SpeedUrbanMPH
		{
			get
			{
				return speedUrbanMPH;
			}
			set
			{
				speedUrbanMPH = value;
			}
		}

		public ushort SpeedRuralMPH
		{
			get
			{
				return speedRuralMPH;
			}
			set
			{
				speedRuralMPH = value;
			}
		}

		public ushort SpeedUrbanKPH
		{
			get
			{
				return speedUrbanKPH;
			}
			set
			{
				speedUrbanKPH = value;
			}
		}

		public ushort SpeedRuralKPH
		{
			get
			{
				return speedRuralKPH;
			}
			set
			{
				speedRuralKPH = value;
			}
		}
	}

	[Serializable]public class RoadTypes
	{
		/// <summary>
		/// GetRoadType searches these entries, while CanAccessAllRoads indexes them directly and
		/// treats slot i as the type with value i for every i below BaseRoadType.Last.
		/// </summary>
		private RoadType[] types;
		private RoadTypeSpeed defaultSpeed;
		/// <summary>
		/// Speed caps in each unit; only the parameterless constructor sets them, and the array
		/// constructors leave both at 0.
		/// </summary>
		private ushort maxSpeedMPH;
		private ushort maxSpeedKPH;

		public RoadTypes()
		{
			// Each row gives the base type, the speeds in the order rural km/h, urban km/h, rural
			// mph, urban mph, then relative size, availability and access mask. For example, the
			// Motorroad row yields 120 rural and 70 urban in km/h.
			types = new RoadType[]{new RoadType(BaseRoadType.Motorway,              new RoadTypeSpeed( 80,  50,  50,  30), 74, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency | RoadAccess.HeavyVehicle | RoadAccess.LongerHeavyVehicle | RoadAccess.Agriculture | RoadAccess.Forestry),
								new RoadType(BaseRoadType.Motorroad,                new RoadTypeSpeed(120,  70,  70,  55), 100, true, RoadAccess.AllMotorVehicles),
								new RoadType(BaseRoadType.Interchange,              new RoadTypeSpeed( 90,  50,  60,  45), 99, true, RoadAccess.AllMotorVehicles),
								new RoadType(BaseRoadType.Crossing,                 new RoadTypeSpeed(100,  70,  60,  45), 95, true, RoadAccess.AllMotorVehicles),
								new RoadType(BaseRoadType.InRamp,                   new RoadTypeSpeed( 90,  70,  55,  40), 94, true, RoadAccess.AllMotorVehicles),
								new RoadType(BaseRoadType.OutRamp,                  new RoadTypeSpeed( 90,  50,  55,  35), 90, true, RoadAccess.AllMotorVehicles),
								new RoadType(BaseRoadType.PeripheralRingRoad,       new RoadTypeSpeed( 85,  50,  55,  35), 89, true, RoadAccess.AllMotorVehicles),
								new RoadType(BaseRoadType.MainRoad,                 new RoadTypeSpeed( 80,  50,  50,  35), 85, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency | RoadAccess.HeavyVehicle | RoadAccess.LongerHeavyVehicle | RoadAccess.Agriculture | RoadAccess.Forestry),
								new RoadType(BaseRoadType.FirstClassRoad,           new RoadTypeSpeed( 70,  45,  45,  30), 80, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency | RoadAccess.HeavyVehicle | RoadAccess.LongerHeavyVehicle | RoadAccess.Agriculture | RoadAccess.Forestry),
								new RoadType(BaseRoadType.SecondClassRoad,          new RoadTypeSpeed( 60,  45,  45,  25), 75, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency),
								new RoadType(BaseRoadType.PreferredRoadM,           new RoadTypeSpeed( 90,  50,  55,  35), 90, true, RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Emergency),
								new RoadType(BaseRoadType.MotorizedTrafficArea,     new RoadTypeSpeed( 50,  30,  30,  20), 999, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Motorcycle | RoadAccess.Emergency | RoadAccess.HeavyVehicle | RoadAccess.Agriculture | RoadAccess.Forestry),
								new RoadType(BaseRoadType.BuiltUpAreaRoad,          new RoadTypeSpeed( 60,  50,  45,  30), 70, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency | RoadAccess.Horse | RoadAccess.Agriculture | RoadAccess.Forestry),
								new RoadType(BaseRoadType.NonMotorizedTrafficArea,  new RoadTypeSpeed( 50,  35,  45,  25), 65, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency),
								new RoadType(BaseRoadType.PreferredRoadU,           new RoadTypeSpeed( 50,  30,  35,  20), 60, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency | RoadAccess.HeavyVehicle | RoadAccess.LongerHeavyVehicle | RoadAccess.Agriculture | RoadAccess.Forestry),
								new RoadType(BaseRoadType.Lane,                     new RoadTypeSpeed( 30,  20,  20,  15), 55, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency),
								new RoadType(BaseRoadType.Parking,                  new RoadTypeSpeed( 50,  35,  45,  20), 50, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency),
								new RoadType(BaseRoadType.Service,                  new RoadTypeSpeed( 35,  20,  15,  15), 45, true, RoadAccess.Car | RoadAccess.Taxi | RoadAccess.Bus | RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency),
								new RoadType(BaseRoadType.BusLane,                  new RoadTypeSpeed( 60,  30,  40,  20), 40, true, RoadAccess.Pedestrian | RoadAccess.Emergency),
								new RoadType(BaseRoadType.OtherNS,                  new RoadTypeSpeed( 40,  30,  25,  20), 35, true, RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Motorcycle | RoadAccess.Emergency | RoadAccess.Horse | RoadAccess.Agriculture | RoadAccess.Forestry),
								new RoadType(BaseRoadType.Track,                    new RoadTypeSpeed( 20,  20,  12,  12), 30, true, RoadAccess.NonMotor),
								new RoadType(BaseRoadType.Cycleway,                 new RoadTypeSpeed( 20,  20,  12,  12), 25, true, RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Emergency),
								new RoadType(BaseRoadType.Footway,            		new RoadTypeSpeed(  5,   5,   3,   3), 20, true, RoadAccess.Pedestrian),
								new RoadType(BaseRoadType.Unknown,                  new RoadTypeSpeed( 20,  20,  12,  12), 10, true, RoadAccess.Bicycle | RoadAccess.Pedestrian | RoadAccess.Emergency),
							};
			// These fallback speeds equal the Motorway row's speeds.
			defaultSpeed = new RoadTypeSpeed( 80,  50,  50,  30);
			maxSpeedKPH = 150;
			MaxSpeedMPH = 90;
		}

		public RoadTypes( RoadType[] roadTypes )
		{
			types = roadTypes;
			// The caller's array is stored as given, and this constructor uses its own fallback
			// speeds (70, 45, 50, 30).
			defaultSpeed = new RoadTypeSpeed( 70,  45,  50,  30);
		}

		public RoadTypes( RoadType[] roadTypes, RoadTypeSpeed defaultSpeed )
		{
			types = roadTypes;
			this.defaultSpeed = defaultSpeed;
		}

		public ushort MaxSpeedMPH
		{
			get
			{
				return maxSpeedMPH;
			}
			set
			{
				maxSpeedMPH = value;
			}
		}

		public ushort MaxSpeedKPH
		{
			get
			{
				return maxSpeedKPH;
			}
			set
			{
				maxSpeedKPH = value;
			}
		}

		public RoadType[] Types
		{
			get
			{
				return types;
			}
			set
			{
				types = value;
			}
		}

		public RoadTypeSpeed DefaultSpeed
		{
			get
			{
				return defaultSpeed;
			}
			set
			{
				defaultSpeed = value;
			}
		}

		/// <summary>
		/// Makes the same unit and rural/urban choice as RoadType.GetSpeed but reads defaultSpeed.
		/// After the parameterless constructor, MilesPerHour rural gives 50.
		/// </summary>
		public ushort GetDefaultSpeed( SpeedUnit speedUnit, bool isRural )
		{
			if ( speedUnit == SpeedUnit.KmPerHour )
			{
				return isRural ? defaultSpeed.SpeedRuralKPH : defaultSpeed.SpeedUrbanKPH;
			}
			else if ( speedUnit == SpeedUnit.MilesPerHour )
			{
				return isRural ? defaultSpeed.SpeedRuralMPH : defaultSpeed.SpeedUrbanMPH;
			}
			else
			{
				throw new InvalidArgumentRouteException( Resources.StringTable.GetString54() );
			}
		}

		/// <summary>
		/// Returns null when no entry has the base type. The fast path uses the enum value as an
		/// index and checks the base type found there, so a table in another order still gives the
		/// right entry through the scan.
		/// </summary>
		public RoadType GetRoadType( BaseRoadType roadType )
		{
			int position = ( int )roadType;
			if ( position >= 0 && position < types.Length && types[position].BaseRoadType == roadType )
			{
				return types[position];
			}

			for ( int i = 0; i < types.Length; i++ )
			{
				if ( types[i].BaseRoadType == roadType )
				{
					return types[i];
				}
			}
			return null;
		}

		public RoadType this[ BaseRoadType roadType ]
		{
			get
			{
				return GetRoadType( roadType );
			}
		}

		/// <summary>
		/// Tests the vehicle's bit (value 2 tests mask 4) in every slot below BaseRoadType.Last
		/// except Unknown. A single slot lacking the bit returns false.
		/// </summary>
		public bool CanAccessAllRoads( Vehicles vehicle )
		{
			for ( int i = 0; i < (int)BaseRoadType.Last; i++ )
			{
				if ( i == (int)BaseRoadType.Unknown )
					continue;

				if ( (types[i].Access & (RoadAccess)(1<<(byte)vehicle)) == 0 )
				{
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			if ( types == null || types.Length == 0 )
			{
				return 0;
			}
			else
			{
				// Sums in a long, weighting each hash by its position plus 61, so reordering
				// changes the result: hashes 10 and 20 give 10*61 + 20*62 = 1850. The remainder
				// keeps the sign of the sum.
				long hash = 0;
				for ( int i = 0; i < types.Length; i++ )
				{
					hash += ((long)types[i].GetHashCode()) * (i + 61);
				}
				return ( int )(hash % int.MaxValue);
			}
		}

		public override string ToString()
		{
			return Resources.StringTable.GetString57() + ( types != null ? types.Length + Resources.StringTable.GetString58() : Resources.StringTable.GetString59() );
		}

		public override bool Equals( object obj )
		{
			if ( !(obj is RoadTypes) )
			{
				return false;
			}

			RoadTypes other = ( RoadTypes )obj;
			// Null arrays on both sides compare equal; one null and one non-null compare unequal.
			if ( other.Types == null != (types == null) )
			{
				return false;
			}
			if ( types == null )
			{
				return true;
			}
			if ( other.Types.Length != types.Length )
			{
				return false;
			}
			// Entries are compared position by position through RoadType.Equals, so the same
			// entries in another order are unequal.
			for ( int i = 0; i < types.Length; i++ )
			{
				if ( !types[i].Equals( other.Types[i] ) )
				{
					return false;
				}
			}
			return true;
		}
	}
}
