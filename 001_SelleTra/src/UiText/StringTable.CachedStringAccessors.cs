/*
 * Lazily supplies string entries 354 through 707, one static getter per entry. Each getter returns
 * its CachedStrings slot when that slot is non-null. Otherwise it calls DecodeAndCache with three
 * values: the same index, a start offset and a length. Across all getters here, each offset equals
 * the previous getter's offset plus its length, so the entries tile one gap-free span from 12840
 * up to 28460 (15620 units) in index order. The index argument matches the array subscript in
 * every getter.
 */
namespace UiText;

internal partial class StringTable
{
    /// <summary>
    /// The ?? operator evaluates DecodeAndCache only when CachedStrings[354] is null, so a filled
    /// slot comes back without any decoding work. CachedStrings must have at least 708 elements,
    /// because 707 is the highest subscript used here; a shorter array makes these getters throw
    /// IndexOutOfRangeException.
    /// </summary>
    public static string GetCachedString354()
    {
        // Entry 354 takes offset 12840 with length 3, so its range ends at 12843, exactly where
        // entry 355 begins. This is the lowest offset in this part of the class.
        return CachedStrings[354] ?? DecodeAndCache(354, 12840, 3);
    }

    /// <summary>
    /// The getters carry no parameters and no state of their own. Everything varies through the
    /// three literals in the fallback call, so editing one getter cannot affect another unless the
    /// offset chain is disturbed.
    /// </summary>
    public static string GetCachedString355()
    {
        // 12840 + 3 from entry 354 gives this start of 12843, and 12843 + 18 gives 12861 for entry
        // 356. A wrong length here would make neighbouring ranges overlap or leave a hole.
        return CachedStrings[355] ?? DecodeAndCache(355, 12843, 18);
    }

    public static string GetCachedString356()
    {
        // With length 250, entry 356 is one of the larger entries: 12861 + 250 = 13111, the start
        // used by entry 357.
        return CachedStrings[356] ?? DecodeAndCache(356, 12861, 250);
    }

    public static string GetCachedString357()
    {
        // 13111 + 232 = 13343, where entry 358 starts. Long and short entries sit side by side,
        // and only their lengths differ, so the offset arithmetic works the same either way.
        return CachedStrings[357] ?? DecodeAndCache(357, 13111, 232);
    }

    public static string GetCachedString358()
    {
        return CachedStrings[358] ?? DecodeAndCache(358, 13343, 55);
    }

    public static string GetCachedString359()
    {
        return CachedStrings[359] ?? DecodeAndCache(359, 13398, 20);
    }

    /// <summary>
    /// Entries 360 and 361 have the same length of 11. Their starts, 13418 and 13429, still differ
    /// by exactly that length, and 13429 + 11 = 13440 for entry 362.
    /// </summary>
    public static string GetCachedString360()
    {
        return CachedStrings[360] ?? DecodeAndCache(360, 13418, 11);
    }

    public static string GetCachedString361()
    {
        return CachedStrings[361] ?? DecodeAndCache(361, 13429, 11);
    }

    public static string GetCachedString362()
    {
        return CachedStrings[362] ?? DecodeAndCache(362, 13440, 64);
    }

    public static string GetCachedString363()
    {
        return CachedStrings[363] ?? DecodeAndCache(363, 13504, 86);
    }

    public static string GetCachedString364()
    {
        return CachedStrings[364] ?? DecodeAndCache(364, 13590, 31);
    }

    public static string GetCachedString365()
    {
        return CachedStrings[365] ?? DecodeAndCache(365, 13621, 55);
    }

    public static string GetCachedString366()
    {
        return CachedStrings[366] ?? DecodeAndCache(366, 13676, 60);
    }

    public static string GetCachedString367()
    {
        return CachedStrings[367] ?? DecodeAndCache(367, 13736, 50);
    }

    public static string GetCachedString368()
    {
        return CachedStrings[368] ?? DecodeAndCache(368, 13786, 48);
    }

    public static string GetCachedString369()
    {
        return CachedStrings[369] ?? DecodeAndCache(369, 13834, 28);
    }

    public static string GetCachedString370()
    {
        return CachedStrings[370] ?? DecodeAndCache(370, 13862, 32);
    }

    public static string GetCachedString371()
    {
        return CachedStrings[371] ?? DecodeAndCache(371, 13894, 15);
    }

    public static string GetCachedString372()
    {
        // Entry 372 is two units long. 13909 + 2 = 13911 is the next start, which shows the chain
        // is kept even for the shortest ranges.
        return CachedStrings[372] ?? DecodeAndCache(372, 13909, 2);
    }

    public static string GetCachedString373()
    {
        return CachedStrings[373] ?? DecodeAndCache(373, 13911, 15);
    }

    /// <summary>
    /// The first argument must stay equal to the subscript on the left of ??. If the two differ,
    /// this getter checks one slot while DecodeAndCache receives another index.
    /// </summary>
    public static string GetCachedString374()
    {
        return CachedStrings[374] ?? DecodeAndCache(374, 13926, 20);
    }

    public static string GetCachedString375()
    {
        return CachedStrings[375] ?? DecodeAndCache(375, 13946, 5);
    }

    public static string GetCachedString376()
    {
        return CachedStrings[376] ?? DecodeAndCache(376, 13951, 8);
    }

    public static string GetCachedString377()
    {
        return CachedStrings[377] ?? DecodeAndCache(377, 13959, 6);
    }

    public static string GetCachedString378()
    {
        return CachedStrings[378] ?? DecodeAndCache(378, 13965, 8);
    }

    public static string GetCachedString379()
    {
        return CachedStrings[379] ?? DecodeAndCache(379, 13973, 16);
    }

    public static string GetCachedString380()
    {
        // Entry 380 runs from 13989 for 76 units and ends at 14065, the start of entry 381.
        return CachedStrings[380] ?? DecodeAndCache(380, 13989, 76);
    }

    public static string GetCachedString381()
    {
        return CachedStrings[381] ?? DecodeAndCache(381, 14065, 24);
    }

    public static string GetCachedString382()
    {
        return CachedStrings[382] ?? DecodeAndCache(382, 14089, 31);
    }

    public static string GetCachedString383()
    {
        // A length of 3 at 14120 ends at 14123. That value appears verbatim as entry 384's offset,
        // so inserting an entry between them would require shifting every later start.
        return CachedStrings[383] ?? DecodeAndCache(383, 14120, 3);
    }

    public static string GetCachedString384()
    {
        return CachedStrings[384] ?? DecodeAndCache(384, 14123, 25);
    }

    public static string GetCachedString385()
    {
        return CachedStrings[385] ?? DecodeAndCache(385, 14148, 28);
    }

