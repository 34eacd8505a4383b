/*
 * Converts between distance and speed units and measures distances, bearings and turns for a road
 * network whose coordinates are either lat/long degrees or planar units. Each instance holds a
 * coordinate unit, a distance unit, a speed unit and a pair of per-axis scales. For lat/long data
 * it also fills two 901-entry tables of meters per tenth of a degree, indexed by tenths of
 * absolute latitude, by calling the geodesic routine for each entry. ComputeDistance is the hub:
 * the node, route and path helpers read coordinates and pass them to it, and the travel-time
 * methods divide its result by a speed. Nearest-point searches walk route links and their shape
 * segments, and the turn and angle methods turn coordinate triples into scaled bearings before
 * sorting them into sectors.
 */
using System;
using App.Routing;
using Resources;
using RenroRo.Network;
using RenroRo.Shared;

namespace Routing
{
    internal class DistanceCalculator
    {
        /// <summary>
        /// Kilometers in one international mile. ConvertDistance's mile-to-meter step multiplies by
        /// it, and its meter-to-mile step divides by the same value written as 1609.344.
        /// </summary>
        private const double KmPerMileFactor = 1.609344;
        private const double MetersPerYardFactor = 0.9144;
        /// <summary>
        /// Mean Earth radius in meters. Only the two destination routines use it, and they read
        /// their distance argument as meters.
        /// </summary>
        private const double EarthRadiusMeters = 6.371e+06;
        /// <summary>
        /// Equal to π/180, and the next constant is its inverse; both convert angles for the
        /// trigonometric calls.
        /// </summary>
        private const double DegreesToRadians = 0.017453292519943295;
        private const double RadiansToDegrees = 57.29577951308232;
        /// <summary>
        /// Equal to 180/7, which is half the width of each of seven equal turn sectors of 360/7
        /// degrees. The other thresholds in GetTurnType are its odd multiples: 77.14 is 3×, 128.57
        /// is 5×, and so on up to 334.29, which is 13×.
        /// </summary>
        private const double TurnSectorDegrees = 25.714285714285715;

        /// <summary>
        /// Distance units per one coordinate unit along X; distPerY is the same for Y. For lat/long
        /// data they hold the scale at one reference latitude, and the bearing and turn methods
        /// apply that scale across the whole network. Both are 0 until a constructor or factory
        /// sets them.
        /// </summary>
        private double distPerX = 0;
        private double distPerY = 0;
        /// <summary>
        /// Unit in which ComputeTravelTime and its wrappers read their speed arguments.
        /// </summary>
        private SpeedUnit speedUnit;
        /// <summary>
        /// Unit of node and point coordinates. Unit.LatLong switches ComputeDistance and the scale
        /// getters to the degree tables, and the other methods that test it throw for any other
        /// unit.
        /// </summary>
        private Unit coordinateUnit;
        /// <summary>
        /// Unit of every returned distance unless a call names another unit, and also of the
        /// distances passed to the offset methods.
        /// </summary>
        private Unit distanceUnit;

        // Meters covered by 0.1 degree of latitude, indexed by tenths of a
        // degree of latitude (0 to 90).
        private double[] northFactors;

        // Meters covered by 0.1 degree of longitude, indexed by tenths of a
        // degree of latitude (0 to 90). This factor varies with the latitude,
        // which is why there is a set of values.
        private double[] eastFactors;

        /// <summary>
        /// Strategy that the distance calls without their own method pass to ComputeDistance.
        /// BuildLatLongTables sets it to Automatic, and ComputeDistance reads it only for lat/long
        /// coordinates.
        /// </summary>
        private DistanceMethod method;

        /// <summary>
        /// Copies the scalar settings and gives the copy its own arrays via Array.Clone, so
        /// changing one calculator's tables or scales leaves the other unchanged. Null tables, as
        /// on planar data, stay null in the copy.
        /// </summary>
        public DistanceCalculator Clone()
        {
            DistanceCalculator copy = new DistanceCalculator();
            copy.distPerX = distPerX;
            copy.distPerY = distPerY;
            copy.speedUnit = speedUnit;
            copy.coordinateUnit = coordinateUnit;
            copy.distanceUnit = distanceUnit;
            copy.method = method;

            if ( northFactors != null )
                copy.northFactors = (double[])northFactors.Clone();

            if ( eastFactors != null )
                copy.eastFactors = (double[])eastFactors.Clone();

            return copy;
        }

        /// <summary>
        /// Leaves every field at its default: zero scales and null tables. Clone fills the fields
        /// afterwards.
        /// </summary>
        internal DistanceCalculator()
        {
        }

        /// <summary>
        /// Takes units and extent from the storage info. For lat/long data the scales are those at
        /// the latitude midway between YMin and YMax. For planar data they come either from a plain
        /// unit conversion or from the per-coordinate factors stored in the info.
        /// </summary>
        public DistanceCalculator( StorageInfo info )
        {
            speedUnit = info.SpeedUnit;
            coordinateUnit = info.CoordinateUnit;
            distanceUnit = info.DistanceUnit;

            // Centre of the stored extent. Only middle_y affects the lat/long scales, since
            // GetScalesAt ignores its X argument there.
            double middle_x = (info.XMax + info.XMin) / 2.0;
            double middle_y = (info.YMax + info.YMin) / 2.0;

            if (coordinateUnit == Unit.LatLong)
            {
                BuildLatLongTables(middle_x, middle_y, true);
            }
            else
            {
                // If it's already in meters, then use the 1 factor.
                // Useful for synthetic networks.

                if (info.DistanceUnitsPerXCoord == 1.0 && info.DistanceUnitsPerYCoord == 1.0)
                {
                    // Factors of exactly 1.0 on both axes mean the coordinates are already in the
                    // coordinate unit, so each scale is one coordinate unit converted to the
                    // distance unit. For example, meters to kilometers gives 0.001.
                    distPerX = distPerY = ConvertDistance(1.0, coordinateUnit, distanceUnit);
                }
                else
                {
                    // Any other factors are taken as already being distance units per coordinate
                    // unit, with no conversion.
                    distPerX = info.DistanceUnitsPerXCoord;
                    distPerY = info.DistanceUnitsPerYCoord;
                }
            }
        }

        /// <summary>
        /// Builds a calculator from units and a bounding box. Lat/long scales are taken at the
        /// box's middle latitude. For planar data the box values are not read, and both scales are
        /// one coordinate unit converted to the distance unit.
        /// </summary>
        public DistanceCalculator( Unit coordUnit, Unit distUnit, SpeedUnit speed, double xMin, double yMin,
                               double xMax, double yMax)
        {
            speedUnit = speed;
            coordinateUnit = coordUnit;
            distanceUnit = distUnit;

            if (coordUnit == Unit.LatLong)
            {
                // We want the distance in meters across the middle of the data. Our
                // distance conversion factors are accurate for small distances.
                BuildLatLongTables(((xMax + xMin) / 2.0), ((yMax + yMin) / 2.0), true);
            }
            else
            {
                // ConvertDistance throws for LatLong unless both units are equal, and the branch
                // only rules out a LatLong coordUnit. A LatLong distUnit therefore raises here.
                distPerX = ConvertDistance(1.0, coordUnit, distUnit);
                distPerY = ConvertDistance(1.0, coordUnit, distUnit);
            }
        }

        /// <summary>
        /// Uses the caller's scales as given. For lat/long data it still fills the degree tables,
        /// but it passes false so the given scales are not overwritten.
        /// </summary>
        public DistanceCalculator( Unit coordUnit, Unit distUnit, SpeedUnit speed, double xScale, double yScale ) {
            speedUnit = speed;
            coordinateUnit = coordUnit;
            distanceUnit = distUnit;

            distPerX = xScale;
            distPerY = yScale;

            if (coordUnit == Unit.LatLong) {
                BuildLatLongTables(0.0, 0.0, false);
            }
        }

        /// <summary>
        /// For lat/long data the scales come from latitude 0, the equator, since no extent is
        /// known. Planar scales are a unit conversion, as in the bounds constructor.
        /// </summary>
        public DistanceCalculator( Unit coordUnit, Unit distUnit, SpeedUnit speed) {
            speedUnit = speed;
            coordinateUnit = coordUnit;
            distanceUnit = distUnit;

            if (coordUnit == Unit.LatLong) {
                BuildLatLongTables(0.0, 0.0, true);
            }
            else {
                distPerX = ConvertDistance(1.0, coordUnit, distUnit);
                distPerY = ConvertDistance(1.0, coordUnit, distUnit);
            }
        }

        /// <summary>
        /// Produces a lat/long calculator whose scales stay at 1 and 1, because both table builds
        /// here pass false. CreateForBounds sets the scales on such a calculator afterwards.
        /// </summary>
        public static DistanceCalculator CreateForLatLong( Unit distUnit, SpeedUnit speed ) {
            DistanceCalculator calculator = new DistanceCalculator( Unit.LatLong, distUnit, speed, 1, 1 );
            calculator.BuildLatLongTables( 0.0, 0.0, false );
            return calculator;
        }

        /// <summary>
        /// Treats the inputs as spherical Mercator meters, the output space of ProjectMercator, and
        /// returns a planar calculator in those meters. Each scale is the ground length across the
        /// box at its centre divided by the projected extent, so it is distance units per projected
        /// meter. A zero width or height divides by zero, which with doubles gives infinity or NaN
        /// rather than an exception.
        /// </summary>
        public static DistanceCalculator CreateForBounds( Unit distUnit, SpeedUnit speed, double x1, double y1, double x2, double y2 ) {
            double width = x2 - x1;
            double height = y2 - y1;

            double center_lon, center_lat;

            // The centre and both corners are converted back to degrees so they can be measured on
            // the ellipsoid-based tables.
            UnprojectMercator( (x2 + x1) / 2.0, (y2 + y1) / 2.0, out center_lon, out center_lat );

            double lon1, lat1;

            UnprojectMercator( x1, y1, out lon1, out lat1 );

            double lon2, lat2;

            UnprojectMercator( x2, y2, out lon2, out lat2 );

            DistanceCalculator result = CreateForLatLong( distUnit, speed );
            // The scales at the centre latitude are stored on the temporary calculator. The
            // returned calculator is built only from lengthX and lengthY below.
            result.GetScalesAt( center_lon, center_lat, out result.distPerX, out result.distPerY );

            // East-west length is measured along the centre latitude between the corner
            // longitudes, and north-south length along the centre longitude. Both use the
            // temporary calculator's Automatic method and come out in distUnit.
            double lengthX = result.GetPlanarDistance( lon1, center_lat, lon2, center_lat );
            double lengthY = result.GetPlanarDistance( center_lon, lat1, center_lon, lat2 );

            // Example: a projected width of 1000 whose ground length at the centre is 700 m gives
            // an X scale of 0.7 with meters as distUnit.
            return CreateWithScales( Unit.Meter, distUnit, speed, lengthX / width, lengthY / height );
        }

