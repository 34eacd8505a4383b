/*
 * Holds a fixed table of road network descriptions. Each entry has three display strings from the
 * resource string table, a bounding box, three scale multipliers and a flat list of boundary
 * coordinates. RoadNetworks.GetNetwork scans that static table by name. OutsideX and OutsideY
 * split the interleaved boundary list into separate coordinate arrays each time they are read.
 */
namespace WeldaRa
{
    public class RoadNetwork
    {
        // name of road network
        public string Name;
        // the image file that can be shown
        public string Image;
        // a title message
        public string Info;

        // space bounding box limits
        public double XMin;
        public double YMin;
        public double XMax;
        public double YMax;

        // multipliers to convert normalized values back to normal scale
        public double MaxTime;
        public double MaxDist;
        public double MaxMoney;

        // the boundary to drive around
        public double[] OutsidePos;

        // constructor 
        public RoadNetwork(string name,string image,string info,double xmin,double ymin,double xmax,double ymax,double maxTime,double maxDist,double maxMoney,double[] outside)
        {
            Name = name;
            Image = image;
            Info = info;
            XMin = xmin;
            YMin = ymin;
            XMax = xmax;
            YMax = ymax;
            MaxTime = maxTime;
            MaxDist = maxDist;
            MaxMoney = maxMoney;
            // The array is stored by reference, so later changes to the caller's array show up in
            // OutsidePos and in both split properties.
            OutsidePos = outside;
        }

        /// <summary>
        /// Builds a new array from the even indices of OutsidePos, which is expected to hold x,y
        /// pairs. For example, {-74.05, 40.66, -74.015, 40.744} gives {-74.05, -74.015}.
        /// </summary>
        public double[] OutsideX {
            get
            {
                // A null or empty boundary yields null rather than an empty array, so callers must
                // check for null. Entries built with new double[0] take this path.
                if (OutsidePos == null || OutsidePos.Length == 0)
                    return null;

                // The result length is half the pair list. The loop index i maps to slot i / 2, so
                // indices 0, 2, 4 fill slots 0, 1, 2.
                double[] result = new double[OutsidePos.Length / 2];
                for (int i = 0; i < OutsidePos.Length; i += 2)
                    result[i / 2] = OutsidePos[i];

                return result;
            }
        }

        /// <summary>
        /// This mirrors OutsideX but reads the odd indices. For the same example input it gives
        /// {40.66, 40.744}, since index 1 maps to slot 0 and index 3 maps to slot 1.
        /// </summary>
        public double[] OutsideY {
            get
            {
                // This returns null under the same conditions as OutsideX, so the two properties
                // are either both null or both arrays of equal length.
                if (OutsidePos == null || OutsidePos.Length == 0)
                    return null;

                double[] result = new double[OutsidePos.Length / 2];
                // Starting at 1 and stepping by 2 picks the second value of each pair. Integer
                // division i / 2 puts index 1 in slot 0 and index 3 in slot 1.
                for (int i = 1; i < OutsidePos.Length; i += 2)
                    result[i / 2] = OutsidePos[i];

                return result;
            }
        }
    }

    public static class RoadNetworks
    {
        /// <summary>
        /// Looks up a network by a case-sensitive, exact string comparison against each entry's
        /// Name. If several entries share a name, the earliest in the array is returned. It returns
        /// null when nothing matches, including when name is null and no entry has a null Name.
        /// </summary>
        public static RoadNetwork GetNetwork(string name)
        {
            // The scan runs in array order, so entry order in Networks decides which match wins.
            for (int i = 0; i < Networks.Length; i++)
                if (Networks[i].Name == name)
                    return Networks[i];

            return null;
        }