    public static string GetCachedString386()
    {
        return CachedStrings[386] ?? DecodeAndCache(386, 14176, 25);
    }

    public static string GetCachedString387()
    {
        return CachedStrings[387] ?? DecodeAndCache(387, 14201, 27);
    }

    public static string GetCachedString388()
    {
        // 14228 + 78 = 14306, matching entry 389's offset.
        return CachedStrings[388] ?? DecodeAndCache(388, 14228, 78);
    }

    public static string GetCachedString389()
    {
        return CachedStrings[389] ?? DecodeAndCache(389, 14306, 51);
    }

    public static string GetCachedString390()
    {
        return CachedStrings[390] ?? DecodeAndCache(390, 14357, 62);
    }

    public static string GetCachedString391()
    {
        return CachedStrings[391] ?? DecodeAndCache(391, 14419, 48);
    }

    public static string GetCachedString392()
    {
        return CachedStrings[392] ?? DecodeAndCache(392, 14467, 65);
    }

    public static string GetCachedString393()
    {
        return CachedStrings[393] ?? DecodeAndCache(393, 14532, 48);
    }

    public static string GetCachedString394()
    {
        // Entry 394 covers 14580 to 14620, which is 40 units, and entry 395 picks up at 14620.
        return CachedStrings[394] ?? DecodeAndCache(394, 14580, 40);
    }

    public static string GetCachedString395()
    {
        return CachedStrings[395] ?? DecodeAndCache(395, 14620, 54);
    }

    public static string GetCachedString396()
    {
        return CachedStrings[396] ?? DecodeAndCache(396, 14674, 59);
    }

    public static string GetCachedString397()
    {
        return CachedStrings[397] ?? DecodeAndCache(397, 14733, 20);
    }

    public static string GetCachedString398()
    {
        return CachedStrings[398] ?? DecodeAndCache(398, 14753, 39);
    }

    public static string GetCachedString399()
    {
        // At 216 units, entry 399 spans 14792 to 15008. Its neighbour entry 400 is only 7 long,
        // and the offsets do not change pattern with size.
        return CachedStrings[399] ?? DecodeAndCache(399, 14792, 216);
    }

    public static string GetCachedString400()
    {
        return CachedStrings[400] ?? DecodeAndCache(400, 15008, 7);
    }

    public static string GetCachedString401()
    {
        // 15015 is 15008 + 7 from entry 400. Entry 401 then adds 25, reaching 15040.
        return CachedStrings[401] ?? DecodeAndCache(401, 15015, 25);
    }

    public static string GetCachedString402()
    {
        return CachedStrings[402] ?? DecodeAndCache(402, 15040, 28);
    }

    public static string GetCachedString403()
    {
        return CachedStrings[403] ?? DecodeAndCache(403, 15068, 12);
    }

    public static string GetCachedString404()
    {
        return CachedStrings[404] ?? DecodeAndCache(404, 15080, 26);
    }

    public static string GetCachedString405()
    {
        return CachedStrings[405] ?? DecodeAndCache(405, 15106, 31);
    }

    public static string GetCachedString406()
    {
        return CachedStrings[406] ?? DecodeAndCache(406, 15137, 13);
    }

    public static string GetCachedString407()
    {
        return CachedStrings[407] ?? DecodeAndCache(407, 15150, 26);
    }

    public static string GetCachedString408()
    {
        // Entry 408 is 412 units long, so 15176 + 412 = 15588. Entry 409 starts there and adds 196
        // to reach 15784.
        return CachedStrings[408] ?? DecodeAndCache(408, 15176, 412);
    }

    public static string GetCachedString409()
    {
        return CachedStrings[409] ?? DecodeAndCache(409, 15588, 196);
    }

    public static string GetCachedString410()
    {
        return CachedStrings[410] ?? DecodeAndCache(410, 15784, 12);
    }

    public static string GetCachedString411()
    {
        return CachedStrings[411] ?? DecodeAndCache(411, 15796, 15);
    }

    public static string GetCachedString412()
    {
        return CachedStrings[412] ?? DecodeAndCache(412, 15811, 35);
    }

    /// <summary>
    /// Getters need not be called in index order. Calling 413 before 354 only decides which slot is
    /// tried first, because each call depends solely on its own literals.
    /// </summary>
    public static string GetCachedString413()
    {
        return CachedStrings[413] ?? DecodeAndCache(413, 15846, 34);
    }

    public static string GetCachedString414()
    {
        // Entry 414 (291 units) and entry 415 (456 units) sit next to each other: 15880 + 291 =
        // 16171, and 16171 + 456 = 16627 for entry 416.
        return CachedStrings[414] ?? DecodeAndCache(414, 15880, 291);
    }

    public static string GetCachedString415()
    {
        return CachedStrings[415] ?? DecodeAndCache(415, 16171, 456);
    }

    public static string GetCachedString416()
    {
        return CachedStrings[416] ?? DecodeAndCache(416, 16627, 51);
    }

    public static string GetCachedString417()
    {
        return CachedStrings[417] ?? DecodeAndCache(417, 16678, 48);
    }

    public static string GetCachedString418()
    {
        // 16726 + 340 = 17066, which is entry 419's start. Entry 419 is only 6 long.
        return CachedStrings[418] ?? DecodeAndCache(418, 16726, 340);
    }

    public static string GetCachedString419()
    {
        return CachedStrings[419] ?? DecodeAndCache(419, 17066, 6);
    }

    public static string GetCachedString420()
    {
        return CachedStrings[420] ?? DecodeAndCache(420, 17072, 8);
    }

    public static string GetCachedString421()
    {
        return CachedStrings[421] ?? DecodeAndCache(421, 17080, 65);
    }

    public static string GetCachedString422()
    {
        return CachedStrings[422] ?? DecodeAndCache(422, 17145, 50);
    }

    public static string GetCachedString423()
    {
        return CachedStrings[423] ?? DecodeAndCache(423, 17195, 67);
    }

    public static string GetCachedString424()
    {
        return CachedStrings[424] ?? DecodeAndCache(424, 17262, 35);
    }

    public static string GetCachedString425()
    {
        // Entry 425 covers 402 units, from 17297 to 17699.
        return CachedStrings[425] ?? DecodeAndCache(425, 17297, 402);
    }

    public static string GetCachedString426()
    {
        return CachedStrings[426] ?? DecodeAndCache(426, 17699, 18);
    }

    public static string GetCachedString427()
    {
        // Entries 427 and 428 are 5 and 6 long: 17717 + 5 = 17722 and 17722 + 6 = 17728.
        return CachedStrings[427] ?? DecodeAndCache(427, 17717, 5);
    }

    public static string GetCachedString428()
    {
        return CachedStrings[428] ?? DecodeAndCache(428, 17722, 6);
    }

