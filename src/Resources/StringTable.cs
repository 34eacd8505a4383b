/*
 * Returns strings 350 through 704 of the table, with one static accessor per string and no
 * parameters. Each accessor reads its own slot in StringTable.Cache. Only when that slot is null
 * does it return the result of StringTable.DecodeString, called with the same slot number and a
 * second and third number. Across all 355 accessors, the second number of each call equals the
 * second plus the third number of the call before it. The pairs therefore tile the run from 7711
 * to 15273 end to end, with no gap or overlap. The accessors can be called in any order, because
 * none of them relies on another having run first.
 */
using System;
using System.Xaml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

#pragma warning disable 1591

namespace Resources
{
    internal partial class StringTable
    {
        /// <summary>
        /// Opens the run at 7711 with a count of 44. The call for entry 351 starts at 7755, which
        /// is 7711 plus 44. Changing this 44 would mean shifting every later start by the same
        /// difference.
        /// </summary>
        public static global::System.String CachedString350() {return StringTable.Cache[350] ?? global::Resources.StringTable.DecodeString(350,7711,44);}

        /// <summary>
        /// The left side of ?? is evaluated first. When Cache[351] already holds a string,
        /// DecodeString is never called and its three arguments play no part. Only a null slot
        /// leads to the call with 351, 7755 and 39.
        /// </summary>
        public static global::System.String CachedString351() {return StringTable.Cache[351] ?? global::Resources.StringTable.DecodeString(351,7755,39);}

        /// <summary>
        /// The start 7794 is 7755 plus the 39 of entry 351. The first argument must stay equal to
        /// the Cache index, or the slot tested and the span requested would belong to different
        /// entries.
        /// </summary>
        public static global::System.String CachedString352() {return StringTable.Cache[352] ?? global::Resources.StringTable.DecodeString(352,7794,31);}

        /// <summary>
        /// A short span of 8 from 7825. It ends just before 7833, where entry 354 begins.
        /// </summary>
        public static global::System.String CachedString353() {return StringTable.Cache[353] ?? global::Resources.StringTable.DecodeString(353,7825,8);}

        /// <summary>
        /// This accessor only reads slot 354 and never writes to Cache. On a null slot it hands
        /// back exactly what DecodeString returns, so any saving on a repeat call comes from
        /// DecodeString, not from this line.
        /// </summary>
        public static global::System.String CachedString354() {return StringTable.Cache[354] ?? global::Resources.StringTable.DecodeString(354,7833,6);}

        /// <summary>
        /// Entries 355 and 356 both have a count of 9, but their starts differ by exactly 9 (7839
        /// and 7848). That gap is the back-to-back rule at work, not a shared span.
        /// </summary>
        public static global::System.String CachedString355() {return StringTable.Cache[355] ?? global::Resources.StringTable.DecodeString(355,7839,9);}

        /// <summary>
        /// Because ?? tests only for null, a slot holding an empty string counts as filled. It is
        /// returned as it is, without DecodeString being called.
        /// </summary>
        public static global::System.String CachedString356() {return StringTable.Cache[356] ?? global::Resources.StringTable.DecodeString(356,7848,9);}

        /// <summary>
        /// Starting at 7857 with a count of 8 puts the end at 7865, which is the start that entry
        /// 358 passes.
        /// </summary>
        public static global::System.String CachedString357() {return StringTable.Cache[357] ?? global::Resources.StringTable.DecodeString(357,7857,8);}

        /// <summary>
        /// The global:: prefix makes System.String and Resources.StringTable resolve from the root
        /// namespace. A nested type or namespace named System or Resources therefore cannot capture
        /// these names.
        /// </summary>
        public static global::System.String CachedString358() {return StringTable.Cache[358] ?? global::Resources.StringTable.DecodeString(358,7865,30);}

        /// <summary>
        /// The start 7895 is 7865 plus the 30 of entry 358. This entry adds 28 more, ending at
        /// 7923.
        /// </summary>
        public static global::System.String CachedString359() {return StringTable.Cache[359] ?? global::Resources.StringTable.DecodeString(359,7895,28);}

        /// <summary>
        /// No lock is taken here. Two threads that both find slot 360 null can each reach
        /// DecodeString, and each returns the string its own call produced.
        /// </summary>
        public static global::System.String CachedString360() {return StringTable.Cache[360] ?? global::Resources.StringTable.DecodeString(360,7923,11);}

        /// <summary>
        /// A count of 3 from 7934 covers 7934, 7935 and 7936. Position 7937 already belongs to
        /// entry 362.
        /// </summary>
        public static global::System.String CachedString361() {return StringTable.Cache[361] ?? global::Resources.StringTable.DecodeString(361,7934,3);}

        /// <summary>
        /// Adds 17 to 7937, so entry 363 starts at 7954.
        /// </summary>
        public static global::System.String CachedString362() {return StringTable.Cache[362] ?? global::Resources.StringTable.DecodeString(362,7937,17);}

        /// <summary>
        /// From 7954, a count of 20 ends at 7974, where the 87-wide entry 364 begins.
        /// </summary>
        public static global::System.String CachedString363() {return StringTable.Cache[363] ?? global::Resources.StringTable.DecodeString(363,7954,20);}

        /// <summary>
        /// At 87, this is one of the widest spans in the block, running from 7974 up to 8061. Only
        /// 105, 89 and 85 are larger further down.
        /// </summary>
        public static global::System.String CachedString364() {return StringTable.Cache[364] ?? global::Resources.StringTable.DecodeString(364,7974,87);}

        /// <summary>
        /// The start 8061 is 7974 plus 87. A count of 34 then gives 8095 for entry 366.
        /// </summary>
        public static global::System.String CachedString365() {return StringTable.Cache[365] ?? global::Resources.StringTable.DecodeString(365,8061,34);}

        /// <summary>
        /// A count of 72 from 8095 ends at 8167. Keeping 366 as both the Cache index and the first
        /// argument ties the slot checked to the span asked for.
        /// </summary>
        public static global::System.String CachedString366() {return StringTable.Cache[366] ?? global::Resources.StringTable.DecodeString(366,8095,72);}

        /// <summary>
        /// Callers receive either the slot's content or DecodeString's result, unchanged, as
        /// System.String. This line does no trimming, formatting or fallback.
        /// </summary>
        public static global::System.String CachedString367() {return StringTable.Cache[367] ?? global::Resources.StringTable.DecodeString(367,8167,48);}

        /// <summary>
        /// The start 8215 is 8167 plus the 48 of entry 367. Thirteen more reaches 8228.
        /// </summary>
        public static global::System.String CachedString368() {return StringTable.Cache[368] ?? global::Resources.StringTable.DecodeString(368,8215,13);}

        /// <summary>
        /// Entries 368, 369 and 370 start at 8215, 8228 and 8240. Each start is the prior start
        /// plus the prior count, 13 and then 12.
        /// </summary>
        public static global::System.String CachedString369() {return StringTable.Cache[369] ?? global::Resources.StringTable.DecodeString(369,8228,12);}

        /// <summary>
        /// A count of 19 from 8240 ends at 8259, the start used by entry 371.
        /// </summary>
        public static global::System.String CachedString370() {return StringTable.Cache[370] ?? global::Resources.StringTable.DecodeString(370,8240,19);}

        /// <summary>
        /// Warning 1591, for a visible member with no XML documentation, is disabled at the top of
        /// the file. That is why these public accessors build without doc comments and without a
        /// warning each.
        /// </summary>
        public static global::System.String CachedString371() {return StringTable.Cache[371] ?? global::Resources.StringTable.DecodeString(371,8259,6);}

        /// <summary>
        /// The start 8265 is 8259 plus the 6 of entry 371. A count of 10 reaches 8275.
        /// </summary>
        public static global::System.String CachedString372() {return StringTable.Cache[372] ?? global::Resources.StringTable.DecodeString(372,8265,10);}

        /// <summary>
        /// The class is internal, so even though each accessor is marked public, its effective
        /// reach is the class's own accessibility.
        /// </summary>
        public static global::System.String CachedString373() {return StringTable.Cache[373] ?? global::Resources.StringTable.DecodeString(373,8275,15);}

        /// <summary>
        /// A count of 5 from 8290 ends at 8295, which is where entry 375 starts.
        /// </summary>
        public static global::System.String CachedString374() {return StringTable.Cache[374] ?? global::Resources.StringTable.DecodeString(374,8290,5);}

        /// <summary>
        /// Adding 9 to 8295 gives 8304 for entry 376.
        /// </summary>
        public static global::System.String CachedString375() {return StringTable.Cache[375] ?? global::Resources.StringTable.DecodeString(375,8295,9);}

        /// <summary>
        /// Thirteen from 8304 lands on 8317. Entry 377 repeats entry 374's count of 5, but at a
        /// different start.
        /// </summary>
        public static global::System.String CachedString376() {return StringTable.Cache[376] ?? global::Resources.StringTable.DecodeString(376,8304,13);}