        public static DistanceCalculator Create( Unit coordUnit, Unit distUnit, SpeedUnit speed) {
            return new DistanceCalculator( coordUnit, distUnit, speed);
        }

        public static DistanceCalculator CreateWithScales( Unit coordUnit, Unit distUnit, SpeedUnit speed, double xScale, double yScale) {
            return new DistanceCalculator( coordUnit, distUnit, speed, xScale, yScale);
        }

        /// <summary>
        /// Fills both 901-entry tables by measuring a 0.1-degree step centred on each tenth of
        /// latitude with the geodesic formula. The north-south step runs along longitude 0 and the
        /// east-west step along that latitude. Only absolute latitude is tabulated, since the
        /// ellipsoid is symmetric about the equator. It also sets the method to Automatic and, if
        /// asked, derives distPerX and distPerY at (x, y).
        /// </summary>
        private void BuildLatLongTables( double x, double y, bool computeScales ) {
            method = DistanceMethod.Automatic;

            northFactors = new double[901];
            eastFactors = new double[901];

            // CALCULATE FACTORS FOR ALL LATITUDES
            for ( int lat = 0; lat < northFactors.Length; lat++ ) // 0 to 90 step .1
            {
                double latitude = lat / 10.0;

                northFactors[lat] = GetGeodesicDistance( 0, latitude - .05, 0, latitude + .05 );
                eastFactors[lat] = GetGeodesicDistance( -.05, latitude, .05, latitude );
            }

            // AUTOMATICALLY DETERMINE DIST_PER_X/Y FROM LATLONG COORDINATES
            if ( computeScales ) {
                // Must run after both tables are filled, because GetScalesAt reads them through
                // GetEastScaleAt and GetNorthScaleAt.
                GetScalesAt( x, y, out distPerX, out distPerY );
            }
        }

        /// <summary>
        /// Returns the ground length of one degree of longitude at the given latitude, in
        /// distanceUnit. The sign is dropped, latitudes above 89 use the 89 entry, and the index is
        /// rounded to the nearest tenth: latitude 45.26 gives (int)(452.6 + 0.5) = 453. The table
        /// holds meters per tenth of a degree, so the entry is multiplied by 10 before conversion.
        /// Throws on planar data, where the tables are null.
        /// </summary>
        public double GetEastScaleAt( double latitude )
        {
            if (coordinateUnit != Unit.LatLong)
                throw new InvalidOperationRouteException( StringTable.GetString22() );

            if (latitude < 0) latitude *= -1.0;
            if (latitude > 89) latitude = 89;

            return ConvertDistance( eastFactors[( int ) (latitude * 10.0 + 0.5)] * 10, Unit.Meter, distanceUnit );
        }

        /// <summary>
        /// Same lookup as GetEastScaleAt on the north table: the length of one degree of latitude
        /// in distanceUnit, with the same sign removal, cap at 89 and rounding.
        /// </summary>
        public double GetNorthScaleAt( double latitude )
        {
            if ( coordinateUnit != Unit.LatLong )
                throw new InvalidOperationRouteException( StringTable.GetString22() );

            if (latitude < 0) latitude *= -1.0;
            if (latitude > 89) latitude = 89;

            return ConvertDistance( northFactors[( int ) (latitude * 10.0 + 0.5)] * 10.0, Unit.Meter, distanceUnit );
        }

        // Returns the X and Y adjustment for the given latitudinal range 
        public void GetScalesFor( Bounds bounds, out double xScale, out double yScale )
        {
            // For lat/long both scales come from the middle latitude of the bounds, so the result
            // depends on MinY and MaxY only. Planar data returns the fixed scales.
            if ( coordinateUnit == Unit.LatLong ) {
                double latitude = (bounds.MinY + bounds.MaxY) / 2.0; // the middle latitude

                xScale = GetEastScaleAt( latitude );
                yScale = GetNorthScaleAt( latitude );
            }
            else {
                xScale = distPerX;
                yScale = distPerY;
            }
        }

        // Returns the X and Y adjustment at the given point.
        public void GetScalesAt( double x, double y, out double xScale, out double yScale )
        {
            // The X argument is not read, because lat/long scales depend on latitude alone.
            if ( coordinateUnit == Unit.LatLong ) {
                xScale = GetEastScaleAt( y );
                yScale = GetNorthScaleAt( y );
            }
            else {
                xScale = distPerX;
                yScale = distPerY;
            }
        }

        // Returns the X and Y adjustment for the middle latitude of the given box.
        public void GetScalesInBox( double x1, double y1, double x2, double y2, out double xScale, out double yScale) {
            // Example: y1 = 40 and y2 = 50 look up latitude 45 in both tables.
            if (coordinateUnit == Unit.LatLong) {
                double latitude = (y1 + y2) / 2;

                xScale = GetEastScaleAt(latitude);
                yScale = GetNorthScaleAt(latitude);
            }
            else {
                xScale = distPerX;
                yScale = distPerY;
            }
        }

        /// <summary>
        /// Reads the strategy that every distance call without its own method uses; SetMethod below
        /// replaces it for later calls.
        /// </summary>
        public DistanceMethod GetMethod() { return method; }

        public void SetMethod( DistanceMethod value )
        {
            method = value;
        }

        /// <summary>
        /// True when the X scale is negative. Distances square the scaled difference, so the sign
        /// cancels there. ComputeBearing and GetTurnType use the signed scale, so a negative value
        /// mirrors their angles.
        /// </summary>
        public bool HasNegativeX {
            get { return distPerX < 0; }
        }

        /// <summary>
        /// Same test for the Y scale.
        /// </summary>
        public bool HasNegativeY {
            get { return distPerY < 0; }
        }

        //
        //  Properties
        //

        public SpeedUnit GetSpeedUnit() {
            return speedUnit;
        }

        /// <summary>
        /// Affects only later ComputeTravelTime calls, since speeds are not stored.
        /// </summary>
        public void SetSpeedUnit( SpeedUnit value ) {
            speedUnit = value;
        }

        public Unit GetCoordinateUnit() {
            return coordinateUnit;
        }
       
        public Unit GetDistanceUnit() {
            return distanceUnit;
        }

        //
        //      Functions
        //

        public static double KmPerMile() { return KmPerMileFactor; }

        /// <summary>
        /// Reciprocals of the stored factors: about 0.6214 miles per kilometer here, and about
        /// 1.0936 yards per meter in YardsPerMeter.
        /// </summary>
        public static double MilesPerKm() {
            return 1.0 / KmPerMileFactor;
        }

        public static double MetersPerYard() {
            return MetersPerYardFactor;
        }

        public static double YardsPerMeter() {
            return 1.0 / MetersPerYardFactor;
        }

        //
        //      Static Functions
        //
        public static string GetUnitName( Unit unit, bool plural )
        {
            // Each distance unit maps to a pair of string-table entries, one singular and one
            // plural. Any other enum value, such as a cast integer, throws with the unit's name
            // appended to a message.
            switch ( unit ) {
                case Unit.Kilometer:
                    return plural ? StringTable.GetString24() : StringTable.GetString23();

                case Unit.LatLong:
                    return plural ? StringTable.GetString26() : StringTable.GetString25();

                case Unit.Meter:
                    return plural ? StringTable.GetString28() : StringTable.GetString27();

                case Unit.Mile:
                    return plural ? StringTable.GetString30() : StringTable.GetString29();

                case Unit.Yard:
                    return plural ? StringTable.GetString32() : StringTable.GetString31();
            }

            throw new ArgumentOutOfRangeRouteException( StringTable.GetString33() + unit.ToString() );
        }

        public static string GetSpeedUnitName( SpeedUnit speed )
        {
            // Same mapping for speed units, with one string each and no plural form.
            switch ( speed ) {
                case SpeedUnit.KmPerHour:
                    return StringTable.GetString34();

                case SpeedUnit.MetersPerSecond:
                    return StringTable.GetString35();

                case SpeedUnit.MilesPerHour:
                    return StringTable.GetString36();

                case SpeedUnit.YardsPerSecond:
                    return StringTable.GetString37();
            }

            throw new ArgumentOutOfRangeRouteException( StringTable.GetString33() + speed.ToString() );
        }

        /// <summary>
        /// Converts by way of meters: the value goes to meters from the source unit, then from
        /// meters to the target. Example: 2 miles is 2 × 1.609344 × 1000 = 3218.688 m, which is
        /// 3.218688 km. Equal units return the value before any check, so LatLong to LatLong
        /// passes. Any other path that involves LatLong throws, since a degree has no fixed length.
        /// </summary>
        public double ConvertDistance( double value, Unit from, Unit to )
        {
            if ( from == to )
                return value;

            double meters;

            switch ( from ) {
                case Unit.Mile:
                    meters = KmPerMileFactor * value * 1000;
                    break;

                case Unit.Kilometer:
                    meters = value * 1000;
                    break;

                case Unit.Meter:
                    meters = value;
                    break;

                case Unit.Yard:
                    meters = value * MetersPerYardFactor;
                    break;

                case Unit.LatLong:
                    throw new InvalidOperationRouteException( StringTable.GetString38() );

                default:
                    throw new InvalidArgumentRouteException( StringTable.GetString33() + from.ToString() );
            }

            switch ( to ) {
                case Unit.Mile:
                    return meters / 1609.344;
                case Unit.Kilometer:
                    return meters / 1000;
                case Unit.Meter:
                    return meters;
                case Unit.Yard:
                    return meters / MetersPerYardFactor;
                case Unit.LatLong:
                    throw new InvalidOperationRouteException( StringTable.GetString38() );
                default:
                    throw new InvalidArgumentRouteException( StringTable.GetString33() + from.ToString() );
            }
        }