    public static string GetCachedString429()
    {
        return CachedStrings[429] ?? DecodeAndCache(429, 17728, 47);
    }

    public static string GetCachedString430()
    {
        // Entries 430 and 431 are both 68 long. 17775 + 68 = 17843 and 17843 + 68 = 17911, so
        // equal lengths give evenly spaced starts.
        return CachedStrings[430] ?? DecodeAndCache(430, 17775, 68);
    }

    public static string GetCachedString431()
    {
        return CachedStrings[431] ?? DecodeAndCache(431, 17843, 68);
    }

    public static string GetCachedString432()
    {
        return CachedStrings[432] ?? DecodeAndCache(432, 17911, 27);
    }

    public static string GetCachedString433()
    {
        return CachedStrings[433] ?? DecodeAndCache(433, 17938, 83);
    }

    public static string GetCachedString434()
    {
        return CachedStrings[434] ?? DecodeAndCache(434, 18021, 27);
    }

    public static string GetCachedString435()
    {
        return CachedStrings[435] ?? DecodeAndCache(435, 18048, 51);
    }

    public static string GetCachedString436()
    {
        // 18099 + 166 = 18265, which is entry 437's offset.
        return CachedStrings[436] ?? DecodeAndCache(436, 18099, 166);
    }

    public static string GetCachedString437()
    {
        return CachedStrings[437] ?? DecodeAndCache(437, 18265, 61);
    }

    public static string GetCachedString438()
    {
        return CachedStrings[438] ?? DecodeAndCache(438, 18326, 37);
    }

    public static string GetCachedString439()
    {
        return CachedStrings[439] ?? DecodeAndCache(439, 18363, 84);
    }

    public static string GetCachedString440()
    {
        return CachedStrings[440] ?? DecodeAndCache(440, 18447, 61);
    }

    public static string GetCachedString441()
    {
        return CachedStrings[441] ?? DecodeAndCache(441, 18508, 93);
    }

    public static string GetCachedString442()
    {
        // Entry 442 has length 100 and ends at 18701, matching entry 443's start.
        return CachedStrings[442] ?? DecodeAndCache(442, 18601, 100);
    }

    public static string GetCachedString443()
    {
        return CachedStrings[443] ?? DecodeAndCache(443, 18701, 67);
    }

    public static string GetCachedString444()
    {
        return CachedStrings[444] ?? DecodeAndCache(444, 18768, 71);
    }

    public static string GetCachedString445()
    {
        return CachedStrings[445] ?? DecodeAndCache(445, 18839, 43);
    }

    public static string GetCachedString446()
    {
        return CachedStrings[446] ?? DecodeAndCache(446, 18882, 29);
    }

    public static string GetCachedString447()
    {
        // Entry 447 is a single unit at 18911. The next start, 18912, is only one higher.
        return CachedStrings[447] ?? DecodeAndCache(447, 18911, 1);
    }

    public static string GetCachedString448()
    {
        return CachedStrings[448] ?? DecodeAndCache(448, 18912, 41);
    }

    public static string GetCachedString449()
    {
        return CachedStrings[449] ?? DecodeAndCache(449, 18953, 20);
    }

    public static string GetCachedString450()
    {
        return CachedStrings[450] ?? DecodeAndCache(450, 18973, 44);
    }

    public static string GetCachedString451()
    {
        return CachedStrings[451] ?? DecodeAndCache(451, 19017, 21);
    }

    public static string GetCachedString452()
    {
        return CachedStrings[452] ?? DecodeAndCache(452, 19038, 23);
    }

    public static string GetCachedString453()
    {
        // 19061 + 146 = 19207, where entry 454 begins.
        return CachedStrings[453] ?? DecodeAndCache(453, 19061, 146);
    }

    public static string GetCachedString454()
    {
        return CachedStrings[454] ?? DecodeAndCache(454, 19207, 19);
    }

    public static string GetCachedString455()
    {
        return CachedStrings[455] ?? DecodeAndCache(455, 19226, 53);
    }

    public static string GetCachedString456()
    {
        return CachedStrings[456] ?? DecodeAndCache(456, 19279, 52);
    }

    public static string GetCachedString457()
    {
        return CachedStrings[457] ?? DecodeAndCache(457, 19331, 18);
    }

    public static string GetCachedString458()
    {
        return CachedStrings[458] ?? DecodeAndCache(458, 19349, 6);
    }

    public static string GetCachedString459()
    {
        // Entry 459 spans 92 units, from 19355 to 19447.
        return CachedStrings[459] ?? DecodeAndCache(459, 19355, 92);
    }

    public static string GetCachedString460()
    {
        return CachedStrings[460] ?? DecodeAndCache(460, 19447, 61);
    }

    public static string GetCachedString461()
    {
        return CachedStrings[461] ?? DecodeAndCache(461, 19508, 48);
    }

    public static string GetCachedString462()
    {
        return CachedStrings[462] ?? DecodeAndCache(462, 19556, 50);
    }

    public static string GetCachedString463()
    {
        return CachedStrings[463] ?? DecodeAndCache(463, 19606, 23);
    }

    public static string GetCachedString464()
    {
        return CachedStrings[464] ?? DecodeAndCache(464, 19629, 21);
    }

    public static string GetCachedString465()
    {
        // 19650 + 94 = 19744 for entry 466. In every getter here the length is at least 1, so no
        // two getters share an offset.
        return CachedStrings[465] ?? DecodeAndCache(465, 19650, 94);
    }

    public static string GetCachedString466()
    {
        return CachedStrings[466] ?? DecodeAndCache(466, 19744, 20);
    }

    public static string GetCachedString467()
    {
        return CachedStrings[467] ?? DecodeAndCache(467, 19764, 17);
    }

    public static string GetCachedString468()
    {
        return CachedStrings[468] ?? DecodeAndCache(468, 19781, 13);
    }

    public static string GetCachedString469()
    {
        return CachedStrings[469] ?? DecodeAndCache(469, 19794, 10);
    }

    public static string GetCachedString470()
    {
        // Entries 468 through 471 all fall between 10 and 14 in length, advancing the start from
        // 19781 to 19831.
        return CachedStrings[470] ?? DecodeAndCache(470, 19804, 14);
    }

    public static string GetCachedString471()
    {
        return CachedStrings[471] ?? DecodeAndCache(471, 19818, 13);
    }

    public static string GetCachedString472()
    {
        return CachedStrings[472] ?? DecodeAndCache(472, 19831, 6);
    }

    public static string GetCachedString473()
    {
        return CachedStrings[473] ?? DecodeAndCache(473, 19837, 11);
    }

    public static string GetCachedString474()
    {
        return CachedStrings[474] ?? DecodeAndCache(474, 19848, 70);
    }