        /// <summary>
        /// Covers 8317 through 8321, so entry 378 opens at 8322.
        /// </summary>
        public static global::System.String CachedString377() {return StringTable.Cache[377] ?? global::Resources.StringTable.DecodeString(377,8317,5);}

        /// <summary>
        /// Nine from 8322 ends at 8331. Removing this accessor's span, rather than the accessor
        /// alone, would shift every start from 8331 onward.
        /// </summary>
        public static global::System.String CachedString378() {return StringTable.Cache[378] ?? global::Resources.StringTable.DecodeString(378,8322,9);}

        /// <summary>
        /// The start 8331 plus a count of 14 gives 8345.
        /// </summary>
        public static global::System.String CachedString379() {return StringTable.Cache[379] ?? global::Resources.StringTable.DecodeString(379,8331,14);}

        /// <summary>
        /// A count of 17 from 8345 ends at 8362, the first argument pair of entry 381.
        /// </summary>
        public static global::System.String CachedString380() {return StringTable.Cache[380] ?? global::Resources.StringTable.DecodeString(380,8345,17);}

        /// <summary>
        /// The start 8362 plus 21 is 8383. Entries 381, 382 and 383 have counts of 21, 23 and 15.
        /// </summary>
        public static global::System.String CachedString381() {return StringTable.Cache[381] ?? global::Resources.StringTable.DecodeString(381,8362,21);}

        /// <summary>
        /// Twenty-three from 8383 ends at 8406.
        /// </summary>
        public static global::System.String CachedString382() {return StringTable.Cache[382] ?? global::Resources.StringTable.DecodeString(382,8383,23);}

        /// <summary>
        /// Fifteen from 8406 reaches 8421, the start of entry 384.
        /// </summary>
        public static global::System.String CachedString383() {return StringTable.Cache[383] ?? global::Resources.StringTable.DecodeString(383,8406,15);}

        /// <summary>
        /// Eighteen from 8421 ends at 8439.
        /// </summary>
        public static global::System.String CachedString384() {return StringTable.Cache[384] ?? global::Resources.StringTable.DecodeString(384,8421,18);}

        /// <summary>
        /// A count of 7 from 8439 gives 8446 for entry 386.
        /// </summary>
        public static global::System.String CachedString385() {return StringTable.Cache[385] ?? global::Resources.StringTable.DecodeString(385,8439,7);}

        /// <summary>
        /// Eleven from 8446 ends at 8457.
        /// </summary>
        public static global::System.String CachedString386() {return StringTable.Cache[386] ?? global::Resources.StringTable.DecodeString(386,8446,11);}

        /// <summary>
        /// The start 8457 plus 21 is 8478. Entry 388 then takes only 6.
        /// </summary>
        public static global::System.String CachedString387() {return StringTable.Cache[387] ?? global::Resources.StringTable.DecodeString(387,8457,21);}

        /// <summary>
        /// Six from 8478 ends at 8484, where entry 389 begins.
        /// </summary>
        public static global::System.String CachedString388() {return StringTable.Cache[388] ?? global::Resources.StringTable.DecodeString(388,8478,6);}

        /// <summary>
        /// Fourteen from 8484 reaches 8498.
        /// </summary>
        public static global::System.String CachedString389() {return StringTable.Cache[389] ?? global::Resources.StringTable.DecodeString(389,8484,14);}

        /// <summary>
        /// Twenty-six from 8498 ends at 8524.
        /// </summary>
        public static global::System.String CachedString390() {return StringTable.Cache[390] ?? global::Resources.StringTable.DecodeString(390,8498,26);}

        /// <summary>
        /// A count of 39 from 8524 gives 8563 for entry 392.
        /// </summary>
        public static global::System.String CachedString391() {return StringTable.Cache[391] ?? global::Resources.StringTable.DecodeString(391,8524,39);}

        /// <summary>
        /// Twenty-two from 8563 ends at 8585, the start of the single-position entry 393.
        /// </summary>
        public static global::System.String CachedString392() {return StringTable.Cache[392] ?? global::Resources.StringTable.DecodeString(392,8563,22);}

        /// <summary>
        /// A count of 1 is the smallest in the block, and 479, 554 and 628 share it. The span
        /// covers only 8585, and entry 394 begins at 8586.
        /// </summary>
        public static global::System.String CachedString393() {return StringTable.Cache[393] ?? global::Resources.StringTable.DecodeString(393,8585,1);}

        /// <summary>
        /// The start 8586 is 8585 plus 1. Fifteen more reaches 8601.
        /// </summary>
        public static global::System.String CachedString394() {return StringTable.Cache[394] ?? global::Resources.StringTable.DecodeString(394,8586,15);}

        /// <summary>
        /// Thirty-seven from 8601 ends at 8638.
        /// </summary>
        public static global::System.String CachedString395() {return StringTable.Cache[395] ?? global::Resources.StringTable.DecodeString(395,8601,37);}

        public static global::System.String CachedString396() {return StringTable.Cache[396] ?? global::Resources.StringTable.DecodeString(396,8638,12);}

        /// <summary>
        /// Thirty-four from 8650 ends at 8684, the start of the 66-wide entry 398.
        /// </summary>
        public static global::System.String CachedString397() {return StringTable.Cache[397] ?? global::Resources.StringTable.DecodeString(397,8650,34);}

        /// <summary>
        /// A count of 66 runs from 8684 to 8750. Shortening it would leave a gap before entry 399
        /// unless every later start moved back too.
        /// </summary>
        public static global::System.String CachedString398() {return StringTable.Cache[398] ?? global::Resources.StringTable.DecodeString(398,8684,66);}

        public static global::System.String CachedString399() {return StringTable.Cache[399] ?? global::Resources.StringTable.DecodeString(399,8750,13);}

        /// <summary>
        /// The start 8763 is 8750 plus the 13 of entry 399. Ten more gives 8773.
        /// </summary>
        public static global::System.String CachedString400() {return StringTable.Cache[400] ?? global::Resources.StringTable.DecodeString(400,8763,10);}

        public static global::System.String CachedString401() {return StringTable.Cache[401] ?? global::Resources.StringTable.DecodeString(401,8773,9);}

        /// <summary>
        /// Entries 402, 404, 405 and 406 all have a count of 13, so their starts 8782, 8806, 8819
        /// and 8832 rise by 13 wherever the counts match.
        /// </summary>
        public static global::System.String CachedString402() {return StringTable.Cache[402] ?? global::Resources.StringTable.DecodeString(402,8782,13);}

        public static global::System.String CachedString403() {return StringTable.Cache[403] ?? global::Resources.StringTable.DecodeString(403,8795,11);}

        public static global::System.String CachedString404() {return StringTable.Cache[404] ?? global::Resources.StringTable.DecodeString(404,8806,13);}

        /// <summary>
        /// Starts at 8819, and 8819 plus 13 is 8832, the start of entry 406.
        /// </summary>
        public static global::System.String CachedString405() {return StringTable.Cache[405] ?? global::Resources.StringTable.DecodeString(405,8819,13);}

        public static global::System.String CachedString406() {return StringTable.Cache[406] ?? global::Resources.StringTable.DecodeString(406,8832,13);}

        /// <summary>
        /// Fifteen from 8845 ends at 8860, where entry 408 with its count of 23 begins.
        /// </summary>
        public static global::System.String CachedString407() {return StringTable.Cache[407] ?? global::Resources.StringTable.DecodeString(407,8845,15);}

        /// <summary>
        /// The start 8860 plus 23 gives 8883.
        /// </summary>
        public static global::System.String CachedString408() {return StringTable.Cache[408] ?? global::Resources.StringTable.DecodeString(408,8860,23);}

        public static global::System.String CachedString409() {return StringTable.Cache[409] ?? global::Resources.StringTable.DecodeString(409,8883,20);}

        /// <summary>
        /// Eighteen from 8903 ends at 8921.
        /// </summary>
        public static global::System.String CachedString410() {return StringTable.Cache[410] ?? global::Resources.StringTable.DecodeString(410,8903,18);}

        public static global::System.String CachedString411() {return StringTable.Cache[411] ?? global::Resources.StringTable.DecodeString(411,8921,20);}

        /// <summary>
        /// Twenty-three from 8941 reaches 8964.
        /// </summary>
        public static global::System.String CachedString412() {return StringTable.Cache[412] ?? global::Resources.StringTable.DecodeString(412,8941,23);}

        public static global::System.String CachedString413() {return StringTable.Cache[413] ?? global::Resources.StringTable.DecodeString(413,8964,22);}

        /// <summary>
        /// Nineteen from 8986 ends at 9005, where entries 415 and 416 each take 11.
        /// </summary>
        public static global::System.String CachedString414() {return StringTable.Cache[414] ?? global::Resources.StringTable.DecodeString(414,8986,19);}

        public static global::System.String CachedString415() {return StringTable.Cache[415] ?? global::Resources.StringTable.DecodeString(415,9005,11);}