        /// <summary>
        /// Works through km/h: meters per second are multiplied by 3.6, and yards per second by
        /// 0.9144 × 3.6. On the way out, 3.29184 is that same 0.9144 × 3.6. Example: 10 yd/s
        /// becomes 32.9184 km/h, which is 9.144 m/s. Equal units return the value unchanged.
        /// </summary>
        public double ConvertSpeed( double value, SpeedUnit from, SpeedUnit to ) {
            if ( from == to )
                return value;

            double kmPerH;

            switch ( from ) {
                case SpeedUnit.KmPerHour:
                    kmPerH = value;
                    break;

                case SpeedUnit.MilesPerHour:
                    kmPerH = value * KmPerMileFactor;
                    break;

                case SpeedUnit.MetersPerSecond:
                    kmPerH = value * 3.6;
                    break;

                case SpeedUnit.YardsPerSecond:
                    kmPerH = MetersPerYardFactor * value * 3.6;
                    break;
                default:
                    throw new InvalidArgumentRouteException( StringTable.GetString39() + from.ToString() );
            }

            switch ( to ) {
                case SpeedUnit.KmPerHour:
                    return kmPerH;

                case SpeedUnit.MilesPerHour:
                    return kmPerH / KmPerMileFactor;

                case SpeedUnit.MetersPerSecond:
                    return kmPerH / 3.6;

                case SpeedUnit.YardsPerSecond:
                    return kmPerH / 3.29184;
            }

            throw new InvalidArgumentRouteException( StringTable.GetString39() + from.ToString() );
        }

        /// <summary>
        /// Spherical Mercator. X is longitude times 20037508.34/180 meters per degree. Y is
        /// ln(tan(45° + lat/2)), converted from radians to degrees and scaled the same way;
        /// 0.008726646… is π/360, so (90 + lat) × π/360 is 45° + lat/2 in radians. Latitude 0 maps
        /// to Y = 0, and Y grows without bound toward ±90.
        /// </summary>
        public static void ProjectMercator( double lon, double lat, out double x, out double y ) {
            x = lon * 111319.49077777777; // 20037508.34 / 180  is the conversion factor 
            y = Math.Log( Math.Tan( (90 + lat) * 0.008726646259971648 ) ) /
                 DegreesToRadians;
            y = y * 111319.49077777777;
        }

        /// <summary>
        /// Inverse of ProjectMercator. X and Y are divided by 20037508.34 and multiplied by 180 to
        /// give degrees. The Y value then passes through 2·atan(e^y) − π/2 to undo the logarithmic
        /// stretch. Example: x = 20037508.34 gives longitude 180, and y = 0 gives latitude 0.
        /// </summary>
        public static void UnprojectMercator( double x, double y, out double lon, out double lat ) {
            lon = (x / 2.003750834e+07) * 180;
            lat = (y / 2.003750834e+07) * 180;
            lat = 180 / (1.0 * Math.PI) * (2 * Math.Atan( Math.Exp( lat * Math.PI / 180 ) ) - Math.PI / 2);
        }

        /// <summary>
        /// Returns seconds. The distance goes to meters through distanceUnit, the speed to meters
        /// per second through speedUnit, and the meters are divided by that speed. Example: 2 km at
        /// 60 km/h is 2000 × 3.6 / 60 = 120 s. A zero speed divides by zero, which gives infinity
        /// for a non-zero distance. A LatLong distance unit throws.
        /// </summary>
        public double ComputeTravelTime( double distance, double speed ) {
            double meters = 0;

            switch ( distanceUnit ) {
                    case Unit.Kilometer:
                        meters = distance * 1000;
                        break;
                    case Unit.Mile:
                        meters = distance * 1000 * KmPerMileFactor;
                        break;
                    case Unit.Yard:
                        meters = distance * MetersPerYardFactor;
                        break;
                    case Unit.Meter:
                        meters = distance;
                        break;
                    default:
                        throw new InvalidArgumentRouteException( StringTable.GetString40() + distanceUnit.ToString() );
            }

            switch ( speedUnit ) {
                case SpeedUnit.KmPerHour:
                    return meters * 3.6 / speed;

                case SpeedUnit.MilesPerHour:
                    // Miles per hour times 1.609344 is km/h. As in the line above, 3.6 × meters
                    // divided by km/h gives seconds.
                    return 3.6 * meters / (speed * KmPerMileFactor);

                case SpeedUnit.YardsPerSecond:
                    // Yards per second times 0.9144 is meters per second.
                    return meters / (speed * MetersPerYardFactor);

                case SpeedUnit.MetersPerSecond:
                    return meters / speed;

                default:
                    throw new InvalidArgumentRouteException( StringTable.GetString41() + speedUnit.ToString() );
            }
        }

        /**
        * Computes the travel time between two nodes.
        */
        public double GetScaledDistance( NetworkNode from, NetworkNode to, ushort speed ) {
            // The distance is the straight line between the node coordinates, not the link length,
            // and the result is in seconds as ComputeTravelTime returns it.
            return ComputeTravelTime( GetDistance( from, to ), speed );
        }
        
        /**
        * Computes the travel time between two node indices.
        */
        public double GetScaledRouteDistance( RoadGraph graph, int from, int to, ushort speed ) {
            // Node indices are resolved to coordinates through the graph; the same straight-line
            // distance and seconds apply.
            return ComputeTravelTime( GetRouteDistance( graph, from, to ), speed );
        }

        public double GetDistance( NetworkNode a, NetworkNode b) {
            // Uses the calculator's current method and distanceUnit. The sibling methods below
            // differ only in where they take the coordinates from.
            return ComputeDistance( method, distanceUnit, a.X, a.Y, b.X, b.Y );
        }

        public double GetDistanceToCoordinate( NetworkNode node, double x, double y ) {
            return ComputeDistance( method, distanceUnit, node.X, node.Y, x, y );
        }

        public double GetRouteDistance( RoadGraph graph, int from, int to ) {
            double fromX; double fromY;
            // Straight-line distance between two node indices; link shapes are not followed.
            graph.GetNodeCoordinates( from, out fromX, out fromY );
            double toX; double toY;
            graph.GetNodeCoordinates( to, out toX, out toY );
            return ComputeDistance( method, distanceUnit, fromX, fromY, toX, toY );
        }

        public double GetDistanceToPoint( RoadGraph graph, int node, double px, double py ) {
            double x; double y;
            graph.GetNodeCoordinates( node, out x, out y );
            return ComputeDistance( method, distanceUnit, x, y, px, py );
        }

        /// <summary>
        /// Plain-coordinate entry to ComputeDistance with the current method. On lat/long data it
        /// still uses the table or Haversine method that ComputeDistance chooses, not a flat x/y
        /// formula.
        /// </summary>
        public double GetPlanarDistance( double x1, double y1, double x2, double y2 ) {
            return ComputeDistance( method, distanceUnit, x1, y1, x2, y2 );
        }

        public double GetDistanceBetweenPoints( PointD a, PointD b ) {
            return ComputeDistance( method, distanceUnit, a.X, a.Y, b.X, b.Y );
        }

        /// <summary>
        /// Overrides the stored method for this call only, for example Geodesic for one precise
        /// measurement.
        /// </summary>
        public double GetDistanceWithMethod( DistanceMethod distanceMethod, double x1, double y1, double x2, double y2 ) {
            return ComputeDistance( distanceMethod, distanceUnit, x1, y1, x2, y2 );
        }

        /**
        * Computes the distance between two points in the given distance unit.
        */
        public double GetDistanceInUnit( Unit unit, double x1, double y1, double x2, double y2 ) {
            // Overrides the output unit. For planar data the result is computed in distanceUnit
            // and then converted.
            return ComputeDistance( method, unit, x1, y1, x2, y2 );
        }

        /**
        * Computes the total length of a GIS contour in the target distance units.
        *
        * @param   points  the geometry array
        * @return  double  the distance (in the target distance units)
        */
        public double GetPathLength( PointD[] points ) {
            // Sums every consecutive pair in the array with the current method.
            return GetPathLengthWithMethod( method, points, points.Length );
        }
        

        /// <summary>
        /// Sums count − 1 consecutive legs, so a single point gives 0 and only the first count
        /// points are read. Example: points (0,0), (3,4) and (3,10) on planar data with unit scales
        /// give 5 + 6 = 11. A count beyond the array length throws, and a count of zero returns 0.
        /// </summary>
        public double GetPathLengthWithMethod( DistanceMethod distanceMethod, PointD[] points, int count ) {
            if ( points == null )
                throw new InvalidArgumentRouteException( StringTable.GetString42() );
                
            if ( count > points.Length )
                throw new InvalidArgumentRouteException( StringTable.GetString43() );

            if ( count == 0 )
                return 0;

            double length = 0;

            for ( int i = 0; i < count-1; i++ )
                length += ComputeDistance( distanceMethod, distanceUnit, points[i].X, points[i].Y, points[i+1].X, points[i+1].Y );

            return length;
        }

        /**
        * Computes the total length of a GIS contour in the target distance units.
        *
        * @param   xs    contour xs
        * @param   ys    the contour ys
        * @return  double the distance (in the target distance units)
        */
        public double GetPolylineLength( double[] xs, double[] ys ) {
            // Exactly one null array throws, while two null arrays give a length of 0.
            if ( (xs != null) != (ys != null) )
                throw new InvalidArgumentRouteException( StringTable.GetString44() );

            if ( xs == null )
                return 0;

            return GetPolylineLengthWithMethod( method, xs, ys, xs.Length );
        }
            
        /// <summary>
        /// Same pairwise sum as GetPathLengthWithMethod, over parallel X and Y arrays. It repeats
        /// the null rules because it can be called directly, and arrays of different lengths throw.
        /// </summary>
        public double GetPolylineLengthWithMethod( DistanceMethod distanceMethod, double[] xs, double[] ys, int count ) {
            if ( (xs != null) != (ys != null) )
                throw new InvalidArgumentRouteException( StringTable.GetString44() );

            if ( xs == null )
                return 0;

            if ( xs.Length != ys.Length )
                throw new InvalidArgumentRouteException( StringTable.GetString45() );

            double sum = 0;

            for ( int i = 0; i < count-1; i++ )
                sum += ComputeDistance( distanceMethod, distanceUnit, xs[i], ys[i], xs[i+1], ys[i+1] );

            return sum;
        }

