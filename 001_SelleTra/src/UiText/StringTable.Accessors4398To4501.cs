/*
 * Each public static accessor returns the StringTable entry for one index from 4398 to 4501. It
 * reads the CachedStrings slot at that index, and only when the slot is null does it return what
 * DecodeAndCache gives for that index plus two numbers fixed per entry. In every call the first
 * argument equals the number in the method name and the slot index. Across the 104 accessors each
 * second number equals the previous second number plus the previous third number. The pairs
 * therefore cover 161645 up to 165402 end to end. The class is partial, so CachedStrings and
 * DecodeAndCache come from its other declarations.
 */
#nullable enable

namespace UiText
{
    internal partial class StringTable
    {
        /// <summary>
        /// For 4398 the slot is read first. If it holds a string, that string is returned and
        /// DecodeAndCache is not called; otherwise the call gets 4398, 161645 and 11. Because the
        /// class is internal, these public methods are reachable only inside its own assembly.
        /// </summary>
        public static string GetString4398() => CachedStrings[4398] ?? DecodeAndCache(4398, 161645, 11);
        /// <summary>
        /// Worked check of the chaining: 161645 + 11 = 161656, which is the second argument here,
        /// and 161656 + 54 = 161710 gives the second argument of the next accessor.
        /// </summary>
        public static string GetString4399() => CachedStrings[4399] ?? DecodeAndCache(4399, 161656, 54);
        public static string GetString4400() => CachedStrings[4400] ?? DecodeAndCache(4400, 161710, 70);
        public static string GetString4401() => CachedStrings[4401] ?? DecodeAndCache(4401, 161780, 42);
        public static string GetString4402() => CachedStrings[4402] ?? DecodeAndCache(4402, 161822, 54);
        public static string GetString4403() => CachedStrings[4403] ?? DecodeAndCache(4403, 161876, 42);
        /// <summary>
        /// Each second number depends on every earlier third number. Changing one length, such as
        /// 65 here, without shifting each later second number by the same amount would leave a gap
        /// or an overlap in the covered span.
        /// </summary>
        public static string GetString4404() => CachedStrings[4404] ?? DecodeAndCache(4404, 161918, 65);
        public static string GetString4405() => CachedStrings[4405] ?? DecodeAndCache(4405, 161983, 49);
        public static string GetString4406() => CachedStrings[4406] ?? DecodeAndCache(4406, 162032, 20);
        public static string GetString4407() => CachedStrings[4407] ?? DecodeAndCache(4407, 162052, 12);
        public static string GetString4408() => CachedStrings[4408] ?? DecodeAndCache(4408, 162064, 34);
        public static string GetString4409() => CachedStrings[4409] ?? DecodeAndCache(4409, 162098, 20);
        /// <summary>
        /// The two shortest neighbouring entries in this stretch take 5 and then 4. So 162118 + 5 =
        /// 162123 starts 4411, and 162123 + 4 = 162127 starts 4412.
        /// </summary>
        public static string GetString4410() => CachedStrings[4410] ?? DecodeAndCache(4410, 162118, 5);
        public static string GetString4411() => CachedStrings[4411] ?? DecodeAndCache(4411, 162123, 4);
        public static string GetString4412() => CachedStrings[4412] ?? DecodeAndCache(4412, 162127, 71);
        /// <summary>
        /// The third number here is 107, so the next entry starts at 162198 + 107 = 162305.
        /// </summary>
        public static string GetString4413() => CachedStrings[4413] ?? DecodeAndCache(4413, 162198, 107);
        public static string GetString4414() => CachedStrings[4414] ?? DecodeAndCache(4414, 162305, 71);
        public static string GetString4415() => CachedStrings[4415] ?? DecodeAndCache(4415, 162376, 52);
        public static string GetString4416() => CachedStrings[4416] ?? DecodeAndCache(4416, 162428, 15);
        public static string GetString4417() => CachedStrings[4417] ?? DecodeAndCache(4417, 162443, 13);
        public static string GetString4418() => CachedStrings[4418] ?? DecodeAndCache(4418, 162456, 16);
        /// <summary>
        /// Nothing in these accessors writes to CachedStrings. Whether a second call to the same
        /// accessor skips DecodeAndCache therefore rests on that method filling the slot.
        /// </summary>
        public static string GetString4419() => CachedStrings[4419] ?? DecodeAndCache(4419, 162472, 48);
        public static string GetString4420() => CachedStrings[4420] ?? DecodeAndCache(4420, 162520, 17);
        public static string GetString4421() => CachedStrings[4421] ?? DecodeAndCache(4421, 162537, 54);
        public static string GetString4422() => CachedStrings[4422] ?? DecodeAndCache(4422, 162591, 56);
        public static string GetString4423() => CachedStrings[4423] ?? DecodeAndCache(4423, 162647, 25);
        public static string GetString4424() => CachedStrings[4424] ?? DecodeAndCache(4424, 162672, 16);
        public static string GetString4425() => CachedStrings[4425] ?? DecodeAndCache(4425, 162688, 16);
        public static string GetString4426() => CachedStrings[4426] ?? DecodeAndCache(4426, 162704, 6);
        public static string GetString4427() => CachedStrings[4427] ?? DecodeAndCache(4427, 162710, 20);
        public static string GetString4428() => CachedStrings[4428] ?? DecodeAndCache(4428, 162730, 19);
        public static string GetString4429() => CachedStrings[4429] ?? DecodeAndCache(4429, 162749, 16);
        /// <summary>
        /// An accessor for a new index would take its own slot index as the first argument. To keep
        /// the span free of gaps and overlaps, its second number would have to continue the chain
        /// from the entry before it.
        /// </summary>
        public static string GetString4430() => CachedStrings[4430] ?? DecodeAndCache(4430, 162765, 20);
        public static string GetString4431() => CachedStrings[4431] ?? DecodeAndCache(4431, 162785, 16);
        public static string GetString4432() => CachedStrings[4432] ?? DecodeAndCache(4432, 162801, 5);
        public static string GetString4433() => CachedStrings[4433] ?? DecodeAndCache(4433, 162806, 13);
        public static string GetString4434() => CachedStrings[4434] ?? DecodeAndCache(4434, 162819, 19);
        public static string GetString4435() => CachedStrings[4435] ?? DecodeAndCache(4435, 162838, 42);
        public static string GetString4436() => CachedStrings[4436] ?? DecodeAndCache(4436, 162880, 10);
        public static string GetString4437() => CachedStrings[4437] ?? DecodeAndCache(4437, 162890, 49);
        public static string GetString4438() => CachedStrings[4438] ?? DecodeAndCache(4438, 162939, 43);
        public static string GetString4439() => CachedStrings[4439] ?? DecodeAndCache(4439, 162982, 39);
        public static string GetString4440() => CachedStrings[4440] ?? DecodeAndCache(4440, 163021, 85);
        public static string GetString4441() => CachedStrings[4441] ?? DecodeAndCache(4441, 163106, 61);
        public static string GetString4442() => CachedStrings[4442] ?? DecodeAndCache(4442, 163167, 6);
        public static string GetString4443() => CachedStrings[4443] ?? DecodeAndCache(4443, 163173, 19);
        public static string GetString4444() => CachedStrings[4444] ?? DecodeAndCache(4444, 163192, 19);
        public static string GetString4445() => CachedStrings[4445] ?? DecodeAndCache(4445, 163211, 42);
        public static string GetString4446() => CachedStrings[4446] ?? DecodeAndCache(4446, 163253, 85);
        public static string GetString4447() => CachedStrings[4447] ?? DecodeAndCache(4447, 163338, 30);
        public static string GetString4448() => CachedStrings[4448] ?? DecodeAndCache(4448, 163368, 13);
        public static string GetString4449() => CachedStrings[4449] ?? DecodeAndCache(4449, 163381, 15);
        public static string GetString4450() => CachedStrings[4450] ?? DecodeAndCache(4450, 163396, 85);
        public static string GetString4451() => CachedStrings[4451] ?? DecodeAndCache(4451, 163481, 18);
        /// <summary>
        /// 4452 and 4453 both take 29, so equal lengths do occur. The second numbers, 163499 here
        /// and 163528 next, are what tell the entries apart.
        /// </summary>
        public static string GetString4452() => CachedStrings[4452] ?? DecodeAndCache(4452, 163499, 29);
        public static string GetString4453() => CachedStrings[4453] ?? DecodeAndCache(4453, 163528, 29);
        public static string GetString4454() => CachedStrings[4454] ?? DecodeAndCache(4454, 163557, 48);
        public static string GetString4455() => CachedStrings[4455] ?? DecodeAndCache(4455, 163605, 56);
        /// <summary>
        /// 223 is one of the two largest third numbers in the range: 163661 + 223 = 163884, where
        /// 4457 starts.
        /// </summary>
        public static string GetString4456() => CachedStrings[4456] ?? DecodeAndCache(4456, 163661, 223);
        public static string GetString4457() => CachedStrings[4457] ?? DecodeAndCache(4457, 163884, 30);
        public static string GetString4458() => CachedStrings[4458] ?? DecodeAndCache(4458, 163914, 23);
        public static string GetString4459() => CachedStrings[4459] ?? DecodeAndCache(4459, 163937, 18);
        public static string GetString4460() => CachedStrings[4460] ?? DecodeAndCache(4460, 163955, 53);
        public static string GetString4461() => CachedStrings[4461] ?? DecodeAndCache(4461, 164008, 67);
        public static string GetString4462() => CachedStrings[4462] ?? DecodeAndCache(4462, 164075, 25);
        public static string GetString4463() => CachedStrings[4463] ?? DecodeAndCache(4463, 164100, 28);
        /// <summary>
        /// 235 is the largest third number from 4398 to 4501, and 164128 + 235 = 164363 is where
        /// 4465 starts.
        /// </summary>
        public static string GetString4464() => CachedStrings[4464] ?? DecodeAndCache(4464, 164128, 235);
        public static string GetString4465() => CachedStrings[4465] ?? DecodeAndCache(4465, 164363, 67);
        public static string GetString4466() => CachedStrings[4466] ?? DecodeAndCache(4466, 164430, 60);
        public static string GetString4467() => CachedStrings[4467] ?? DecodeAndCache(4467, 164490, 97);
        public static string GetString4468() => CachedStrings[4468] ?? DecodeAndCache(4468, 164587, 52);
        public static string GetString4469() => CachedStrings[4469] ?? DecodeAndCache(4469, 164639, 24);
        public static string GetString4470() => CachedStrings[4470] ?? DecodeAndCache(4470, 164663, 7);
        public static string GetString4471() => CachedStrings[4471] ?? DecodeAndCache(4471, 164670, 52);
        public static string GetString4472() => CachedStrings[4472] ?? DecodeAndCache(4472, 164722, 96);
        public static string GetString4473() => CachedStrings[4473] ?? DecodeAndCache(4473, 164818, 15);
        public static string GetString4474() => CachedStrings[4474] ?? DecodeAndCache(4474, 164833, 18);
        /// <summary>
        /// The smallest third number here is 1, and none is 0, so every entry covers at least one
        /// unit. Here 164851 + 1 = 164852 starts 4476.
        /// </summary>
        public static string GetString4475() => CachedStrings[4475] ?? DecodeAndCache(4475, 164851, 1);
        public static string GetString4476() => CachedStrings[4476] ?? DecodeAndCache(4476, 164852, 44);
        public static string GetString4477() => CachedStrings[4477] ?? DecodeAndCache(4477, 164896, 13);
        public static string GetString4478() => CachedStrings[4478] ?? DecodeAndCache(4478, 164909, 13);
        public static string GetString4479() => CachedStrings[4479] ?? DecodeAndCache(4479, 164922, 8);
        public static string GetString4480() => CachedStrings[4480] ?? DecodeAndCache(4480, 164930, 19);
        public static string GetString4481() => CachedStrings[4481] ?? DecodeAndCache(4481, 164949, 12);
        public static string GetString4482() => CachedStrings[4482] ?? DecodeAndCache(4482, 164961, 39);
        public static string GetString4483() => CachedStrings[4483] ?? DecodeAndCache(4483, 165000, 19);
        public static string GetString4484() => CachedStrings[4484] ?? DecodeAndCache(4484, 165019, 14);
        public static string GetString4485() => CachedStrings[4485] ?? DecodeAndCache(4485, 165033, 90);
        public static string GetString4486() => CachedStrings[4486] ?? DecodeAndCache(4486, 165123, 49);
        /// <summary>
        /// A length of 2 follows: 165172 + 2 = 165174, the start of 4488.
        /// </summary>
        public static string GetString4487() => CachedStrings[4487] ?? DecodeAndCache(4487, 165172, 2);
        public static string GetString4488() => CachedStrings[4488] ?? DecodeAndCache(4488, 165174, 10);
        public static string GetString4489() => CachedStrings[4489] ?? DecodeAndCache(4489, 165184, 4);
        public static string GetString4490() => CachedStrings[4490] ?? DecodeAndCache(4490, 165188, 8);
        public static string GetString4491() => CachedStrings[4491] ?? DecodeAndCache(4491, 165196, 7);
        public static string GetString4492() => CachedStrings[4492] ?? DecodeAndCache(4492, 165203, 6);
        public static string GetString4493() => CachedStrings[4493] ?? DecodeAndCache(4493, 165209, 21);
        public static string GetString4494() => CachedStrings[4494] ?? DecodeAndCache(4494, 165230, 6);
        public static string GetString4495() => CachedStrings[4495] ?? DecodeAndCache(4495, 165236, 21);
        public static string GetString4496() => CachedStrings[4496] ?? DecodeAndCache(4496, 165257, 56);
        public static string GetString4497() => CachedStrings[4497] ?? DecodeAndCache(4497, 165313, 17);
        public static string GetString4498() => CachedStrings[4498] ?? DecodeAndCache(4498, 165330, 12);
        public static string GetString4499() => CachedStrings[4499] ?? DecodeAndCache(4499, 165342, 42);
        public static string GetString4500() => CachedStrings[4500] ?? DecodeAndCache(4500, 165384, 13);
        /// <summary>
        /// 4501 closes this range. 165397 + 5 = 165402 is the end of the span that these accessors
        /// cover together.
        /// </summary>
        public static string GetString4501() => CachedStrings[4501] ?? DecodeAndCache(4501, 165397, 5);
    }
}