        /// <summary>
        /// The start 9016 is 9005 plus 11. Another 11 gives 9027.
        /// </summary>
        public static global::System.String CachedString416() {return StringTable.Cache[416] ?? global::Resources.StringTable.DecodeString(416,9016,11);}

        public static global::System.String CachedString417() {return StringTable.Cache[417] ?? global::Resources.StringTable.DecodeString(417,9027,13);}

        /// <summary>
        /// Entries 417 and 418 both take 13, so 9027 leads to 9040 and then to 9053.
        /// </summary>
        public static global::System.String CachedString418() {return StringTable.Cache[418] ?? global::Resources.StringTable.DecodeString(418,9040,13);}

        public static global::System.String CachedString419() {return StringTable.Cache[419] ?? global::Resources.StringTable.DecodeString(419,9053,18);}

        /// <summary>
        /// Entries 420 and 421 each have a count of 7, from 9071 and 9078, reaching 9085 together.
        /// </summary>
        public static global::System.String CachedString420() {return StringTable.Cache[420] ?? global::Resources.StringTable.DecodeString(420,9071,7);}

        public static global::System.String CachedString421() {return StringTable.Cache[421] ?? global::Resources.StringTable.DecodeString(421,9078,7);}

        /// <summary>
        /// Fifteen from 9085 ends at 9100.
        /// </summary>
        public static global::System.String CachedString422() {return StringTable.Cache[422] ?? global::Resources.StringTable.DecodeString(422,9085,15);}

        public static global::System.String CachedString423() {return StringTable.Cache[423] ?? global::Resources.StringTable.DecodeString(423,9100,14);}

        /// <summary>
        /// Thirteen from 9114 reaches 9127.
        /// </summary>
        public static global::System.String CachedString424() {return StringTable.Cache[424] ?? global::Resources.StringTable.DecodeString(424,9114,13);}

        public static global::System.String CachedString425() {return StringTable.Cache[425] ?? global::Resources.StringTable.DecodeString(425,9127,11);}

        /// <summary>
        /// Sixteen from 9138 ends at 9154. Entries 427, 428 and 429 then each take 19.
        /// </summary>
        public static global::System.String CachedString426() {return StringTable.Cache[426] ?? global::Resources.StringTable.DecodeString(426,9138,16);}

        /// <summary>
        /// Three spans of 19 start at 9154, 9173 and 9192 and end at 9211.
        /// </summary>
        public static global::System.String CachedString427() {return StringTable.Cache[427] ?? global::Resources.StringTable.DecodeString(427,9154,19);}

        public static global::System.String CachedString428() {return StringTable.Cache[428] ?? global::Resources.StringTable.DecodeString(428,9173,19);}

        public static global::System.String CachedString429() {return StringTable.Cache[429] ?? global::Resources.StringTable.DecodeString(429,9192,19);}

        /// <summary>
        /// Nine from 9211 gives 9220 for entry 431.
        /// </summary>
        public static global::System.String CachedString430() {return StringTable.Cache[430] ?? global::Resources.StringTable.DecodeString(430,9211,9);}

        public static global::System.String CachedString431() {return StringTable.Cache[431] ?? global::Resources.StringTable.DecodeString(431,9220,10);}

        /// <summary>
        /// Fifteen from 9230 ends at 9245. Entries 432 through 438 alternate between counts of 15
        /// and 14.
        /// </summary>
        public static global::System.String CachedString432() {return StringTable.Cache[432] ?? global::Resources.StringTable.DecodeString(432,9230,15);}

        public static global::System.String CachedString433() {return StringTable.Cache[433] ?? global::Resources.StringTable.DecodeString(433,9245,14);}

        /// <summary>
        /// The start 9259 comes from 9245 plus 14. Fifteen more gives 9274.
        /// </summary>
        public static global::System.String CachedString434() {return StringTable.Cache[434] ?? global::Resources.StringTable.DecodeString(434,9259,15);}

        public static global::System.String CachedString435() {return StringTable.Cache[435] ?? global::Resources.StringTable.DecodeString(435,9274,14);}

        /// <summary>
        /// The start 9288 is 9274 plus 14. This span of 15 ends at 9303.
        /// </summary>
        public static global::System.String CachedString436() {return StringTable.Cache[436] ?? global::Resources.StringTable.DecodeString(436,9288,15);}

        public static global::System.String CachedString437() {return StringTable.Cache[437] ?? global::Resources.StringTable.DecodeString(437,9303,14);}

        /// <summary>
        /// Fifteen from 9317 ends at 9332, where entry 439 takes 18.
        /// </summary>
        public static global::System.String CachedString438() {return StringTable.Cache[438] ?? global::Resources.StringTable.DecodeString(438,9317,15);}

        public static global::System.String CachedString439() {return StringTable.Cache[439] ?? global::Resources.StringTable.DecodeString(439,9332,18);}

        /// <summary>
        /// Nine from 9350 reaches 9359.
        /// </summary>
        public static global::System.String CachedString440() {return StringTable.Cache[440] ?? global::Resources.StringTable.DecodeString(440,9350,9);}

        public static global::System.String CachedString441() {return StringTable.Cache[441] ?? global::Resources.StringTable.DecodeString(441,9359,13);}

        /// <summary>
        /// Fifteen from 9372 ends at 9387.
        /// </summary>
        public static global::System.String CachedString442() {return StringTable.Cache[442] ?? global::Resources.StringTable.DecodeString(442,9372,15);}

        public static global::System.String CachedString443() {return StringTable.Cache[443] ?? global::Resources.StringTable.DecodeString(443,9387,14);}

        /// <summary>
        /// Seventeen from 9401 gives 9418.
        /// </summary>
        public static global::System.String CachedString444() {return StringTable.Cache[444] ?? global::Resources.StringTable.DecodeString(444,9401,17);}

        public static global::System.String CachedString445() {return StringTable.Cache[445] ?? global::Resources.StringTable.DecodeString(445,9418,12);}

        /// <summary>
        /// Entries 446 and 447 both take 34, from 9430 and 9464, ending together at 9498.
        /// </summary>
        public static global::System.String CachedString446() {return StringTable.Cache[446] ?? global::Resources.StringTable.DecodeString(446,9430,34);}

        public static global::System.String CachedString447() {return StringTable.Cache[447] ?? global::Resources.StringTable.DecodeString(447,9464,34);}

        /// <summary>
        /// Ten from 9498 reaches 9508.
        /// </summary>
        public static global::System.String CachedString448() {return StringTable.Cache[448] ?? global::Resources.StringTable.DecodeString(448,9498,10);}

        public static global::System.String CachedString449() {return StringTable.Cache[449] ?? global::Resources.StringTable.DecodeString(449,9508,13);}

        /// <summary>
        /// Ten from 9521 ends at 9531. Thirteen for entry 451 then leads to 9544.
        /// </summary>
        public static global::System.String CachedString450() {return StringTable.Cache[450] ?? global::Resources.StringTable.DecodeString(450,9521,10);}

        public static global::System.String CachedString451() {return StringTable.Cache[451] ?? global::Resources.StringTable.DecodeString(451,9531,13);}

        /// <summary>
        /// Thirty from 9544 ends at 9574.
        /// </summary>
        public static global::System.String CachedString452() {return StringTable.Cache[452] ?? global::Resources.StringTable.DecodeString(452,9544,30);}

        public static global::System.String CachedString453() {return StringTable.Cache[453] ?? global::Resources.StringTable.DecodeString(453,9574,8);}

        /// <summary>
        /// Twenty-four from 9582 reaches 9606.
        /// </summary>
        public static global::System.String CachedString454() {return StringTable.Cache[454] ?? global::Resources.StringTable.DecodeString(454,9582,24);}

        public static global::System.String CachedString455() {return StringTable.Cache[455] ?? global::Resources.StringTable.DecodeString(455,9606,6);}

        /// <summary>
        /// Eight from 9612 gives 9620.
        /// </summary>
        public static global::System.String CachedString456() {return StringTable.Cache[456] ?? global::Resources.StringTable.DecodeString(456,9612,8);}

        public static global::System.String CachedString457() {return StringTable.Cache[457] ?? global::Resources.StringTable.DecodeString(457,9620,13);}

        /// <summary>
        /// Forty-seven from 9633 ends at 9680. Entries 458 through 471 all span between 31 and 50.
        /// </summary>
        public static global::System.String CachedString458() {return StringTable.Cache[458] ?? global::Resources.StringTable.DecodeString(458,9633,47);}

        public static global::System.String CachedString459() {return StringTable.Cache[459] ?? global::Resources.StringTable.DecodeString(459,9680,35);}

        /// <summary>
        /// Forty-three from 9715 reaches 9758.
        /// </summary>
        public static global::System.String CachedString460() {return StringTable.Cache[460] ?? global::Resources.StringTable.DecodeString(460,9715,43);}

        public static global::System.String CachedString461() {return StringTable.Cache[461] ?? global::Resources.StringTable.DecodeString(461,9758,36);}

        /// <summary>
        /// Thirty-four from 9794 ends at 9828.
        /// </summary>
        public static global::System.String CachedString462() {return StringTable.Cache[462] ?? global::Resources.StringTable.DecodeString(462,9794,34);}