        /**
        * Computes the distance between two points in the given distance unit,
        * with a precision based on the given distance method.
        *
        * @param   x1     the first X coordinate
        * @param   y1     the first Y coordinate
        * @param   x2     the second X coordinate
        * @param   y2     the second Y coordinate
        * @return  double the distance
        */
        public double ComputeDistance( DistanceMethod distanceMethod, Unit unit, double x1, double y1, double x2, double y2 ) {
            // Coincident points return 0 at once, so identical points never reach the formulas or
            // the unit conversion.
            if ( x1 == x2 && y1 == y2 )
                return 0.0;

            // Lat/long path. Latitudes are clamped to [-90, 90] and absolute differences are
            // taken. A longitude gap over 180 is reduced by 360 so that points across the
            // antimeridian measure the short way: 179 and −179 give 358 − 360 = −2, whose square
            // matches a 2-degree gap. The result is in meters and is converted to unit at the end.
            if ( coordinateUnit == Unit.LatLong ) {
                y1 = Math.Max( -90, Math.Min( 90, y1 ) );
                y2 = Math.Max( -90, Math.Min( 90, y2 ) );

                double lon_diff = x2 - x1;
                double lat_diff = y2 - y1;

                if ( lon_diff < 0 )
                    lon_diff = -lon_diff;

                if ( lat_diff < 0 )
                    lat_diff = -lat_diff;

                if ( lon_diff > 180.0 )
                    lon_diff -= 360;

                // Try to use the easiest method possible

                DistanceMethod chosen = distanceMethod;

                // Automatic picks the table method unless the points are near the poles or far
                // apart. Example: y1 = 40, y2 = 52 and a 12-degree longitude gap fail the first
                // three tests but pass the next one (maximum latitude 52 < 60, latitude gap 12 <
                // 20, longitude gap 12 < 15), so Pythagorean is used. Any latitude beyond ±70
                // forces Haversine. Automatic never chooses Geodesic.
                if ( chosen == DistanceMethod.Automatic ) {
                    if ( y1 < -70.0 || y1 > 70.0 ||
                         y2 < -70.0 || y2 > 70.0 ) {

                        chosen = DistanceMethod.Haversine;
                    }
                    else if ( lat_diff < 10 && lon_diff < 10 ) {
                        chosen = DistanceMethod.Pythagorean;
                    }
                    else if ( lon_diff < 5 ) {
                        chosen = DistanceMethod.Pythagorean;
                    }
                    else if ( ((y1 > 0 && y2 > 0) || (y1 < 0 && y2 < 0)) && lon_diff < 10 ) {
                        chosen = DistanceMethod.Pythagorean;
                    }
                    else {
                        // Largest absolute latitude of the two points. The limits below loosen as
                        // it falls.
                        double max_lat = (y1 > 0) ? y1 : -y1;
                        if ( ((y2 > 0) ? y2 : -y2) > max_lat )
                            max_lat = ((y2 > 0) ? y2 : -y2);

                        if ( max_lat < 60 && lat_diff < 20 && lon_diff < 15 )
                            chosen = DistanceMethod.Pythagorean;
                        else if ( max_lat < 50 && lat_diff < 20 && lon_diff < 20 )
                            chosen = DistanceMethod.Pythagorean;
                        else
                            chosen = DistanceMethod.Haversine;
                    }
                }

                double distance;

                switch ( chosen ) {
                    default:
                        // Reached only for a method value outside the three named ones, such as a
                        // default 0; the message reports the requested method.
                        throw new InvalidArgumentRouteException( StringTable.GetString46() + (int)distanceMethod );

                    case DistanceMethod.Geodesic: {
                        // Use the geographical (i.e. high accuracy)
                        //  calculation

                        distance = GetGeodesicDistance( x1, y1, x2, y2 );

                        break;
                    }

                    case DistanceMethod.Haversine: {
                        // Use the Haversine calculation on half-angle differences
                        const double half_factor = 0.008726646259971648;
                        double sin_lon, sin_lat, h;

                        // A pure east-west pair drops the sin² latitude term, which is zero there.
                        if ( lat_diff == 0 ) {
                            lon_diff = half_factor * lon_diff;
                            sin_lon = Math.Sin( lon_diff );
                            h = Math.Cos( y1 * DegreesToRadians ) *
                                Math.Cos( y2 * DegreesToRadians ) *
                                sin_lon * sin_lon;

                            // 12742000 is twice a 6,371,000 m radius, since the distance is
                            // 2R·asin(√h).
                            distance = 12742000 * Math.Asin( Math.Sqrt( h ) );
                        }
                        else if ( lon_diff == 0 ) {
                            lat_diff = half_factor * lat_diff;

                            if ( lat_diff < 0 )
                                lat_diff = -lat_diff;

                            distance = 12742000 * lat_diff;
                        }
                        else {
                            lat_diff = half_factor * lat_diff;
                            lon_diff = half_factor * lon_diff;

                            sin_lat = Math.Sin( lat_diff );
                            sin_lon = Math.Sin( lon_diff );

                            h = sin_lat * sin_lat + Math.Cos( y1 * DegreesToRadians ) *
                                                    Math.Cos( y2 * DegreesToRadians ) *
                                                    sin_lon * sin_lon;

                            distance = 12742000 * Math.Asin( Math.Sqrt( h ) );
                        }

                        break;
                    }

                    case DistanceMethod.Pythagorean: {
                        // Use the lookup table approach, which is
                        //  equivalent to Pythagorean.
                        int row_1 = (int)((y1 < 0 ? -y1 : y1) * 10);
                        int row_2 = (int)((y2 < 0 ? -y2 : y2) * 10);

                        // Each row is a point's absolute latitude truncated to tenths (45.27 gives
                        // 452), and the two rows are averaged. The tables hold meters per tenth of
                        // a degree, so (f1 + f2) × 5 is ten times their average, the mean meters
                        // per degree. The two legs are then combined by Pythagoras. The clamp
                        // above keeps the rows within 0..900.
                        double lat_meters = lat_diff * (northFactors[row_1] + northFactors[row_2]) * 5;
                        double lon_meters = lon_diff * (eastFactors[row_1] + eastFactors[row_2]) * 5;

                        distance = Math.Sqrt( lon_meters * lon_meters + lat_meters * lat_meters );
                        break;
                    }
                }

                // Every lat/long method yields meters, so one final conversion is all that is
                // needed.
                if ( unit != Unit.Meter )
                    distance = ConvertDistance( distance, Unit.Meter, unit );

                return distance;
            }

            // Planar path. The scaled differences are already in distanceUnit, so a different
            // requested unit needs a single conversion. Example: differences of 3000 and 4000 with
            // both scales 0.001 give √(3² + 4²) = 5.
            double diff_x = (x2 - x1) * distPerX;
            double diff_y = (y2 - y1) * distPerY;


            if ( distanceUnit == unit ) {
                return Math.Sqrt( diff_x * diff_x + diff_y * diff_y );
            }
            else {
                return ConvertDistance( Math.Sqrt( diff_x * diff_x + diff_y * diff_y ), distanceUnit, unit );
            }
        }

        //
        //
        //      Entity-based distance calls
        //
        //

        public double FindNearestOnRoute( RoadGraph graph, double x, double y, Route2 route, out RouteLink nearestLink,
                               out int segmentIndex, out double nearestX, out double nearestY) {

            int linkId;

            // Delegates the search and then turns the winning id into a RouteLink.
            double dist = FindNearestInRoute( graph, x, y, route,
                                 out linkId, out segmentIndex, out nearestX, out nearestY );

            // A negative linkId means no link matched (a single-node or empty route), so
            // nearestLink is null.
            if ( linkId >= 0 ) {
                nearestLink = RouteLink.FromId( graph, linkId );
                return dist;
            }
            else {
                nearestLink = null;
                return dist;
            }
        }

        /// <summary>
        /// Scans every link of the route with FindNearestOnSegments and keeps the smallest distance
        /// with its link, segment index and closest point; strict &lt; keeps the first link on
        /// ties. The distances come from GetDistanceToSegment, so they are in distanceUnit. A
        /// single-node route answers with the straight distance to its node and ids of −1. A route
        /// whose Count is 0 returns −1.0 with the point at (0, 0).
        /// </summary>
        public double FindNearestInRoute( RoadGraph graph, double x, double y, Route2 route, out int linkId, out int segmentIndex,
                               out double nearestX, out double nearestY) {

            linkId = segmentIndex = -1;

            if ( route.NodeCount == 1 ) {
                // No link specified.

                nearestX = route[0].X;
                nearestY = route[0].Y;

                return GetPlanarDistance( nearestX, nearestY, x, y );
            }

            // Links were specified:

            nearestX = nearestY = 0;

            if ( route == null || route.Count == 0 )
            {
                return -1.0;
            }

            // Link ids in route order. If there are none, min_distance stays double.MaxValue and
            // the ids stay −1.
            int[] ids = route.LinkIds();

            double min_distance = double.MaxValue;

            for ( int i = 0; i < ids.Length; ++i )
            {
                int segment_index;

                double near_x, near_y;

                // Get the distance from this link:

                double this_distance =
                    FindNearestOnSegments( graph, x, y, ids[i], out segment_index, out near_x, out near_y );

                // If it's closest, update our list:

                if ( this_distance < min_distance )
                {
                    min_distance = this_distance;
                    linkId = ids[i];
                    segmentIndex = segment_index;
                    nearestX = near_x;
                    nearestY = near_y;
                }
            }

            return min_distance;
        }

        /// <summary>
        /// Like FindNearestOnRoute, but over a chain, and it also reports which route held the
        /// closest link.
        /// </summary>
        public double FindNearestOnRoutes( RoadGraph graph, double x, double y, RouteChain routes, out Route2 nearestRoute, out RouteLink nearestLink,
                               out int segmentIndex, out double closest_x, out double closest_y) {

            int linkId;

            double dist = FindNearestInRoutes( graph, x, y, routes,
                                 out nearestRoute, out linkId, out segmentIndex, out closest_x, out closest_y );

            if ( linkId >= 0 )
            {
                nearestLink = RouteLink.FromId( graph, linkId );
                return dist;
            }
            else
            {
                nearestLink = null;
                return dist;
            }
        }

        /// <summary>
        /// Runs FindNearestInRoute on each route of the chain and keeps the overall minimum,
        /// together with its route, link, segment and point.
        /// </summary>
        public double FindNearestInRoutes( RoadGraph graph, double x, double y, RouteChain routes, out Route2 nearestRoute, out int linkId, out int segmentIndex, out double closest_x, out double closest_y) {

            double min_distance = double.MaxValue;
            linkId = segmentIndex = -1;
            closest_x = closest_y = 0;
            nearestRoute = null;

            for ( int i = 0; i < routes.Count; ++i ) {
                int link_id;
                int segment_index;
                double px;
                double py;
                double this_distance = FindNearestInRoute( graph, x, y, routes[i], out link_id, out segment_index, out px, out py );

                // Strict < keeps the first route on ties. With no routes, the result is
                // double.MaxValue, nearestRoute is null and the ids are -1.
                if ( this_distance < min_distance ) {
                    min_distance = this_distance;
                    linkId = link_id;
                    segmentIndex = segment_index;
                    closest_x = px;
                    closest_y = py;
                    nearestRoute = routes[i];
                }
            }

            return min_distance;
        }