    public static string GetCachedString475()
    {
        // 19918 + 49 = 19967, which is entry 476's offset.
        return CachedStrings[475] ?? DecodeAndCache(475, 19918, 49);
    }

    public static string GetCachedString476()
    {
        return CachedStrings[476] ?? DecodeAndCache(476, 19967, 45);
    }

    public static string GetCachedString477()
    {
        return CachedStrings[477] ?? DecodeAndCache(477, 20012, 20);
    }

    public static string GetCachedString478()
    {
        return CachedStrings[478] ?? DecodeAndCache(478, 20032, 56);
    }

    public static string GetCachedString479()
    {
        return CachedStrings[479] ?? DecodeAndCache(479, 20088, 30);
    }

    public static string GetCachedString480()
    {
        return CachedStrings[480] ?? DecodeAndCache(480, 20118, 43);
    }

    public static string GetCachedString481()
    {
        // Entry 481 starts at 20161 and ends at 20209 after 48 units.
        return CachedStrings[481] ?? DecodeAndCache(481, 20161, 48);
    }

    public static string GetCachedString482()
    {
        return CachedStrings[482] ?? DecodeAndCache(482, 20209, 58);
    }

    public static string GetCachedString483()
    {
        return CachedStrings[483] ?? DecodeAndCache(483, 20267, 17);
    }

    public static string GetCachedString484()
    {
        return CachedStrings[484] ?? DecodeAndCache(484, 20284, 21);
    }

    public static string GetCachedString485()
    {
        return CachedStrings[485] ?? DecodeAndCache(485, 20305, 16);
    }

    public static string GetCachedString486()
    {
        return CachedStrings[486] ?? DecodeAndCache(486, 20321, 8);
    }

    public static string GetCachedString487()
    {
        // 20329 + 18 = 20347, where entry 488 begins.
        return CachedStrings[487] ?? DecodeAndCache(487, 20329, 18);
    }

    public static string GetCachedString488()
    {
        return CachedStrings[488] ?? DecodeAndCache(488, 20347, 7);
    }

    public static string GetCachedString489()
    {
        return CachedStrings[489] ?? DecodeAndCache(489, 20354, 65);
    }

    public static string GetCachedString490()
    {
        // Entry 490 is one unit long at 20419, so entry 491 starts at 20420.
        return CachedStrings[490] ?? DecodeAndCache(490, 20419, 1);
    }

    public static string GetCachedString491()
    {
        return CachedStrings[491] ?? DecodeAndCache(491, 20420, 28);
    }

    public static string GetCachedString492()
    {
        // Entries 492 and 493 are both 4 long: 20448, 20452 and then 20456 for entry 494.
        return CachedStrings[492] ?? DecodeAndCache(492, 20448, 4);
    }

    public static string GetCachedString493()
    {
        return CachedStrings[493] ?? DecodeAndCache(493, 20452, 4);
    }

    public static string GetCachedString494()
    {
        return CachedStrings[494] ?? DecodeAndCache(494, 20456, 26);
    }

    public static string GetCachedString495()
    {
        return CachedStrings[495] ?? DecodeAndCache(495, 20482, 5);
    }

    public static string GetCachedString496()
    {
        return CachedStrings[496] ?? DecodeAndCache(496, 20487, 47);
    }

    public static string GetCachedString497()
    {
        return CachedStrings[497] ?? DecodeAndCache(497, 20534, 4);
    }

    public static string GetCachedString498()
    {
        return CachedStrings[498] ?? DecodeAndCache(498, 20538, 8);
    }

    public static string GetCachedString499()
    {
        return CachedStrings[499] ?? DecodeAndCache(499, 20546, 3);
    }

    public static string GetCachedString500()
    {
        // Entry 500 covers 20549 to 20561 (12 units), so entry 501 starts at 20561.
        return CachedStrings[500] ?? DecodeAndCache(500, 20549, 12);
    }

    public static string GetCachedString501()
    {
        return CachedStrings[501] ?? DecodeAndCache(501, 20561, 10);
    }

    public static string GetCachedString502()
    {
        return CachedStrings[502] ?? DecodeAndCache(502, 20571, 8);
    }

    public static string GetCachedString503()
    {
        return CachedStrings[503] ?? DecodeAndCache(503, 20579, 25);
    }

    public static string GetCachedString504()
    {
        // Entry 504 (1 unit at 20604) and entry 505 (2 units at 20605) end together at 20607, the
        // start of entry 506.
        return CachedStrings[504] ?? DecodeAndCache(504, 20604, 1);
    }

    public static string GetCachedString505()
    {
        return CachedStrings[505] ?? DecodeAndCache(505, 20605, 2);
    }

    public static string GetCachedString506()
    {
        return CachedStrings[506] ?? DecodeAndCache(506, 20607, 15);
    }

    public static string GetCachedString507()
    {
        return CachedStrings[507] ?? DecodeAndCache(507, 20622, 15);
    }

    public static string GetCachedString508()
    {
        return CachedStrings[508] ?? DecodeAndCache(508, 20637, 4);
    }

    public static string GetCachedString509()
    {
        return CachedStrings[509] ?? DecodeAndCache(509, 20641, 24);
    }

    public static string GetCachedString510()
    {
        return CachedStrings[510] ?? DecodeAndCache(510, 20665, 10);
    }

    public static string GetCachedString511()
    {
        // 20675 + 2 = 20677, which is entry 512's offset.
        return CachedStrings[511] ?? DecodeAndCache(511, 20675, 2);
    }

    public static string GetCachedString512()
    {
        return CachedStrings[512] ?? DecodeAndCache(512, 20677, 5);
    }

    public static string GetCachedString513()
    {
        return CachedStrings[513] ?? DecodeAndCache(513, 20682, 16);
    }

    public static string GetCachedString514()
    {
        return CachedStrings[514] ?? DecodeAndCache(514, 20698, 7);
    }

    public static string GetCachedString515()
    {
        return CachedStrings[515] ?? DecodeAndCache(515, 20705, 84);
    }

    public static string GetCachedString516()
    {
        return CachedStrings[516] ?? DecodeAndCache(516, 20789, 70);
    }

    public static string GetCachedString517()
    {
        return CachedStrings[517] ?? DecodeAndCache(517, 20859, 73);
    }

    public static string GetCachedString518()
    {
        // Entry 518 spans 116 units, from 20932 to 21048.
        return CachedStrings[518] ?? DecodeAndCache(518, 20932, 116);
    }

    public static string GetCachedString519()
    {
        return CachedStrings[519] ?? DecodeAndCache(519, 21048, 91);
    }

    public static string GetCachedString520()
    {
        // Entries 520 and 521 both have length 5, giving starts of 21139 and 21144 and an end of
        // 21149.
        return CachedStrings[520] ?? DecodeAndCache(520, 21139, 5);
    }