        public static global::System.String CachedString463() {return StringTable.Cache[463] ?? global::Resources.StringTable.DecodeString(463,9828,44);}

        /// <summary>
        /// Thirty-three from 9872 gives 9905.
        /// </summary>
        public static global::System.String CachedString464() {return StringTable.Cache[464] ?? global::Resources.StringTable.DecodeString(464,9872,33);}

        /// <summary>
        /// Entries 458 and 465 both span 47, from 9633 and 9905. Matching counts never mean
        /// matching starts, because every start depends on all the counts before it.
        /// </summary>
        public static global::System.String CachedString465() {return StringTable.Cache[465] ?? global::Resources.StringTable.DecodeString(465,9905,47);}

        public static global::System.String CachedString466() {return StringTable.Cache[466] ?? global::Resources.StringTable.DecodeString(466,9952,43);}

        /// <summary>
        /// Thirty-eight from 9995 ends at 10033.
        /// </summary>
        public static global::System.String CachedString467() {return StringTable.Cache[467] ?? global::Resources.StringTable.DecodeString(467,9995,38);}

        /// <summary>
        /// At 50 from 10033 to 10083, this is the widest of the 458 to 471 group.
        /// </summary>
        public static global::System.String CachedString468() {return StringTable.Cache[468] ?? global::Resources.StringTable.DecodeString(468,10033,50);}

        public static global::System.String CachedString469() {return StringTable.Cache[469] ?? global::Resources.StringTable.DecodeString(469,10083,31);}

        /// <summary>
        /// Thirty-eight from 10114 reaches 10152.
        /// </summary>
        public static global::System.String CachedString470() {return StringTable.Cache[470] ?? global::Resources.StringTable.DecodeString(470,10114,38);}

        /// <summary>
        /// Forty-four from 10152 ends at 10196.
        /// </summary>
        public static global::System.String CachedString471() {return StringTable.Cache[471] ?? global::Resources.StringTable.DecodeString(471,10152,44);}

        public static global::System.String CachedString472() {return StringTable.Cache[472] ?? global::Resources.StringTable.DecodeString(472,10196,17);}

        public static global::System.String CachedString473() {return StringTable.Cache[473] ?? global::Resources.StringTable.DecodeString(473,10213,12);}

        /// <summary>
        /// A count of 3 from 10225 covers 10225 to 10227, so entry 475 starts at 10228.
        /// </summary>
        public static global::System.String CachedString474() {return StringTable.Cache[474] ?? global::Resources.StringTable.DecodeString(474,10225,3);}

        public static global::System.String CachedString475() {return StringTable.Cache[475] ?? global::Resources.StringTable.DecodeString(475,10228,23);}

        /// <summary>
        /// Twelve from 10251 reaches 10263.
        /// </summary>
        public static global::System.String CachedString476() {return StringTable.Cache[476] ?? global::Resources.StringTable.DecodeString(476,10251,12);}

        public static global::System.String CachedString477() {return StringTable.Cache[477] ?? global::Resources.StringTable.DecodeString(477,10263,6);}

        public static global::System.String CachedString478() {return StringTable.Cache[478] ?? global::Resources.StringTable.DecodeString(478,10269,14);}

        /// <summary>
        /// The single position 10283 is the whole span, and entry 480 starts at 10284.
        /// </summary>
        public static global::System.String CachedString479() {return StringTable.Cache[479] ?? global::Resources.StringTable.DecodeString(479,10283,1);}

        public static global::System.String CachedString480() {return StringTable.Cache[480] ?? global::Resources.StringTable.DecodeString(480,10284,7);}

        /// <summary>
        /// Eight from 10291 gives 10299.
        /// </summary>
        public static global::System.String CachedString481() {return StringTable.Cache[481] ?? global::Resources.StringTable.DecodeString(481,10291,8);}

        public static global::System.String CachedString482() {return StringTable.Cache[482] ?? global::Resources.StringTable.DecodeString(482,10299,10);}

        /// <summary>
        /// Entries 482 and 483 each take 10, starting at 10299 and 10309 and ending at 10319.
        /// </summary>
        public static global::System.String CachedString483() {return StringTable.Cache[483] ?? global::Resources.StringTable.DecodeString(483,10309,10);}

        public static global::System.String CachedString484() {return StringTable.Cache[484] ?? global::Resources.StringTable.DecodeString(484,10319,14);}

        /// <summary>
        /// Ten from 10333 ends at 10343.
        /// </summary>
        public static global::System.String CachedString485() {return StringTable.Cache[485] ?? global::Resources.StringTable.DecodeString(485,10333,10);}

        public static global::System.String CachedString486() {return StringTable.Cache[486] ?? global::Resources.StringTable.DecodeString(486,10343,12);}

        /// <summary>
        /// Nine from 10355 reaches 10364.
        /// </summary>
        public static global::System.String CachedString487() {return StringTable.Cache[487] ?? global::Resources.StringTable.DecodeString(487,10355,9);}

        public static global::System.String CachedString488() {return StringTable.Cache[488] ?? global::Resources.StringTable.DecodeString(488,10364,14);}

        /// <summary>
        /// Eleven from 10378 gives 10389.
        /// </summary>
        public static global::System.String CachedString489() {return StringTable.Cache[489] ?? global::Resources.StringTable.DecodeString(489,10378,11);}

        public static global::System.String CachedString490() {return StringTable.Cache[490] ?? global::Resources.StringTable.DecodeString(490,10389,17);}

        /// <summary>
        /// Three from 10406 ends at 10409.
        /// </summary>
        public static global::System.String CachedString491() {return StringTable.Cache[491] ?? global::Resources.StringTable.DecodeString(491,10406,3);}

        public static global::System.String CachedString492() {return StringTable.Cache[492] ?? global::Resources.StringTable.DecodeString(492,10409,20);}

        /// <summary>
        /// Seventeen from 10429 ends at 10446, where the 4-wide entry 494 starts.
        /// </summary>
        public static global::System.String CachedString493() {return StringTable.Cache[493] ?? global::Resources.StringTable.DecodeString(493,10429,17);}

        public static global::System.String CachedString494() {return StringTable.Cache[494] ?? global::Resources.StringTable.DecodeString(494,10446,4);}

        /// <summary>
        /// Twenty from 10450 reaches 10470. Entries 495 through 497 run 20, 17 and 20.
        /// </summary>
        public static global::System.String CachedString495() {return StringTable.Cache[495] ?? global::Resources.StringTable.DecodeString(495,10450,20);}

        public static global::System.String CachedString496() {return StringTable.Cache[496] ?? global::Resources.StringTable.DecodeString(496,10470,17);}

        /// <summary>
        /// Twenty from 10487 ends at 10507.
        /// </summary>
        public static global::System.String CachedString497() {return StringTable.Cache[497] ?? global::Resources.StringTable.DecodeString(497,10487,20);}

        public static global::System.String CachedString498() {return StringTable.Cache[498] ?? global::Resources.StringTable.DecodeString(498,10507,24);}

        /// <summary>
        /// Three from 10531 gives 10534.
        /// </summary>
        public static global::System.String CachedString499() {return StringTable.Cache[499] ?? global::Resources.StringTable.DecodeString(499,10531,3);}

        public static global::System.String CachedString500() {return StringTable.Cache[500] ?? global::Resources.StringTable.DecodeString(500,10534,16);}

        /// <summary>
        /// Fifteen from 10550 ends at 10565.
        /// </summary>
        public static global::System.String CachedString501() {return StringTable.Cache[501] ?? global::Resources.StringTable.DecodeString(501,10550,15);}

        public static global::System.String CachedString502() {return StringTable.Cache[502] ?? global::Resources.StringTable.DecodeString(502,10565,8);}

        /// <summary>
        /// Entries 502 and 503 each take 8, from 10565 and 10573.
        /// </summary>
        public static global::System.String CachedString503() {return StringTable.Cache[503] ?? global::Resources.StringTable.DecodeString(503,10573,8);}

        public static global::System.String CachedString504() {return StringTable.Cache[504] ?? global::Resources.StringTable.DecodeString(504,10581,14);}

        /// <summary>
        /// Eight from 10595 reaches 10603.
        /// </summary>
        public static global::System.String CachedString505() {return StringTable.Cache[505] ?? global::Resources.StringTable.DecodeString(505,10595,8);}

        public static global::System.String CachedString506() {return StringTable.Cache[506] ?? global::Resources.StringTable.DecodeString(506,10603,20);}

        /// <summary>
        /// Twenty-eight from 10623 ends at 10651.
        /// </summary>
        public static global::System.String CachedString507() {return StringTable.Cache[507] ?? global::Resources.StringTable.DecodeString(507,10623,28);}

        public static global::System.String CachedString508() {return StringTable.Cache[508] ?? global::Resources.StringTable.DecodeString(508,10651,13);}

