/*
 * Holds tread, riser, cleat and related option values as public fields with no behaviour. Every
 * value a new instance starts with comes from the initializers below or from the language default
 * of zero, false or null. Related fields come in parallel groups, chiefly nine cleat positions
 * that each repeat the same set of measurements. Callers read and write the fields directly, and
 * nothing here validates or ranges them.
 */
using System.Xml.Serialization;

namespace TelsaNia
{
    public class Settings
    {
        public bool NoTreadFinishes;
        /// <summary>
        /// Both state strings start empty rather than null, so a new instance can be compared or
        /// concatenated without a null check.
        /// </summary>
        public string SteelTreadState = "";
        public string SteelFinishState = "";
        public double BoltRearUpstand;
        /// <summary>
        /// One declaration gives all four fields the same type, each with its own initial value of
        /// 40 or 75.
        /// </summary>
        public double TrayDepth = 40.0, TrayFront = 40.0, TrayRear = 40.0, BoltNosingDrop = 75.0;
        public double BoltHoleDrop, BoltOverlap = 40.0, BoltClearance = 2.0, BoltHoleDiameter = 14.0, BoltEdge = 50.0;
        /// <summary>
        /// BoltHoleCount starts at 2, one of only three integer fields, with BullnoseSide and
        /// Count, whose initial value is not zero.
        /// </summary>
        public int BoltHoleCount = 2;
        public int LandingFrontFold, LandingRearFold;
        public double LandingFrontReturn, LandingRearReturn;
        /// <summary>
        /// BullnoseLayout starts at 0 and BullnoseSide at 2, and these numeric codes are not mapped
        /// to meanings anywhere in this class.
        /// </summary>
        public int BullnoseLayout, BullnoseSide = 2;
        public double BullnoseRearAdjustment;
        public int BullnoseCount;
        public int BullnoseWrapSide;
        public double BullnoseProjection = 150.0, BullnoseStep = 75.0, BullnoseRadius;
        /// <summary>
        /// StructureType, FoldMode and StringerMode are plain integers, so any value is accepted
        /// and nothing here limits them to a range.
        /// </summary>
        public int StructureType;
        public double ConcreteJunctionRadius;
        public double ConcreteWaist = 200.0, ConcreteLandingWaist = 200.0;
        public int FoldMode;
        public bool CustomFolding;
        public double CustomFoldRadius;
        public bool SquareWinders;
        public int StringerMode;
        public bool RoundNosing, RoundSides, AdjustFirstRiser;
        public double NosingRadius, SideRadius, FirstRiserAdjustment;
        public bool CleatMidStraightEnabled;
        /// <summary>
        /// Each cleat position, here the middle straight one, carries enabled, drop, edge, offset,
        /// length, width and thickness. Drop and edge start at zero, while the rest default to 10,
        /// 150, 50 and 6, the same as every other position.
        /// </summary>
        public double CleatMidStraightDrop, CleatMidStraightEdge, CleatMidStraightOffset = 10.0, CleatMidStraightLength = 150.0, CleatMidStraightWidth = 50.0, CleatMidStraightThickness = 6.0;
        /// <summary>
        /// Among cleat fields, only the three straight positions and the ungrouped set have a Both
        /// flag, and each of these starts true.
        /// </summary>
        public bool CleatMidStraightBoth = true;
        public bool CleatMidOuterEnabled;
        public double CleatMidOuterDrop, CleatMidOuterEdge, CleatMidOuterOffset = 10.0, CleatMidOuterLength = 150.0, CleatMidOuterWidth = 50.0, CleatMidOuterThickness = 6.0;
        public bool CleatMidInnerEnabled;
        public double CleatMidInnerDrop, CleatMidInnerEdge, CleatMidInnerOffset = 10.0, CleatMidInnerLength = 150.0, CleatMidInnerWidth = 50.0, CleatMidInnerThickness = 6.0;
        public bool CleatUpperStraightEnabled;
        public double CleatUpperStraightDrop, CleatUpperStraightEdge, CleatUpperStraightOffset = 10.0, CleatUpperStraightLength = 150.0, CleatUpperStraightWidth = 50.0, CleatUpperStraightThickness = 6.0;
        public bool CleatUpperStraightBoth = true;
        public bool CleatUpperOuterEnabled;
        public double CleatUpperOuterDrop, CleatUpperOuterEdge, CleatUpperOuterOffset = 10.0, CleatUpperOuterLength = 150.0, CleatUpperOuterWidth = 50.0, CleatUpperOuterThickness = 6.0;
        public bool CleatUpperInnerEnabled;
        public double CleatUpperInnerDrop, CleatUpperInnerEdge, CleatUpperInnerOffset = 10.0, CleatUpperInnerLength = 150.0, CleatUpperInnerWidth = 50.0, CleatUpperInnerThickness = 6.0;
        /// <summary>
        /// Hole counts for all nine positions start at zero, while their diameters and end
        /// distances below start at 14 and 25.
        /// </summary>
        public int CleatStraightHoleCount;
        public int CleatInnerHoleCount;
        public int CleatOuterHoleCount;
        public int CleatMidStraightHoleCount;
        public int CleatMidInnerHoleCount;
        public int CleatMidOuterHoleCount;
        public int CleatUpperStraightHoleCount;
        public int CleatUpperInnerHoleCount;
        public int CleatUpperOuterHoleCount;
        public int CleatSettingsVersion;
        public double CleatStraightHoleDiameter = 14.0, CleatStraightHoleEndDistance = 25.0;
        public double CleatInnerHoleDiameter = 14.0, CleatInnerHoleEndDistance = 25.0;
        public double CleatOuterHoleDiameter = 14.0, CleatOuterHoleEndDistance = 25.0;
        public double CleatMidStraightHoleDiameter = 14.0, CleatMidStraightHoleEndDistance = 25.0;
        public double CleatMidInnerHoleDiameter = 14.0, CleatMidInnerHoleEndDistance = 25.0;
        public double CleatMidOuterHoleDiameter = 14.0, CleatMidOuterHoleEndDistance = 25.0;
        public double CleatUpperStraightHoleDiameter = 14.0, CleatUpperStraightHoleEndDistance = 25.0;
        public double CleatUpperInnerHoleDiameter = 14.0, CleatUpperInnerHoleEndDistance = 25.0;
        public double CleatUpperOuterHoleDiameter = 14.0, CleatUpperOuterHoleEndDistance = 25.0;
        public bool CleatStraightEnabled, CleatStraightBoth = true;
        public double CleatStraightDrop, CleatStraightEdge, CleatStraightOffset = 10.0, CleatStraightLength = 150.0, CleatStraightWidth = 50.0, CleatStraightThickness = 6.0;
        public bool CleatOuterEnabled;
        public double CleatOuterDrop, CleatOuterEdge, CleatOuterOffset = 10.0, CleatOuterLength = 150.0, CleatOuterWidth = 50.0, CleatOuterThickness = 6.0;
        public bool CleatInnerEnabled;
        public double CleatInnerDrop, CleatInnerEdge, CleatInnerOffset = 10.0, CleatInnerLength = 150.0, CleatInnerWidth = 50.0, CleatInnerThickness = 6.0;
        /// <summary>
        /// CleatBoth starts true, but IncludeCleats starts false.
        /// </summary>
        public bool CleatBoth = true, IncludeCleats;
        /// <summary>
        /// This ungrouped set repeats the per-position defaults of 10, 150, 50 and 6, with zero
        /// drop and edge.
        /// </summary>
        public double CleatOffset = 10.0, CleatLength = 150.0, CleatWidth = 50.0, CleatThickness = 6.0, CleatDrop, CleatEdge;
        public bool IncludeFFLTread;
        public double Start, Base;
        public double FFLGoing = 150.0;
        public double Front, Back, Inner = 500.0, Outer = 1500.0, Sweep = 180.0;
        public double Height = 2800.0, Radius = 500.0, Width = 1000.0;
        public bool RadiusIsOuter;
        public double RiserTopGap;
        public double RiserFinishDepth = 25.0;
        public bool RiserFinishBoth;
        public bool IncludeSteelRisers;
        public double RiserSteelThickness = 6.0;
        public bool RiserSteelBoth;
        public double Finish = 40.0, Steel = 6.0, SFront = 25.0, SBack = 25.0;
        public double RiserGap = 2.5, RiserBottomGap = 5.0, Check = 1000.0;
        /// <summary>
        /// Of all the booleans, only these two, the four cleat Both flags, SInnerEnabled,
        /// SOuterEnabled, HOuterOutward, FirstRiser and LastRiser start true.
        /// </summary>
        public bool FinishedTreadSolid = true, FinishedRiserSolid = true;
        public double ExtraInnerOffset, ExtraOuterOffset, RiserSetback = 25.0;
        public double HInnerOffset = 75.0, HOuterOffset = 75.0, SInnerWidth = 10.0, SOuterWidth = 10.0;
        public double SInnerOffset, SOuterOffset;
        public int SInnerPosition, SOuterPosition;
        /// <summary>
        /// The S sides start enabled while the H sides do not, and only HOuterOutward starts true,
        /// so the two H sides begin with opposite direction defaults.
        /// </summary>
        public bool SInnerEnabled = true, SOuterEnabled = true, HInnerEnabled, HOuterEnabled, HOuterOutward = true, HInnerOutward;
        public double BeforeGoing = 250.0, AfterGoing = 250.0;
        public int StraightBefore, StraightAfter;
        public bool CW;
        public bool IncludeSteel;
        /// <summary>
        /// FinishBoth, SteelBoth and IncludeRisers are set to false explicitly, which is the same
        /// value they would get without an initializer.
        /// </summary>
        public bool FinishBoth = false, SteelBoth = false;
        public int Count = 15;
        public bool FirstRiser = true, LastRiser = true, IncludeRisers = false;
    }
}