    public static string GetCachedString521()
    {
        return CachedStrings[521] ?? DecodeAndCache(521, 21144, 5);
    }

    public static string GetCachedString522()
    {
        return CachedStrings[522] ?? DecodeAndCache(522, 21149, 10);
    }

    public static string GetCachedString523()
    {
        return CachedStrings[523] ?? DecodeAndCache(523, 21159, 20);
    }

    public static string GetCachedString524()
    {
        return CachedStrings[524] ?? DecodeAndCache(524, 21179, 21);
    }

    public static string GetCachedString525()
    {
        return CachedStrings[525] ?? DecodeAndCache(525, 21200, 22);
    }

    public static string GetCachedString526()
    {
        // 21222 + 82 = 21304, where entry 527 starts.
        return CachedStrings[526] ?? DecodeAndCache(526, 21222, 82);
    }

    public static string GetCachedString527()
    {
        return CachedStrings[527] ?? DecodeAndCache(527, 21304, 89);
    }

    public static string GetCachedString528()
    {
        return CachedStrings[528] ?? DecodeAndCache(528, 21393, 79);
    }

    public static string GetCachedString529()
    {
        return CachedStrings[529] ?? DecodeAndCache(529, 21472, 24);
    }

    public static string GetCachedString530()
    {
        return CachedStrings[530] ?? DecodeAndCache(530, 21496, 44);
    }

    public static string GetCachedString531()
    {
        return CachedStrings[531] ?? DecodeAndCache(531, 21540, 19);
    }

    public static string GetCachedString532()
    {
        return CachedStrings[532] ?? DecodeAndCache(532, 21559, 6);
    }

    public static string GetCachedString533()
    {
        // Entry 533 runs 4 units from 21565 and ends at 21569.
        return CachedStrings[533] ?? DecodeAndCache(533, 21565, 4);
    }

    public static string GetCachedString534()
    {
        return CachedStrings[534] ?? DecodeAndCache(534, 21569, 5);
    }

    public static string GetCachedString535()
    {
        return CachedStrings[535] ?? DecodeAndCache(535, 21574, 8);
    }

    public static string GetCachedString536()
    {
        return CachedStrings[536] ?? DecodeAndCache(536, 21582, 10);
    }

    public static string GetCachedString537()
    {
        return CachedStrings[537] ?? DecodeAndCache(537, 21592, 4);
    }

    public static string GetCachedString538()
    {
        return CachedStrings[538] ?? DecodeAndCache(538, 21596, 39);
    }

    public static string GetCachedString539()
    {
        return CachedStrings[539] ?? DecodeAndCache(539, 21635, 40);
    }

    public static string GetCachedString540()
    {
        return CachedStrings[540] ?? DecodeAndCache(540, 21675, 48);
    }

    public static string GetCachedString541()
    {
        // 21723 + 64 = 21787, which is entry 542's offset.
        return CachedStrings[541] ?? DecodeAndCache(541, 21723, 64);
    }

    public static string GetCachedString542()
    {
        return CachedStrings[542] ?? DecodeAndCache(542, 21787, 54);
    }

    public static string GetCachedString543()
    {
        return CachedStrings[543] ?? DecodeAndCache(543, 21841, 6);
    }

    public static string GetCachedString544()
    {
        // Entry 544 covers 97 units, from 21847 to 21944.
        return CachedStrings[544] ?? DecodeAndCache(544, 21847, 97);
    }

    public static string GetCachedString545()
    {
        return CachedStrings[545] ?? DecodeAndCache(545, 21944, 7);
    }

    public static string GetCachedString546()
    {
        return CachedStrings[546] ?? DecodeAndCache(546, 21951, 11);
    }

    public static string GetCachedString547()
    {
        return CachedStrings[547] ?? DecodeAndCache(547, 21962, 33);
    }

    public static string GetCachedString548()
    {
        return CachedStrings[548] ?? DecodeAndCache(548, 21995, 86);
    }

    public static string GetCachedString549()
    {
        return CachedStrings[549] ?? DecodeAndCache(549, 22081, 8);
    }

    public static string GetCachedString550()
    {
        return CachedStrings[550] ?? DecodeAndCache(550, 22089, 4);
    }

    public static string GetCachedString551()
    {
        return CachedStrings[551] ?? DecodeAndCache(551, 22093, 8);
    }

    public static string GetCachedString552()
    {
        // 22101 + 153 = 22254, where entry 553 begins.
        return CachedStrings[552] ?? DecodeAndCache(552, 22101, 153);
    }

    public static string GetCachedString553()
    {
        return CachedStrings[553] ?? DecodeAndCache(553, 22254, 41);
    }

    public static string GetCachedString554()
    {
        return CachedStrings[554] ?? DecodeAndCache(554, 22295, 9);
    }

    public static string GetCachedString555()
    {
        return CachedStrings[555] ?? DecodeAndCache(555, 22304, 29);
    }

    public static string GetCachedString556()
    {
        // Entry 556 is 408 long: 22333 + 408 = 22741.
        return CachedStrings[556] ?? DecodeAndCache(556, 22333, 408);
    }

    public static string GetCachedString557()
    {
        return CachedStrings[557] ?? DecodeAndCache(557, 22741, 7);
    }

    public static string GetCachedString558()
    {
        return CachedStrings[558] ?? DecodeAndCache(558, 22748, 21);
    }

    public static string GetCachedString559()
    {
        // Entry 559 has the largest length in this part of the class, 567. It runs from 22769 to
        // 23336, which is entry 560's start.
        return CachedStrings[559] ?? DecodeAndCache(559, 22769, 567);
    }

    public static string GetCachedString560()
    {
        return CachedStrings[560] ?? DecodeAndCache(560, 23336, 24);
    }

    public static string GetCachedString561()
    {
        return CachedStrings[561] ?? DecodeAndCache(561, 23360, 11);
    }

    public static string GetCachedString562()
    {
        return CachedStrings[562] ?? DecodeAndCache(562, 23371, 18);
    }

    public static string GetCachedString563()
    {
        return CachedStrings[563] ?? DecodeAndCache(563, 23389, 8);
    }

    public static string GetCachedString564()
    {
        return CachedStrings[564] ?? DecodeAndCache(564, 23397, 28);
    }

    public static string GetCachedString565()
    {
        return CachedStrings[565] ?? DecodeAndCache(565, 23425, 63);
    }

    public static string GetCachedString566()
    {
        // 23488 + 126 = 23614, which is entry 567's offset.
        return CachedStrings[566] ?? DecodeAndCache(566, 23488, 126);
    }

    public static string GetCachedString567()
    {
        return CachedStrings[567] ?? DecodeAndCache(567, 23614, 15);
    }