        /// <summary>
        /// Fifteen from 10664 gives 10679.
        /// </summary>
        public static global::System.String CachedString509() {return StringTable.Cache[509] ?? global::Resources.StringTable.DecodeString(509,10664,15);}

        public static global::System.String CachedString510() {return StringTable.Cache[510] ?? global::Resources.StringTable.DecodeString(510,10679,13);}

        public static global::System.String CachedString511() {return StringTable.Cache[511] ?? global::Resources.StringTable.DecodeString(511,10692,10);}

        /// <summary>
        /// Twenty-one from 10702 reaches 10723.
        /// </summary>
        public static global::System.String CachedString512() {return StringTable.Cache[512] ?? global::Resources.StringTable.DecodeString(512,10702,21);}

        public static global::System.String CachedString513() {return StringTable.Cache[513] ?? global::Resources.StringTable.DecodeString(513,10723,11);}

        public static global::System.String CachedString514() {return StringTable.Cache[514] ?? global::Resources.StringTable.DecodeString(514,10734,10);}

        /// <summary>
        /// Five from 10744 ends at 10749.
        /// </summary>
        public static global::System.String CachedString515() {return StringTable.Cache[515] ?? global::Resources.StringTable.DecodeString(515,10744,5);}

        public static global::System.String CachedString516() {return StringTable.Cache[516] ?? global::Resources.StringTable.DecodeString(516,10749,4);}

        /// <summary>
        /// Nine from 10753 gives 10762.
        /// </summary>
        public static global::System.String CachedString517() {return StringTable.Cache[517] ?? global::Resources.StringTable.DecodeString(517,10753,9);}

        public static global::System.String CachedString518() {return StringTable.Cache[518] ?? global::Resources.StringTable.DecodeString(518,10762,8);}

        public static global::System.String CachedString519() {return StringTable.Cache[519] ?? global::Resources.StringTable.DecodeString(519,10770,16);}

        /// <summary>
        /// Entries 519 and 520 each take 16, from 10770 and 10786, reaching 10802.
        /// </summary>
        public static global::System.String CachedString520() {return StringTable.Cache[520] ?? global::Resources.StringTable.DecodeString(520,10786,16);}

        public static global::System.String CachedString521() {return StringTable.Cache[521] ?? global::Resources.StringTable.DecodeString(521,10802,4);}

        /// <summary>
        /// Six from 10806 ends at 10812.
        /// </summary>
        public static global::System.String CachedString522() {return StringTable.Cache[522] ?? global::Resources.StringTable.DecodeString(522,10806,6);}

        public static global::System.String CachedString523() {return StringTable.Cache[523] ?? global::Resources.StringTable.DecodeString(523,10812,21);}

        /// <summary>
        /// Nineteen from 10833 reaches 10852.
        /// </summary>
        public static global::System.String CachedString524() {return StringTable.Cache[524] ?? global::Resources.StringTable.DecodeString(524,10833,19);}

        public static global::System.String CachedString525() {return StringTable.Cache[525] ?? global::Resources.StringTable.DecodeString(525,10852,10);}

        public static global::System.String CachedString526() {return StringTable.Cache[526] ?? global::Resources.StringTable.DecodeString(526,10862,6);}

        /// <summary>
        /// Seven from 10868 ends at 10875.
        /// </summary>
        public static global::System.String CachedString527() {return StringTable.Cache[527] ?? global::Resources.StringTable.DecodeString(527,10868,7);}

        public static global::System.String CachedString528() {return StringTable.Cache[528] ?? global::Resources.StringTable.DecodeString(528,10875,12);}

        /// <summary>
        /// Seven from 10887 gives 10894.
        /// </summary>
        public static global::System.String CachedString529() {return StringTable.Cache[529] ?? global::Resources.StringTable.DecodeString(529,10887,7);}

        public static global::System.String CachedString530() {return StringTable.Cache[530] ?? global::Resources.StringTable.DecodeString(530,10894,8);}

        public static global::System.String CachedString531() {return StringTable.Cache[531] ?? global::Resources.StringTable.DecodeString(531,10902,13);}

        /// <summary>
        /// Six from 10915 ends at 10921.
        /// </summary>
        public static global::System.String CachedString532() {return StringTable.Cache[532] ?? global::Resources.StringTable.DecodeString(532,10915,6);}

        public static global::System.String CachedString533() {return StringTable.Cache[533] ?? global::Resources.StringTable.DecodeString(533,10921,16);}

        /// <summary>
        /// From 10937, counts of 3, 4 and 3 for entries 534, 535 and 536 reach 10947.
        /// </summary>
        public static global::System.String CachedString534() {return StringTable.Cache[534] ?? global::Resources.StringTable.DecodeString(534,10937,3);}

        public static global::System.String CachedString535() {return StringTable.Cache[535] ?? global::Resources.StringTable.DecodeString(535,10940,4);}

        public static global::System.String CachedString536() {return StringTable.Cache[536] ?? global::Resources.StringTable.DecodeString(536,10944,3);}

        /// <summary>
        /// Ten from 10947 ends at 10957.
        /// </summary>
        public static global::System.String CachedString537() {return StringTable.Cache[537] ?? global::Resources.StringTable.DecodeString(537,10947,10);}

        public static global::System.String CachedString538() {return StringTable.Cache[538] ?? global::Resources.StringTable.DecodeString(538,10957,9);}

        public static global::System.String CachedString539() {return StringTable.Cache[539] ?? global::Resources.StringTable.DecodeString(539,10966,7);}

        /// <summary>
        /// Eleven from 10973 reaches 10984.
        /// </summary>
        public static global::System.String CachedString540() {return StringTable.Cache[540] ?? global::Resources.StringTable.DecodeString(540,10973,11);}

        public static global::System.String CachedString541() {return StringTable.Cache[541] ?? global::Resources.StringTable.DecodeString(541,10984,7);}

        public static global::System.String CachedString542() {return StringTable.Cache[542] ?? global::Resources.StringTable.DecodeString(542,10991,10);}

        /// <summary>
        /// Seventeen from 11001 ends at 11018.
        /// </summary>
        public static global::System.String CachedString543() {return StringTable.Cache[543] ?? global::Resources.StringTable.DecodeString(543,11001,17);}

        /// <summary>
        /// Thirty from 11018 gives 11048.
        /// </summary>
        public static global::System.String CachedString544() {return StringTable.Cache[544] ?? global::Resources.StringTable.DecodeString(544,11018,30);}

        public static global::System.String CachedString545() {return StringTable.Cache[545] ?? global::Resources.StringTable.DecodeString(545,11048,23);}

        /// <summary>
        /// Twenty-two from 11071 reaches 11093.
        /// </summary>
        public static global::System.String CachedString546() {return StringTable.Cache[546] ?? global::Resources.StringTable.DecodeString(546,11071,22);}

        public static global::System.String CachedString547() {return StringTable.Cache[547] ?? global::Resources.StringTable.DecodeString(547,11093,13);}

        /// <summary>
        /// Entries 547 and 548 each take 13, and entries 549 and 550 each take 5, covering 11093 to
        /// 11129.
        /// </summary>
        public static global::System.String CachedString548() {return StringTable.Cache[548] ?? global::Resources.StringTable.DecodeString(548,11106,13);}

        public static global::System.String CachedString549() {return StringTable.Cache[549] ?? global::Resources.StringTable.DecodeString(549,11119,5);}

        public static global::System.String CachedString550() {return StringTable.Cache[550] ?? global::Resources.StringTable.DecodeString(550,11124,5);}

        /// <summary>
        /// Three from 11129 ends at 11132.
        /// </summary>
        public static global::System.String CachedString551() {return StringTable.Cache[551] ?? global::Resources.StringTable.DecodeString(551,11129,3);}

        public static global::System.String CachedString552() {return StringTable.Cache[552] ?? global::Resources.StringTable.DecodeString(552,11132,6);}

        public static global::System.String CachedString553() {return StringTable.Cache[553] ?? global::Resources.StringTable.DecodeString(553,11138,3);}

        /// <summary>
        /// A single position at 11141, with entry 555 starting at 11142.
        /// </summary>
        public static global::System.String CachedString554() {return StringTable.Cache[554] ?? global::Resources.StringTable.DecodeString(554,11141,1);}

        public static global::System.String CachedString555() {return StringTable.Cache[555] ?? global::Resources.StringTable.DecodeString(555,11142,8);}

        /// <summary>
        /// A count of 2 from 11150 covers 11150 and 11151.
        /// </summary>
        public static global::System.String CachedString556() {return StringTable.Cache[556] ?? global::Resources.StringTable.DecodeString(556,11150,2);}

        public static global::System.String CachedString557() {return StringTable.Cache[557] ?? global::Resources.StringTable.DecodeString(557,11152,13);}

        public static global::System.String CachedString558() {return StringTable.Cache[558] ?? global::Resources.StringTable.DecodeString(558,11165,3);}

        /// <summary>
        /// Two from 11168 ends at 11170. Entries 575, 584 and 597 also span 2.
        /// </summary>
        public static global::System.String CachedString559() {return StringTable.Cache[559] ?? global::Resources.StringTable.DecodeString(559,11168,2);}