        public double FindNearestOnLink( double x, double y, RouteLink link, out int segmentIndex, out double closest_x, out double closest_y ) {
            // Uses the link's own graph and id to search its segments.
            return FindNearestOnSegments( link.Network(), x, y, link.LinkId(), out segmentIndex, out closest_x, out closest_y );
        }

        /// <summary>
        /// Segment i runs from geometry point i to point i + 1, and segmentIndex reports that i.
        /// Example: a link with points A, B and C has two segments, and a point closest to BC gives
        /// segmentIndex 1. A geometry with fewer than two points gives double.MaxValue and −1.
        /// </summary>
        public double FindNearestOnSegments( RoadGraph graph, double x, double y, int linkId, out int segmentIndex, out double closest_x, out double closest_y ) {

            PointD[] geometry = graph.GetLinkPoints( linkId );
            double min_distance = double.MaxValue;
            segmentIndex = -1;
            closest_x = closest_y = 0.0;

            for ( int i = 0 ; i < geometry.Length-1 ; ++i ) {
                double px, py;

                double this_distance = GetDistanceToSegment( x, y, geometry[i].X, geometry[i].Y,
                    geometry[i+1].X, geometry[i+1].Y,
                    out px, out py);

                if ( this_distance < min_distance ) {
                    min_distance = this_distance;
                    segmentIndex = i;
                    closest_x = px;
                    closest_y = py;
                }
            }

            return min_distance;
        }

        /// <summary>
        /// Wraps the segment intersection test in GetPointToSegmentDistance for PointD input. The
        /// output point is filled even when the test fails, and is then (0, 0). Its IsFixed flag is
        /// always cleared.
        /// </summary>
        public bool TryIntersectPoints( PointD pt1, PointD pt2, PointD pt3, PointD pt4, out PointD intersection ) {
            double x;
            double y;

            bool answer = GetPointToSegmentDistance( pt1.X, pt1.Y, pt2.X, pt2.Y, pt3.X, pt3.Y, pt4.X, pt4.Y, out x, out y );

            intersection.X = x;
            intersection.Y = y;
            intersection.IsFixed = false;

            return answer;
        }

        /// <summary>
        /// Finds the coordinate at which the two given line-segments intersect,
        /// after a bounding box check of both segments.
        /// </summary>
        /// <returns>True, if the segments intersect. False, if no intersection.</returns>
        public bool TryIntersectLines( double x1, double y1, double x2, double y2, double x3, double y3,
                                       double x4, double y4, out double x_intersect, out double y_intersect ) {
            // Minimum and maximum corners of each segment's box. They serve both the early
            // rejection and the final containment test.
            double min_x1 = x1 > x2 ? x2 : x1;
            double min_y1 = y1 > y2 ? y2 : y1;
            double max_x1 = x1 > x2 ? x1 : x2;
            double max_y1 = y1 > y2 ? y1 : y2;

            double min_x2 = x3 > x4 ? x4 : x3;
            double min_y2 = y3 > y4 ? y4 : y3;
            double max_x2 = x3 > x4 ? x3 : x4;
            double max_y2 = y3 > y4 ? y3 : y4;

            x_intersect = 0;
            y_intersect = 0;

            // bounding box check
            if ( min_x1 > max_x2 || max_x1 < min_x2 || min_y1 > max_y2 || max_y1 < min_y2 ) {
                return false;
            }

            double dy1 = y2 - y1;
            double dx1 = x2 - x1;
            double dy2 = y4 - y3;
            double dx2 = x4 - x3;

            // Cross product of the two direction vectors. Zero means the lines are parallel or the
            // same line, and both cases return false, even for overlapping collinear segments.
            double denom = dy1 * dx2 - dy2 * dx1;

            if ( denom == 0 ) {
                return false;
            }

            // Each line is written as dy·x − dx·y = c, and the two equations are solved by
            // Cramer's rule. Example: (0,0)-(2,2) and (0,2)-(2,0) give denom 8, c1 = 0 and c2 =
            // −4, so the crossing is ((2·0 − 2·(−4))/8, (−2·0 − 2·(−4))/8) = (1, 1).
            double c1 = dy1 * x1 - dx1 * y1;
            double c2 = dy2 * x3 - dx2 * y3;

            x_intersect = (dx2 * c1 - dx1 * c2) / denom;
            y_intersect = (dy2 * c1 - dy1 * c2) / denom;

            // The crossing of the lines counts only if it lies inside both boxes. On failure the
            // computed point is still left in the outputs.
            return x_intersect >= min_x1 && x_intersect >= min_x2 && x_intersect <= max_x1 &&
                   x_intersect <= max_x2 && y_intersect >= min_y1 && y_intersect >= min_y2 &&
                   y_intersect <= max_y1 && y_intersect <= max_y2;
        }

        /// <summary>
        /// Finds the coordinate at which the segment (x1,y1)-(x2,y2) crosses the
        /// segment (x3,y3)-(x4,y4).
        /// </summary>
        /// <returns>True, if the segments intersect. False, if no intersection.</returns>
        public bool GetPointToSegmentDistance( double x1, double y1, double x2, double y2, double x3, double y3,
                                               double x4, double y4, out double x_intersect, out double y_intersect ) {
            // Parametric form: the first segment is p1 + t·d1 and the second p3 + s·d2, and both
            // parameters must lie between 0 and 1. The numerators are compared against the sign of
            // the denominator, so the division happens only once a crossing is certain. Example:
            // (0,0)-(2,2) against (0,2)-(2,0) gives denom −8 and both numerators −4, so t = 0.5
            // and the crossing is (1, 1).
            double dx1 = x2 - x1;
            double dy1 = y2 - y1;
            double dx2 = x4 - x3;
            double dy2 = y4 - y3;

            x_intersect = y_intersect = 0;

            double denom = dx1 * dy2 - dx2 * dy1;

            // Parallel or collinear segments report no intersection.
            if ( denom == 0 ) {
                return false;
            }

            bool denom_positive = denom > 0;

            double sx = x1 - x3;
            double sy = y1 - y3;

            double s_numer = dx1 * sy - dy1 * sx;

            // A numerator whose sign is opposite to denom means its parameter is negative. The
            // later test rejects a numerator that passes denom in denom's direction, meaning a
            // parameter above 1.
            if ( (s_numer < 0) == denom_positive ) {
                return false;
            }

            double t_numer = dx2 * sy - dy2 * sx;

            if ( (t_numer < 0) == denom_positive ) {
                return false;
            }

            if ( (s_numer > denom) == denom_positive || (t_numer > denom) == denom_positive ) {
                return false;
            }

            double t = t_numer / denom;

            x_intersect = x1 + t * dx1;
            y_intersect = y1 + t * dy1;

            return true;
        }

        /// <summary>
        /// Returns the distance from a reference point to a segment and the closest point of the segment.
        /// </summary>
        /// <param name="x1">X coordinate of reference point</param>
        /// <param name="y1">Y coordinate of reference point</param>
        /// <param name="x2">X coordinate of the first point of the segment</param>
        /// <param name="y2">Y coordinate of the first point of the segment</param>
        /// <param name="x3">X coordinate of the second point of the segment</param>
        /// <param name="y3">Y coordinate of the second point of the segment</param>
        /// <param name="out_x">The closest point of the segment to the reference point</param>
        /// <param name="out_y">The closest point of the segment to the reference point</param>
        /// <returns>The distance between the reference point and the closest point.</returns>
        public double GetDistanceToSegment( double x1, double y1, double x2, double y2, double x3, double y3,
                                       out double out_x, out double out_y) {
            // X coordinates are multiplied by the east/north ratio at the mean of the three
            // points. On lat/long data this shrinks a degree of longitude to its length relative
            // to a degree of latitude before the projection. Near 60° the ratio is roughly 0.5, so
            // a 2-degree longitude gap counts like 1 degree of latitude. On planar data the ratio
            // is distPerX / distPerY.
            double distance_mult = GetScaleRatio((x1 + x2 + x3) / 3, (y1 + y2 + y3) / 3);
            x1 *= distance_mult;
            x2 *= distance_mult;
            x3 *= distance_mult;
            double diff_x = x3 - x2;
            double diff_y = y3 - y2;

            // A zero-length segment has its closest point at its single end.
            if (diff_x == 0 && diff_y == 0) {
                diff_x = x1 - x2;
                diff_y = y1 - y2;
                out_x = x2;
                out_y = y2;
            }
            else {
                // u is the projection of the point onto the segment as a fraction of its length,
                // clamped to the ends. Example: segment (0,0)-(10,0) and point (4,3) give u =
                // 40/100 = 0.4, so the closest point is (4,0). Point (−2,1) gives u = −0.2, so the
                // closest point is (0,0).
                double u = ((x1 - x2) * diff_x + (y1 - y2) * diff_y) / (diff_x * diff_x + diff_y * diff_y);
                if (u < 0) {
                    // If it's off one directional edge, we use the other edge for our measurement
                    diff_x = x1 - x2;
                    diff_y = y1 - y2;
                    out_x = x2;
                    out_y = y2;
                }
                else if (u > 1.0) {
                    // If it's off another directional edge, we use the other edge.
                    diff_x = x1 - x3;
                    diff_y = y1 - y3;
                    out_x = x3;
                    out_y = y3;
                }
                else {
                    out_x = x2 + u * diff_x;
                    out_y = y2 + u * diff_y;
                    diff_x = x1 - out_x;
                    diff_y = y1 - out_y;
                }
            }

            // Only X was scaled, so only out_x is scaled back. The distance is then measured in
            // distanceUnit through GetPlanarDistance, between the reference point and the closest
            // point in their original coordinates.
            out_x = out_x / distance_mult;

            return GetPlanarDistance( x1 / distance_mult, y1, out_x, out_y );
        }