    public static string GetCachedString568()
    {
        return CachedStrings[568] ?? DecodeAndCache(568, 23629, 17);
    }

    public static string GetCachedString569()
    {
        return CachedStrings[569] ?? DecodeAndCache(569, 23646, 37);
    }

    public static string GetCachedString570()
    {
        return CachedStrings[570] ?? DecodeAndCache(570, 23683, 22);
    }

    public static string GetCachedString571()
    {
        return CachedStrings[571] ?? DecodeAndCache(571, 23705, 6);
    }

    public static string GetCachedString572()
    {
        return CachedStrings[572] ?? DecodeAndCache(572, 23711, 20);
    }

    public static string GetCachedString573()
    {
        return CachedStrings[573] ?? DecodeAndCache(573, 23731, 17);
    }

    public static string GetCachedString574()
    {
        return CachedStrings[574] ?? DecodeAndCache(574, 23748, 20);
    }

    public static string GetCachedString575()
    {
        return CachedStrings[575] ?? DecodeAndCache(575, 23768, 13);
    }

    public static string GetCachedString576()
    {
        return CachedStrings[576] ?? DecodeAndCache(576, 23781, 15);
    }

    public static string GetCachedString577()
    {
        return CachedStrings[577] ?? DecodeAndCache(577, 23796, 21);
    }

    public static string GetCachedString578()
    {
        // Entries 577 and 578 are both 21 long, at 23796 and 23817, and the pair ends at 23838.
        return CachedStrings[578] ?? DecodeAndCache(578, 23817, 21);
    }

    public static string GetCachedString579()
    {
        return CachedStrings[579] ?? DecodeAndCache(579, 23838, 15);
    }

    public static string GetCachedString580()
    {
        return CachedStrings[580] ?? DecodeAndCache(580, 23853, 18);
    }

    public static string GetCachedString581()
    {
        return CachedStrings[581] ?? DecodeAndCache(581, 23871, 22);
    }

    public static string GetCachedString582()
    {
        return CachedStrings[582] ?? DecodeAndCache(582, 23893, 30);
    }

    public static string GetCachedString583()
    {
        // Entry 583 is one unit at 23923, and entry 584 follows at 23924.
        return CachedStrings[583] ?? DecodeAndCache(583, 23923, 1);
    }

    public static string GetCachedString584()
    {
        return CachedStrings[584] ?? DecodeAndCache(584, 23924, 69);
    }

    public static string GetCachedString585()
    {
        // 23993 + 165 = 24158, where entry 586 begins.
        return CachedStrings[585] ?? DecodeAndCache(585, 23993, 165);
    }

    public static string GetCachedString586()
    {
        return CachedStrings[586] ?? DecodeAndCache(586, 24158, 11);
    }

    public static string GetCachedString587()
    {
        return CachedStrings[587] ?? DecodeAndCache(587, 24169, 18);
    }

    public static string GetCachedString588()
    {
        return CachedStrings[588] ?? DecodeAndCache(588, 24187, 12);
    }

    public static string GetCachedString589()
    {
        return CachedStrings[589] ?? DecodeAndCache(589, 24199, 25);
    }

    public static string GetCachedString590()
    {
        return CachedStrings[590] ?? DecodeAndCache(590, 24224, 11);
    }

    public static string GetCachedString591()
    {
        return CachedStrings[591] ?? DecodeAndCache(591, 24235, 22);
    }

    public static string GetCachedString592()
    {
        return CachedStrings[592] ?? DecodeAndCache(592, 24257, 15);
    }

    public static string GetCachedString593()
    {
        // Entry 593 covers 426 units, from 24272 to 24698.
        return CachedStrings[593] ?? DecodeAndCache(593, 24272, 426);
    }

    public static string GetCachedString594()
    {
        return CachedStrings[594] ?? DecodeAndCache(594, 24698, 22);
    }

    public static string GetCachedString595()
    {
        return CachedStrings[595] ?? DecodeAndCache(595, 24720, 53);
    }

    public static string GetCachedString596()
    {
        return CachedStrings[596] ?? DecodeAndCache(596, 24773, 58);
    }

    public static string GetCachedString597()
    {
        return CachedStrings[597] ?? DecodeAndCache(597, 24831, 32);
    }

    public static string GetCachedString598()
    {
        // Entry 598 (425 units) and entry 599 (192 units) run back to back: 24863 + 425 = 25288,
        // and 25288 + 192 = 25480.
        return CachedStrings[598] ?? DecodeAndCache(598, 24863, 425);
    }

    public static string GetCachedString599()
    {
        return CachedStrings[599] ?? DecodeAndCache(599, 25288, 192);
    }

    public static string GetCachedString600()
    {
        return CachedStrings[600] ?? DecodeAndCache(600, 25480, 11);
    }

    public static string GetCachedString601()
    {
        return CachedStrings[601] ?? DecodeAndCache(601, 25491, 18);
    }

    public static string GetCachedString602()
    {
        return CachedStrings[602] ?? DecodeAndCache(602, 25509, 18);
    }

    public static string GetCachedString603()
    {
        // 25527 + 173 = 25700, which is entry 604's offset.
        return CachedStrings[603] ?? DecodeAndCache(603, 25527, 173);
    }

    public static string GetCachedString604()
    {
        return CachedStrings[604] ?? DecodeAndCache(604, 25700, 38);
    }

    public static string GetCachedString605()
    {
        return CachedStrings[605] ?? DecodeAndCache(605, 25738, 53);
    }

    public static string GetCachedString606()
    {
        return CachedStrings[606] ?? DecodeAndCache(606, 25791, 51);
    }

    public static string GetCachedString607()
    {
        return CachedStrings[607] ?? DecodeAndCache(607, 25842, 20);
    }

    public static string GetCachedString608()
    {
        return CachedStrings[608] ?? DecodeAndCache(608, 25862, 5);
    }

    public static string GetCachedString609()
    {
        return CachedStrings[609] ?? DecodeAndCache(609, 25867, 25);
    }

    public static string GetCachedString610()
    {
        return CachedStrings[610] ?? DecodeAndCache(610, 25892, 30);
    }

    public static string GetCachedString611()
    {
        return CachedStrings[611] ?? DecodeAndCache(611, 25922, 79);
    }

    public static string GetCachedString612()
    {
        // Entry 612 runs 81 units from 26001 to 26082.
        return CachedStrings[612] ?? DecodeAndCache(612, 26001, 81);
    }

    public static string GetCachedString613()
    {
        return CachedStrings[613] ?? DecodeAndCache(613, 26082, 19);
    }

    public static string GetCachedString614()
    {
        return CachedStrings[614] ?? DecodeAndCache(614, 26101, 46);
    }