        public static global::System.String CachedString560() {return StringTable.Cache[560] ?? global::Resources.StringTable.DecodeString(560,11170,6);}

        /// <summary>
        /// Eleven from 11176 gives 11187.
        /// </summary>
        public static global::System.String CachedString561() {return StringTable.Cache[561] ?? global::Resources.StringTable.DecodeString(561,11176,11);}

        public static global::System.String CachedString562() {return StringTable.Cache[562] ?? global::Resources.StringTable.DecodeString(562,11187,10);}

        /// <summary>
        /// Sixty-two from 11197 ends at 11259, and entry 564 adds 60 to reach 11319.
        /// </summary>
        public static global::System.String CachedString563() {return StringTable.Cache[563] ?? global::Resources.StringTable.DecodeString(563,11197,62);}

        public static global::System.String CachedString564() {return StringTable.Cache[564] ?? global::Resources.StringTable.DecodeString(564,11259,60);}

        public static global::System.String CachedString565() {return StringTable.Cache[565] ?? global::Resources.StringTable.DecodeString(565,11319,6);}

        /// <summary>
        /// Seven from 11325 reaches 11332.
        /// </summary>
        public static global::System.String CachedString566() {return StringTable.Cache[566] ?? global::Resources.StringTable.DecodeString(566,11325,7);}

        public static global::System.String CachedString567() {return StringTable.Cache[567] ?? global::Resources.StringTable.DecodeString(567,11332,19);}

        /// <summary>
        /// Fifty from 11351 ends at 11401, and entry 569 adds 49 to reach 11450.
        /// </summary>
        public static global::System.String CachedString568() {return StringTable.Cache[568] ?? global::Resources.StringTable.DecodeString(568,11351,50);}

        public static global::System.String CachedString569() {return StringTable.Cache[569] ?? global::Resources.StringTable.DecodeString(569,11401,49);}

        public static global::System.String CachedString570() {return StringTable.Cache[570] ?? global::Resources.StringTable.DecodeString(570,11450,20);}

        /// <summary>
        /// Thirty-two from 11470 gives 11502.
        /// </summary>
        public static global::System.String CachedString571() {return StringTable.Cache[571] ?? global::Resources.StringTable.DecodeString(571,11470,32);}

        public static global::System.String CachedString572() {return StringTable.Cache[572] ?? global::Resources.StringTable.DecodeString(572,11502,6);}

        /// <summary>
        /// Thirty from 11508 ends at 11538.
        /// </summary>
        public static global::System.String CachedString573() {return StringTable.Cache[573] ?? global::Resources.StringTable.DecodeString(573,11508,30);}

        public static global::System.String CachedString574() {return StringTable.Cache[574] ?? global::Resources.StringTable.DecodeString(574,11538,19);}

        /// <summary>
        /// Two from 11557 reaches 11559.
        /// </summary>
        public static global::System.String CachedString575() {return StringTable.Cache[575] ?? global::Resources.StringTable.DecodeString(575,11557,2);}

        public static global::System.String CachedString576() {return StringTable.Cache[576] ?? global::Resources.StringTable.DecodeString(576,11559,14);}

        /// <summary>
        /// Four from 11573 ends at 11577.
        /// </summary>
        public static global::System.String CachedString577() {return StringTable.Cache[577] ?? global::Resources.StringTable.DecodeString(577,11573,4);}

        public static global::System.String CachedString578() {return StringTable.Cache[578] ?? global::Resources.StringTable.DecodeString(578,11577,10);}

        public static global::System.String CachedString579() {return StringTable.Cache[579] ?? global::Resources.StringTable.DecodeString(579,11587,11);}

        /// <summary>
        /// Entries 579 and 580 each take 11, from 11587 and 11598, reaching 11609.
        /// </summary>
        public static global::System.String CachedString580() {return StringTable.Cache[580] ?? global::Resources.StringTable.DecodeString(580,11598,11);}

        public static global::System.String CachedString581() {return StringTable.Cache[581] ?? global::Resources.StringTable.DecodeString(581,11609,16);}

        /// <summary>
        /// Forty-nine from 11625 ends at 11674, and entry 583 adds 52 to reach 11726.
        /// </summary>
        public static global::System.String CachedString582() {return StringTable.Cache[582] ?? global::Resources.StringTable.DecodeString(582,11625,49);}

        public static global::System.String CachedString583() {return StringTable.Cache[583] ?? global::Resources.StringTable.DecodeString(583,11674,52);}

        /// <summary>
        /// Two from 11726 gives 11728.
        /// </summary>
        public static global::System.String CachedString584() {return StringTable.Cache[584] ?? global::Resources.StringTable.DecodeString(584,11726,2);}

        public static global::System.String CachedString585() {return StringTable.Cache[585] ?? global::Resources.StringTable.DecodeString(585,11728,31);}

        /// <summary>
        /// Twenty-eight from 11759 ends at 11787.
        /// </summary>
        public static global::System.String CachedString586() {return StringTable.Cache[586] ?? global::Resources.StringTable.DecodeString(586,11759,28);}

        public static global::System.String CachedString587() {return StringTable.Cache[587] ?? global::Resources.StringTable.DecodeString(587,11787,8);}

        /// <summary>
        /// Entries 587 and 588 each take 8, ending at 11803.
        /// </summary>
        public static global::System.String CachedString588() {return StringTable.Cache[588] ?? global::Resources.StringTable.DecodeString(588,11795,8);}

        public static global::System.String CachedString589() {return StringTable.Cache[589] ?? global::Resources.StringTable.DecodeString(589,11803,12);}

        public static global::System.String CachedString590() {return StringTable.Cache[590] ?? global::Resources.StringTable.DecodeString(590,11815,13);}

        /// <summary>
        /// Forty-five from 11828 reaches 11873.
        /// </summary>
        public static global::System.String CachedString591() {return StringTable.Cache[591] ?? global::Resources.StringTable.DecodeString(591,11828,45);}

        public static global::System.String CachedString592() {return StringTable.Cache[592] ?? global::Resources.StringTable.DecodeString(592,11873,11);}

        public static global::System.String CachedString593() {return StringTable.Cache[593] ?? global::Resources.StringTable.DecodeString(593,11884,7);}

        /// <summary>
        /// Five from 11891 ends at 11896.
        /// </summary>
        public static global::System.String CachedString594() {return StringTable.Cache[594] ?? global::Resources.StringTable.DecodeString(594,11891,5);}

        public static global::System.String CachedString595() {return StringTable.Cache[595] ?? global::Resources.StringTable.DecodeString(595,11896,14);}

        public static global::System.String CachedString596() {return StringTable.Cache[596] ?? global::Resources.StringTable.DecodeString(596,11910,21);}

        /// <summary>
        /// Entries 597 and 598 span 2 and 3 from 11931, reaching 11936.
        /// </summary>
        public static global::System.String CachedString597() {return StringTable.Cache[597] ?? global::Resources.StringTable.DecodeString(597,11931,2);}

        public static global::System.String CachedString598() {return StringTable.Cache[598] ?? global::Resources.StringTable.DecodeString(598,11933,3);}

        public static global::System.String CachedString599() {return StringTable.Cache[599] ?? global::Resources.StringTable.DecodeString(599,11936,7);}

        /// <summary>
        /// Forty-four from 11943 ends at 11987.
        /// </summary>
        public static global::System.String CachedString600() {return StringTable.Cache[600] ?? global::Resources.StringTable.DecodeString(600,11943,44);}

        public static global::System.String CachedString601() {return StringTable.Cache[601] ?? global::Resources.StringTable.DecodeString(601,11987,9);}

        /// <summary>
        /// Entries 601 and 602 each take 9, from 11987 and 11996.
        /// </summary>
        public static global::System.String CachedString602() {return StringTable.Cache[602] ?? global::Resources.StringTable.DecodeString(602,11996,9);}

        public static global::System.String CachedString603() {return StringTable.Cache[603] ?? global::Resources.StringTable.DecodeString(603,12005,10);}

        public static global::System.String CachedString604() {return StringTable.Cache[604] ?? global::Resources.StringTable.DecodeString(604,12015,14);}

        /// <summary>
        /// Fifteen from 12029 reaches 12044.
        /// </summary>
        public static global::System.String CachedString605() {return StringTable.Cache[605] ?? global::Resources.StringTable.DecodeString(605,12029,15);}

        public static global::System.String CachedString606() {return StringTable.Cache[606] ?? global::Resources.StringTable.DecodeString(606,12044,14);}

        public static global::System.String CachedString607() {return StringTable.Cache[607] ?? global::Resources.StringTable.DecodeString(607,12058,17);}

        /// <summary>
        /// Eight from 12075 gives 12083.
        /// </summary>
        public static global::System.String CachedString608() {return StringTable.Cache[608] ?? global::Resources.StringTable.DecodeString(608,12075,8);}

        public static global::System.String CachedString609() {return StringTable.Cache[609] ?? global::Resources.StringTable.DecodeString(609,12083,13);}

