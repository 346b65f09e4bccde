/*
 * Decodes fixed slices of one shared UTF-8 byte array into strings on first request and keeps each
 * result, so later calls skip decoding. Each public getter carries a fixed slot number, byte
 * offset and byte length. It returns the string already in its slot, or passes those three numbers
 * to DecodeAndCache, which decodes the slice, stores it in the slot and returns it. The two static
 * arrays are the only shared state and must be assigned before the first getter runs: EncodedData
 * needs at least 12840 bytes and CachedStrings at least 354 slots. The slices sit end to end with
 * no gaps, so each offset equals the previous offset plus the previous length.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace UiText
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds the UTF-8 bytes of all 354 strings back to back; the getters only read it. The
        /// last slice ends at byte 12839 (12814 + 26 - 1), so an array shorter than 12840 bytes
        /// makes the later getters throw. The field is not readonly. If it is replaced after some
        /// strings were decoded, those cached strings stay in their slots and no longer match the
        /// new bytes.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// One slot per getter, indexed by the getter's own number, so it needs at least 354
        /// elements (0 to 353). A null slot means the string has not been decoded yet; the getters
        /// test it with ?? and fill it through DecodeAndCache. Setting a slot back to null forces
        /// the next call to decode again from EncodedData.
        /// </summary>
        internal static string[] CachedStrings;
        /// <summary>
        /// DecodeAndCache decodes length bytes starting at offset as UTF-8, then writes the result
        /// to CachedStrings[index] and returns it. The store happens only after decoding succeeds.
        /// A slice running past the end of EncodedData throws ArgumentOutOfRangeException, the slot
        /// stays null, and the next call simply tries again. Invalid byte sequences, including a
        /// slice that starts or ends inside a multi-byte character, decode to U+FFFD replacement
        /// characters rather than failing. GetString0 opens the table: offset 0, 31 bytes, covering
        /// bytes 0 to 30.
        /// </summary>
        private static string DecodeAndCache(int index, int offset, int length){string value = Encoding.UTF8.GetString(StringTable.EncodedData, offset, length);StringTable.CachedStrings[index] = value;return value;}public static string GetString0(){return StringTable.CachedStrings[0] ?? StringTable.DecodeAndCache(0, 0, 31);}
        /// <summary>
        /// Offset 31 is GetString0's offset plus its length (0 + 31), and every later getter
        /// follows the same rule. That is how the slices stay contiguous. Inserting or lengthening
        /// a string therefore means shifting the offset of every getter after it by the same number
        /// of bytes.
        /// </summary>
        public static string GetString1(){return StringTable.CachedStrings[1] ?? StringTable.DecodeAndCache(1, 31, 28);}
        /// <summary>
        /// No lock is taken anywhere in this class. If two threads call a getter while its slot is
        /// still null, both decode the same bytes and both write the slot. The strings are equal,
        /// so the only visible effect is that the two callers may hold different string instances
        /// with the same text.
        /// </summary>
        public static string GetString2(){return StringTable.CachedStrings[2] ?? StringTable.DecodeAndCache(2, 59, 29);}
        /// <summary>
        /// If CachedStrings is null, the ?? test throws NullReferenceException before any decoding.
        /// If only EncodedData is null, Encoding.GetString throws ArgumentNullException instead,
        /// and the slot remains null.
        /// </summary>
        public static string GetString3(){return StringTable.CachedStrings[3] ?? StringTable.DecodeAndCache(3, 88, 39);}
        public static string GetString4(){return StringTable.CachedStrings[4] ?? StringTable.DecodeAndCache(4, 127, 23);}
        /// <summary>
        /// A length of 1 means one byte, not one character. It yields a single character only when
        /// that byte is a complete UTF-8 sequence on its own. In general the returned string's
        /// Length can be smaller than the byte count, because characters outside ASCII take two to
        /// four bytes each.
        /// </summary>
        public static string GetString5(){return StringTable.CachedStrings[5] ?? StringTable.DecodeAndCache(5, 150, 1);}
        /// <summary>
        /// Starts at 151 = 150 + 1, directly after the one-byte entry of GetString5. It ends at
        /// byte 177, so GetString7 begins at 178.
        /// </summary>
        public static string GetString6(){return StringTable.CachedStrings[6] ?? StringTable.DecodeAndCache(6, 151, 27);}
        public static string GetString7(){return StringTable.CachedStrings[7] ?? StringTable.DecodeAndCache(7, 178, 1);}
        /// <summary>
        /// A length of 0 decodes to an empty string. That string is not null, so the ?? check finds
        /// it on the next call and the slice is not decoded twice. Offset 179 is accepted even
        /// though no byte is read, as long as it does not exceed the array length.
        /// </summary>
        public static string GetString8(){return StringTable.CachedStrings[8] ?? StringTable.DecodeAndCache(8, 179, 0);}
        /// <summary>
        /// Shares offset 179 with GetString8 because the zero-length entry before it takes no bytes
        /// (179 + 0 = 179). Two getters with the same offset stay disjoint only while at least one
        /// of them has length 0; otherwise their slices would overlap.
        /// </summary>
        public static string GetString9(){return StringTable.CachedStrings[9] ?? StringTable.DecodeAndCache(9, 179, 17);}
        /// <summary>
        /// Public getters on an internal class are reachable only from inside the assembly, or from
        /// assemblies it grants internal access.
        /// </summary>
        public static string GetString10(){return StringTable.CachedStrings[10] ?? StringTable.DecodeAndCache(10, 196, 6);}
        public static string GetString11(){return StringTable.CachedStrings[11] ?? StringTable.DecodeAndCache(11, 202, 1);}
        public static string GetString12(){return StringTable.CachedStrings[12] ?? StringTable.DecodeAndCache(12, 203, 7);}
        public static string GetString13(){return StringTable.CachedStrings[13] ?? StringTable.DecodeAndCache(13, 210, 7);}
        public static string GetString14(){return StringTable.CachedStrings[14] ?? StringTable.DecodeAndCache(14, 217, 7);}
        public static string GetString15(){return StringTable.CachedStrings[15] ?? StringTable.DecodeAndCache(15, 224, 8);}
        public static string GetString16(){return StringTable.CachedStrings[16] ?? StringTable.DecodeAndCache(16, 232, 6);}
        public static string GetString17(){return StringTable.CachedStrings[17] ?? StringTable.DecodeAndCache(17, 238, 3);}
        public static string GetString18(){return StringTable.CachedStrings[18] ?? StringTable.DecodeAndCache(18, 241, 13);}
        /// <summary>
        /// Reads 70 bytes from 254, covering bytes 254 to 323. The next getter's offset of 324
        /// confirms the chain (254 + 70).
        /// </summary>
        public static string GetString19(){return StringTable.CachedStrings[19] ?? StringTable.DecodeAndCache(19, 254, 70);}
        public static string GetString20(){return StringTable.CachedStrings[20] ?? StringTable.DecodeAndCache(20, 324, 9);}
        public static string GetString21(){return StringTable.CachedStrings[21] ?? StringTable.DecodeAndCache(21, 333, 26);}
        public static string GetString22(){return StringTable.CachedStrings[22] ?? StringTable.DecodeAndCache(22, 359, 14);}
        /// <summary>
        /// Offset 373 comes from 359 + 14. A wrong offset in any one getter would not throw unless
        /// it ran past the array. It would instead return bytes belonging to a neighbouring string,
        /// possibly cut in the middle of a character.
        /// </summary>
        public static string GetString23(){return StringTable.CachedStrings[23] ?? StringTable.DecodeAndCache(23, 373, 55);}
        public static string GetString24(){return StringTable.CachedStrings[24] ?? StringTable.DecodeAndCache(24, 428, 7);}
        public static string GetString25(){return StringTable.CachedStrings[25] ?? StringTable.DecodeAndCache(25, 435, 10);}
        public static string GetString26(){return StringTable.CachedStrings[26] ?? StringTable.DecodeAndCache(26, 445, 26);}
        public static string GetString27(){return StringTable.CachedStrings[27] ?? StringTable.DecodeAndCache(27, 471, 7);}
        public static string GetString28(){return StringTable.CachedStrings[28] ?? StringTable.DecodeAndCache(28, 478, 9);}
        public static string GetString29(){return StringTable.CachedStrings[29] ?? StringTable.DecodeAndCache(29, 487, 6);}
        public static string GetString30(){return StringTable.CachedStrings[30] ?? StringTable.DecodeAndCache(30, 493, 33);}
        public static string GetString31(){return StringTable.CachedStrings[31] ?? StringTable.DecodeAndCache(31, 526, 5);}
        /// <summary>
        /// 60 bytes from 531 end at byte 590, and GetString33 then takes the two bytes 591 and 592.
        /// </summary>
        public static string GetString32(){return StringTable.CachedStrings[32] ?? StringTable.DecodeAndCache(32, 531, 60);}
        public static string GetString33(){return StringTable.CachedStrings[33] ?? StringTable.DecodeAndCache(33, 591, 2);}
        public static string GetString34(){return StringTable.CachedStrings[34] ?? StringTable.DecodeAndCache(34, 593, 6);}
        public static string GetString35(){return StringTable.CachedStrings[35] ?? StringTable.DecodeAndCache(35, 599, 54);}
        public static string GetString36(){return StringTable.CachedStrings[36] ?? StringTable.DecodeAndCache(36, 653, 46);}
        public static string GetString37(){return StringTable.CachedStrings[37] ?? StringTable.DecodeAndCache(37, 699, 59);}
        public static string GetString38(){return StringTable.CachedStrings[38] ?? StringTable.DecodeAndCache(38, 758, 25);}
        public static string GetString39(){return StringTable.CachedStrings[39] ?? StringTable.DecodeAndCache(39, 783, 25);}
        /// <summary>
        /// GetString40 and GetString41 have equal lengths but disjoint ranges: 808 to 843 and 844
        /// to 879. Matching lengths say nothing about matching text, and each slice is decoded and
        /// cached on its own.
        /// </summary>
        public static string GetString40(){return StringTable.CachedStrings[40] ?? StringTable.DecodeAndCache(40, 808, 36);}
        public static string GetString41(){return StringTable.CachedStrings[41] ?? StringTable.DecodeAndCache(41, 844, 36);}
        public static string GetString42(){return StringTable.CachedStrings[42] ?? StringTable.DecodeAndCache(42, 880, 25);}
        public static string GetString43(){return StringTable.CachedStrings[43] ?? StringTable.DecodeAndCache(43, 905, 22);}
        public static string GetString44(){return StringTable.CachedStrings[44] ?? StringTable.DecodeAndCache(44, 927, 22);}
        public static string GetString45(){return StringTable.CachedStrings[45] ?? StringTable.DecodeAndCache(45, 949, 25);}
        public static string GetString46(){return StringTable.CachedStrings[46] ?? StringTable.DecodeAndCache(46, 974, 25);}
        /// <summary>
        /// A single byte at 999 brings the running offset to exactly 1000 for GetString48.
        /// </summary>
        public static string GetString47(){return StringTable.CachedStrings[47] ?? StringTable.DecodeAndCache(47, 999, 1);}
        public static string GetString48(){return StringTable.CachedStrings[48] ?? StringTable.DecodeAndCache(48, 1000, 22);}
        public static string GetString49(){return StringTable.CachedStrings[49] ?? StringTable.DecodeAndCache(49, 1022, 23);}
        public static string GetString50(){return StringTable.CachedStrings[50] ?? StringTable.DecodeAndCache(50, 1045, 29);}
        public static string GetString51(){return StringTable.CachedStrings[51] ?? StringTable.DecodeAndCache(51, 1074, 6);}
        public static string GetString52(){return StringTable.CachedStrings[52] ?? StringTable.DecodeAndCache(52, 1080, 5);}
        public static string GetString53(){return StringTable.CachedStrings[53] ?? StringTable.DecodeAndCache(53, 1085, 23);}
        public static string GetString54(){return StringTable.CachedStrings[54] ?? StringTable.DecodeAndCache(54, 1108, 26);}
        public static string GetString55(){return StringTable.CachedStrings[55] ?? StringTable.DecodeAndCache(55, 1134, 14);}
        public static string GetString56(){return StringTable.CachedStrings[56] ?? StringTable.DecodeAndCache(56, 1148, 25);}
        public static string GetString57(){return StringTable.CachedStrings[57] ?? StringTable.DecodeAndCache(57, 1173, 25);}
        public static string GetString58(){return StringTable.CachedStrings[58] ?? StringTable.DecodeAndCache(58, 1198, 23);}
        public static string GetString59(){return StringTable.CachedStrings[59] ?? StringTable.DecodeAndCache(59, 1221, 24);}
        public static string GetString60(){return StringTable.CachedStrings[60] ?? StringTable.DecodeAndCache(60, 1245, 25);}
        public static string GetString61(){return StringTable.CachedStrings[61] ?? StringTable.DecodeAndCache(61, 1270, 7);}
        public static string GetString62(){return StringTable.CachedStrings[62] ?? StringTable.DecodeAndCache(62, 1277, 1);}
        public static string GetString63(){return StringTable.CachedStrings[63] ?? StringTable.DecodeAndCache(63, 1278, 5);}
        /// <summary>
        /// GetString64 to GetString67 each cover one byte: 1283, 1284, 1285 and 1286. GetString68
        /// then starts at 1287. Removing any one of them would move every later offset down by one.
        /// </summary>
        public static string GetString64(){return StringTable.CachedStrings[64] ?? StringTable.DecodeAndCache(64, 1283, 1);}
        public static string GetString65(){return StringTable.CachedStrings[65] ?? StringTable.DecodeAndCache(65, 1284, 1);}
        public static string GetString66(){return StringTable.CachedStrings[66] ?? StringTable.DecodeAndCache(66, 1285, 1);}
        public static string GetString67(){return StringTable.CachedStrings[67] ?? StringTable.DecodeAndCache(67, 1286, 1);}
        public static string GetString68(){return StringTable.CachedStrings[68] ?? StringTable.DecodeAndCache(68, 1287, 8);}
        public static string GetString69(){return StringTable.CachedStrings[69] ?? StringTable.DecodeAndCache(69, 1295, 24);}
        public static string GetString70(){return StringTable.CachedStrings[70] ?? StringTable.DecodeAndCache(70, 1319, 63);}
        /// <summary>
        /// 75 bytes from 1382 to 1456; GetString72 picks up at 1457.
        /// </summary>
        public static string GetString71(){return StringTable.CachedStrings[71] ?? StringTable.DecodeAndCache(71, 1382, 75);}
        public static string GetString72(){return StringTable.CachedStrings[72] ?? StringTable.DecodeAndCache(72, 1457, 21);}
        public static string GetString73(){return StringTable.CachedStrings[73] ?? StringTable.DecodeAndCache(73, 1478, 77);}
        public static string GetString74(){return StringTable.CachedStrings[74] ?? StringTable.DecodeAndCache(74, 1555, 11);}
        public static string GetString75(){return StringTable.CachedStrings[75] ?? StringTable.DecodeAndCache(75, 1566, 8);}
        public static string GetString76(){return StringTable.CachedStrings[76] ?? StringTable.DecodeAndCache(76, 1574, 13);}
        public static string GetString77(){return StringTable.CachedStrings[77] ?? StringTable.DecodeAndCache(77, 1587, 10);}
        /// <summary>
        /// 96 bytes from 1597 to 1692. Once decoded, the string stays in CachedStrings for as long
        /// as the array holds it. A long entry therefore costs its decoding and memory once, and
        /// later calls cost only an array read and a null check.
        /// </summary>
        public static string GetString78(){return StringTable.CachedStrings[78] ?? StringTable.DecodeAndCache(78, 1597, 96);}
        public static string GetString79(){return StringTable.CachedStrings[79] ?? StringTable.DecodeAndCache(79, 1693, 41);}
        public static string GetString80(){return StringTable.CachedStrings[80] ?? StringTable.DecodeAndCache(80, 1734, 33);}
        public static string GetString81(){return StringTable.CachedStrings[81] ?? StringTable.DecodeAndCache(81, 1767, 74);}
        public static string GetString82(){return StringTable.CachedStrings[82] ?? StringTable.DecodeAndCache(82, 1841, 17);}
        public static string GetString83(){return StringTable.CachedStrings[83] ?? StringTable.DecodeAndCache(83, 1858, 44);}
        public static string GetString84(){return StringTable.CachedStrings[84] ?? StringTable.DecodeAndCache(84, 1902, 32);}
        public static string GetString85(){return StringTable.CachedStrings[85] ?? StringTable.DecodeAndCache(85, 1934, 69);}
        public static string GetString86(){return StringTable.CachedStrings[86] ?? StringTable.DecodeAndCache(86, 2003, 71);}
        /// <summary>
        /// Two 85-byte slices in a row: this one covers 2074 to 2158, and GetString88 covers 2159
        /// to 2243.
        /// </summary>
        public static string GetString87(){return StringTable.CachedStrings[87] ?? StringTable.DecodeAndCache(87, 2074, 85);}
        public static string GetString88(){return StringTable.CachedStrings[88] ?? StringTable.DecodeAndCache(88, 2159, 85);}
        public static string GetString89(){return StringTable.CachedStrings[89] ?? StringTable.DecodeAndCache(89, 2244, 45);}
        public static string GetString90(){return StringTable.CachedStrings[90] ?? StringTable.DecodeAndCache(90, 2289, 51);}
        public static string GetString91(){return StringTable.CachedStrings[91] ?? StringTable.DecodeAndCache(91, 2340, 56);}
        public static string GetString92(){return StringTable.CachedStrings[92] ?? StringTable.DecodeAndCache(92, 2396, 84);}
        public static string GetString93(){return StringTable.CachedStrings[93] ?? StringTable.DecodeAndCache(93, 2480, 35);}
        public static string GetString94(){return StringTable.CachedStrings[94] ?? StringTable.DecodeAndCache(94, 2515, 56);}
        public static string GetString95(){return StringTable.CachedStrings[95] ?? StringTable.DecodeAndCache(95, 2571, 57);}
        public static string GetString96(){return StringTable.CachedStrings[96] ?? StringTable.DecodeAndCache(96, 2628, 72);}
        public static string GetString97(){return StringTable.CachedStrings[97] ?? StringTable.DecodeAndCache(97, 2700, 38);}
        public static string GetString98(){return StringTable.CachedStrings[98] ?? StringTable.DecodeAndCache(98, 2738, 39);}
        public static string GetString99(){return StringTable.CachedStrings[99] ?? StringTable.DecodeAndCache(99, 2777, 33);}
        public static string GetString100(){return StringTable.CachedStrings[100] ?? StringTable.DecodeAndCache(100, 2810, 46);}
        public static string GetString101(){return StringTable.CachedStrings[101] ?? StringTable.DecodeAndCache(101, 2856, 77);}
        /// <summary>
        /// The first entry over 100 bytes: 105 bytes from 2933, ending at 3037, so GetString103
        /// starts at 3038 = 2933 + 105.
        /// </summary>
        public static string GetString102(){return StringTable.CachedStrings[102] ?? StringTable.DecodeAndCache(102, 2933, 105);}
        public static string GetString103(){return StringTable.CachedStrings[103] ?? StringTable.DecodeAndCache(103, 3038, 16);}
        public static string GetString104(){return StringTable.CachedStrings[104] ?? StringTable.DecodeAndCache(104, 3054, 10);}
        public static string GetString105(){return StringTable.CachedStrings[105] ?? StringTable.DecodeAndCache(105, 3064, 14);}
        public static string GetString106(){return StringTable.CachedStrings[106] ?? StringTable.DecodeAndCache(106, 3078, 17);}
        public static string GetString107(){return StringTable.CachedStrings[107] ?? StringTable.DecodeAndCache(107, 3095, 7);}
        public static string GetString108(){return StringTable.CachedStrings[108] ?? StringTable.DecodeAndCache(108, 3102, 69);}
        public static string GetString109(){return StringTable.CachedStrings[109] ?? StringTable.DecodeAndCache(109, 3171, 6);}
        public static string GetString110(){return StringTable.CachedStrings[110] ?? StringTable.DecodeAndCache(110, 3177, 26);}
        public static string GetString111(){return StringTable.CachedStrings[111] ?? StringTable.DecodeAndCache(111, 3203, 46);}
        public static string GetString112(){return StringTable.CachedStrings[112] ?? StringTable.DecodeAndCache(112, 3249, 5);}
        /// <summary>
        /// The index argument and the array position in the ?? test must both equal the getter's
        /// number, as they do in every getter here. If they differed, this getter would decode
        /// again on every call while filling another slot. That other getter would then return this
        /// string instead of its own.
        /// </summary>
        public static string GetString113(){return StringTable.CachedStrings[113] ?? StringTable.DecodeAndCache(113, 3254, 1);}
        public static string GetString114(){return StringTable.CachedStrings[114] ?? StringTable.DecodeAndCache(114, 3255, 4);}
        public static string GetString115(){return StringTable.CachedStrings[115] ?? StringTable.DecodeAndCache(115, 3259, 4);}
        public static string GetString116(){return StringTable.CachedStrings[116] ?? StringTable.DecodeAndCache(116, 3263, 13);}
        public static string GetString117(){return StringTable.CachedStrings[117] ?? StringTable.DecodeAndCache(117, 3276, 12);}
        /// <summary>
        /// Getters can be called in any order, since each reads only its own slot and a fixed byte
        /// range. Calling GetString118 before GetString117 changes neither result.
        /// </summary>
        public static string GetString118(){return StringTable.CachedStrings[118] ?? StringTable.DecodeAndCache(118, 3288, 16);}
        public static string GetString119(){return StringTable.CachedStrings[119] ?? StringTable.DecodeAndCache(119, 3304, 15);}
        public static string GetString120(){return StringTable.CachedStrings[120] ?? StringTable.DecodeAndCache(120, 3319, 10);}
        public static string GetString121(){return StringTable.CachedStrings[121] ?? StringTable.DecodeAndCache(121, 3329, 9);}
        public static string GetString122(){return StringTable.CachedStrings[122] ?? StringTable.DecodeAndCache(122, 3338, 18);}
        public static string GetString123(){return StringTable.CachedStrings[123] ?? StringTable.DecodeAndCache(123, 3356, 19);}
        public static string GetString124(){return StringTable.CachedStrings[124] ?? StringTable.DecodeAndCache(124, 3375, 14);}
        public static string GetString125(){return StringTable.CachedStrings[125] ?? StringTable.DecodeAndCache(125, 3389, 14);}
        public static string GetString126(){return StringTable.CachedStrings[126] ?? StringTable.DecodeAndCache(126, 3403, 16);}
        public static string GetString127(){return StringTable.CachedStrings[127] ?? StringTable.DecodeAndCache(127, 3419, 20);}
        /// <summary>
        /// After the first successful call, every later call returns the same cached instance, so
        /// repeated results are reference-equal. This holds unless the slot is cleared or two
        /// threads race on the first call.
        /// </summary>
        public static string GetString128(){return StringTable.CachedStrings[128] ?? StringTable.DecodeAndCache(128, 3439, 11);}
        public static string GetString129(){return StringTable.CachedStrings[129] ?? StringTable.DecodeAndCache(129, 3450, 10);}
        public static string GetString130(){return StringTable.CachedStrings[130] ?? StringTable.DecodeAndCache(130, 3460, 12);}
        public static string GetString131(){return StringTable.CachedStrings[131] ?? StringTable.DecodeAndCache(131, 3472, 10);}
        public static string GetString132(){return StringTable.CachedStrings[132] ?? StringTable.DecodeAndCache(132, 3482, 18);}
        public static string GetString133(){return StringTable.CachedStrings[133] ?? StringTable.DecodeAndCache(133, 3500, 18);}
        public static string GetString134(){return StringTable.CachedStrings[134] ?? StringTable.DecodeAndCache(134, 3518, 13);}
        public static string GetString135(){return StringTable.CachedStrings[135] ?? StringTable.DecodeAndCache(135, 3531, 13);}
        public static string GetString136(){return StringTable.CachedStrings[136] ?? StringTable.DecodeAndCache(136, 3544, 20);}
        public static string GetString137(){return StringTable.CachedStrings[137] ?? StringTable.DecodeAndCache(137, 3564, 22);}
        public static string GetString138(){return StringTable.CachedStrings[138] ?? StringTable.DecodeAndCache(138, 3586, 5);}
        public static string GetString139(){return StringTable.CachedStrings[139] ?? StringTable.DecodeAndCache(139, 3591, 4);}
        public static string GetString140(){return StringTable.CachedStrings[140] ?? StringTable.DecodeAndCache(140, 3595, 6);}
        public static string GetString141(){return StringTable.CachedStrings[141] ?? StringTable.DecodeAndCache(141, 3601, 5);}
        public static string GetString142(){return StringTable.CachedStrings[142] ?? StringTable.DecodeAndCache(142, 3606, 6);}
        public static string GetString143(){return StringTable.CachedStrings[143] ?? StringTable.DecodeAndCache(143, 3612, 5);}
        public static string GetString144(){return StringTable.CachedStrings[144] ?? StringTable.DecodeAndCache(144, 3617, 12);}
        public static string GetString145(){return StringTable.CachedStrings[145] ?? StringTable.DecodeAndCache(145, 3629, 10);}
        public static string GetString146(){return StringTable.CachedStrings[146] ?? StringTable.DecodeAndCache(146, 3639, 9);}
        public static string GetString147(){return StringTable.CachedStrings[147] ?? StringTable.DecodeAndCache(147, 3648, 8);}
        public static string GetString148(){return StringTable.CachedStrings[148] ?? StringTable.DecodeAndCache(148, 3656, 13);}
        public static string GetString149(){return StringTable.CachedStrings[149] ?? StringTable.DecodeAndCache(149, 3669, 16);}
        /// <summary>
        /// 52 bytes from 3685 end at 3736, and GetString151 follows at 3737.
        /// </summary>
        public static string GetString150(){return StringTable.CachedStrings[150] ?? StringTable.DecodeAndCache(150, 3685, 52);}
        public static string GetString151(){return StringTable.CachedStrings[151] ?? StringTable.DecodeAndCache(151, 3737, 50);}
        public static string GetString152(){return StringTable.CachedStrings[152] ?? StringTable.DecodeAndCache(152, 3787, 15);}
        public static string GetString153(){return StringTable.CachedStrings[153] ?? StringTable.DecodeAndCache(153, 3802, 52);}
        public static string GetString154(){return StringTable.CachedStrings[154] ?? StringTable.DecodeAndCache(154, 3854, 39);}
        public static string GetString155(){return StringTable.CachedStrings[155] ?? StringTable.DecodeAndCache(155, 3893, 33);}
        public static string GetString156(){return StringTable.CachedStrings[156] ?? StringTable.DecodeAndCache(156, 3926, 32);}
        public static string GetString157(){return StringTable.CachedStrings[157] ?? StringTable.DecodeAndCache(157, 3958, 47);}
        public static string GetString158(){return StringTable.CachedStrings[158] ?? StringTable.DecodeAndCache(158, 4005, 45);}
        public static string GetString159(){return StringTable.CachedStrings[159] ?? StringTable.DecodeAndCache(159, 4050, 29);}
        public static string GetString160(){return StringTable.CachedStrings[160] ?? StringTable.DecodeAndCache(160, 4079, 30);}
        public static string GetString161(){return StringTable.CachedStrings[161] ?? StringTable.DecodeAndCache(161, 4109, 23);}
        public static string GetString162(){return StringTable.CachedStrings[162] ?? StringTable.DecodeAndCache(162, 4132, 38);}
        public static string GetString163(){return StringTable.CachedStrings[163] ?? StringTable.DecodeAndCache(163, 4170, 28);}
        public static string GetString164(){return StringTable.CachedStrings[164] ?? StringTable.DecodeAndCache(164, 4198, 33);}
        public static string GetString165(){return StringTable.CachedStrings[165] ?? StringTable.DecodeAndCache(165, 4231, 38);}
        public static string GetString166(){return StringTable.CachedStrings[166] ?? StringTable.DecodeAndCache(166, 4269, 34);}
        /// <summary>
        /// 311 bytes from 4303, the first entry over 300; GetString168 starts at 4614 (4303 + 311).
        /// The decoded string can hold fewer than 311 characters wherever multi-byte sequences
        /// occur.
        /// </summary>
        public static string GetString167(){return StringTable.CachedStrings[167] ?? StringTable.DecodeAndCache(167, 4303, 311);}
        public static string GetString168(){return StringTable.CachedStrings[168] ?? StringTable.DecodeAndCache(168, 4614, 33);}
        public static string GetString169(){return StringTable.CachedStrings[169] ?? StringTable.DecodeAndCache(169, 4647, 33);}
        /// <summary>
        /// GetString170 to GetString175 come in pairs of equal length: 22 and 22 from 4680, 12 and
        /// 12 from 4724, and 33 and 33 from 4748. The six ranges still run end to end to 4813.
        /// </summary>
        public static string GetString170(){return StringTable.CachedStrings[170] ?? StringTable.DecodeAndCache(170, 4680, 22);}
        public static string GetString171(){return StringTable.CachedStrings[171] ?? StringTable.DecodeAndCache(171, 4702, 22);}
        public static string GetString172(){return StringTable.CachedStrings[172] ?? StringTable.DecodeAndCache(172, 4724, 12);}
        public static string GetString173(){return StringTable.CachedStrings[173] ?? StringTable.DecodeAndCache(173, 4736, 12);}
        public static string GetString174(){return StringTable.CachedStrings[174] ?? StringTable.DecodeAndCache(174, 4748, 33);}
        public static string GetString175(){return StringTable.CachedStrings[175] ?? StringTable.DecodeAndCache(175, 4781, 33);}
        public static string GetString176(){return StringTable.CachedStrings[176] ?? StringTable.DecodeAndCache(176, 4814, 6);}
        /// <summary>
        /// GetString177 to GetString180 are four 5-byte entries back to back, at 4820, 4825, 4830
        /// and 4835; GetString181 follows at 4840.
        /// </summary>
        public static string GetString177(){return StringTable.CachedStrings[177] ?? StringTable.DecodeAndCache(177, 4820, 5);}
        public static string GetString178(){return StringTable.CachedStrings[178] ?? StringTable.DecodeAndCache(178, 4825, 5);}
        public static string GetString179(){return StringTable.CachedStrings[179] ?? StringTable.DecodeAndCache(179, 4830, 5);}
        public static string GetString180(){return StringTable.CachedStrings[180] ?? StringTable.DecodeAndCache(180, 4835, 5);}
        public static string GetString181(){return StringTable.CachedStrings[181] ?? StringTable.DecodeAndCache(181, 4840, 14);}
        public static string GetString182(){return StringTable.CachedStrings[182] ?? StringTable.DecodeAndCache(182, 4854, 13);}
        public static string GetString183(){return StringTable.CachedStrings[183] ?? StringTable.DecodeAndCache(183, 4867, 11);}
        public static string GetString184(){return StringTable.CachedStrings[184] ?? StringTable.DecodeAndCache(184, 4878, 10);}
        public static string GetString185(){return StringTable.CachedStrings[185] ?? StringTable.DecodeAndCache(185, 4888, 8);}
        public static string GetString186(){return StringTable.CachedStrings[186] ?? StringTable.DecodeAndCache(186, 4896, 42);}
        public static string GetString187(){return StringTable.CachedStrings[187] ?? StringTable.DecodeAndCache(187, 4938, 60);}
        public static string GetString188(){return StringTable.CachedStrings[188] ?? StringTable.DecodeAndCache(188, 4998, 97);}
        /// <summary>
        /// 128 bytes from 5095 reach byte 5222; GetString190 starts at 5223.
        /// </summary>
        public static string GetString189(){return StringTable.CachedStrings[189] ?? StringTable.DecodeAndCache(189, 5095, 128);}
        public static string GetString190(){return StringTable.CachedStrings[190] ?? StringTable.DecodeAndCache(190, 5223, 58);}
        public static string GetString191(){return StringTable.CachedStrings[191] ?? StringTable.DecodeAndCache(191, 5281, 14);}
        public static string GetString192(){return StringTable.CachedStrings[192] ?? StringTable.DecodeAndCache(192, 5295, 49);}
        public static string GetString193(){return StringTable.CachedStrings[193] ?? StringTable.DecodeAndCache(193, 5344, 8);}
        public static string GetString194(){return StringTable.CachedStrings[194] ?? StringTable.DecodeAndCache(194, 5352, 18);}
        public static string GetString195(){return StringTable.CachedStrings[195] ?? StringTable.DecodeAndCache(195, 5370, 14);}
        public static string GetString196(){return StringTable.CachedStrings[196] ?? StringTable.DecodeAndCache(196, 5384, 16);}
        public static string GetString197(){return StringTable.CachedStrings[197] ?? StringTable.DecodeAndCache(197, 5400, 16);}
        public static string GetString198(){return StringTable.CachedStrings[198] ?? StringTable.DecodeAndCache(198, 5416, 20);}
        public static string GetString199(){return StringTable.CachedStrings[199] ?? StringTable.DecodeAndCache(199, 5436, 16);}
        public static string GetString200(){return StringTable.CachedStrings[200] ?? StringTable.DecodeAndCache(200, 5452, 23);}
        public static string GetString201(){return StringTable.CachedStrings[201] ?? StringTable.DecodeAndCache(201, 5475, 35);}
        public static string GetString202(){return StringTable.CachedStrings[202] ?? StringTable.DecodeAndCache(202, 5510, 6);}
        public static string GetString203(){return StringTable.CachedStrings[203] ?? StringTable.DecodeAndCache(203, 5516, 24);}
        public static string GetString204(){return StringTable.CachedStrings[204] ?? StringTable.DecodeAndCache(204, 5540, 25);}
        public static string GetString205(){return StringTable.CachedStrings[205] ?? StringTable.DecodeAndCache(205, 5565, 4);}
        public static string GetString206(){return StringTable.CachedStrings[206] ?? StringTable.DecodeAndCache(206, 5569, 25);}
        public static string GetString207(){return StringTable.CachedStrings[207] ?? StringTable.DecodeAndCache(207, 5594, 19);}
        /// <summary>
        /// 206 bytes from 5613 end at 5818, and the chain resumes at 5819 for GetString209.
        /// </summary>
        public static string GetString208(){return StringTable.CachedStrings[208] ?? StringTable.DecodeAndCache(208, 5613, 206);}
        public static string GetString209(){return StringTable.CachedStrings[209] ?? StringTable.DecodeAndCache(209, 5819, 17);}
        public static string GetString210(){return StringTable.CachedStrings[210] ?? StringTable.DecodeAndCache(210, 5836, 13);}
        public static string GetString211(){return StringTable.CachedStrings[211] ?? StringTable.DecodeAndCache(211, 5849, 24);}
        public static string GetString212(){return StringTable.CachedStrings[212] ?? StringTable.DecodeAndCache(212, 5873, 17);}
        public static string GetString213(){return StringTable.CachedStrings[213] ?? StringTable.DecodeAndCache(213, 5890, 17);}
        public static string GetString214(){return StringTable.CachedStrings[214] ?? StringTable.DecodeAndCache(214, 5907, 26);}
        public static string GetString215(){return StringTable.CachedStrings[215] ?? StringTable.DecodeAndCache(215, 5933, 36);}
        public static string GetString216(){return StringTable.CachedStrings[216] ?? StringTable.DecodeAndCache(216, 5969, 25);}
        public static string GetString217(){return StringTable.CachedStrings[217] ?? StringTable.DecodeAndCache(217, 5994, 22);}
        public static string GetString218(){return StringTable.CachedStrings[218] ?? StringTable.DecodeAndCache(218, 6016, 52);}
        public static string GetString219(){return StringTable.CachedStrings[219] ?? StringTable.DecodeAndCache(219, 6068, 18);}
        public static string GetString220(){return StringTable.CachedStrings[220] ?? StringTable.DecodeAndCache(220, 6086, 32);}
        public static string GetString221(){return StringTable.CachedStrings[221] ?? StringTable.DecodeAndCache(221, 6118, 12);}
        public static string GetString222(){return StringTable.CachedStrings[222] ?? StringTable.DecodeAndCache(222, 6130, 37);}
        public static string GetString223(){return StringTable.CachedStrings[223] ?? StringTable.DecodeAndCache(223, 6167, 14);}
        public static string GetString224(){return StringTable.CachedStrings[224] ?? StringTable.DecodeAndCache(224, 6181, 32);}
        public static string GetString225(){return StringTable.CachedStrings[225] ?? StringTable.DecodeAndCache(225, 6213, 16);}
        /// <summary>
        /// GetString226 to GetString228 are three 22-byte entries at 6229, 6251 and 6273, which
        /// bring the offset to 6295 for the long entry after them.
        /// </summary>
        public static string GetString226(){return StringTable.CachedStrings[226] ?? StringTable.DecodeAndCache(226, 6229, 22);}
        public static string GetString227(){return StringTable.CachedStrings[227] ?? StringTable.DecodeAndCache(227, 6251, 22);}
        public static string GetString228(){return StringTable.CachedStrings[228] ?? StringTable.DecodeAndCache(228, 6273, 22);}
        /// <summary>
        /// 305 bytes from 6295; 6295 + 305 = 6600, the offset of GetString230.
        /// </summary>
        public static string GetString229(){return StringTable.CachedStrings[229] ?? StringTable.DecodeAndCache(229, 6295, 305);}
        public static string GetString230(){return StringTable.CachedStrings[230] ?? StringTable.DecodeAndCache(230, 6600, 15);}
        public static string GetString231(){return StringTable.CachedStrings[231] ?? StringTable.DecodeAndCache(231, 6615, 28);}
        public static string GetString232(){return StringTable.CachedStrings[232] ?? StringTable.DecodeAndCache(232, 6643, 23);}
        public static string GetString233(){return StringTable.CachedStrings[233] ?? StringTable.DecodeAndCache(233, 6666, 27);}
        public static string GetString234(){return StringTable.CachedStrings[234] ?? StringTable.DecodeAndCache(234, 6693, 22);}
        /// <summary>
        /// 318 bytes from 6715 bring the next offset to 7033.
        /// </summary>
        public static string GetString235(){return StringTable.CachedStrings[235] ?? StringTable.DecodeAndCache(235, 6715, 318);}
        public static string GetString236(){return StringTable.CachedStrings[236] ?? StringTable.DecodeAndCache(236, 7033, 15);}
        public static string GetString237(){return StringTable.CachedStrings[237] ?? StringTable.DecodeAndCache(237, 7048, 31);}
        public static string GetString238(){return StringTable.CachedStrings[238] ?? StringTable.DecodeAndCache(238, 7079, 26);}
        /// <summary>
        /// 309 bytes, covering 7105 to 7413.
        /// </summary>
        public static string GetString239(){return StringTable.CachedStrings[239] ?? StringTable.DecodeAndCache(239, 7105, 309);}
        public static string GetString240(){return StringTable.CachedStrings[240] ?? StringTable.DecodeAndCache(240, 7414, 14);}
        public static string GetString241(){return StringTable.CachedStrings[241] ?? StringTable.DecodeAndCache(241, 7428, 15);}
        public static string GetString242(){return StringTable.CachedStrings[242] ?? StringTable.DecodeAndCache(242, 7443, 32);}
        public static string GetString243(){return StringTable.CachedStrings[243] ?? StringTable.DecodeAndCache(243, 7475, 35);}
        public static string GetString244(){return StringTable.CachedStrings[244] ?? StringTable.DecodeAndCache(244, 7510, 34);}
        public static string GetString245(){return StringTable.CachedStrings[245] ?? StringTable.DecodeAndCache(245, 7544, 47);}
        public static string GetString246(){return StringTable.CachedStrings[246] ?? StringTable.DecodeAndCache(246, 7591, 47);}
        /// <summary>
        /// 102 bytes from 7638 to 7739.
        /// </summary>
        public static string GetString247(){return StringTable.CachedStrings[247] ?? StringTable.DecodeAndCache(247, 7638, 102);}
        public static string GetString248(){return StringTable.CachedStrings[248] ?? StringTable.DecodeAndCache(248, 7740, 15);}
        public static string GetString249(){return StringTable.CachedStrings[249] ?? StringTable.DecodeAndCache(249, 7755, 31);}
        public static string GetString250(){return StringTable.CachedStrings[250] ?? StringTable.DecodeAndCache(250, 7786, 35);}
        public static string GetString251(){return StringTable.CachedStrings[251] ?? StringTable.DecodeAndCache(251, 7821, 38);}
        public static string GetString252(){return StringTable.CachedStrings[252] ?? StringTable.DecodeAndCache(252, 7859, 32);}
        public static string GetString253(){return StringTable.CachedStrings[253] ?? StringTable.DecodeAndCache(253, 7891, 35);}
        public static string GetString254(){return StringTable.CachedStrings[254] ?? StringTable.DecodeAndCache(254, 7926, 33);}
        /// <summary>
        /// 269 bytes from 7959; GetString256 starts at 8228.
        /// </summary>
        public static string GetString255(){return StringTable.CachedStrings[255] ?? StringTable.DecodeAndCache(255, 7959, 269);}
        public static string GetString256(){return StringTable.CachedStrings[256] ?? StringTable.DecodeAndCache(256, 8228, 8);}
        public static string GetString257(){return StringTable.CachedStrings[257] ?? StringTable.DecodeAndCache(257, 8236, 14);}
        public static string GetString258(){return StringTable.CachedStrings[258] ?? StringTable.DecodeAndCache(258, 8250, 23);}
        public static string GetString259(){return StringTable.CachedStrings[259] ?? StringTable.DecodeAndCache(259, 8273, 23);}
        public static string GetString260(){return StringTable.CachedStrings[260] ?? StringTable.DecodeAndCache(260, 8296, 24);}
        public static string GetString261(){return StringTable.CachedStrings[261] ?? StringTable.DecodeAndCache(261, 8320, 34);}
        /// <summary>
        /// 262 bytes from 8354; 8354 + 262 = 8616.
        /// </summary>
        public static string GetString262(){return StringTable.CachedStrings[262] ?? StringTable.DecodeAndCache(262, 8354, 262);}
        public static string GetString263(){return StringTable.CachedStrings[263] ?? StringTable.DecodeAndCache(263, 8616, 21);}
        public static string GetString264(){return StringTable.CachedStrings[264] ?? StringTable.DecodeAndCache(264, 8637, 26);}
        public static string GetString265(){return StringTable.CachedStrings[265] ?? StringTable.DecodeAndCache(265, 8663, 28);}
        public static string GetString266(){return StringTable.CachedStrings[266] ?? StringTable.DecodeAndCache(266, 8691, 32);}
        public static string GetString267(){return StringTable.CachedStrings[267] ?? StringTable.DecodeAndCache(267, 8723, 29);}
        public static string GetString268(){return StringTable.CachedStrings[268] ?? StringTable.DecodeAndCache(268, 8752, 28);}
        public static string GetString269(){return StringTable.CachedStrings[269] ?? StringTable.DecodeAndCache(269, 8780, 31);}
        public static string GetString270(){return StringTable.CachedStrings[270] ?? StringTable.DecodeAndCache(270, 8811, 72);}
        public static string GetString271(){return StringTable.CachedStrings[271] ?? StringTable.DecodeAndCache(271, 8883, 23);}
        public static string GetString272(){return StringTable.CachedStrings[272] ?? StringTable.DecodeAndCache(272, 8906, 18);}
        public static string GetString273(){return StringTable.CachedStrings[273] ?? StringTable.DecodeAndCache(273, 8924, 34);}
        public static string GetString274(){return StringTable.CachedStrings[274] ?? StringTable.DecodeAndCache(274, 8958, 32);}
        public static string GetString275(){return StringTable.CachedStrings[275] ?? StringTable.DecodeAndCache(275, 8990, 24);}
        public static string GetString276(){return StringTable.CachedStrings[276] ?? StringTable.DecodeAndCache(276, 9014, 27);}
        public static string GetString277(){return StringTable.CachedStrings[277] ?? StringTable.DecodeAndCache(277, 9041, 29);}
        /// <summary>
        /// 299 bytes from 9070, with the next entry at 9369.
        /// </summary>
        public static string GetString278(){return StringTable.CachedStrings[278] ?? StringTable.DecodeAndCache(278, 9070, 299);}
        public static string GetString279(){return StringTable.CachedStrings[279] ?? StringTable.DecodeAndCache(279, 9369, 12);}
        public static string GetString280(){return StringTable.CachedStrings[280] ?? StringTable.DecodeAndCache(280, 9381, 35);}
        public static string GetString281(){return StringTable.CachedStrings[281] ?? StringTable.DecodeAndCache(281, 9416, 11);}
        public static string GetString282(){return StringTable.CachedStrings[282] ?? StringTable.DecodeAndCache(282, 9427, 28);}
        public static string GetString283(){return StringTable.CachedStrings[283] ?? StringTable.DecodeAndCache(283, 9455, 12);}
        public static string GetString284(){return StringTable.CachedStrings[284] ?? StringTable.DecodeAndCache(284, 9467, 35);}
        /// <summary>
        /// Three 30-byte entries in a row at 9502, 9532 and 9562, ending at 9591.
        /// </summary>
        public static string GetString285(){return StringTable.CachedStrings[285] ?? StringTable.DecodeAndCache(285, 9502, 30);}
        public static string GetString286(){return StringTable.CachedStrings[286] ?? StringTable.DecodeAndCache(286, 9532, 30);}
        public static string GetString287(){return StringTable.CachedStrings[287] ?? StringTable.DecodeAndCache(287, 9562, 30);}
        public static string GetString288(){return StringTable.CachedStrings[288] ?? StringTable.DecodeAndCache(288, 9592, 35);}
        public static string GetString289(){return StringTable.CachedStrings[289] ?? StringTable.DecodeAndCache(289, 9627, 11);}
        public static string GetString290(){return StringTable.CachedStrings[290] ?? StringTable.DecodeAndCache(290, 9638, 28);}
        public static string GetString291(){return StringTable.CachedStrings[291] ?? StringTable.DecodeAndCache(291, 9666, 12);}
        public static string GetString292(){return StringTable.CachedStrings[292] ?? StringTable.DecodeAndCache(292, 9678, 35);}
        /// <summary>
        /// 285 bytes from 9713 to 9997.
        /// </summary>
        public static string GetString293(){return StringTable.CachedStrings[293] ?? StringTable.DecodeAndCache(293, 9713, 285);}
        public static string GetString294(){return StringTable.CachedStrings[294] ?? StringTable.DecodeAndCache(294, 9998, 20);}
        /// <summary>
        /// GetString295 to GetString298 alternate 16 and 41 bytes: 10018, 10034, 10075 and 10091,
        /// ending at 10131.
        /// </summary>
        public static string GetString295(){return StringTable.CachedStrings[295] ?? StringTable.DecodeAndCache(295, 10018, 16);}
        public static string GetString296(){return StringTable.CachedStrings[296] ?? StringTable.DecodeAndCache(296, 10034, 41);}
        public static string GetString297(){return StringTable.CachedStrings[297] ?? StringTable.DecodeAndCache(297, 10075, 16);}
        public static string GetString298(){return StringTable.CachedStrings[298] ?? StringTable.DecodeAndCache(298, 10091, 41);}
        /// <summary>
        /// 141 bytes from 10132; the next entry is at 10273.
        /// </summary>
        public static string GetString299(){return StringTable.CachedStrings[299] ?? StringTable.DecodeAndCache(299, 10132, 141);}
        public static string GetString300(){return StringTable.CachedStrings[300] ?? StringTable.DecodeAndCache(300, 10273, 12);}
        public static string GetString301(){return StringTable.CachedStrings[301] ?? StringTable.DecodeAndCache(301, 10285, 53);}
        public static string GetString302(){return StringTable.CachedStrings[302] ?? StringTable.DecodeAndCache(302, 10338, 48);}
        public static string GetString303(){return StringTable.CachedStrings[303] ?? StringTable.DecodeAndCache(303, 10386, 50);}
        public static string GetString304(){return StringTable.CachedStrings[304] ?? StringTable.DecodeAndCache(304, 10436, 39);}
        public static string GetString305(){return StringTable.CachedStrings[305] ?? StringTable.DecodeAndCache(305, 10475, 53);}
        public static string GetString306(){return StringTable.CachedStrings[306] ?? StringTable.DecodeAndCache(306, 10528, 39);}
        /// <summary>
        /// 299 bytes again, this time from 10567 to 10865. It has the same length as GetString278
        /// but an entirely separate range.
        /// </summary>
        public static string GetString307(){return StringTable.CachedStrings[307] ?? StringTable.DecodeAndCache(307, 10567, 299);}
        public static string GetString308(){return StringTable.CachedStrings[308] ?? StringTable.DecodeAndCache(308, 10866, 7);}
        public static string GetString309(){return StringTable.CachedStrings[309] ?? StringTable.DecodeAndCache(309, 10873, 23);}
        public static string GetString310(){return StringTable.CachedStrings[310] ?? StringTable.DecodeAndCache(310, 10896, 4);}
        public static string GetString311(){return StringTable.CachedStrings[311] ?? StringTable.DecodeAndCache(311, 10900, 10);}
        public static string GetString312(){return StringTable.CachedStrings[312] ?? StringTable.DecodeAndCache(312, 10910, 6);}
        public static string GetString313(){return StringTable.CachedStrings[313] ?? StringTable.DecodeAndCache(313, 10916, 6);}
        /// <summary>
        /// The longest slice in the table: 454 bytes from 10922, so GetString315 starts at 11376.
        /// As with any entry, the decoded string is shorter than 454 characters if some of its
        /// characters are multi-byte.
        /// </summary>
        public static string GetString314(){return StringTable.CachedStrings[314] ?? StringTable.DecodeAndCache(314, 10922, 454);}
        public static string GetString315(){return StringTable.CachedStrings[315] ?? StringTable.DecodeAndCache(315, 11376, 13);}
        public static string GetString316(){return StringTable.CachedStrings[316] ?? StringTable.DecodeAndCache(316, 11389, 7);}
        public static string GetString317(){return StringTable.CachedStrings[317] ?? StringTable.DecodeAndCache(317, 11396, 17);}
        public static string GetString318(){return StringTable.CachedStrings[318] ?? StringTable.DecodeAndCache(318, 11413, 6);}
        public static string GetString319(){return StringTable.CachedStrings[319] ?? StringTable.DecodeAndCache(319, 11419, 11);}
        public static string GetString320(){return StringTable.CachedStrings[320] ?? StringTable.DecodeAndCache(320, 11430, 22);}
        /// <summary>
        /// 54 bytes from 11452 to 11505; GetString322 follows at 11506.
        /// </summary>
        public static string GetString321(){return StringTable.CachedStrings[321] ?? StringTable.DecodeAndCache(321, 11452, 54);}
        public static string GetString322(){return StringTable.CachedStrings[322] ?? StringTable.DecodeAndCache(322, 11506, 28);}
        public static string GetString323(){return StringTable.CachedStrings[323] ?? StringTable.DecodeAndCache(323, 11534, 18);}
        public static string GetString324(){return StringTable.CachedStrings[324] ?? StringTable.DecodeAndCache(324, 11552, 22);}
        public static string GetString325(){return StringTable.CachedStrings[325] ?? StringTable.DecodeAndCache(325, 11574, 38);}
        public static string GetString326(){return StringTable.CachedStrings[326] ?? StringTable.DecodeAndCache(326, 11612, 15);}
        public static string GetString327(){return StringTable.CachedStrings[327] ?? StringTable.DecodeAndCache(327, 11627, 8);}
        /// <summary>
        /// Two bytes at 11635 and 11636, followed by 64 bytes from 11637.
        /// </summary>
        public static string GetString328(){return StringTable.CachedStrings[328] ?? StringTable.DecodeAndCache(328, 11635, 2);}
        public static string GetString329(){return StringTable.CachedStrings[329] ?? StringTable.DecodeAndCache(329, 11637, 64);}
        /// <summary>
        /// 90 bytes from 11701 to 11790.
        /// </summary>
        public static string GetString330(){return StringTable.CachedStrings[330] ?? StringTable.DecodeAndCache(330, 11701, 90);}
        public static string GetString331(){return StringTable.CachedStrings[331] ?? StringTable.DecodeAndCache(331, 11791, 7);}
        public static string GetString332(){return StringTable.CachedStrings[332] ?? StringTable.DecodeAndCache(332, 11798, 9);}
        public static string GetString333(){return StringTable.CachedStrings[333] ?? StringTable.DecodeAndCache(333, 11807, 27);}
        public static string GetString334(){return StringTable.CachedStrings[334] ?? StringTable.DecodeAndCache(334, 11834, 11);}
        public static string GetString335(){return StringTable.CachedStrings[335] ?? StringTable.DecodeAndCache(335, 11845, 4);}
        public static string GetString336(){return StringTable.CachedStrings[336] ?? StringTable.DecodeAndCache(336, 11849, 52);}
        public static string GetString337(){return StringTable.CachedStrings[337] ?? StringTable.DecodeAndCache(337, 11901, 32);}
        public static string GetString338(){return StringTable.CachedStrings[338] ?? StringTable.DecodeAndCache(338, 11933, 59);}
        public static string GetString339(){return StringTable.CachedStrings[339] ?? StringTable.DecodeAndCache(339, 11992, 38);}
        public static string GetString340(){return StringTable.CachedStrings[340] ?? StringTable.DecodeAndCache(340, 12030, 56);}
        public static string GetString341(){return StringTable.CachedStrings[341] ?? StringTable.DecodeAndCache(341, 12086, 53);}
        public static string GetString342(){return StringTable.CachedStrings[342] ?? StringTable.DecodeAndCache(342, 12139, 43);}
        public static string GetString343(){return StringTable.CachedStrings[343] ?? StringTable.DecodeAndCache(343, 12182, 60);}
        public static string GetString344(){return StringTable.CachedStrings[344] ?? StringTable.DecodeAndCache(344, 12242, 27);}
        public static string GetString345(){return StringTable.CachedStrings[345] ?? StringTable.DecodeAndCache(345, 12269, 21);}
        /// <summary>
        /// Short entries of 4 and 3 bytes at 12290 and 12294 bring the offset to 12297.
        /// </summary>
        public static string GetString346(){return StringTable.CachedStrings[346] ?? StringTable.DecodeAndCache(346, 12290, 4);}
        public static string GetString347(){return StringTable.CachedStrings[347] ?? StringTable.DecodeAndCache(347, 12294, 3);}
        /// <summary>
        /// 80 bytes from 12297 to 12376, then GetString349 takes 92 bytes from 12377 to 12468.
        /// </summary>
        public static string GetString348(){return StringTable.CachedStrings[348] ?? StringTable.DecodeAndCache(348, 12297, 80);}
        public static string GetString349(){return StringTable.CachedStrings[349] ?? StringTable.DecodeAndCache(349, 12377, 92);}
        public static string GetString350(){return StringTable.CachedStrings[350] ?? StringTable.DecodeAndCache(350, 12469, 3);}
        public static string GetString351(){return StringTable.CachedStrings[351] ?? StringTable.DecodeAndCache(351, 12472, 30);}
        /// <summary>
        /// 312 bytes from 12502 to 12813.
        /// </summary>
        public static string GetString352(){return StringTable.CachedStrings[352] ?? StringTable.DecodeAndCache(352, 12502, 312);}
        /// <summary>
        /// The last entry: 26 bytes from 12814 end at byte 12839, which is why EncodedData must be
        /// at least 12840 bytes long. A new string would go at offset 12840 with index 354. That
        /// also requires CachedStrings to hold 355 slots and EncodedData to grow by the new byte
        /// count.
        /// </summary>
        public static string GetString353(){return StringTable.CachedStrings[353] ?? StringTable.DecodeAndCache(353, 12814, 26);}
    }
}