    public static string GetCachedString615()
    {
        return CachedStrings[615] ?? DecodeAndCache(615, 26147, 34);
    }

    public static string GetCachedString616()
    {
        return CachedStrings[616] ?? DecodeAndCache(616, 26181, 29);
    }

    public static string GetCachedString617()
    {
        return CachedStrings[617] ?? DecodeAndCache(617, 26210, 79);
    }

    public static string GetCachedString618()
    {
        return CachedStrings[618] ?? DecodeAndCache(618, 26289, 82);
    }

    public static string GetCachedString619()
    {
        return CachedStrings[619] ?? DecodeAndCache(619, 26371, 24);
    }

    public static string GetCachedString620()
    {
        return CachedStrings[620] ?? DecodeAndCache(620, 26395, 22);
    }

    public static string GetCachedString621()
    {
        return CachedStrings[621] ?? DecodeAndCache(621, 26417, 79);
    }

    public static string GetCachedString622()
    {
        return CachedStrings[622] ?? DecodeAndCache(622, 26496, 5);
    }

    public static string GetCachedString623()
    {
        // Entry 623 is a single unit at 26501, so entry 624 starts at 26502.
        return CachedStrings[623] ?? DecodeAndCache(623, 26501, 1);
    }

    public static string GetCachedString624()
    {
        return CachedStrings[624] ?? DecodeAndCache(624, 26502, 13);
    }

    public static string GetCachedString625()
    {
        return CachedStrings[625] ?? DecodeAndCache(625, 26515, 23);
    }

    public static string GetCachedString626()
    {
        return CachedStrings[626] ?? DecodeAndCache(626, 26538, 28);
    }

    public static string GetCachedString627()
    {
        return CachedStrings[627] ?? DecodeAndCache(627, 26566, 35);
    }

    public static string GetCachedString628()
    {
        return CachedStrings[628] ?? DecodeAndCache(628, 26601, 58);
    }

    public static string GetCachedString629()
    {
        return CachedStrings[629] ?? DecodeAndCache(629, 26659, 31);
    }

    public static string GetCachedString630()
    {
        return CachedStrings[630] ?? DecodeAndCache(630, 26690, 25);
    }

    public static string GetCachedString631()
    {
        return CachedStrings[631] ?? DecodeAndCache(631, 26715, 23);
    }

    public static string GetCachedString632()
    {
        return CachedStrings[632] ?? DecodeAndCache(632, 26738, 26);
    }

    public static string GetCachedString633()
    {
        // 26764 + 31 = 26795, where entry 634 begins.
        return CachedStrings[633] ?? DecodeAndCache(633, 26764, 31);
    }

    public static string GetCachedString634()
    {
        return CachedStrings[634] ?? DecodeAndCache(634, 26795, 51);
    }

    public static string GetCachedString635()
    {
        return CachedStrings[635] ?? DecodeAndCache(635, 26846, 47);
    }

    public static string GetCachedString636()
    {
        return CachedStrings[636] ?? DecodeAndCache(636, 26893, 46);
    }

    public static string GetCachedString637()
    {
        return CachedStrings[637] ?? DecodeAndCache(637, 26939, 45);
    }

    public static string GetCachedString638()
    {
        return CachedStrings[638] ?? DecodeAndCache(638, 26984, 33);
    }

    public static string GetCachedString639()
    {
        return CachedStrings[639] ?? DecodeAndCache(639, 27017, 15);
    }

    public static string GetCachedString640()
    {
        return CachedStrings[640] ?? DecodeAndCache(640, 27032, 7);
    }

    public static string GetCachedString641()
    {
        // Entry 641 is 3 long, from 27039 to 27042.
        return CachedStrings[641] ?? DecodeAndCache(641, 27039, 3);
    }

    public static string GetCachedString642()
    {
        return CachedStrings[642] ?? DecodeAndCache(642, 27042, 11);
    }

    public static string GetCachedString643()
    {
        return CachedStrings[643] ?? DecodeAndCache(643, 27053, 9);
    }

    public static string GetCachedString644()
    {
        return CachedStrings[644] ?? DecodeAndCache(644, 27062, 8);
    }

    public static string GetCachedString645()
    {
        return CachedStrings[645] ?? DecodeAndCache(645, 27070, 6);
    }

    public static string GetCachedString646()
    {
        return CachedStrings[646] ?? DecodeAndCache(646, 27076, 9);
    }

    public static string GetCachedString647()
    {
        return CachedStrings[647] ?? DecodeAndCache(647, 27085, 7);
    }

    public static string GetCachedString648()
    {
        return CachedStrings[648] ?? DecodeAndCache(648, 27092, 11);
    }

    public static string GetCachedString649()
    {
        return CachedStrings[649] ?? DecodeAndCache(649, 27103, 9);
    }

    public static string GetCachedString650()
    {
        return CachedStrings[650] ?? DecodeAndCache(650, 27112, 8);
    }

    public static string GetCachedString651()
    {
        // Entries 651 and 652 are both 6 long, at 27120 and 27126, and entry 653 starts at 27132.
        return CachedStrings[651] ?? DecodeAndCache(651, 27120, 6);
    }

    public static string GetCachedString652()
    {
        return CachedStrings[652] ?? DecodeAndCache(652, 27126, 6);
    }

    public static string GetCachedString653()
    {
        return CachedStrings[653] ?? DecodeAndCache(653, 27132, 15);
    }

    public static string GetCachedString654()
    {
        return CachedStrings[654] ?? DecodeAndCache(654, 27147, 5);
    }

    public static string GetCachedString655()
    {
        return CachedStrings[655] ?? DecodeAndCache(655, 27152, 11);
    }

    public static string GetCachedString656()
    {
        return CachedStrings[656] ?? DecodeAndCache(656, 27163, 13);
    }

    public static string GetCachedString657()
    {
        return CachedStrings[657] ?? DecodeAndCache(657, 27176, 5);
    }

    public static string GetCachedString658()
    {
        return CachedStrings[658] ?? DecodeAndCache(658, 27181, 30);
    }

    public static string GetCachedString659()
    {
        return CachedStrings[659] ?? DecodeAndCache(659, 27211, 16);
    }

    public static string GetCachedString660()
    {
        return CachedStrings[660] ?? DecodeAndCache(660, 27227, 5);
    }

    public static string GetCachedString661()
    {
        // 27232 + 8 = 27240 for entry 662. Entries 662 and 663 then add 4 each, reaching 27248.
        return CachedStrings[661] ?? DecodeAndCache(661, 27232, 8);
    }

    public static string GetCachedString662()
    {
        return CachedStrings[662] ?? DecodeAndCache(662, 27240, 4);
    }

    public static string GetCachedString663()
    {
        return CachedStrings[663] ?? DecodeAndCache(663, 27244, 4);
    }