        public static global::System.String CachedString610() {return StringTable.Cache[610] ?? global::Resources.StringTable.DecodeString(610,12096,8);}

        /// <summary>
        /// Nine from 12104 ends at 12113.
        /// </summary>
        public static global::System.String CachedString611() {return StringTable.Cache[611] ?? global::Resources.StringTable.DecodeString(611,12104,9);}

        public static global::System.String CachedString612() {return StringTable.Cache[612] ?? global::Resources.StringTable.DecodeString(612,12113,12);}

        /// <summary>
        /// From 12113, entries 612 through 617 alternate between counts of 12 and 10 and reach
        /// 12179.
        /// </summary>
        public static global::System.String CachedString613() {return StringTable.Cache[613] ?? global::Resources.StringTable.DecodeString(613,12125,10);}

        public static global::System.String CachedString614() {return StringTable.Cache[614] ?? global::Resources.StringTable.DecodeString(614,12135,12);}

        public static global::System.String CachedString615() {return StringTable.Cache[615] ?? global::Resources.StringTable.DecodeString(615,12147,10);}

        public static global::System.String CachedString616() {return StringTable.Cache[616] ?? global::Resources.StringTable.DecodeString(616,12157,12);}

        public static global::System.String CachedString617() {return StringTable.Cache[617] ?? global::Resources.StringTable.DecodeString(617,12169,10);}

        /// <summary>
        /// Seventeen from 12179 ends at 12196.
        /// </summary>
        public static global::System.String CachedString618() {return StringTable.Cache[618] ?? global::Resources.StringTable.DecodeString(618,12179,17);}

        public static global::System.String CachedString619() {return StringTable.Cache[619] ?? global::Resources.StringTable.DecodeString(619,12196,10);}

        public static global::System.String CachedString620() {return StringTable.Cache[620] ?? global::Resources.StringTable.DecodeString(620,12206,17);}

        /// <summary>
        /// Thirteen from 12223 gives 12236.
        /// </summary>
        public static global::System.String CachedString621() {return StringTable.Cache[621] ?? global::Resources.StringTable.DecodeString(621,12223,13);}

        public static global::System.String CachedString622() {return StringTable.Cache[622] ?? global::Resources.StringTable.DecodeString(622,12236,16);}

        /// <summary>
        /// Ten from 12252 reaches 12262.
        /// </summary>
        public static global::System.String CachedString623() {return StringTable.Cache[623] ?? global::Resources.StringTable.DecodeString(623,12252,10);}

        public static global::System.String CachedString624() {return StringTable.Cache[624] ?? global::Resources.StringTable.DecodeString(624,12262,12);}

        /// <summary>
        /// Seventy-five from 12274 ends at 12349.
        /// </summary>
        public static global::System.String CachedString625() {return StringTable.Cache[625] ?? global::Resources.StringTable.DecodeString(625,12274,75);}

        public static global::System.String CachedString626() {return StringTable.Cache[626] ?? global::Resources.StringTable.DecodeString(626,12349,25);}

        public static global::System.String CachedString627() {return StringTable.Cache[627] ?? global::Resources.StringTable.DecodeString(627,12374,24);}

        /// <summary>
        /// A single position at 12398, with entry 629 starting at 12399.
        /// </summary>
        public static global::System.String CachedString628() {return StringTable.Cache[628] ?? global::Resources.StringTable.DecodeString(628,12398,1);}

        /// <summary>
        /// Entries 629 and 630 each take 32, from 12399 and 12431, reaching 12463.
        /// </summary>
        public static global::System.String CachedString629() {return StringTable.Cache[629] ?? global::Resources.StringTable.DecodeString(629,12399,32);}

        public static global::System.String CachedString630() {return StringTable.Cache[630] ?? global::Resources.StringTable.DecodeString(630,12431,32);}

        /// <summary>
        /// At 105 from 12463 to 12568, this ties with entry 640 as the widest span in the block.
        /// </summary>
        public static global::System.String CachedString631() {return StringTable.Cache[631] ?? global::Resources.StringTable.DecodeString(631,12463,105);}

        public static global::System.String CachedString632() {return StringTable.Cache[632] ?? global::Resources.StringTable.DecodeString(632,12568,31);}

        /// <summary>
        /// Entries 632 and 633 each take 31, ending at 12630.
        /// </summary>
        public static global::System.String CachedString633() {return StringTable.Cache[633] ?? global::Resources.StringTable.DecodeString(633,12599,31);}

        /// <summary>
        /// Seventy-nine from 12630 ends at 12709.
        /// </summary>
        public static global::System.String CachedString634() {return StringTable.Cache[634] ?? global::Resources.StringTable.DecodeString(634,12630,79);}

        public static global::System.String CachedString635() {return StringTable.Cache[635] ?? global::Resources.StringTable.DecodeString(635,12709,53);}

        /// <summary>
        /// Thirty-three from 12762 reaches 12795.
        /// </summary>
        public static global::System.String CachedString636() {return StringTable.Cache[636] ?? global::Resources.StringTable.DecodeString(636,12762,33);}

        public static global::System.String CachedString637() {return StringTable.Cache[637] ?? global::Resources.StringTable.DecodeString(637,12795,6);}

        /// <summary>
        /// Five from 12801 gives 12806.
        /// </summary>
        public static global::System.String CachedString638() {return StringTable.Cache[638] ?? global::Resources.StringTable.DecodeString(638,12801,5);}

        public static global::System.String CachedString639() {return StringTable.Cache[639] ?? global::Resources.StringTable.DecodeString(639,12806,18);}

        /// <summary>
        /// A count of 105 from 12824 ends at 12929. Entry 631 is the only other span this wide.
        /// </summary>
        public static global::System.String CachedString640() {return StringTable.Cache[640] ?? global::Resources.StringTable.DecodeString(640,12824,105);}

        /// <summary>
        /// Eighty-nine from 12929 reaches 13018.
        /// </summary>
        public static global::System.String CachedString641() {return StringTable.Cache[641] ?? global::Resources.StringTable.DecodeString(641,12929,89);}

        public static global::System.String CachedString642() {return StringTable.Cache[642] ?? global::Resources.StringTable.DecodeString(642,13018,35);}

        /// <summary>
        /// Thirty-nine from 13053 ends at 13092.
        /// </summary>
        public static global::System.String CachedString643() {return StringTable.Cache[643] ?? global::Resources.StringTable.DecodeString(643,13053,39);}

        public static global::System.String CachedString644() {return StringTable.Cache[644] ?? global::Resources.StringTable.DecodeString(644,13092,36);}

        /// <summary>
        /// Thirty-four from 13128 gives 13162.
        /// </summary>
        public static global::System.String CachedString645() {return StringTable.Cache[645] ?? global::Resources.StringTable.DecodeString(645,13128,34);}

        public static global::System.String CachedString646() {return StringTable.Cache[646] ?? global::Resources.StringTable.DecodeString(646,13162,63);}

        /// <summary>
        /// Eighty-seven from 13225 ends at 13312.
        /// </summary>
        public static global::System.String CachedString647() {return StringTable.Cache[647] ?? global::Resources.StringTable.DecodeString(647,13225,87);}

        public static global::System.String CachedString648() {return StringTable.Cache[648] ?? global::Resources.StringTable.DecodeString(648,13312,64);}

        /// <summary>
        /// Sixty-three from 13376 reaches 13439.
        /// </summary>
        public static global::System.String CachedString649() {return StringTable.Cache[649] ?? global::Resources.StringTable.DecodeString(649,13376,63);}

        /// <summary>
        /// Eighty-five from 13439 ends at 13524.
        /// </summary>
        public static global::System.String CachedString650() {return StringTable.Cache[650] ?? global::Resources.StringTable.DecodeString(650,13439,85);}

        public static global::System.String CachedString651() {return StringTable.Cache[651] ?? global::Resources.StringTable.DecodeString(651,13524,38);}

        /// <summary>
        /// Five from 13562 gives 13567.
        /// </summary>
        public static global::System.String CachedString652() {return StringTable.Cache[652] ?? global::Resources.StringTable.DecodeString(652,13562,5);}

        public static global::System.String CachedString653() {return StringTable.Cache[653] ?? global::Resources.StringTable.DecodeString(653,13567,28);}

        /// <summary>
        /// Sixty-eight from 13595 ends at 13663.
        /// </summary>
        public static global::System.String CachedString654() {return StringTable.Cache[654] ?? global::Resources.StringTable.DecodeString(654,13595,68);}

        public static global::System.String CachedString655() {return StringTable.Cache[655] ?? global::Resources.StringTable.DecodeString(655,13663,39);}

        /// <summary>
        /// Ten from 13702 reaches 13712.
        /// </summary>
        public static global::System.String CachedString656() {return StringTable.Cache[656] ?? global::Resources.StringTable.DecodeString(656,13702,10);}

        public static global::System.String CachedString657() {return StringTable.Cache[657] ?? global::Resources.StringTable.DecodeString(657,13712,55);}