        /// <summary>
        /// Each entry supplies its name, image and info strings, then XMin, YMin, XMax, YMax, then
        /// MaxTime, MaxDist and MaxMoney, and finally the boundary pairs. Entries given new
        /// double[0] have no boundary, so their OutsideX and OutsideY are null. The sixth entry
        /// passes the same string call for both name and info. The last entry uses a 0 to 1 box on
        /// both axes.
        /// </summary>
        public static RoadNetwork[] Networks = new RoadNetwork[] {
            new RoadNetwork(Resources.StringTable.CachedString368(), Resources.StringTable.CachedString369(), Resources.StringTable.CachedString370(), -74.2699101506744, 40.5449893801984, -73.7543949596056, 40.9353751523807, 1800, 20, 40,
                new double[] {-74.05, 40.66, -74.015, 40.744, -73.98, 40.805, -73.81, 40.805, -73.866, 40.8, -74.1138808861776, 40.7120744906924, -74.1276279579394, 40.679802600192, -73.8657462408765, 40.5887125866828, -73.8086958930649, 40.6293127069898}),
            new RoadNetwork(Resources.StringTable.CachedString371(), Resources.StringTable.CachedString372(), Resources.StringTable.CachedString373(), 37.4874475497141, 55.6761213978788, 37.7452411089577, 55.8209211750652, 1200, 16, 24,
                new double[0]),
            new RoadNetwork(Resources.StringTable.CachedString374(), Resources.StringTable.CachedString375(), Resources.StringTable.CachedString376(), 139.740785558028, 35.6461634635544, 139.869719377179, 35.750536707386, 600, 7, 12, 
                new double[] {139.788577026993,35.6538175014354, 139.78909276227,35.6645331544688, 139.830351584398,35.6545133230609, 139.818317761277,35.6504775576328, 139.846339377973,35.6539566657605, 139.845651730937,35.6682905912467, 139.851840554257,35.6845728172844, 139.854763054157,35.6884694183875, 139.856310259987,35.6930618411161, 139.856482171746,35.7001592216966, 139.854247318881,35.7069782736269, 139.844964083902,35.717276433685, 139.830867319675,35.7307753732205, 139.822099819973,35.7399602186777, 139.81952114359,35.7448309700565, }),
            new RoadNetwork(Resources.StringTable.CachedString377(), Resources.StringTable.CachedString378(), Resources.StringTable.CachedString379(), 2.31799896824234, 48.8347305218811, 2.38230494264186, 48.8771194895761, 360, 4, 6, 
                new double[] {2.31851341603754,48.8638376130317, 2.32211455060391,48.8625942033126, 2.32657309816228,48.8611812377228, 2.33128886961824,48.8597682721329, 2.33523296938141,48.8587509369083, 2.33926281044378,48.8581857506723, 2.35263845311888,48.8542294470208, 2.35383883130767,48.8512904785939, 2.35709700067725,48.8502731433693, 2.36189851343241,48.8475602494368, 2.36712873268357,48.844338687892, 2.36815762827397,48.8432648340437, 2.37141579764354,48.8408345332292, 2.3764745342963,48.8363695619653, 2.37878954937469,48.8350696336227, 2.34252097981336,48.8551337449983, 2.34380709930135,48.8574510085656, 2.34740823386772,48.8564336733409, 2.34929454245011,48.8558119684814, 2.34526470138774,48.8539468539028, 2.34912305985171,48.8523643324422, 2.35589662248846,48.8533251490433, 2.35984072225163,48.8517991462063, 2.34749397516692,48.8530990745489 }),
            new RoadNetwork(Resources.StringTable.CachedString380(), Resources.StringTable.CachedString381(), Resources.StringTable.CachedString382(), -122.610894445881, 37.303366038392, -121.580449455948, 38.1162930741737, 3600, 70, 100, 
                new double[] { -122.4,37.87,-122.3,37.65,-122,37.45,-122.15,37.55,-122.087428390995, 37.4789582781208, -122.046210591398,37.4757065699777, -122.014610278373,37.4767904726921, -122.014610278373,37.4399377804033, -122.040714884785,37.4377699749746, -122.05582807797,37.4431894885465, -122.076436977769,37.4421055858321 }),

            new RoadNetwork(Resources.StringTable.CachedString383(), Resources.StringTable.CachedString384(), Resources.StringTable.CachedString383(), 12.4340572731515, 55.3294326352841, 14.49498229788, 56.484955295235, 7200, 100, 150, new double[0]),
            new RoadNetwork(Resources.StringTable.CachedString385(), Resources.StringTable.CachedString386(), Resources.StringTable.CachedString387(), -4.6258681069795, 55.4897330963204, -2.57077902650235, 56.6410096110603, 3600, 45, 100, new double[] { -3.6,56.04,-3.1,56.42 }),
            new RoadNetwork(Resources.StringTable.CachedString388(), Resources.StringTable.CachedString356(), Resources.StringTable.CachedString389(), 0, 0, 1, 1, 10, 1, 10,
                new double[0])
        };
    }
}