    public static string GetCachedString664()
    {
        return CachedStrings[664] ?? DecodeAndCache(664, 27248, 16);
    }

    public static string GetCachedString665()
    {
        return CachedStrings[665] ?? DecodeAndCache(665, 27264, 48);
    }

    public static string GetCachedString666()
    {
        return CachedStrings[666] ?? DecodeAndCache(666, 27312, 5);
    }

    public static string GetCachedString667()
    {
        return CachedStrings[667] ?? DecodeAndCache(667, 27317, 45);
    }

    public static string GetCachedString668()
    {
        // Entry 668 covers 74 units, from 27362 to 27436.
        return CachedStrings[668] ?? DecodeAndCache(668, 27362, 74);
    }

    public static string GetCachedString669()
    {
        return CachedStrings[669] ?? DecodeAndCache(669, 27436, 43);
    }

    public static string GetCachedString670()
    {
        return CachedStrings[670] ?? DecodeAndCache(670, 27479, 35);
    }

    public static string GetCachedString671()
    {
        return CachedStrings[671] ?? DecodeAndCache(671, 27514, 34);
    }

    public static string GetCachedString672()
    {
        return CachedStrings[672] ?? DecodeAndCache(672, 27548, 33);
    }

    public static string GetCachedString673()
    {
        return CachedStrings[673] ?? DecodeAndCache(673, 27581, 50);
    }

    public static string GetCachedString674()
    {
        return CachedStrings[674] ?? DecodeAndCache(674, 27631, 4);
    }

    public static string GetCachedString675()
    {
        return CachedStrings[675] ?? DecodeAndCache(675, 27635, 24);
    }

    public static string GetCachedString676()
    {
        return CachedStrings[676] ?? DecodeAndCache(676, 27659, 24);
    }

    public static string GetCachedString677()
    {
        return CachedStrings[677] ?? DecodeAndCache(677, 27683, 51);
    }

    public static string GetCachedString678()
    {
        // Entry 678 is 2 long: 27734 + 2 = 27736, which is entry 679's offset.
        return CachedStrings[678] ?? DecodeAndCache(678, 27734, 2);
    }

    public static string GetCachedString679()
    {
        return CachedStrings[679] ?? DecodeAndCache(679, 27736, 43);
    }

    public static string GetCachedString680()
    {
        return CachedStrings[680] ?? DecodeAndCache(680, 27779, 3);
    }

    public static string GetCachedString681()
    {
        // Entries 681 and 682 are 38 long each, and entries 683 and 684 are 35 each. Together they
        // move the start from 27782 to 27928.
        return CachedStrings[681] ?? DecodeAndCache(681, 27782, 38);
    }

    public static string GetCachedString682()
    {
        return CachedStrings[682] ?? DecodeAndCache(682, 27820, 38);
    }

    public static string GetCachedString683()
    {
        return CachedStrings[683] ?? DecodeAndCache(683, 27858, 35);
    }

    public static string GetCachedString684()
    {
        return CachedStrings[684] ?? DecodeAndCache(684, 27893, 35);
    }

    public static string GetCachedString685()
    {
        return CachedStrings[685] ?? DecodeAndCache(685, 27928, 50);
    }

    public static string GetCachedString686()
    {
        return CachedStrings[686] ?? DecodeAndCache(686, 27978, 29);
    }

    public static string GetCachedString687()
    {
        // 28007 + 128 = 28135, where entry 688 begins.
        return CachedStrings[687] ?? DecodeAndCache(687, 28007, 128);
    }

    public static string GetCachedString688()
    {
        return CachedStrings[688] ?? DecodeAndCache(688, 28135, 43);
    }

    public static string GetCachedString689()
    {
        return CachedStrings[689] ?? DecodeAndCache(689, 28178, 80);
    }

    public static string GetCachedString690()
    {
        return CachedStrings[690] ?? DecodeAndCache(690, 28258, 84);
    }

    public static string GetCachedString691()
    {
        return CachedStrings[691] ?? DecodeAndCache(691, 28342, 5);
    }

    public static string GetCachedString692()
    {
        return CachedStrings[692] ?? DecodeAndCache(692, 28347, 4);
    }

    public static string GetCachedString693()
    {
        return CachedStrings[693] ?? DecodeAndCache(693, 28351, 5);
    }

    public static string GetCachedString694()
    {
        // Entries 694 and 695 are 3 long each and entries 696 to 698 are 6 long each. The starts
        // go 28356, 28359, 28362, 28368, 28374 and reach 28380.
        return CachedStrings[694] ?? DecodeAndCache(694, 28356, 3);
    }

    public static string GetCachedString695()
    {
        return CachedStrings[695] ?? DecodeAndCache(695, 28359, 3);
    }

    public static string GetCachedString696()
    {
        return CachedStrings[696] ?? DecodeAndCache(696, 28362, 6);
    }

    public static string GetCachedString697()
    {
        return CachedStrings[697] ?? DecodeAndCache(697, 28368, 6);
    }

    public static string GetCachedString698()
    {
        return CachedStrings[698] ?? DecodeAndCache(698, 28374, 6);
    }

    public static string GetCachedString699()
    {
        return CachedStrings[699] ?? DecodeAndCache(699, 28380, 8);
    }

    public static string GetCachedString700()
    {
        return CachedStrings[700] ?? DecodeAndCache(700, 28388, 9);
    }

    public static string GetCachedString701()
    {
        return CachedStrings[701] ?? DecodeAndCache(701, 28397, 6);
    }

    public static string GetCachedString702()
    {
        return CachedStrings[702] ?? DecodeAndCache(702, 28403, 5);
    }

    public static string GetCachedString703()
    {
        return CachedStrings[703] ?? DecodeAndCache(703, 28408, 7);
    }

    public static string GetCachedString704()
    {
        return CachedStrings[704] ?? DecodeAndCache(704, 28415, 13);
    }

    public static string GetCachedString705()
    {
        // Entries 704 and 705 are 13 long each: 28415 + 13 = 28428, and 28428 + 13 = 28441.
        return CachedStrings[705] ?? DecodeAndCache(705, 28428, 13);
    }

    public static string GetCachedString706()
    {
        return CachedStrings[706] ?? DecodeAndCache(706, 28441, 18);
    }

    /// <summary>
    /// Entry 707 is the last getter here and the highest subscript, which is why CachedStrings
    /// needs at least 708 slots.
    /// </summary>
    public static string GetCachedString707()
    {
        // 28459 + 1 = 28460 is where the last range ends. A new getter placed after this one would
        // take 28460 as its offset to keep the span gap-free.
        return CachedStrings[707] ?? DecodeAndCache(707, 28459, 1);
    }
}