        /// <summary>
        /// Thirty-four from 13767 ends at 13801.
        /// </summary>
        public static global::System.String CachedString658() {return StringTable.Cache[658] ?? global::Resources.StringTable.DecodeString(658,13767,34);}

        public static global::System.String CachedString659() {return StringTable.Cache[659] ?? global::Resources.StringTable.DecodeString(659,13801,10);}

        /// <summary>
        /// Sixty-two from 13811 gives 13873.
        /// </summary>
        public static global::System.String CachedString660() {return StringTable.Cache[660] ?? global::Resources.StringTable.DecodeString(660,13811,62);}

        public static global::System.String CachedString661() {return StringTable.Cache[661] ?? global::Resources.StringTable.DecodeString(661,13873,51);}

        /// <summary>
        /// Five from 13924 ends at 13929.
        /// </summary>
        public static global::System.String CachedString662() {return StringTable.Cache[662] ?? global::Resources.StringTable.DecodeString(662,13924,5);}

        /// <summary>
        /// Seventy from 13929 reaches 13999.
        /// </summary>
        public static global::System.String CachedString663() {return StringTable.Cache[663] ?? global::Resources.StringTable.DecodeString(663,13929,70);}

        /// <summary>
        /// Entries 664 and 665 each take 60, from 13999 and 14059, reaching 14119.
        /// </summary>
        public static global::System.String CachedString664() {return StringTable.Cache[664] ?? global::Resources.StringTable.DecodeString(664,13999,60);}

        public static global::System.String CachedString665() {return StringTable.Cache[665] ?? global::Resources.StringTable.DecodeString(665,14059,60);}

        /// <summary>
        /// Five from 14119 ends at 14124.
        /// </summary>
        public static global::System.String CachedString666() {return StringTable.Cache[666] ?? global::Resources.StringTable.DecodeString(666,14119,5);}

        public static global::System.String CachedString667() {return StringTable.Cache[667] ?? global::Resources.StringTable.DecodeString(667,14124,26);}

        /// <summary>
        /// Seventy-three from 14150 gives 14223.
        /// </summary>
        public static global::System.String CachedString668() {return StringTable.Cache[668] ?? global::Resources.StringTable.DecodeString(668,14150,73);}

        public static global::System.String CachedString669() {return StringTable.Cache[669] ?? global::Resources.StringTable.DecodeString(669,14223,45);}

        /// <summary>
        /// Thirty from 14268 ends at 14298.
        /// </summary>
        public static global::System.String CachedString670() {return StringTable.Cache[670] ?? global::Resources.StringTable.DecodeString(670,14268,30);}

        public static global::System.String CachedString671() {return StringTable.Cache[671] ?? global::Resources.StringTable.DecodeString(671,14298,46);}

        /// <summary>
        /// Eighteen from 14344 reaches 14362.
        /// </summary>
        public static global::System.String CachedString672() {return StringTable.Cache[672] ?? global::Resources.StringTable.DecodeString(672,14344,18);}

        public static global::System.String CachedString673() {return StringTable.Cache[673] ?? global::Resources.StringTable.DecodeString(673,14362,13);}

        public static global::System.String CachedString674() {return StringTable.Cache[674] ?? global::Resources.StringTable.DecodeString(674,14375,28);}

        /// <summary>
        /// Twenty-six from 14403 ends at 14429.
        /// </summary>
        public static global::System.String CachedString675() {return StringTable.Cache[675] ?? global::Resources.StringTable.DecodeString(675,14403,26);}

        public static global::System.String CachedString676() {return StringTable.Cache[676] ?? global::Resources.StringTable.DecodeString(676,14429,48);}

        /// <summary>
        /// Seven from 14477 gives 14484.
        /// </summary>
        public static global::System.String CachedString677() {return StringTable.Cache[677] ?? global::Resources.StringTable.DecodeString(677,14477,7);}

        public static global::System.String CachedString678() {return StringTable.Cache[678] ?? global::Resources.StringTable.DecodeString(678,14484,28);}

        /// <summary>
        /// Fifty from 14512 ends at 14562.
        /// </summary>
        public static global::System.String CachedString679() {return StringTable.Cache[679] ?? global::Resources.StringTable.DecodeString(679,14512,50);}

        public static global::System.String CachedString680() {return StringTable.Cache[680] ?? global::Resources.StringTable.DecodeString(680,14562,33);}

        public static global::System.String CachedString681() {return StringTable.Cache[681] ?? global::Resources.StringTable.DecodeString(681,14595,35);}

        /// <summary>
        /// Six from 14630 reaches 14636.
        /// </summary>
        public static global::System.String CachedString682() {return StringTable.Cache[682] ?? global::Resources.StringTable.DecodeString(682,14630,6);}

        public static global::System.String CachedString683() {return StringTable.Cache[683] ?? global::Resources.StringTable.DecodeString(683,14636,51);}

        /// <summary>
        /// Fifty-two from 14687 ends at 14739.
        /// </summary>
        public static global::System.String CachedString684() {return StringTable.Cache[684] ?? global::Resources.StringTable.DecodeString(684,14687,52);}

        public static global::System.String CachedString685() {return StringTable.Cache[685] ?? global::Resources.StringTable.DecodeString(685,14739,29);}

        /// <summary>
        /// Twenty-seven from 14768 gives 14795.
        /// </summary>
        public static global::System.String CachedString686() {return StringTable.Cache[686] ?? global::Resources.StringTable.DecodeString(686,14768,27);}

        public static global::System.String CachedString687() {return StringTable.Cache[687] ?? global::Resources.StringTable.DecodeString(687,14795,31);}

        /// <summary>
        /// Twenty-one from 14826 ends at 14847.
        /// </summary>
        public static global::System.String CachedString688() {return StringTable.Cache[688] ?? global::Resources.StringTable.DecodeString(688,14826,21);}

        public static global::System.String CachedString689() {return StringTable.Cache[689] ?? global::Resources.StringTable.DecodeString(689,14847,22);}

        /// <summary>
        /// Twenty-eight from 14869 reaches 14897.
        /// </summary>
        public static global::System.String CachedString690() {return StringTable.Cache[690] ?? global::Resources.StringTable.DecodeString(690,14869,28);}

        public static global::System.String CachedString691() {return StringTable.Cache[691] ?? global::Resources.StringTable.DecodeString(691,14897,21);}

        /// <summary>
        /// Fifteen from 14918 ends at 14933. Entries 692, 694 and 696 all span 15.
        /// </summary>
        public static global::System.String CachedString692() {return StringTable.Cache[692] ?? global::Resources.StringTable.DecodeString(692,14918,15);}

        public static global::System.String CachedString693() {return StringTable.Cache[693] ?? global::Resources.StringTable.DecodeString(693,14933,28);}

        public static global::System.String CachedString694() {return StringTable.Cache[694] ?? global::Resources.StringTable.DecodeString(694,14961,15);}

        /// <summary>
        /// Twenty-nine from 14976 gives 15005.
        /// </summary>
        public static global::System.String CachedString695() {return StringTable.Cache[695] ?? global::Resources.StringTable.DecodeString(695,14976,29);}

        public static global::System.String CachedString696() {return StringTable.Cache[696] ?? global::Resources.StringTable.DecodeString(696,15005,15);}

        /// <summary>
        /// Entries 697 and 698 each take 68, from 15020 and 15088, reaching 15156.
        /// </summary>
        public static global::System.String CachedString697() {return StringTable.Cache[697] ?? global::Resources.StringTable.DecodeString(697,15020,68);}

        public static global::System.String CachedString698() {return StringTable.Cache[698] ?? global::Resources.StringTable.DecodeString(698,15088,68);}

        /// <summary>
        /// Thirty-one from 15156 ends at 15187.
        /// </summary>
        public static global::System.String CachedString699() {return StringTable.Cache[699] ?? global::Resources.StringTable.DecodeString(699,15156,31);}

        public static global::System.String CachedString700() {return StringTable.Cache[700] ?? global::Resources.StringTable.DecodeString(700,15187,34);}

        /// <summary>
        /// Nine from 15221 reaches 15230.
        /// </summary>
        public static global::System.String CachedString701() {return StringTable.Cache[701] ?? global::Resources.StringTable.DecodeString(701,15221,9);}

        public static global::System.String CachedString702() {return StringTable.Cache[702] ?? global::Resources.StringTable.DecodeString(702,15230,8);}

        /// <summary>
        /// Seven from 15238 ends at 15245.
        /// </summary>
        public static global::System.String CachedString703() {return StringTable.Cache[703] ?? global::Resources.StringTable.DecodeString(703,15238,7);}

        /// <summary>
        /// This is the last entry, with a count of 28 from 15245, so the block's run ends at 15273.
        /// Across all 355 accessors, the run spans 7562 positions, which is 15273 minus 7711.
        /// </summary>
        public static global::System.String CachedString704() {return StringTable.Cache[704] ?? global::Resources.StringTable.DecodeString(704,15245,28);}
    }
}
