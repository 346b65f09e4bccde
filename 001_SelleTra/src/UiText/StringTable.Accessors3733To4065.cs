/*
 * Returns numbered UI texts, one static accessor per number, each reading its own slot of
 * CachedStrings and calling DecodeAndCache only when that slot reads null. Every call to
 * DecodeAndCache passes three values: the slot number (the same number the accessor indexes
 * CachedStrings with), a start position and a length. Together the start positions and lengths
 * cover the positions from 135500 up to 148716 once each, with no gap and no overlap. The
 * accessors share no state with one another except CachedStrings. No call order is required, so
 * any text in the range may be requested first and the rest never.
 */
namespace UiText
{
    internal partial class StringTable
    {
        /// <summary>
        /// Each accessor reads its slot in CachedStrings first. DecodeAndCache is reached only
        /// while that slot is null, so after the first call each text comes back without decoding.
        /// The three numbers are the slot, the start position and the length in the packed store.
        /// The entries are laid end to end: each start equals the previous start plus the previous
        /// length, as here, where 135500 + 11 = 135511 is the start of 3734.
        /// </summary>
        public static string GetString3733()
        {
            // This range starts at 135500, and entry 4065 ends at 148716, so its 333 entries cover
            // 13216 positions. Adding, removing or resizing an entry shifts the start of every
            // entry after it.
            return CachedStrings[3733] ?? DecodeAndCache(3733, 135500, 11);
        }
        public static string GetString3734()
        {
            // 135511 + 16 = 135527, the start of 3735. The index into CachedStrings and the first
            // argument to DecodeAndCache are the same number, 3734, as in every accessor here. If
            // the two ever differ, the slot that is read is not the slot named in the call.
            return CachedStrings[3734] ?? DecodeAndCache(3734, 135511, 16);
        }
        public static string GetString3735()
        {
            // Short entry: 135527 + 2 = 135529, the start of 3736.
            return CachedStrings[3735] ?? DecodeAndCache(3735, 135527, 2);
        }
        public static string GetString3736()
        {
            // 135529 + 6 = 135535, where 3737 starts. The ?? operator evaluates DecodeAndCache
            // only when slot 3736 reads null, so a slot holding an empty string counts as present
            // and is returned as it is.
            return CachedStrings[3736] ?? DecodeAndCache(3736, 135529, 6);
        }
        public static string GetString3737()
        {
            // 135535 + 5 = 135540, the start of 3738. Each accessor touches only its own slot, so
            // reading 3737 leaves slots 3736 and 3738 untouched.
            return CachedStrings[3737] ?? DecodeAndCache(3737, 135535, 5);
        }
        public static string GetString3738()
        {
            // 135540 + 8 = 135548, the start of 3739.
            return CachedStrings[3738] ?? DecodeAndCache(3738, 135540, 8);
        }
        public static string GetString3739()
        {
            // 135548 + 15 = 135563. Entry 3740 picks up exactly there, so no position between the
            // two is left unused.
            return CachedStrings[3739] ?? DecodeAndCache(3739, 135548, 15);
        }
        public static string GetString3740()
        {
            // 135563 + 11 = 135574, the start of 3741. Whatever DecodeAndCache returns is passed
            // straight back to the caller, including null.
            return CachedStrings[3740] ?? DecodeAndCache(3740, 135563, 11);
        }
        public static string GetString3741()
        {
            // 135574 + 7 = 135581, where the 24-long entry 3742 begins.
            return CachedStrings[3741] ?? DecodeAndCache(3741, 135574, 7);
        }
        public static string GetString3742()
        {
            // 135581 + 24 = 135605, the start of 3743.
            return CachedStrings[3742] ?? DecodeAndCache(3742, 135581, 24);
        }
        public static string GetString3743()
        {
            // 135605 + 18 = 135623. Entry 3744 then takes the next 12 positions, up to 135635.
            return CachedStrings[3743] ?? DecodeAndCache(3743, 135605, 18);
        }
        public static string GetString3744()
        {
            // 135623 + 12 = 135635, the start of 3745.
            return CachedStrings[3744] ?? DecodeAndCache(3744, 135623, 12);
        }
        public static string GetString3745()
        {
            // 135635 + 25 = 135660, where 3746 starts.
            return CachedStrings[3745] ?? DecodeAndCache(3745, 135635, 25);
        }
        public static string GetString3746()
        {
            // 135660 + 27 = 135687, the start of 3747.
            return CachedStrings[3746] ?? DecodeAndCache(3746, 135660, 27);
        }
        public static string GetString3747()
        {
            // 135687 + 21 = 135708, the start of 3748.
            return CachedStrings[3747] ?? DecodeAndCache(3747, 135687, 21);
        }
        public static string GetString3748()
        {
            // 135708 + 12 = 135720, where 3749 begins.
            return CachedStrings[3748] ?? DecodeAndCache(3748, 135708, 12);
        }
        public static string GetString3749()
        {
            // 135720 + 13 = 135733, the start of the 7-long entry 3750.
            return CachedStrings[3749] ?? DecodeAndCache(3749, 135720, 13);
        }
        public static string GetString3750()
        {
            // 135733 + 7 = 135740, where 3751 begins.
            return CachedStrings[3750] ?? DecodeAndCache(3750, 135733, 7);
        }
        public static string GetString3751()
        {
            // 135740 + 18 = 135758, the start of 3752.
            return CachedStrings[3751] ?? DecodeAndCache(3751, 135740, 18);
        }
        public static string GetString3752()
        {
            // 135758 + 9 = 135767, where the 63-long entry 3753 begins. From 3753 on, the lengths
            // grow longer for a stretch.
            return CachedStrings[3752] ?? DecodeAndCache(3752, 135758, 9);
        }
        public static string GetString3753()
        {
            // 135767 + 63 = 135830, the start of 3754. Starts stay in ascending order through the
            // whole range.
            return CachedStrings[3753] ?? DecodeAndCache(3753, 135767, 63);
        }
        public static string GetString3754()
        {
            // 135830 + 59 = 135889, the start of 3755.
            return CachedStrings[3754] ?? DecodeAndCache(3754, 135830, 59);
        }
        public static string GetString3755()
        {
            // 135889 + 32 = 135921, where the 9-long entry 3756 starts.
            return CachedStrings[3755] ?? DecodeAndCache(3755, 135889, 32);
        }
        public static string GetString3756()
        {
            // 135921 + 9 = 135930, the start of 3757.
            return CachedStrings[3756] ?? DecodeAndCache(3756, 135921, 9);
        }
        public static string GetString3757()
        {
            // 135930 + 30 = 135960, the start of 3758.
            return CachedStrings[3757] ?? DecodeAndCache(3757, 135930, 30);
        }
        public static string GetString3758()
        {
            // 135960 + 12 = 135972, where 3759 begins.
            return CachedStrings[3758] ?? DecodeAndCache(3758, 135960, 12);
        }
        public static string GetString3759()
        {
            // 135972 + 24 = 135996, the start of 3760.
            return CachedStrings[3759] ?? DecodeAndCache(3759, 135972, 24);
        }
        public static string GetString3760()
        {
            // 135996 + 16 = 136012, the start of 3761. At this point 28 entries, 3733 through
            // 3760, have used 136012 - 135500 = 512 positions.
            return CachedStrings[3760] ?? DecodeAndCache(3760, 135996, 16);
        }
        public static string GetString3761()
        {
            // Long entry: 136012 + 212 = 136224, which is where 3762 starts.
            return CachedStrings[3761] ?? DecodeAndCache(3761, 136012, 212);
        }
        public static string GetString3762()
        {
            // 136224 + 34 = 136258, the start of 3763.
            return CachedStrings[3762] ?? DecodeAndCache(3762, 136224, 34);
        }
        public static string GetString3763()
        {
            // 136258 + 99 = 136357, the start of 3764.
            return CachedStrings[3763] ?? DecodeAndCache(3763, 136258, 99);
        }
        public static string GetString3764()
        {
            // 136357 + 75 = 136432, where 3765 begins.
            return CachedStrings[3764] ?? DecodeAndCache(3764, 136357, 75);
        }
        public static string GetString3765()
        {
            // 136432 + 44 = 136476, the start of 3766.
            return CachedStrings[3765] ?? DecodeAndCache(3765, 136432, 44);
        }
        public static string GetString3766()
        {
            // 136476 + 89 = 136565, the start of the 4-long entry 3767.
            return CachedStrings[3766] ?? DecodeAndCache(3766, 136476, 89);
        }
        public static string GetString3767()
        {
            // Two 4-long entries follow 3766: 136565 + 4 = 136569 and 136569 + 4 = 136573.
            return CachedStrings[3767] ?? DecodeAndCache(3767, 136565, 4);
        }
        public static string GetString3768()
        {
            // The second of the two 4-long entries. It lies at 136569, not at 136565, so its text
            // is separate from that of 3767.
            return CachedStrings[3768] ?? DecodeAndCache(3768, 136569, 4);
        }
        public static string GetString3769()
        {
            // 136573 + 8 = 136581, the start of 3770.
            return CachedStrings[3769] ?? DecodeAndCache(3769, 136573, 8);
        }
        public static string GetString3770()
        {
            // 136581 + 18 = 136599, the start of 3771.
            return CachedStrings[3770] ?? DecodeAndCache(3770, 136581, 18);
        }
        public static string GetString3771()
        {
            // 136599 + 13 = 136612, where 3772 starts.
            return CachedStrings[3771] ?? DecodeAndCache(3771, 136599, 13);
        }
        public static string GetString3772()
        {
            // 136612 + 16 = 136628, the start of 3773.
            return CachedStrings[3772] ?? DecodeAndCache(3772, 136612, 16);
        }
        public static string GetString3773()
        {
            // 136628 + 8 = 136636, the start of 3774.
            return CachedStrings[3773] ?? DecodeAndCache(3773, 136628, 8);
        }
        public static string GetString3774()
        {
            // 136636 + 17 = 136653, where the 88-long entry 3775 begins.
            return CachedStrings[3774] ?? DecodeAndCache(3774, 136636, 17);
        }
        public static string GetString3775()
        {
            // 136653 + 88 = 136741, the start of 3776.
            return CachedStrings[3775] ?? DecodeAndCache(3775, 136653, 88);
        }
        public static string GetString3776()
        {
            // 136741 + 15 = 136756, where the 122-long entry 3777 begins.
            return CachedStrings[3776] ?? DecodeAndCache(3776, 136741, 15);
        }
        public static string GetString3777()
        {
            // 136756 + 122 = 136878, the start of 3778.
            return CachedStrings[3777] ?? DecodeAndCache(3777, 136756, 122);
        }
        public static string GetString3778()
        {
            // 136878 + 17 = 136895, the start of 3779.
            return CachedStrings[3778] ?? DecodeAndCache(3778, 136878, 17);
        }
        public static string GetString3779()
        {
            // 136895 + 28 = 136923, the start of 3780.
            return CachedStrings[3779] ?? DecodeAndCache(3779, 136895, 28);
        }
        public static string GetString3780()
        {
            // 136923 + 25 = 136948, where 3781 begins.
            return CachedStrings[3780] ?? DecodeAndCache(3780, 136923, 25);
        }
        public static string GetString3781()
        {
            // 136948 + 23 = 136971, the start of 3782.
            return CachedStrings[3781] ?? DecodeAndCache(3781, 136948, 23);
        }
        public static string GetString3782()
        {
            // 136971 + 34 = 137005, the start of 3783.
            return CachedStrings[3782] ?? DecodeAndCache(3782, 136971, 34);
        }
        public static string GetString3783()
        {
            // 137005 + 19 = 137024, where the 7-long entry 3784 starts.
            return CachedStrings[3783] ?? DecodeAndCache(3783, 137005, 19);
        }
        public static string GetString3784()
        {
            // 137024 + 7 = 137031, the start of 3785.
            return CachedStrings[3784] ?? DecodeAndCache(3784, 137024, 7);
        }
        public static string GetString3785()
        {
            // 137031 + 19 = 137050, where 3786 begins.
            return CachedStrings[3785] ?? DecodeAndCache(3785, 137031, 19);
        }
        public static string GetString3786()
        {
            // 137050 + 21 = 137071, the start of 3787.
            return CachedStrings[3786] ?? DecodeAndCache(3786, 137050, 21);
        }
        public static string GetString3787()
        {
            // 137071 + 34 = 137105, the start of 3788.
            return CachedStrings[3787] ?? DecodeAndCache(3787, 137071, 34);
        }
        public static string GetString3788()
        {
            // 137105 + 31 = 137136, where 3789 begins.
            return CachedStrings[3788] ?? DecodeAndCache(3788, 137105, 31);
        }
        public static string GetString3789()
        {
            // 137136 + 23 = 137159, the start of 3790.
            return CachedStrings[3789] ?? DecodeAndCache(3789, 137136, 23);
        }
        public static string GetString3790()
        {
            // 137159 + 22 = 137181, the start of 3791.
            return CachedStrings[3790] ?? DecodeAndCache(3790, 137159, 22);
        }
        public static string GetString3791()
        {
            // 137181 + 21 = 137202, where 3792 starts.
            return CachedStrings[3791] ?? DecodeAndCache(3791, 137181, 21);
        }
        public static string GetString3792()
        {
            // 137202 + 24 = 137226, the start of 3793.
            return CachedStrings[3792] ?? DecodeAndCache(3792, 137202, 24);
        }
        public static string GetString3793()
        {
            // 137226 + 31 = 137257, the start of 3794.
            return CachedStrings[3793] ?? DecodeAndCache(3793, 137226, 31);
        }
        public static string GetString3794()
        {
            // 137257 + 19 = 137276, where 3795 begins.
            return CachedStrings[3794] ?? DecodeAndCache(3794, 137257, 19);
        }
        public static string GetString3795()
        {
            // 137276 + 26 = 137302, the start of 3796.
            return CachedStrings[3795] ?? DecodeAndCache(3795, 137276, 26);
        }
        public static string GetString3796()
        {
            // 137302 + 21 = 137323, the start of 3797.
            return CachedStrings[3796] ?? DecodeAndCache(3796, 137302, 21);
        }
        public static string GetString3797()
        {
            // 137323 + 13 = 137336, where 3798 begins.
            return CachedStrings[3797] ?? DecodeAndCache(3797, 137323, 13);
        }
        public static string GetString3798()
        {
            // 137336 + 21 = 137357, the start of 3799.
            return CachedStrings[3798] ?? DecodeAndCache(3798, 137336, 21);
        }
        public static string GetString3799()
        {
            // 137357 + 35 = 137392, the start of 3800. The 67 entries 3733 through 3799 take
            // 137392 - 135500 = 1892 positions, about 28 per entry.
            return CachedStrings[3799] ?? DecodeAndCache(3799, 137357, 35);
        }
        public static string GetString3800()
        {
            // 137392 + 33 = 137425, the start of 3801.
            return CachedStrings[3800] ?? DecodeAndCache(3800, 137392, 33);
        }
        public static string GetString3801()
        {
            // 137425 + 18 = 137443, the start of 3802, which has the same length as this entry.
            return CachedStrings[3801] ?? DecodeAndCache(3801, 137425, 18);
        }
        public static string GetString3802()
        {
            // Same length as 3801: 137425 + 18 = 137443, then 137443 + 18 = 137461 for 3803.
            return CachedStrings[3802] ?? DecodeAndCache(3802, 137443, 18);
        }
        public static string GetString3803()
        {
            // 137461 + 27 = 137488, the start of 3804.
            return CachedStrings[3803] ?? DecodeAndCache(3803, 137461, 27);
        }
        public static string GetString3804()
        {
            // 137488 + 16 = 137504, where 3805 begins.
            return CachedStrings[3804] ?? DecodeAndCache(3804, 137488, 16);
        }
        public static string GetString3805()
        {
            // 137504 + 19 = 137523, the start of 3806.
            return CachedStrings[3805] ?? DecodeAndCache(3805, 137504, 19);
        }
        public static string GetString3806()
        {
            // 137523 + 17 = 137540, the start of 3807.
            return CachedStrings[3806] ?? DecodeAndCache(3806, 137523, 17);
        }
        public static string GetString3807()
        {
            // 137540 + 35 = 137575, where the 8-long entry 3808 begins.
            return CachedStrings[3807] ?? DecodeAndCache(3807, 137540, 35);
        }
        public static string GetString3808()
        {
            // 137575 + 8 = 137583, the start of the 3-long entry 3809.
            return CachedStrings[3808] ?? DecodeAndCache(3808, 137575, 8);
        }
        public static string GetString3809()
        {
            // Three-position entry: 137583 + 3 = 137586, where 3810 starts.
            return CachedStrings[3809] ?? DecodeAndCache(3809, 137583, 3);
        }
        public static string GetString3810()
        {
            // 137586 + 60 = 137646, the start of 3811.
            return CachedStrings[3810] ?? DecodeAndCache(3810, 137586, 60);
        }
        public static string GetString3811()
        {
            // 137646 + 36 = 137682, the start of 3812.
            return CachedStrings[3811] ?? DecodeAndCache(3811, 137646, 36);
        }
        public static string GetString3812()
        {
            // 137682 + 46 = 137728, where 3813 begins.
            return CachedStrings[3812] ?? DecodeAndCache(3812, 137682, 46);
        }
        public static string GetString3813()
        {
            // 137728 + 41 = 137769, the start of the 91-long entry 3814.
            return CachedStrings[3813] ?? DecodeAndCache(3813, 137728, 41);
        }
        public static string GetString3814()
        {
            // 137769 + 91 = 137860, the start of 3815.
            return CachedStrings[3814] ?? DecodeAndCache(3814, 137769, 91);
        }
        public static string GetString3815()
        {
            // 137860 + 41 = 137901, the start of 3816.
            return CachedStrings[3815] ?? DecodeAndCache(3815, 137860, 41);
        }
        public static string GetString3816()
        {
            // 137901 + 93 = 137994. Entry 3817, which has the same length, starts there.
            return CachedStrings[3816] ?? DecodeAndCache(3816, 137901, 93);
        }
        public static string GetString3817()
        {
            // Same length as 3816, but it starts where 3816 ends (137901 + 93 = 137994), so it is
            // its own text. Equal lengths never share a position in this table.
            return CachedStrings[3817] ?? DecodeAndCache(3817, 137994, 93);
        }
        public static string GetString3818()
        {
            // 138087 + 79 = 138166, the start of 3819. Here 138087 is where 3817 ends: 137994 +
            // 93.
            return CachedStrings[3818] ?? DecodeAndCache(3818, 138087, 79);
        }
        public static string GetString3819()
        {
            // 138166 + 64 = 138230, where 3820 begins.
            return CachedStrings[3819] ?? DecodeAndCache(3819, 138166, 64);
        }
        public static string GetString3820()
        {
            // 138230 + 40 = 138270, the start of 3821.
            return CachedStrings[3820] ?? DecodeAndCache(3820, 138230, 40);
        }
        public static string GetString3821()
        {
            // 138270 + 49 = 138319, the start of 3822.
            return CachedStrings[3821] ?? DecodeAndCache(3821, 138270, 49);
        }
        public static string GetString3822()
        {
            // 138319 + 54 = 138373, where 3823 begins.
            return CachedStrings[3822] ?? DecodeAndCache(3822, 138319, 54);
        }
        public static string GetString3823()
        {
            // 138373 + 56 = 138429, the start of 3824.
            return CachedStrings[3823] ?? DecodeAndCache(3823, 138373, 56);
        }
        public static string GetString3824()
        {
            // 138429 + 46 = 138475, the start of 3825.
            return CachedStrings[3824] ?? DecodeAndCache(3824, 138429, 46);
        }
        public static string GetString3825()
        {
            // 138475 + 59 = 138534, where 3826 begins.
            return CachedStrings[3825] ?? DecodeAndCache(3825, 138475, 59);
        }
        public static string GetString3826()
        {
            // 138534 + 39 = 138573, the start of 3827.
            return CachedStrings[3826] ?? DecodeAndCache(3826, 138534, 39);
        }
        public static string GetString3827()
        {
            // 138573 + 53 = 138626, the start of 3828.
            return CachedStrings[3827] ?? DecodeAndCache(3827, 138573, 53);
        }
        public static string GetString3828()
        {
            // Length 29 appears here and again in 3829, 3833 and 3834, each at its own start, so
            // none of them share text.
            return CachedStrings[3828] ?? DecodeAndCache(3828, 138626, 29);
        }
        public static string GetString3829()
        {
            // Same length as 3828: 138626 + 29 = 138655, then 138655 + 29 = 138684 for 3830.
            return CachedStrings[3829] ?? DecodeAndCache(3829, 138655, 29);
        }
        public static string GetString3830()
        {
            // 138684 + 34 = 138718, the start of 3831, which has the same length as this entry.
            return CachedStrings[3830] ?? DecodeAndCache(3830, 138684, 34);
        }
        public static string GetString3831()
        {
            // Same length as 3830: 138684 + 34 = 138718, then 138718 + 34 = 138752 for 3832.
            return CachedStrings[3831] ?? DecodeAndCache(3831, 138718, 34);
        }
        public static string GetString3832()
        {
            // 138752 + 27 = 138779, the start of 3833.
            return CachedStrings[3832] ?? DecodeAndCache(3832, 138752, 27);
        }
        public static string GetString3833()
        {
            // 138779 + 29 = 138808, where 3834, also 29 long, begins.
            return CachedStrings[3833] ?? DecodeAndCache(3833, 138779, 29);
        }
        public static string GetString3834()
        {
            // 138808 + 29 = 138837, the start of 3835.
            return CachedStrings[3834] ?? DecodeAndCache(3834, 138808, 29);
        }
        public static string GetString3835()
        {
            // 138837 + 39 = 138876, the start of 3836.
            return CachedStrings[3835] ?? DecodeAndCache(3835, 138837, 39);
        }
        public static string GetString3836()
        {
            // 138876 + 66 = 138942, where 3837 begins.
            return CachedStrings[3836] ?? DecodeAndCache(3836, 138876, 66);
        }
        public static string GetString3837()
        {
            // 138942 + 32 = 138974, the start of 3838.
            return CachedStrings[3837] ?? DecodeAndCache(3837, 138942, 32);
        }
        public static string GetString3838()
        {
            // 138974 + 43 = 139017, the start of 3839.
            return CachedStrings[3838] ?? DecodeAndCache(3838, 138974, 43);
        }
        public static string GetString3839()
        {
            // 139017 + 44 = 139061, where the 85-long entry 3840 begins.
            return CachedStrings[3839] ?? DecodeAndCache(3839, 139017, 44);
        }
        public static string GetString3840()
        {
            // 139061 + 85 = 139146, the start of 3841.
            return CachedStrings[3840] ?? DecodeAndCache(3840, 139061, 85);
        }
        public static string GetString3841()
        {
            // 139146 + 53 = 139199, the start of 3842.
            return CachedStrings[3841] ?? DecodeAndCache(3841, 139146, 53);
        }
        public static string GetString3842()
        {
            // 139199 + 66 = 139265, the start of 3843.
            return CachedStrings[3842] ?? DecodeAndCache(3842, 139199, 66);
        }
        public static string GetString3843()
        {
            // 139265 + 36 = 139301, where 3844 begins.
            return CachedStrings[3843] ?? DecodeAndCache(3843, 139265, 36);
        }
        public static string GetString3844()
        {
            // Same length as 3763, at a different place: 139301 + 99 = 139400.
            return CachedStrings[3844] ?? DecodeAndCache(3844, 139301, 99);
        }
        public static string GetString3845()
        {
            // 139400 + 71 = 139471, the start of 3846.
            return CachedStrings[3845] ?? DecodeAndCache(3845, 139400, 71);
        }
        public static string GetString3846()
        {
            // 139471 + 47 = 139518, the start of 3847.
            return CachedStrings[3846] ?? DecodeAndCache(3846, 139471, 47);
        }
        public static string GetString3847()
        {
            // 139518 + 65 = 139583, where 3848 begins.
            return CachedStrings[3847] ?? DecodeAndCache(3847, 139518, 65);
        }
        public static string GetString3848()
        {
            // 139583 + 25 = 139608, the start of 3849.
            return CachedStrings[3848] ?? DecodeAndCache(3848, 139583, 25);
        }
        public static string GetString3849()
        {
            // 139608 + 51 = 139659, the start of 3850.
            return CachedStrings[3849] ?? DecodeAndCache(3849, 139608, 51);
        }
        public static string GetString3850()
        {
            // 139659 + 43 = 139702, the start of 3851. By this point the 118 entries 3733 through
            // 3850 have used 139702 - 135500 = 4202 positions.
            return CachedStrings[3850] ?? DecodeAndCache(3850, 139659, 43);
        }
        public static string GetString3851()
        {
            // 139702 + 40 = 139742, where 3852 begins.
            return CachedStrings[3851] ?? DecodeAndCache(3851, 139702, 40);
        }
        public static string GetString3852()
        {
            // 139742 + 45 = 139787, the start of 3853.
            return CachedStrings[3852] ?? DecodeAndCache(3852, 139742, 45);
        }
        public static string GetString3853()
        {
            // 139787 + 56 = 139843, the start of 3854.
            return CachedStrings[3853] ?? DecodeAndCache(3853, 139787, 56);
        }
        public static string GetString3854()
        {
            // 139843 + 47 = 139890, where 3855 begins.
            return CachedStrings[3854] ?? DecodeAndCache(3854, 139843, 47);
        }
        public static string GetString3855()
        {
            // 139890 + 32 = 139922, the start of 3856.
            return CachedStrings[3855] ?? DecodeAndCache(3855, 139890, 32);
        }
        public static string GetString3856()
        {
            // 139922 + 43 = 139965, the start of the 6-long entry 3857.
            return CachedStrings[3856] ?? DecodeAndCache(3856, 139922, 43);
        }
        public static string GetString3857()
        {
            // 139965 + 6 = 139971, where two 8-long entries begin.
            return CachedStrings[3857] ?? DecodeAndCache(3857, 139965, 6);
        }
        public static string GetString3858()
        {
            // First of two 8-long entries: 139971 + 8 = 139979, where 3859 starts.
            return CachedStrings[3858] ?? DecodeAndCache(3858, 139971, 8);
        }
        public static string GetString3859()
        {
            // 139979 + 8 = 139987, the start of 3860.
            return CachedStrings[3859] ?? DecodeAndCache(3859, 139979, 8);
        }
        public static string GetString3860()
        {
            // 139987 + 16 = 140003, the start of 3861.
            return CachedStrings[3860] ?? DecodeAndCache(3860, 139987, 16);
        }
        public static string GetString3861()
        {
            // 140003 + 13 = 140016, where the single-position entry 3862 begins.
            return CachedStrings[3861] ?? DecodeAndCache(3861, 140003, 13);
        }
        public static string GetString3862()
        {
            // Single-position entry: 140016 + 1 = 140017, which is exactly where 3863 starts.
            return CachedStrings[3862] ?? DecodeAndCache(3862, 140016, 1);
        }
        public static string GetString3863()
        {
            // Another single-position entry directly after 3862: 140017 + 1 = 140018. The two
            // share a length but not a position, so they are separate texts.
            return CachedStrings[3863] ?? DecodeAndCache(3863, 140017, 1);
        }
        public static string GetString3864()
        {
            // 140018 + 37 = 140055, the start of 3865.
            return CachedStrings[3864] ?? DecodeAndCache(3864, 140018, 37);
        }
        public static string GetString3865()
        {
            // 140055 + 29 = 140084, where the 88-long entry 3866 begins.
            return CachedStrings[3865] ?? DecodeAndCache(3865, 140055, 29);
        }
        public static string GetString3866()
        {
            // 140084 + 88 = 140172, the start of 3867.
            return CachedStrings[3866] ?? DecodeAndCache(3866, 140084, 88);
        }
        public static string GetString3867()
        {
            // 140172 + 81 = 140253, the start of 3868.
            return CachedStrings[3867] ?? DecodeAndCache(3867, 140172, 81);
        }
        public static string GetString3868()
        {
            // 140253 + 19 = 140272, where the single-position entry 3869 sits.
            return CachedStrings[3868] ?? DecodeAndCache(3868, 140253, 19);
        }
        public static string GetString3869()
        {
            // Single-position entry: 140272 + 1 = 140273, the start of 3870.
            return CachedStrings[3869] ?? DecodeAndCache(3869, 140272, 1);
        }
        public static string GetString3870()
        {
            // 140273 + 89 = 140362, the start of the 2-long entry 3871.
            return CachedStrings[3870] ?? DecodeAndCache(3870, 140273, 89);
        }
        public static string GetString3871()
        {
            return CachedStrings[3871] ?? DecodeAndCache(3871, 140362, 2);
        }
        public static string GetString3872()
        {
            // Two 2-long entries back to back: 140362 + 2 = 140364 and 140364 + 2 = 140366, where
            // 3873 starts.
            return CachedStrings[3872] ?? DecodeAndCache(3872, 140364, 2);
        }
        public static string GetString3873()
        {
            // 140366 + 5 = 140371, the start of 3874.
            return CachedStrings[3873] ?? DecodeAndCache(3873, 140366, 5);
        }
        public static string GetString3874()
        {
            // Same length as 3810, at a different place: 140371 + 60 = 140431.
            return CachedStrings[3874] ?? DecodeAndCache(3874, 140371, 60);
        }
        public static string GetString3875()
        {
            // 140431 + 34 = 140465, the start of 3876.
            return CachedStrings[3875] ?? DecodeAndCache(3875, 140431, 34);
        }
        public static string GetString3876()
        {
            // 140465 + 39 = 140504, where 3877 begins.
            return CachedStrings[3876] ?? DecodeAndCache(3876, 140465, 39);
        }
        public static string GetString3877()
        {
            // 140504 + 38 = 140542, the start of 3878.
            return CachedStrings[3877] ?? DecodeAndCache(3877, 140504, 38);
        }
        public static string GetString3878()
        {
            // 140542 + 58 = 140600, the start of the 135-long entry 3879.
            return CachedStrings[3878] ?? DecodeAndCache(3878, 140542, 58);
        }
        public static string GetString3879()
        {
            // Long entry: 140600 + 135 = 140735, the start of 3880.
            return CachedStrings[3879] ?? DecodeAndCache(3879, 140600, 135);
        }
        public static string GetString3880()
        {
            // 140735 + 91 = 140826, where the 102-long entry 3881 begins.
            return CachedStrings[3880] ?? DecodeAndCache(3880, 140735, 91);
        }
        public static string GetString3881()
        {
            // 140826 + 102 = 140928, where 3882 starts.
            return CachedStrings[3881] ?? DecodeAndCache(3881, 140826, 102);
        }
        public static string GetString3882()
        {
            // 140928 + 72 = 141000, the start of 3883.
            return CachedStrings[3882] ?? DecodeAndCache(3882, 140928, 72);
        }
        public static string GetString3883()
        {
            // 141000 + 14 = 141014, the start of 3884.
            return CachedStrings[3883] ?? DecodeAndCache(3883, 141000, 14);
        }
        public static string GetString3884()
        {
            // 141014 + 21 = 141035, where 3885 begins.
            return CachedStrings[3884] ?? DecodeAndCache(3884, 141014, 21);
        }
        public static string GetString3885()
        {
            // 141035 + 26 = 141061, the start of 3886.
            return CachedStrings[3885] ?? DecodeAndCache(3885, 141035, 26);
        }
        public static string GetString3886()
        {
            return CachedStrings[3886] ?? DecodeAndCache(3886, 141061, 43);
        }
        public static string GetString3887()
        {
            // Same length as 3886: 141061 + 43 = 141104, then 141104 + 43 = 141147 for 3888.
            return CachedStrings[3887] ?? DecodeAndCache(3887, 141104, 43);
        }
        public static string GetString3888()
        {
            // 141147 + 27 = 141174, the start of 3889.
            return CachedStrings[3888] ?? DecodeAndCache(3888, 141147, 27);
        }
        public static string GetString3889()
        {
            // 141174 + 35 = 141209, where 3890 begins.
            return CachedStrings[3889] ?? DecodeAndCache(3889, 141174, 35);
        }
        public static string GetString3890()
        {
            // 141209 + 51 = 141260, the start of 3891.
            return CachedStrings[3890] ?? DecodeAndCache(3890, 141209, 51);
        }
        public static string GetString3891()
        {
            // 141260 + 46 = 141306, the start of the 4-long entry 3892.
            return CachedStrings[3891] ?? DecodeAndCache(3891, 141260, 46);
        }
        public static string GetString3892()
        {
            // 141306 + 4 = 141310, the start of 3893.
            return CachedStrings[3892] ?? DecodeAndCache(3892, 141306, 4);
        }
        public static string GetString3893()
        {
            // 141310 + 9 = 141319, the start of 3894.
            return CachedStrings[3893] ?? DecodeAndCache(3893, 141310, 9);
        }
        public static string GetString3894()
        {
            // 141319 + 20 = 141339, where 3895 begins.
            return CachedStrings[3894] ?? DecodeAndCache(3894, 141319, 20);
        }
        public static string GetString3895()
        {
            // 141339 + 15 = 141354, the start of 3896.
            return CachedStrings[3895] ?? DecodeAndCache(3895, 141339, 15);
        }
        public static string GetString3896()
        {
            // 141354 + 22 = 141376, the start of 3897.
            return CachedStrings[3896] ?? DecodeAndCache(3896, 141354, 22);
        }
        public static string GetString3897()
        {
            // 141376 + 11 = 141387, where 3898 begins.
            return CachedStrings[3897] ?? DecodeAndCache(3897, 141376, 11);
        }
        public static string GetString3898()
        {
            // 141387 + 29 = 141416, the start of 3899.
            return CachedStrings[3898] ?? DecodeAndCache(3898, 141387, 29);
        }
        public static string GetString3899()
        {
            // 141416 + 27 = 141443, the start of 3900.
            return CachedStrings[3899] ?? DecodeAndCache(3899, 141416, 27);
        }
        public static string GetString3900()
        {
            // 141443 + 37 = 141480, the start of 3901. The 168 entries 3733 through 3900 use
            // 141480 - 135500 = 5980 positions.
            return CachedStrings[3900] ?? DecodeAndCache(3900, 141443, 37);
        }
        public static string GetString3901()
        {
            // 141480 + 83 = 141563, the start of 3902.
            return CachedStrings[3901] ?? DecodeAndCache(3901, 141480, 83);
        }
        public static string GetString3902()
        {
            return CachedStrings[3902] ?? DecodeAndCache(3902, 141563, 47);
        }
        public static string GetString3903()
        {
            // Same length as 3902: 141563 + 47 = 141610, then 141610 + 47 = 141657 for 3904.
            return CachedStrings[3903] ?? DecodeAndCache(3903, 141610, 47);
        }
        public static string GetString3904()
        {
            // 141657 + 37 = 141694, the start of 3905.
            return CachedStrings[3904] ?? DecodeAndCache(3904, 141657, 37);
        }
        public static string GetString3905()
        {
            // 141694 + 48 = 141742, where 3906 begins.
            return CachedStrings[3905] ?? DecodeAndCache(3905, 141694, 48);
        }
        public static string GetString3906()
        {
            // 141742 + 55 = 141797, the start of 3907.
            return CachedStrings[3906] ?? DecodeAndCache(3906, 141742, 55);
        }
        public static string GetString3907()
        {
            // 141797 + 52 = 141849, the start of 3908.
            return CachedStrings[3907] ?? DecodeAndCache(3907, 141797, 52);
        }
        public static string GetString3908()
        {
            // 141849 + 42 = 141891, where 3909 begins.
            return CachedStrings[3908] ?? DecodeAndCache(3908, 141849, 42);
        }
        public static string GetString3909()
        {
            // 141891 + 46 = 141937, the start of 3910.
            return CachedStrings[3909] ?? DecodeAndCache(3909, 141891, 46);
        }
        public static string GetString3910()
        {
            // 141937 + 78 = 142015, the start of 3911.
            return CachedStrings[3910] ?? DecodeAndCache(3910, 141937, 78);
        }
        public static string GetString3911()
        {
            // 142015 + 35 = 142050, where 3912 begins.
            return CachedStrings[3911] ?? DecodeAndCache(3911, 142015, 35);
        }
        public static string GetString3912()
        {
            // 142050 + 43 = 142093, the start of 3913.
            return CachedStrings[3912] ?? DecodeAndCache(3912, 142050, 43);
        }
        public static string GetString3913()
        {
            // 142093 + 52 = 142145, the start of 3914.
            return CachedStrings[3913] ?? DecodeAndCache(3913, 142093, 52);
        }
        public static string GetString3914()
        {
            // 142145 + 42 = 142187, where 3915 begins.
            return CachedStrings[3914] ?? DecodeAndCache(3914, 142145, 42);
        }
        public static string GetString3915()
        {
            // 142187 + 85 = 142272, where the 1512-long entry 3916 starts.
            return CachedStrings[3915] ?? DecodeAndCache(3915, 142187, 85);
        }
        public static string GetString3916()
        {
            // Longest entry in this range by far: 142272 + 1512 = 143784, where 3917 begins. If
            // its length changes, every later offset in this range moves by the same amount.
            return CachedStrings[3916] ?? DecodeAndCache(3916, 142272, 1512);
        }
        public static string GetString3917()
        {
            // 143784 + 31 = 143815, the start of 3918. Entry 3916 before it, at 1512 positions,
            // takes more than a ninth of the range's 13216.
            return CachedStrings[3917] ?? DecodeAndCache(3917, 143784, 31);
        }
        public static string GetString3918()
        {
            // 143815 + 48 = 143863, the start of 3919.
            return CachedStrings[3918] ?? DecodeAndCache(3918, 143815, 48);
        }
        public static string GetString3919()
        {
            // 143863 + 9 = 143872, where 3920 begins.
            return CachedStrings[3919] ?? DecodeAndCache(3919, 143863, 9);
        }
        public static string GetString3920()
        {
            // 143872 + 14 = 143886, the start of 3921.
            return CachedStrings[3920] ?? DecodeAndCache(3920, 143872, 14);
        }
        public static string GetString3921()
        {
            // 143886 + 89 = 143975, the start of 3922.
            return CachedStrings[3921] ?? DecodeAndCache(3921, 143886, 89);
        }
        public static string GetString3922()
        {
            // 143975 + 35 = 144010, the start of 3923.
            return CachedStrings[3922] ?? DecodeAndCache(3922, 143975, 35);
        }
        public static string GetString3923()
        {
            // 144010 + 15 = 144025, where 3924 begins.
            return CachedStrings[3923] ?? DecodeAndCache(3923, 144010, 15);
        }
        public static string GetString3924()
        {
            // 144025 + 28 = 144053, the start of 3925.
            return CachedStrings[3924] ?? DecodeAndCache(3924, 144025, 28);
        }
        public static string GetString3925()
        {
            // 144053 + 39 = 144092, the start of 3926.
            return CachedStrings[3925] ?? DecodeAndCache(3925, 144053, 39);
        }
        public static string GetString3926()
        {
            // 144092 + 22 = 144114, where 3927 begins.
            return CachedStrings[3926] ?? DecodeAndCache(3926, 144092, 22);
        }
        public static string GetString3927()
        {
            // 144114 + 34 = 144148, the start of the 108-long entry 3928.
            return CachedStrings[3927] ?? DecodeAndCache(3927, 144114, 34);
        }
        public static string GetString3928()
        {
            // 144148 + 108 = 144256, the start of 3929.
            return CachedStrings[3928] ?? DecodeAndCache(3928, 144148, 108);
        }
        public static string GetString3929()
        {
            // 144256 + 37 = 144293, the start of 3930.
            return CachedStrings[3929] ?? DecodeAndCache(3929, 144256, 37);
        }
        public static string GetString3930()
        {
            // 144293 + 24 = 144317, where 3931 begins.
            return CachedStrings[3930] ?? DecodeAndCache(3930, 144293, 24);
        }
        public static string GetString3931()
        {
            // 144317 + 30 = 144347, the start of 3932.
            return CachedStrings[3931] ?? DecodeAndCache(3931, 144317, 30);
        }
        public static string GetString3932()
        {
            // 144347 + 31 = 144378, the start of 3933.
            return CachedStrings[3932] ?? DecodeAndCache(3932, 144347, 31);
        }
        public static string GetString3933()
        {
            // 144378 + 15 = 144393, where 3934 begins.
            return CachedStrings[3933] ?? DecodeAndCache(3933, 144378, 15);
        }
        public static string GetString3934()
        {
            // 144393 + 30 = 144423, the start of 3935.
            return CachedStrings[3934] ?? DecodeAndCache(3934, 144393, 30);
        }
        public static string GetString3935()
        {
            // 144423 + 24 = 144447, the start of 3936.
            return CachedStrings[3935] ?? DecodeAndCache(3935, 144423, 24);
        }
        public static string GetString3936()
        {
            // 144447 + 33 = 144480, where 3937 begins.
            return CachedStrings[3936] ?? DecodeAndCache(3936, 144447, 33);
        }
        public static string GetString3937()
        {
            // 144480 + 21 = 144501, the start of 3938.
            return CachedStrings[3937] ?? DecodeAndCache(3937, 144480, 21);
        }
        public static string GetString3938()
        {
            // 144501 + 37 = 144538, the start of 3939.
            return CachedStrings[3938] ?? DecodeAndCache(3938, 144501, 37);
        }
        public static string GetString3939()
        {
            // 144538 + 15 = 144553, where 3940 begins.
            return CachedStrings[3939] ?? DecodeAndCache(3939, 144538, 15);
        }
        public static string GetString3940()
        {
            // 144553 + 36 = 144589, the start of 3941.
            return CachedStrings[3940] ?? DecodeAndCache(3940, 144553, 36);
        }
        public static string GetString3941()
        {
            // 144589 + 27 = 144616, the start of the 107-long entry 3942.
            return CachedStrings[3941] ?? DecodeAndCache(3941, 144589, 27);
        }
        public static string GetString3942()
        {
            // 144616 + 107 = 144723, the start of 3943.
            return CachedStrings[3942] ?? DecodeAndCache(3942, 144616, 107);
        }
        public static string GetString3943()
        {
            // 144723 + 29 = 144752, the start of 3944.
            return CachedStrings[3943] ?? DecodeAndCache(3943, 144723, 29);
        }
        public static string GetString3944()
        {
            // 144752 + 37 = 144789, where 3945 begins.
            return CachedStrings[3944] ?? DecodeAndCache(3944, 144752, 37);
        }
        public static string GetString3945()
        {
            // 144789 + 52 = 144841, the start of 3946.
            return CachedStrings[3945] ?? DecodeAndCache(3945, 144789, 52);
        }
        public static string GetString3946()
        {
            // 144841 + 63 = 144904, the start of 3947.
            return CachedStrings[3946] ?? DecodeAndCache(3946, 144841, 63);
        }
        public static string GetString3947()
        {
            // 144904 + 53 = 144957, where 3948 begins.
            return CachedStrings[3947] ?? DecodeAndCache(3947, 144904, 53);
        }
        public static string GetString3948()
        {
            // 144957 + 42 = 144999, the start of 3949.
            return CachedStrings[3948] ?? DecodeAndCache(3948, 144957, 42);
        }
        public static string GetString3949()
        {
            // 144999 + 33 = 145032, the start of the first of three 17-long entries.
            return CachedStrings[3949] ?? DecodeAndCache(3949, 144999, 33);
        }
        public static string GetString3950()
        {
            // 145032 + 17 = 145049, the start of 3951. The 218 entries 3733 through 3950 use
            // 145049 - 135500 = 9549 positions.
            return CachedStrings[3950] ?? DecodeAndCache(3950, 145032, 17);
        }
        public static string GetString3951()
        {
            return CachedStrings[3951] ?? DecodeAndCache(3951, 145049, 17);
        }
        public static string GetString3952()
        {
            // Third 17-long entry in a row: 145032, 145049 and 145066 each advance by 17, and
            // 145066 + 17 = 145083 starts 3953.
            return CachedStrings[3952] ?? DecodeAndCache(3952, 145066, 17);
        }
        public static string GetString3953()
        {
            // 145083 + 29 = 145112, the start of 3954.
            return CachedStrings[3953] ?? DecodeAndCache(3953, 145083, 29);
        }
        public static string GetString3954()
        {
            // 145112 + 27 = 145139, where 3955 begins.
            return CachedStrings[3954] ?? DecodeAndCache(3954, 145112, 27);
        }
        public static string GetString3955()
        {
            // 145139 + 20 = 145159, the start of 3956.
            return CachedStrings[3955] ?? DecodeAndCache(3955, 145139, 20);
        }
        public static string GetString3956()
        {
            // 145159 + 33 = 145192, the start of 3957.
            return CachedStrings[3956] ?? DecodeAndCache(3956, 145159, 33);
        }
        public static string GetString3957()
        {
            // 145192 + 31 = 145223, where 3958 begins.
            return CachedStrings[3957] ?? DecodeAndCache(3957, 145192, 31);
        }
        public static string GetString3958()
        {
            // 145223 + 12 = 145235, the start of 3959.
            return CachedStrings[3958] ?? DecodeAndCache(3958, 145223, 12);
        }
        public static string GetString3959()
        {
            return CachedStrings[3959] ?? DecodeAndCache(3959, 145235, 13);
        }
        public static string GetString3960()
        {
            // Same length as 3959: 145235 + 13 = 145248, then 145248 + 13 = 145261 for 3961.
            return CachedStrings[3960] ?? DecodeAndCache(3960, 145248, 13);
        }
        public static string GetString3961()
        {
            // 145261 + 33 = 145294, the start of the 148-long entry 3962.
            return CachedStrings[3961] ?? DecodeAndCache(3961, 145261, 33);
        }
        public static string GetString3962()
        {
            // Long entry: 145294 + 148 = 145442, the start of 3963.
            return CachedStrings[3962] ?? DecodeAndCache(3962, 145294, 148);
        }
        public static string GetString3963()
        {
            // 145442 + 28 = 145470, the start of 3964.
            return CachedStrings[3963] ?? DecodeAndCache(3963, 145442, 28);
        }
        public static string GetString3964()
        {
            // 145470 + 38 = 145508, where 3965 begins.
            return CachedStrings[3964] ?? DecodeAndCache(3964, 145470, 38);
        }
        public static string GetString3965()
        {
            // 145508 + 54 = 145562, the start of 3966.
            return CachedStrings[3965] ?? DecodeAndCache(3965, 145508, 54);
        }
        public static string GetString3966()
        {
            // 145562 + 52 = 145614, the start of 3967.
            return CachedStrings[3966] ?? DecodeAndCache(3966, 145562, 52);
        }
        public static string GetString3967()
        {
            // 145614 + 28 = 145642, where 3968 begins.
            return CachedStrings[3967] ?? DecodeAndCache(3967, 145614, 28);
        }
        public static string GetString3968()
        {
            // 145642 + 69 = 145711, the start of the 98-long entry 3969.
            return CachedStrings[3968] ?? DecodeAndCache(3968, 145642, 69);
        }
        public static string GetString3969()
        {
            // 145711 + 98 = 145809, the start of 3970.
            return CachedStrings[3969] ?? DecodeAndCache(3969, 145711, 98);
        }
        public static string GetString3970()
        {
            // 145809 + 49 = 145858, the start of the first 9-long entry, 3971.
            return CachedStrings[3970] ?? DecodeAndCache(3970, 145809, 49);
        }
        public static string GetString3971()
        {
            return CachedStrings[3971] ?? DecodeAndCache(3971, 145858, 9);
        }
        public static string GetString3972()
        {
            // Second 9-long entry after 3971: 145858 + 9 = 145867, then 145867 + 9 = 145876 for
            // 3973.
            return CachedStrings[3972] ?? DecodeAndCache(3972, 145867, 9);
        }
        public static string GetString3973()
        {
            // 145876 + 15 = 145891, the start of 3974.
            return CachedStrings[3973] ?? DecodeAndCache(3973, 145876, 15);
        }
        public static string GetString3974()
        {
            // 145891 + 8 = 145899, where 3975 begins.
            return CachedStrings[3974] ?? DecodeAndCache(3974, 145891, 8);
        }
        public static string GetString3975()
        {
            // 145899 + 14 = 145913, the start of 3976.
            return CachedStrings[3975] ?? DecodeAndCache(3975, 145899, 14);
        }
        public static string GetString3976()
        {
            // 145913 + 11 = 145924, the start of 3977.
            return CachedStrings[3976] ?? DecodeAndCache(3976, 145913, 11);
        }
        public static string GetString3977()
        {
            // 145924 + 13 = 145937, where 3978 begins.
            return CachedStrings[3977] ?? DecodeAndCache(3977, 145924, 13);
        }
        public static string GetString3978()
        {
            // 145937 + 16 = 145953, the start of 3979.
            return CachedStrings[3978] ?? DecodeAndCache(3978, 145937, 16);
        }
        public static string GetString3979()
        {
            // 145953 + 12 = 145965, the start of 3980.
            return CachedStrings[3979] ?? DecodeAndCache(3979, 145953, 12);
        }
        public static string GetString3980()
        {
            // 145965 + 13 = 145978, where 3981 begins.
            return CachedStrings[3980] ?? DecodeAndCache(3980, 145965, 13);
        }
        public static string GetString3981()
        {
            // 145978 + 8 = 145986, the start of 3982.
            return CachedStrings[3981] ?? DecodeAndCache(3981, 145978, 8);
        }
        public static string GetString3982()
        {
            // 145986 + 46 = 146032, the start of 3983.
            return CachedStrings[3982] ?? DecodeAndCache(3982, 145986, 46);
        }
        public static string GetString3983()
        {
            // 146032 + 15 = 146047, where 3984 begins.
            return CachedStrings[3983] ?? DecodeAndCache(3983, 146032, 15);
        }
        public static string GetString3984()
        {
            // 146047 + 16 = 146063, the start of 3985.
            return CachedStrings[3984] ?? DecodeAndCache(3984, 146047, 16);
        }
        public static string GetString3985()
        {
            // 146063 + 39 = 146102, the start of 3986.
            return CachedStrings[3985] ?? DecodeAndCache(3985, 146063, 39);
        }
        public static string GetString3986()
        {
            // 146102 + 50 = 146152, where 3987 begins.
            return CachedStrings[3986] ?? DecodeAndCache(3986, 146102, 50);
        }
        public static string GetString3987()
        {
            // 146152 + 29 = 146181, the start of 3988.
            return CachedStrings[3987] ?? DecodeAndCache(3987, 146152, 29);
        }
        public static string GetString3988()
        {
            // 146181 + 78 = 146259, where the 111-long entry 3989 starts.
            return CachedStrings[3988] ?? DecodeAndCache(3988, 146181, 78);
        }
        public static string GetString3989()
        {
            // 146259 + 111 = 146370, the start of 3990.
            return CachedStrings[3989] ?? DecodeAndCache(3989, 146259, 111);
        }
        public static string GetString3990()
        {
            // 146370 + 67 = 146437, the start of 3991.
            return CachedStrings[3990] ?? DecodeAndCache(3990, 146370, 67);
        }
        public static string GetString3991()
        {
            // 146437 + 9 = 146446, where 3992 begins.
            return CachedStrings[3991] ?? DecodeAndCache(3991, 146437, 9);
        }
        public static string GetString3992()
        {
            // 146446 + 12 = 146458, the start of 3993.
            return CachedStrings[3992] ?? DecodeAndCache(3992, 146446, 12);
        }
        public static string GetString3993()
        {
            return CachedStrings[3993] ?? DecodeAndCache(3993, 146458, 10);
        }
        public static string GetString3994()
        {
            // Repeats the length of 3993: 146458 + 10 = 146468, then 146468 + 10 = 146478.
            return CachedStrings[3994] ?? DecodeAndCache(3994, 146468, 10);
        }
        public static string GetString3995()
        {
            // 146478 + 6 = 146484, the start of 3996.
            return CachedStrings[3995] ?? DecodeAndCache(3995, 146478, 6);
        }
        public static string GetString3996()
        {
            return CachedStrings[3996] ?? DecodeAndCache(3996, 146484, 5);
        }
        public static string GetString3997()
        {
            // Repeats the length of 3996: 146484 + 5 = 146489, then 146489 + 5 = 146494 for 3998.
            return CachedStrings[3997] ?? DecodeAndCache(3997, 146489, 5);
        }
        public static string GetString3998()
        {
            // Long entry: 146494 + 170 = 146664, the start of 3999.
            return CachedStrings[3998] ?? DecodeAndCache(3998, 146494, 170);
        }
        public static string GetString3999()
        {
            // 146664 + 17 = 146681, the start of 4000.
            return CachedStrings[3999] ?? DecodeAndCache(3999, 146664, 17);
        }
        public static string GetString4000()
        {
            // 146681 + 15 = 146696, the start of 4001. The 268 entries 3733 through 4000 use
            // 146696 - 135500 = 11196 positions, leaving 2020 for the last 65.
            return CachedStrings[4000] ?? DecodeAndCache(4000, 146681, 15);
        }
        public static string GetString4001()
        {
            // 146696 + 20 = 146716, where 4002 begins.
            return CachedStrings[4001] ?? DecodeAndCache(4001, 146696, 20);
        }
        public static string GetString4002()
        {
            // 146716 + 21 = 146737, the start of 4003.
            return CachedStrings[4002] ?? DecodeAndCache(4002, 146716, 21);
        }
        public static string GetString4003()
        {
            // 146737 + 27 = 146764, the start of 4004.
            return CachedStrings[4003] ?? DecodeAndCache(4003, 146737, 27);
        }
        public static string GetString4004()
        {
            // 146764 + 37 = 146801, where 4005 begins.
            return CachedStrings[4004] ?? DecodeAndCache(4004, 146764, 37);
        }
        public static string GetString4005()
        {
            // 146801 + 31 = 146832, the start of 4006.
            return CachedStrings[4005] ?? DecodeAndCache(4005, 146801, 31);
        }
        public static string GetString4006()
        {
            // 146832 + 34 = 146866, the start of 4007.
            return CachedStrings[4006] ?? DecodeAndCache(4006, 146832, 34);
        }
        public static string GetString4007()
        {
            // 146866 + 33 = 146899, where 4008 begins.
            return CachedStrings[4007] ?? DecodeAndCache(4007, 146866, 33);
        }
        public static string GetString4008()
        {
            // 146899 + 28 = 146927, the start of 4009.
            return CachedStrings[4008] ?? DecodeAndCache(4008, 146899, 28);
        }
        public static string GetString4009()
        {
            // 146927 + 49 = 146976, the start of 4010.
            return CachedStrings[4009] ?? DecodeAndCache(4009, 146927, 49);
        }
        public static string GetString4010()
        {
            // 146976 + 39 = 147015, where 4011 begins.
            return CachedStrings[4010] ?? DecodeAndCache(4010, 146976, 39);
        }
        public static string GetString4011()
        {
            // 147015 + 41 = 147056, the start of 4012.
            return CachedStrings[4011] ?? DecodeAndCache(4011, 147015, 41);
        }
        public static string GetString4012()
        {
            // 147056 + 32 = 147088, the start of 4013.
            return CachedStrings[4012] ?? DecodeAndCache(4012, 147056, 32);
        }
        public static string GetString4013()
        {
            // 147088 + 44 = 147132, where 4014 begins.
            return CachedStrings[4013] ?? DecodeAndCache(4013, 147088, 44);
        }
        public static string GetString4014()
        {
            // 147132 + 34 = 147166, the start of 4015.
            return CachedStrings[4014] ?? DecodeAndCache(4014, 147132, 34);
        }
        public static string GetString4015()
        {
            // 147166 + 40 = 147206, the start of the 383-long entry 4016.
            return CachedStrings[4015] ?? DecodeAndCache(4015, 147166, 40);
        }
        public static string GetString4016()
        {
            // Second-longest entry here: 147206 + 383 = 147589, where 4017 starts.
            return CachedStrings[4016] ?? DecodeAndCache(4016, 147206, 383);
        }
        public static string GetString4017()
        {
            // 147589 + 15 = 147604, the start of 4018.
            return CachedStrings[4017] ?? DecodeAndCache(4017, 147589, 15);
        }
        public static string GetString4018()
        {
            // 147604 + 35 = 147639, where 4019 begins.
            return CachedStrings[4018] ?? DecodeAndCache(4018, 147604, 35);
        }
        public static string GetString4019()
        {
            // 147639 + 34 = 147673, the start of 4020.
            return CachedStrings[4019] ?? DecodeAndCache(4019, 147639, 34);
        }
        public static string GetString4020()
        {
            // 147673 + 15 = 147688, the start of 4021.
            return CachedStrings[4020] ?? DecodeAndCache(4020, 147673, 15);
        }
        public static string GetString4021()
        {
            // 147688 + 20 = 147708, where 4022 begins.
            return CachedStrings[4021] ?? DecodeAndCache(4021, 147688, 20);
        }
        public static string GetString4022()
        {
            return CachedStrings[4022] ?? DecodeAndCache(4022, 147708, 29);
        }
        public static string GetString4023()
        {
            // Same length as 4022: 147708 + 29 = 147737, then 147737 + 29 = 147766 for 4024.
            return CachedStrings[4023] ?? DecodeAndCache(4023, 147737, 29);
        }
        public static string GetString4024()
        {
            // 147766 + 13 = 147779, the start of 4025.
            return CachedStrings[4024] ?? DecodeAndCache(4024, 147766, 13);
        }
        public static string GetString4025()
        {
            // 147779 + 17 = 147796, where 4026 begins.
            return CachedStrings[4025] ?? DecodeAndCache(4025, 147779, 17);
        }
        public static string GetString4026()
        {
            // 147796 + 8 = 147804, the start of 4027.
            return CachedStrings[4026] ?? DecodeAndCache(4026, 147796, 8);
        }
        public static string GetString4027()
        {
            // 147804 + 24 = 147828, the start of 4028.
            return CachedStrings[4027] ?? DecodeAndCache(4027, 147804, 24);
        }
        public static string GetString4028()
        {
            // 147828 + 25 = 147853, where 4029 begins.
            return CachedStrings[4028] ?? DecodeAndCache(4028, 147828, 25);
        }
        public static string GetString4029()
        {
            return CachedStrings[4029] ?? DecodeAndCache(4029, 147853, 17);
        }
        public static string GetString4030()
        {
            // Same length as 4029: 147853 + 17 = 147870, then 147870 + 17 = 147887 for 4031.
            return CachedStrings[4030] ?? DecodeAndCache(4030, 147870, 17);
        }
        public static string GetString4031()
        {
            // 147887 + 7 = 147894, the start of 4032.
            return CachedStrings[4031] ?? DecodeAndCache(4031, 147887, 7);
        }
        public static string GetString4032()
        {
            // 147894 + 15 = 147909, the start of 4033.
            return CachedStrings[4032] ?? DecodeAndCache(4032, 147894, 15);
        }
        public static string GetString4033()
        {
            // 147909 + 7 = 147916, the start of 4034.
            return CachedStrings[4033] ?? DecodeAndCache(4033, 147909, 7);
        }
        public static string GetString4034()
        {
            // 147916 + 16 = 147932, the start of 4035.
            return CachedStrings[4034] ?? DecodeAndCache(4034, 147916, 16);
        }
        public static string GetString4035()
        {
            // 147932 + 17 = 147949, where 4036 begins.
            return CachedStrings[4035] ?? DecodeAndCache(4035, 147932, 17);
        }
        public static string GetString4036()
        {
            // 147949 + 12 = 147961, the start of 4037.
            return CachedStrings[4036] ?? DecodeAndCache(4036, 147949, 12);
        }
        public static string GetString4037()
        {
            // 147961 + 61 = 148022, the start of 4038.
            return CachedStrings[4037] ?? DecodeAndCache(4037, 147961, 61);
        }
        public static string GetString4038()
        {
            // 148022 + 46 = 148068, where 4039 begins.
            return CachedStrings[4038] ?? DecodeAndCache(4038, 148022, 46);
        }
        public static string GetString4039()
        {
            // 148068 + 31 = 148099, the start of the 109-long entry 4040.
            return CachedStrings[4039] ?? DecodeAndCache(4039, 148068, 31);
        }
        public static string GetString4040()
        {
            // 148099 + 109 = 148208, the start of 4041.
            return CachedStrings[4040] ?? DecodeAndCache(4040, 148099, 109);
        }
        public static string GetString4041()
        {
            // 148208 + 74 = 148282, the start of 4042.
            return CachedStrings[4041] ?? DecodeAndCache(4041, 148208, 74);
        }
        public static string GetString4042()
        {
            // 148282 + 47 = 148329, where 4043 begins.
            return CachedStrings[4042] ?? DecodeAndCache(4042, 148282, 47);
        }
        public static string GetString4043()
        {
            // 148329 + 75 = 148404, the start of 4044.
            return CachedStrings[4043] ?? DecodeAndCache(4043, 148329, 75);
        }
        public static string GetString4044()
        {
            // 148404 + 68 = 148472, the start of 4045.
            return CachedStrings[4044] ?? DecodeAndCache(4044, 148404, 68);
        }
        public static string GetString4045()
        {
            // 148472 + 45 = 148517, where 4046 begins.
            return CachedStrings[4045] ?? DecodeAndCache(4045, 148472, 45);
        }
        public static string GetString4046()
        {
            // 148517 + 22 = 148539, the start of 4047.
            return CachedStrings[4046] ?? DecodeAndCache(4046, 148517, 22);
        }
        public static string GetString4047()
        {
            // 148539 + 79 = 148618, where the single-position entry 4048 starts.
            return CachedStrings[4047] ?? DecodeAndCache(4047, 148539, 79);
        }
        public static string GetString4048()
        {
            // Single-position entry: 148618 + 1 = 148619. From here to the end of the range every
            // entry is short; starts run 148619, 148623, 148627, 148632 and so on.
            return CachedStrings[4048] ?? DecodeAndCache(4048, 148618, 1);
        }
        public static string GetString4049()
        {
            return CachedStrings[4049] ?? DecodeAndCache(4049, 148619, 4);
        }
        public static string GetString4050()
        {
            return CachedStrings[4050] ?? DecodeAndCache(4050, 148623, 4);
        }
        public static string GetString4051()
        {
            // 148627 + 5 = 148632, the start of 4052.
            return CachedStrings[4051] ?? DecodeAndCache(4051, 148627, 5);
        }
        public static string GetString4052()
        {
            // 148632 + 4 = 148636, the start of 4053.
            return CachedStrings[4052] ?? DecodeAndCache(4052, 148632, 4);
        }
        public static string GetString4053()
        {
            // 148636 + 4 = 148640, where the 3-long entry 4054 begins.
            return CachedStrings[4053] ?? DecodeAndCache(4053, 148636, 4);
        }
        public static string GetString4054()
        {
            // 148640 + 3 = 148643, the start of 4055.
            return CachedStrings[4054] ?? DecodeAndCache(4054, 148640, 3);
        }
        public static string GetString4055()
        {
            // 148643 + 4 = 148647, the start of 4056.
            return CachedStrings[4055] ?? DecodeAndCache(4055, 148643, 4);
        }
        public static string GetString4056()
        {
            // 148647 + 5 = 148652, where 4057 begins.
            return CachedStrings[4056] ?? DecodeAndCache(4056, 148647, 5);
        }
        public static string GetString4057()
        {
            // The largest length in the closing short run: 148652 + 8 = 148660.
            return CachedStrings[4057] ?? DecodeAndCache(4057, 148652, 8);
        }
        public static string GetString4058()
        {
            // 148660 + 6 = 148666, the start of 4059.
            return CachedStrings[4058] ?? DecodeAndCache(4058, 148660, 6);
        }
        public static string GetString4059()
        {
            // 148666 + 9 = 148675, where 4060 begins.
            return CachedStrings[4059] ?? DecodeAndCache(4059, 148666, 9);
        }
        public static string GetString4060()
        {
            // 148675 + 6 = 148681, the start of 4061.
            return CachedStrings[4060] ?? DecodeAndCache(4060, 148675, 6);
        }
        public static string GetString4061()
        {
            // 148681 + 10 = 148691, the start of the 15-long entry 4062.
            return CachedStrings[4061] ?? DecodeAndCache(4061, 148681, 10);
        }
        public static string GetString4062()
        {
            // 148691 + 15 = 148706. After this, two 4-long entries and one 2-long entry close the
            // range.
            return CachedStrings[4062] ?? DecodeAndCache(4062, 148691, 15);
        }
        public static string GetString4063()
        {
            // 148706 + 4 = 148710, where 4064 begins. Only 4064 and 4065 lie between here and the
            // end of the range at 148716.
            return CachedStrings[4063] ?? DecodeAndCache(4063, 148706, 4);
        }
        public static string GetString4064()
        {
            // 148710 + 4 = 148714, where the final entry 4065 starts.
            return CachedStrings[4064] ?? DecodeAndCache(4064, 148710, 4);
        }
        public static string GetString4065()
        {
            // Last entry of the range: 148714 + 2 = 148716. CachedStrings must have a slot at
            // index 4065 or this read fails before any decoding.
            return CachedStrings[4065] ?? DecodeAndCache(4065, 148714, 2);
        }
    }
}