        // Returns the squared distance from (px,py) to the segment (x1,y1)-(x2,y2),
        // with the X coordinates scaled by the given factor.
        public double GetSquaredDistanceToSegment( double scale, double px, double py, double x1,
                                   double y1, double x2, double y2, out double out_x, out double out_y) 
        {
            // Uses the same clamped projection as GetDistanceToSegment with a caller-supplied X
            // scale. The return value is squared and in scaled coordinate units, not distance
            // units, which suits comparing segments against each other. out_x is unscaled at the
            // end, and out_y was never scaled.
            px *= scale;
            x1 *= scale;
            x2 *= scale;

            double diff_x = x2 - x1;
            double diff_y = y2 - y1;

            // A zero-length segment has its closest point at its single end.
            if (diff_x == 0 && diff_y == 0) {
                diff_x = px - x1;
                diff_y = py - y1;
                out_x = x1;
                out_y = y1;
            }
            else {
                double u = ((px - x1) * diff_x + (py - y1) * diff_y) /
                                 (diff_x * diff_x + diff_y * diff_y);
                if (u < 0) {
                    diff_x = px - x1;
                    diff_y = py - y1;
                    out_x = x1;
                    out_y = y1;
                }
                else if (u > 1.0) {
                    diff_x = px - x2;
                    diff_y = py - y2;
                    out_x = x2;
                    out_y = y2;
                }
                else {
                    out_x = x1 + u * diff_x;
                    out_y = y1 + u * diff_y;
                    diff_x = px - out_x;
                    diff_y = py - out_y;
                }
            }

            out_x = out_x / scale;

            return diff_x * diff_x + diff_y * diff_y;
        }

        // Geodesic distance in meters on the WGS84 ellipsoid (Vincenty's inverse formula).
        private double GetGeodesicDistance( double x1, double y1, double x2, double y2 )
        {
            // a and b are the equatorial and polar semi-axes in meters, and f is the flattening (a
            // − b)/a.
            double a = 6.378137e+6;
            double b = 6.356752314245e+6;
            double f = 0.0033528106647474805;

            double L = (x2 - x1) * DegreesToRadians;
            // Reduced latitudes on the auxiliary sphere, from tan U = (1 − f)·tan φ.
            double U1 = Math.Atan( (1 - f) * Math.Tan( y1 * DegreesToRadians ) );
            double U2 = Math.Atan( (1 - f) * Math.Tan( y2 * DegreesToRadians ) );

            double sinU1 = Math.Sin( U1 );
            double cosU1 = Math.Cos( U1 );
            double sinU2 = Math.Sin( U2 );
            double cosU2 = Math.Cos( U2 );

            // lambda starts as the longitude difference and is refined until it changes by at most
            // 1e-12 radians or 100 passes are used.
            double lambda = L;
            double lambdaP;
            int iterLimit = 100;
            double cosSqAlpha, sinSigma, cos2SigmaM, cosSigma, sigma,
                   uSq, LA, LB;

            do {
                double sinLambda = Math.Sin( lambda );
                double cosLambda = Math.Cos( lambda );
                sinSigma = Math.Sqrt( (cosU2 * sinLambda) * (cosU2 * sinLambda) +
                                         (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) *
                                         (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) );

                // Coincident points have sinSigma 0 and return 0, which also avoids the division
                // by sinSigma below.
                if ( sinSigma == 0 )
                    return 0;

                cosSigma = (sinU1 * sinU2) + (cosU1 * cosU2 * cosLambda);
                sigma = Math.Atan2( sinSigma, cosSigma );
                double sinAlpha = (cosU1 * cosU2 * sinLambda) / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSigma - ((2 * sinU1) * sinU2) / cosSqAlpha;
                // For two points on the equator, cosSqAlpha and the numerator are both 0, so the
                // division is 0/0. cos2SigmaM is set to 0 for that case.
                if ( Double.IsNaN( cos2SigmaM ) )
                    cos2SigmaM = 0;
                double C1 = (f / 16) * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
        
                lambdaP = lambda;
                lambda = L + (1 - C1) * f * sinAlpha * (sigma + C1 * sinSigma *
                            (cos2SigmaM + C1 * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            }
            while ( Math.Abs( lambda - lambdaP ) > 1e-12 && --iterLimit > 0 );

            // iterLimit reaches 0 only when the loop has not converged, because the decrement is
            // skipped once the change is small. In that case the Automatic choice, table or
            // Haversine, gives the distance in meters instead.
            if ( iterLimit == 0 )
                return ComputeDistance( DistanceMethod.Automatic, Unit.Meter, x1, y1, x2, y2 );

            // u² = cos²α·(a² − b²)/b², and LA and LB are the series coefficients A and B of the
            // inverse formula. The final b·A·(σ − Δσ) is in meters.
            uSq = cosSqAlpha * (a * a - b * b) / (b * b);
            LA = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            LB = uSq / 1024 * (256 + uSq * ( -128 + uSq * ( 74 - 47 * uSq)));

            double deltaSigma = LB * sinSigma * (cos2SigmaM + LB / 4 * (cosSigma *
                    (-1 + 2 * cos2SigmaM * cos2SigmaM) - LB / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) *
                    (-3 + 4 * cos2SigmaM * cos2SigmaM)));

            return b * LA * (sigma - deltaSigma);
        }

        // Distance from (px,py) to the segment (x1,y1)-(x2,y2), and to the line through it.
        private void GetSegmentDistances( double px, double py, double x1, double y1,
                                          double x2, double y2, out double distance, out double line_distance )
        {
            // u is the projection fraction of the point along the segment. cross is the 2D cross
            // product divided by the squared length, so |cross| × length is the perpendicular
            // distance to the infinite line. Example: segment (0,0)-(4,0) and point (2,3) give u =
            // 0.5 and distance 3. Point (6,3) has line distance 3 but u = 1.5, so its distance is
            // to the end (4,0), which is √13. A zero-length segment divides by zero.
            double dot = (px - x1) * (x2 - x1) + (py - y1) * (y2 - y1);
            double length_sq = (x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1);

            double u = dot / length_sq;

            double cross = ((y1 - py) * (x2 - x1) - (x1 - px) * (y2 - y1)) / length_sq;

            line_distance = Math.Abs( cross ) * Math.Sqrt( length_sq );

            if ( u >= 0 && u <= 1 ) {
                distance = line_distance;
                return;
            }

            double start_sq = (px - x1) * (px - x1) + (py - y1) * (py - y1);
            double end_sq = (px - x2) * (px - x2) + (py - y2) * (py - y2);

            if (start_sq < end_sq) {
                distance = Math.Sqrt( start_sq );
            }
            else {
                distance = Math.Sqrt( end_sq );
            }
        }

        /// <summary>
        /// Moves the latitude north by distance, or south when it is negative, using the north
        /// table at the start latitude only, so it approximates short steps. The table holds meters
        /// per 0.1 degree, hence the 0.1 factor: with 11100 m per tenth, 1000 m moves 0.1 × 1000 /
        /// 11100 ≈ 0.009 degrees. x is not read. The start is clamped to ±90 so the index stays
        /// within 0..900, and the result is clamped again.
        /// </summary>
        public double GetLatitudeAfterDistance( double x, double y, double distance )
        {
            if ( coordinateUnit != Unit.LatLong )
                throw new InvalidOperationRouteException( StringTable.GetString22() );

            if ( y > 90d ) y = 90d;
            if ( y < -90.0 ) y = -90;
            double meters = ConvertDistance( distance, distanceUnit, Unit.Meter );

            y = y + 0.1 * meters / northFactors[( int ) ((y < 0 ? -y : y) * 10)];

            if ( y > 90d ) y = 90d;
            if ( y < -90d ) y = -90;

            return y;
        }

        /// <summary>
        /// Makes the same short-step move east along the start latitude, using the east table. The
        /// longitude is then wrapped: 190 becomes (190 + 540) % 360 − 180 = −170.
        /// </summary>
        public double GetLongitudeAfterDistance( double x, double y, double distance )
        {
            if ( coordinateUnit != Unit.LatLong )
                throw new InvalidOperationRouteException( StringTable.GetString22() );

            if ( y > 90 ) y = 90;
            if ( y < -90 ) y = -90;
            double meters = ConvertDistance( distance, distanceUnit, Unit.Meter );

            x = x + 0.1 * meters / eastFactors[( int ) ((y < 0 ? -y : y) * 10)];

            if ( x < -180 || x > 180.0 )
                x = ( (x + 540) % 360 ) - 180;

            return x;
        }

        /// <summary>
        /// Both moves start from the original point, so the longitude step uses the start latitude
        /// even when y_distance moves north.
        /// </summary>
        public void GetOffsetCoordinates( double x, double y, double x_distance, double y_distance,
                                           out double new_x, out double new_y )
        {
            if ( coordinateUnit != Unit.LatLong )
                throw new InvalidOperationRouteException( StringTable.GetString22() );

            new_x = GetLongitudeAfterDistance( x, y, x_distance );
            new_y = GetLatitudeAfterDistance( x, y, y_distance );
        }

        /// <summary>
        /// Gets the distance covered by one degree of longitude and of latitude at the given point.
        /// </summary>
        /// <param name="x">Longitude of the point you want the factors for.</param>
        /// <param name="y">Latitude of the point you want the factors for.</param>
        /// <param name="east_scale"></param>
        /// <param name="north_scale"></param>
        public void GetScalesForLatitude( double x, double y, out double east_scale, out double north_scale )
        {
            // Unlike GetEastScaleAt, this returns meters per degree with no unit conversion, keeps
            // latitudes up to 90, and truncates the index instead of rounding it: 45.27 reads
            // entry 452.
            if ( coordinateUnit != Unit.LatLong )
                throw new InvalidOperationRouteException( StringTable.GetString22() );

            if (y > 90) y = 90;
            else if (y < -90) y = -90;

            east_scale = 10 * eastFactors[( int ) ((y < 0 ? -y : y) * 10)];
            north_scale = 10 * northFactors[( int ) ((y < 0 ? -y : y) * 10)];
        }

        /// <summary>
        /// Returns the ratio of the distance covered by one X coordinate unit
        /// to the distance covered by one Y coordinate unit at the given point.
        /// </summary>
        /// <param name="x">A longitude.</param>
        /// <param name="y">The latitude of the point for which you want the conversion factor</param>
        /// <returns>The aspect ratio of X units to Y units as a factor.</returns>
        public double GetScaleRatio( double x, double y )
        {
            // On planar data the ratio comes from the fixed scales: distPerX 2 and distPerY 1 give
            // 2. On lat/long data it is east over north meters per degree, which falls toward 0 as
            // latitude grows and is roughly 0.5 at 60 degrees.
            if ( coordinateUnit != Unit.LatLong ) {
               return distPerX / distPerY;
            }

            double east_scale;
            double north_scale;
            GetScalesForLatitude( x, y, out east_scale, out north_scale );
            return east_scale / north_scale;
        }

        /// <summary>
        /// Rhumb-line destination. Bearing is in degrees clockwise from north (0 moves north, 90
        /// east), unlike ComputeBearing's angles counterclockwise from east. Distance is read as
        /// meters on a sphere of EarthRadiusMeters, not in distanceUnit. The outputs come as
        /// latitude then longitude, the reverse of the x, y inputs.
        /// </summary>
        public void GetDestination( double x, double y, double distance, double bearing, out double latitude, out double longitude )
        {
            if ( coordinateUnit != Unit.LatLong )
                throw new InvalidOperationRouteException( StringTable.GetString22() );


            double angular_distance = distance / EarthRadiusMeters;
            double lat1 = y * DegreesToRadians;
            double lon1 = x * DegreesToRadians;

            double dest_bearing = bearing * DegreesToRadians;

            double lat2 = lat1 + angular_distance * Math.Cos( dest_bearing );
            double Dlat = lat2 - lat1;

            // q is the difference in stretched (Mercator) latitude, and Δlat/q is the mean cosine
            // along the course. For an east-west course Δlat and q are both 0, so cos(lat1) is
            // used instead.
            double q = Math.Log(Math.Tan( lat2 / 2 + 0.7853981633974483 ) / Math.Tan( lat1 / 2 + 0.7853981633974483 ));
            double factor = Math.Abs(Dlat) > 1e-10 ? Dlat / q : Math.Cos(lat1);

            double Dlon = angular_distance * Math.Sin( dest_bearing ) / factor;

            // A course past a pole folds the latitude back, so 100° becomes 80°.
            if (Math.Abs(lat2) > 1.5707963267948966)
            {
                lat2 = lat2 > 0 ? Math.PI - lat2 : -(Math.PI - lat2);
            }

            // Shifts by π, wraps by 2π and shifts back, which keeps the result in [−π, π) whenever
            // lon1 + Dlon is above −π.
            double lon2 = (lon1 + Dlon + Math.PI) % 6.283185307179586 - Math.PI;

            latitude = (lat2) * RadiansToDegrees;
            longitude = (lon2) * RadiansToDegrees;
        }

        /// <summary>
        /// Great-circle destination on the same sphere, with bearing clockwise from north and
        /// distance in meters. The new latitude comes from the spherical law of cosines form, and
        /// the longitude change from atan2, wrapped as in GetDestination. No coordinate-unit check
        /// is made.
        /// </summary>
        private void GetGreatCircleDestination( double x,  double y,  double distance,  double bearing, out double lat, out double lon ) {
            double lat1 = y * DegreesToRadians;
            double lon1 = x * DegreesToRadians;

            double angular_distance = distance / EarthRadiusMeters;
            double dest_bearing = bearing * DegreesToRadians;

            double lat2 = Math.Asin( Math.Sin(lat1)*Math.Cos(angular_distance) +
                Math.Cos(lat1)*Math.Sin(angular_distance)*Math.Cos(dest_bearing));

            double lon2 = Math.Atan2(Math.Sin(dest_bearing)*Math.Sin(angular_distance)*Math.Cos(lat1),
                Math.Cos(angular_distance)-Math.Sin(lat1)*Math.Sin(lat2));

            double lon3 = (lon1+lon2+Math.PI) % (2*Math.PI) - Math.PI;

            lat = lat2 * RadiansToDegrees;
            lon = lon3 * RadiansToDegrees;
        }

        public CompassPoint GetCompassDirection( NetworkNode from, NetworkNode to ) {
            // Uses the node coordinates, so the direction follows the calculator's scales.
            return GetCompassPoint( from.X,
                       from.Y,
                       to.X,
                       to.Y );
        }

        public CompassPoint GetLinkCompassDirection( RouteLink link ) {
            // Uses the link's end nodes only; any shape between them is ignored.
            return GetCompassPoint( link.StartNode.X,
                       link.StartNode.Y,
                       link.EndNode.X,
                       link.EndNode.Y );
        }
        

        /// <summary>
        /// Bearings are degrees counterclockwise from east (0 east, 90 north), so eight 45-degree
        /// sectors centred on those directions run from East through North, West and South.
        /// Anything from 337.5 up falls back to East. Example: 100 gives North and 200 gives West.
        /// </summary>
        public CompassPoint GetCompassPoint( double x1, double y1, double x2, double y2 ) {
            double ang;

            ang = GetBearingDegrees( x1, y1, x2, y2, true );

            if ( ang < 0 || ang > 360 )
                throw new ArgumentOutOfRangeRouteException( StringTable.GetString47() + ang );

            if ( ang < 22.5 )
                return CompassPoint.East;
            if ( ang < 67.5 )
                return CompassPoint.NorthEast;
            if ( ang < 112.5 )
                return CompassPoint.North;
            if ( ang < 157.5 )
                return CompassPoint.NorthWest;
            if ( ang < 202.5 )
                return CompassPoint.West;
            if ( ang < 247.5 )
                return CompassPoint.SouthWest;
            if ( ang < 292.5 )
                return CompassPoint.South;
            if ( ang < 337.5 )
                return CompassPoint.SouthEast;
            return CompassPoint.East;
        }

        private double AtanDegrees( double value ) {
            return Math.Atan( value ) * RadiansToDegrees;
        }

        // Returns the turn made at (x2,y2) when coming from (x1,y1)
        // and going on towards (x3,y3).
        public TurnType GetTurnType( double x1, double y1, double x2, double y2, double x3, double y3 )
        {
            // Back to the starting point
            if ( x1 == x3 && y1 == y3 )
                return TurnType.UTurn;

            // Identity -- returns no angle basically
            if ( (x1 == x2 && y1 == y2) || (x2 == x3 && y2 == y3) )
                return TurnType.Unknown;

            // Get linear (l) distances between nodes
            double l1 = (x2 - x1) * distPerX;
            // Scaled leg components: l1 and l3 are the incoming leg's X and Y, and l2 and l4 the
            // outgoing leg's.
            double l2 = (x3 - x2) * distPerX;
            double l3 = (y2 - y1) * distPerY;
            double l4 = (y3 - y2) * distPerY;

            // Calculate base direction angles:
            double ang1, ang2;
            // Each leg's angle lies in [0, 360) counterclockwise from east. It comes from the atan
            // of the slope shifted by quadrant, and axis-aligned legs are set directly to avoid
            // dividing by zero. Example: l1 = −1 and l3 = 1 give atan(−1) + 180 = 135.
            if ( l1 == 0 ) {
                if ( l3 == 0 ) {
                    ang1 = 0;
                }
                else if ( l3 > 0 ) {
                    ang1 = 90.0;
                }
                else {
                    ang1 = 270;
                }
            }
            else if ( l3 == 0 ) {
                if ( l1 > 0 ) {
                    ang1 = 0;
                }
                else {
                    ang1 = 180;
                }
            }
            else if ( l1 < 0 ) {
                ang1 = AtanDegrees( l3/l1 ) + 180;
            }
            else if ( l3 < 0 ) {
                ang1 = AtanDegrees( l3/l1 ) + 360;
            }
            else {
                ang1 = AtanDegrees( l3/l1 );
            }

            if ( l2 == 0 ) {
                if ( l4 == 0 ) {
                    ang2 = 0;
                }
                else if ( l4 > 0 ) {
                    ang2 = 90;
                }
                else {
                    ang2 = 270;
                }
            }
            else if ( l4 == 0 ) {
                if ( l2 > 0 ) {
                    ang2 = 0;
                }
                else {
                    ang2 = 180;
                }
            }
            else if ( l2 < 0 ) {
                ang2 = AtanDegrees( l4/l2 ) + 180;
            }
            else if ( l4 < 0 ) {
                ang2 = AtanDegrees( l4/l2 ) + 360;
            }
            else {
                ang2 = AtanDegrees( l4/l2 );
            }

            // Subtract the angles
            double angDiff = ang1 - ang2;

            // Do we need to bring it into [0..360] range?
            while ( angDiff < 0 )
                angDiff += 360;

            // Then compare it to pre-set angles:
            if ( angDiff < TurnSectorDegrees )
                return TurnType.Straight;
            // Incoming minus outgoing angle, made non-negative, measures the clockwise change.
            // Heading east (0) and then south (270) gives −270 + 360 = 90, which falls in the
            // Right sector from 77.14 to 128.57. There are seven sectors of 360/7 degrees, and
            // Straight covers both ends of the range: below 25.71 and from 334.29 up.
            if ( angDiff < 77.14285714285714 )
                return TurnType.SlightRight;
            if ( angDiff < 128.57142857142858 )
                return TurnType.Right;
            if ( angDiff < 180 )
                return TurnType.SharpRight;
            if ( angDiff < 231.42857142857144 )
                return TurnType.SharpLeft;
            if ( angDiff < 282.8571428571429 )
                return TurnType.Left;
            if ( angDiff < 334.2857142857143 )
                return TurnType.SlightLeft;
            return TurnType.Straight;
        }

        /// <summary>
        /// Determines the angle by which a the center of an intersection must turn in order to get from the 'from'
        /// node to the 'to' node.
        /// </summary>
        /// <param name="from">The 'from' node</param>
        /// <param name="via">The 'intersection' node</param>
        /// <param name="to">The 'to' node</param>
        /// <returns></returns>
        public TurnType GetTurnTypeForPoints( NetworkNode from, NetworkNode via, NetworkNode to ) {
            // Resolves the three nodes by index in the first node's graph, so the link shapes at
            // the middle node are used rather than the raw node positions.
            return GetTurnTypeAtNode( from.Graph,
                       from.Index,
                       via.Index,
                       to.Index );
        }

        // Returns the shape point of the link next to the given end node,
        // or the other end node when the link has no shape.
        private void GetLinkPointNear( RoadGraph graph, int link, int node, out double x1, out double y1 ) {
            // The node is matched against the link's start first, so a link that starts and ends
            // at the node uses its first shape point. A node at neither end throws.
            var points = graph.GetLinkGeometry( link );
            
            if ( graph.GetStartNode( link ) == node ) {
                if ( points == null ) {
                    graph.GetNodeCoordinates( graph.GetEndNode( link ), out x1, out y1 );
                }
                else {
                    x1 = points[0].X;
                    y1 = points[0].Y;
                }
            }
            else if ( graph.GetEndNode( link ) == node ) {
                if ( points == null ) {
                    graph.GetNodeCoordinates( graph.GetStartNode( link ), out x1, out y1 );
                }
                else {
                    x1 = points[points.Length-1].X;
                    y1 = points[points.Length-1].Y;
                }
            }
            else {
                throw new InvalidOperationRouteException( StringTable.GetString48() );
            }
        }

        public TurnType GetTurnTypeAtNode( RoadGraph graph, int from, int via, int to) {
            // Returning to the same node is a U-turn and needs no lookups. The neighbouring points
            // come from the link shapes at the middle node, so a curved link is judged by its last
            // leg into the node and its first leg out. GetTurnType then applies the calculator's
            // scales.
            if ( from == to )
                return TurnType.UTurn;

            double fromX, fromY;
            
            GetLinkPointNear( graph, graph.FindLinkBetween( from, via ), via, out fromX, out fromY );

            double viaX, viaY;

            graph.GetNodeCoordinates( via, out viaX, out viaY );

            double toX, toY;

            GetLinkPointNear( graph, graph.FindLinkBetween( via, to ), via, out toX, out toY );

            return GetTurnType( fromX, fromY, viaX, viaY, toX, toY );
        }

        /// <summary>
        /// Calculates the angular change from one link to the next.
        /// </summary>
        /// <param name="graph">The network</param>
        /// <param name="from_link">The 'from' linkindex</param>
        /// <param name="to_link">The 'to' linkindex</param>
        /// <returns></returns>
        public TurnType GetTurnTypeForEdges( RoadGraph graph, int from_link, int to_link ) {
            // The 'from' and 'to' links are the same link.
            if ( from_link == to_link )
                return TurnType.UTurn;

            // Links that share no node throw. The order of the tests matters only for links that
            // share both ends, where a shared start wins. The first node passed on is always the
            // far end of from_link.
            int fromStart = graph.GetStartNode( from_link );
            int fromEnd = graph.GetEndNode( from_link );
            int toStart = graph.GetStartNode( to_link );
            int toEnd = graph.GetEndNode( to_link );

            // Find the node that the two links share:
            if ( fromStart == toStart ) {
                return GetTurnTypeAtNode( graph, fromEnd, fromStart, toEnd );
            }
            if ( fromStart == toEnd ) {
                return GetTurnTypeAtNode( graph, fromEnd, fromStart, toStart );

            }
            if ( fromEnd == toStart ) {
                return GetTurnTypeAtNode( graph, fromStart, fromEnd, toEnd );

            }
            if ( fromEnd == toEnd ) {
                return GetTurnTypeAtNode( graph, fromStart, fromEnd, toStart );
            }

            throw new InvalidLinkRouteException( StringTable.GetString49() );
        }

        public TurnType GetTurnTypeForLinks( RouteLink from, RouteLink to ) {
            // Takes the graph from the first link and passes both link ids on.
            return GetTurnTypeForEdges( from.Network(),
                       from.LinkId(),
                       to.LinkId() );
        }

        // ***********************************************************

        private double ComputeBearing( double x1, double y1, double x2, double y2, bool degrees ) {
            // Returns the direction from the first point to the second, counterclockwise from
            // east, in [0, 2π) or [0, 360). It works on scaled differences, so lat/long degrees
            // become distances first. Example: dx = −1 and dy = 1 give atan(−1) + π = 3π/4, or 135
            // degrees. Identical points give 0.
            double ang = 0;

            double dx = (x2 - x1) * distPerX;
            double dy = (y2 - y1) * distPerY;

            if ( dx == 0 ) {
                if ( dy == 0 ) {
                    // The two points are the same.
                    ang = 0.0;
                }
                else if ( dy > 0 ) {
                    ang = Math.PI / 2.0;
                }
                else {
                    ang = Math.PI / 2.0 + Math.PI;
                }
            }
            else if ( dy == 0.0 ) {
                // Points horizontal to eachother:
                if ( dx > 0 ) {
                    ang = 0.0;
                }
                else {
                    ang = Math.PI;
                }
            }
            else {
                if ( dx < 0 ) {
                    ang = Math.Atan( dy/dx ) + Math.PI;
                }
                else if ( dy < 0 ) {
                    ang = Math.Atan( dy/dx ) + 2 * Math.PI;
                }
                else {
                    ang = Math.Atan( dy/dx );
                }
            }

            if ( degrees ) {
                return ang * 180 / Math.PI;
            }

            return ang;
        }

        public double GetBearingDegrees( double x1, double y1, double x2, double y2, bool degrees ) {
            // Returns radians when degrees is false.
            return ComputeBearing( x1, y1, x2, y2, degrees );
        }

        public double GetBearingForEdge( RoadGraph graph, int link, bool degrees) {
            // Uses the coordinates of the end nodes only, ignoring link shape.
            int startNode = graph.GetStartNode( link );
            int endNode = graph.GetEndNode( link );

            double x1, y1;
            graph.GetNodeCoordinates( startNode, out x1, out y1 );
            double x2, y2;
            graph.GetNodeCoordinates( endNode, out x2, out y2 );

            return GetBearingDegrees(x1, y1, x2, y2, degrees);
        }

        public double GetBearingBetween( RoadGraph graph, int from_link, int to_link, bool degrees ) {
            int fromNode, viaNode, toNode;
            // Unlike GetAngleAtEdge, this takes node coordinates at all three nodes, so link
            // shapes do not affect the result.
            graph.GetAdjacentLinkEnds( from_link, to_link, out fromNode, out viaNode, out toNode );

            double fromX, fromY;
            graph.GetNodeCoordinates( fromNode, out fromX, out fromY);

            double viaX, viaY;
            graph.GetNodeCoordinates( viaNode, out viaX, out viaY);

            double toX, toY;
            graph.GetNodeCoordinates( toNode, out toX, out toY);
            return GetAngleDifference( fromX, fromY, viaX, viaY, toX, toY, degrees );
        }

        public double GetBearingForLinks( RouteLink from, RouteLink to, bool degrees) {
            return GetBearingBetween( from.Network(), from.LinkId(), to.LinkId(), degrees );
        }

        public double GetLinkBearing( RouteLink link, bool degrees ) {
            return GetBearingDegrees( link.StartNode.X,
                                      link.StartNode.Y,
                                      link.EndNode.X,
                                      link.EndNode.Y, degrees );
        }

        public double GetBearingForPoints( NetworkNode from, NetworkNode to, bool degrees ) {
            return GetBearingDegrees( from.X,
                                      from.Y,
                                      to.X,
                                      to.Y, degrees );
        }
        
        public double GetAngleForPoints( NetworkNode from, NetworkNode via, NetworkNode to, bool degrees ) {
            return GetAngleDifference( from.X,
                              from.Y,
                              via.X,
                              via.Y,
                              to.X,
                              to.Y, degrees );
        }

        /// <summary>
        /// The change from the first leg's bearing to the second, wrapped to be non-negative. Under
        /// counterclockwise bearings a right turn is positive: east then south gives 0 − 270 + 360
        /// = 90. The result lies in [0, 360) or [0, 2π).
        /// </summary>
        public double GetAngleDifference( double x1, double y1, double x2, double y2, double x3, double y3, bool degrees ) {
            double a1 = ComputeBearing( x1, y1, x2, y2, degrees );
            double a2 = ComputeBearing( x2, y2, x3, y3, degrees );
            double da = a1 - a2;

            if ( degrees ) {
                while ( da < 0 )
                    da += 360.0;
            }
            else {
                while ( da < 0 )
                    da += 2 * Math.PI;
            }

            return da;
        }
        
        public double GetAngleAtNode( RoadGraph graph, int from, int via, int to, bool degrees ) {
            // Takes the shape points next to the middle node on both links, so a curved link is
            // judged by its end leg.
            int fromLink = graph.FindLinkBetween( from, via );
            int toLink = graph.FindLinkBetween( via, to );

            double fromX, fromY;
            double toX, toY;

            GetLinkPointNear( graph, fromLink, via, out fromX, out fromY );
            GetLinkPointNear( graph, toLink, via, out toX, out toY );

            double viaX, viaY;
            graph.GetNodeCoordinates( via, out viaX, out viaY );

            return GetAngleDifference(fromX, fromY,
                                          viaX, viaY,
                                          toX, toY, degrees );
        }

        public double GetAngleAtEdge( RoadGraph graph, int from_link, int to_link, bool degrees ) {
            int fromNode;
            int viaNode;
            int toNode;
            // The graph gives the shared node and the two far nodes. The links are then looked up
            // again between those nodes so that their shape points next to the shared node can be
            // used.
            graph.GetAdjacentLinkEnds( from_link, to_link, out fromNode, out viaNode, out toNode );

            double fromX, fromY;
            GetLinkPointNear( graph, graph.FindLinkBetween( fromNode, viaNode ), viaNode, out fromX, out fromY );

            double viaX, viaY;
            graph.GetNodeCoordinates( viaNode, out viaX, out viaY );

            double toX, toY;
            GetLinkPointNear( graph, graph.FindLinkBetween( viaNode, toNode ), viaNode, out toX, out toY );

            return GetAngleDifference(fromX, fromY,
                                          viaX, viaY,
                                          toX, toY, degrees);
        }

        /// <summary>
        /// The values are explicit and not in rotational order, so a neighbouring direction cannot
        /// be found by adding to a value.
        /// </summary>
        public enum CompassPoint {
            North = 0,
            East = 1,
            West = 2,
            South = 3,
            NorthEast = 4,
            NorthWest = 5,
            SouthEast = 6,
            SouthWest = 7,
        }

        /// <summary>
        /// Values 1 to 8 run from Straight through the left turns and the U-turn to the right
        /// turns. None shares 0 with Unknown, so the two are one value and cannot both be labels in
        /// one switch.
        /// </summary>
        public enum TurnType {
            Unknown = 0,
            Straight = 1,
            SlightLeft = 2,
            Left = 3,
            SharpLeft = 4,
            UTurn = 5,
            SharpRight = 6,
            Right = 7,
            SlightRight = 8,
            // None: no turn computed. Stop: a halt on the route, such as a break. Prohibited: the
            // route ends, no turn follows.
            None = Unknown,
            Stop = 9,
            Prohibited = 10,
        }

        /// <summary>
        /// Numbering starts at 1, so a zero value names no method and makes ComputeDistance throw
        /// on lat/long data. Automatic resolves to Pythagorean or Haversine, never Geodesic.
        /// </summary>
        public enum DistanceMethod {
            Pythagorean = 1, // Lookup table
            Haversine = 2,
            Geodesic = 3, // Highest accuracy, not useful for search
            Automatic = 4,
        }
    }
}
