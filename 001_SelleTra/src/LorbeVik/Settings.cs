/*
 * Holds stair and cleat parameters as a flat set of public mutable fields, each with a field
 * initializer or the C# default of zero or false, and no methods, properties or validation.
 * Because it is a reference type, every holder of one instance reads and writes the same values,
 * so a change made through one reference is seen by all others. Nothing here checks ranges or
 * relations between fields, so any such rule must be kept by the code that fills or reads them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LorbeVik
{
    public class Settings
    {
        /// <summary>
        /// ConcreteWaist and ConcreteLandingWaist both start at 200. The fields from here down to
        /// NosingRadius that lack an initializer start with StructureType, StringerMode and
        /// FoldMode at 0 and every flag false.
        /// </summary>
        public double ConcreteWaist = 200;
        public double ConcreteLandingWaist = 200;
        public int StructureType;
        public double ConcreteJunctionRadius;
        public int StringerMode;
        public int FoldMode;
        public bool CustomFolding;
        /// <summary>
        /// CustomFoldRadius already holds 6.0 while CustomFolding starts false, so setting the flag
        /// alone gives a non-zero radius.
        /// </summary>
        public double CustomFoldRadius = 6.0;
        public bool RoundNosing;
        public bool RoundSides;
        public bool AdjustFirstRiser;
        /// <summary>
        /// NosingRadius, SideRadius and FirstRiserAdjustment start at 0 regardless of the
        /// RoundNosing, RoundSides and AdjustFirstRiser flags. Setting one of those flags alone
        /// leaves its value at zero.
        /// </summary>
        public double NosingRadius;
        public double SideRadius;
        public double FirstRiserAdjustment;
        /// <summary>
        /// Every cleat group below follows one pattern. Enabled is false, Drop and Edge are 0,
        /// Offset is 10.0, Length is 150.0, Width is 50.0 and Thickness is 6.0. The straight groups
        /// also carry a Both flag that starts true.
        /// </summary>
        public bool CleatMidStraightEnabled;
        public double CleatMidStraightDrop;
        public double CleatMidStraightEdge;
        public double CleatMidStraightOffset = 10.0;
        public double CleatMidStraightLength = 150.0;
        public double CleatMidStraightWidth = 50.0;
        public double CleatMidStraightThickness = 6.0;
        public bool CleatMidStraightBoth = true;
        public bool CleatMidOuterEnabled;
        public double CleatMidOuterDrop;
        public double CleatMidOuterEdge;
        public double CleatMidOuterOffset = 10.0;
        public double CleatMidOuterLength = 150.0;
        public double CleatMidOuterWidth = 50.0;
        public double CleatMidOuterThickness = 6.0;
        public bool CleatMidInnerEnabled;
        public double CleatMidInnerDrop;
        public double CleatMidInnerEdge;
        public double CleatMidInnerOffset = 10.0;
        public double CleatMidInnerLength = 150.0;
        public double CleatMidInnerWidth = 50.0;
        public double CleatMidInnerThickness = 6.0;
        public bool CleatUpperStraightEnabled;
        public double CleatUpperStraightDrop;
        public double CleatUpperStraightEdge;
        public double CleatUpperStraightOffset = 10.0;
        public double CleatUpperStraightLength = 150.0;
        public double CleatUpperStraightWidth = 50.0;
        public double CleatUpperStraightThickness = 6.0;
        public bool CleatUpperStraightBoth = true;
        public bool CleatUpperOuterEnabled;
        public double CleatUpperOuterDrop;
        public double CleatUpperOuterEdge;
        public double CleatUpperOuterOffset = 10.0;
        public double CleatUpperOuterLength = 150.0;
        public double CleatUpperOuterWidth = 50.0;
        public double CleatUpperOuterThickness = 6.0;
        public bool CleatUpperInnerEnabled;
        public double CleatUpperInnerDrop;
        public double CleatUpperInnerEdge;
        public double CleatUpperInnerOffset = 10.0;
        public double CleatUpperInnerLength = 150.0;
        public double CleatUpperInnerWidth = 50.0;
        public double CleatUpperInnerThickness = 6.0;
        /// <summary>
        /// Hole settings come in nine sets of count, diameter and end distance. Every count starts
        /// at 0, every diameter at 14.0 and every end distance at 25.0.
        /// </summary>
        public int CleatStraightHoleCount;
        public double CleatStraightHoleDiameter = 14.0;
        public double CleatStraightHoleEndDistance = 25.0;
        public int CleatInnerHoleCount;
        public double CleatInnerHoleDiameter = 14.0;
        public double CleatInnerHoleEndDistance = 25.0;
        public int CleatOuterHoleCount;
        public double CleatOuterHoleDiameter = 14.0;
        public double CleatOuterHoleEndDistance = 25.0;
        public int CleatMidStraightHoleCount;
        public double CleatMidStraightHoleDiameter = 14.0;
        public double CleatMidStraightHoleEndDistance = 25.0;
        public int CleatMidInnerHoleCount;
        public double CleatMidInnerHoleDiameter = 14.0;
        public double CleatMidInnerHoleEndDistance = 25.0;
        public int CleatMidOuterHoleCount;
        public double CleatMidOuterHoleDiameter = 14.0;
        public double CleatMidOuterHoleEndDistance = 25.0;
        public int CleatUpperStraightHoleCount;
        public double CleatUpperStraightHoleDiameter = 14.0;
        public double CleatUpperStraightHoleEndDistance = 25.0;
        public int CleatUpperInnerHoleCount;
        public double CleatUpperInnerHoleDiameter = 14.0;
        public double CleatUpperInnerHoleEndDistance = 25.0;
        public int CleatUpperOuterHoleCount;
        public double CleatUpperOuterHoleDiameter = 14.0;
        public double CleatUpperOuterHoleEndDistance = 25.0;
        /// <summary>
        /// CleatSettingsVersion is an int starting at 0, and nothing in this class sets or compares
        /// it.
        /// </summary>
        public int CleatSettingsVersion;
        /// <summary>
        /// The unprefixed Straight, Outer and Inner cleat groups repeat the same defaults as the
        /// Mid and Upper groups.
        /// </summary>
        public bool CleatStraightEnabled;
        public double CleatStraightDrop;
        public double CleatStraightEdge;
        public bool CleatStraightBoth = true;
        public double CleatStraightOffset = 10.0;
        public double CleatStraightLength = 150.0;
        public double CleatStraightWidth = 50.0;
        public double CleatStraightThickness = 6.0;
        public bool CleatOuterEnabled;
        public double CleatOuterDrop;
        public double CleatOuterEdge;
        public double CleatOuterOffset = 10.0;
        public double CleatOuterLength = 150.0;
        public double CleatOuterWidth = 50.0;
        public double CleatOuterThickness = 6.0;
        public bool CleatInnerEnabled;
        public double CleatInnerDrop;
        public double CleatInnerEdge;
        public double CleatInnerOffset = 10.0;
        public double CleatInnerLength = 150.0;
        public double CleatInnerWidth = 50.0;
        public double CleatInnerThickness = 6.0;
        /// <summary>
        /// IncludeCleats starts false while CleatBoth starts true. The group-free Cleat fields
        /// carry the same 10.0, 150.0, 50.0 and 6.0 defaults as the named groups, with CleatDrop
        /// and CleatEdge at 0.
        /// </summary>
        public bool IncludeCleats;
        public bool CleatBoth = true;
        public double CleatOffset = 10.0;
        public double CleatLength = 150.0;
        public double CleatWidth = 50.0;
        public double CleatThickness = 6.0;
        public double CleatDrop;
        public double CleatEdge;
        /// <summary>
        /// FFLGoing is already 150.0 even though IncludeFFLTread starts false.
        /// </summary>
        public bool IncludeFFLTread;
        public double FFLGoing = 150.0;
        /// <summary>
        /// Start and Base have no initializer and so start at 0, unlike the values after them,
        /// which carry explicit defaults.
        /// </summary>
        public double Start;
        public double Base;
        public double Inner = 500.0;
        public double Outer = 1500.0;
        public double Sweep = 180.0;
        public double Height = 2800.0;
        public double Finish = 40.0;
        public double Steel = 6.0;
        /// <summary>
        /// SFront and SBack are the only negative defaults in the class, both -25.0, while Front
        /// and Back are explicitly 0.0.
        /// </summary>
        public double SFront = -25.0;
        public double SBack = -25.0;
        public double Check = 1000.0;
        public double Front = 0.0;
        public double Back = 0.0;
        public double RiserSetback = 25.0;
        public double Radius = 500.0;
        public double Width = 1000;
        public bool RadiusIsOuter;
        /// <summary>
        /// RiserTopGap starts at 0, while RiserGap and RiserBottomGap default to 2.5 and 5. All
        /// three riser flags here start false.
        /// </summary>
        public double RiserTopGap;
        public bool RiserFinishBoth;
        public bool IncludeSteelRisers;
        public bool RiserSteelBoth;
        public double RiserFinishDepth = 25;
        public double RiserSteelThickness = 6;
        public double RiserGap = 2.5;
        public double RiserBottomGap = 5;
        public bool FinishedTreadSolid = true;
        public bool FinishedRiserSolid = true;
        /// <summary>
        /// HInnerOffset and HOuterOffset both default to 75. Each S pair has offset 0 and width 10,
        /// and SInnerPosition and SOuterPosition are ints starting at 0.
        /// </summary>
        public double HInnerOffset = 75;
        public double HOuterOffset = 75;
        public double SInnerOffset = 0;
        public double SInnerWidth = 10;
        public double SOuterOffset = 0;
        public double SOuterWidth = 10;
        public int SInnerPosition;
        public int SOuterPosition;
        /// <summary>
        /// Both S flags start true. Of the H flags only HOuterOutward starts true, while
        /// HInnerEnabled, HInnerOutward and HOuterEnabled start false.
        /// </summary>
        public bool SInnerEnabled = true;
        public bool SOuterEnabled = true;
        public bool HInnerEnabled;
        public bool HInnerOutward;
        public bool HOuterEnabled;
        public bool HOuterOutward = true;
        /// <summary>
        /// LandingAfter is 7 and AutoLanding is true, while StraightLanding is false.
        /// StraightBefore and StraightAfter start at 0, and BeforeGoing and AfterGoing start at
        /// 250.
        /// </summary>
        public double LandingLength = 1000;
        public int LandingAfter = 7;
        public bool AutoLanding = true;
        public bool StraightLanding;
        public int StraightBefore;
        public int StraightAfter;
        public double BeforeGoing = 250;
        public double AfterGoing = 250;
        /// <summary>
        /// Count starts at 15. CW starts false while FirstRiser and LastRiser start true, and
        /// IncludeSteel, FinishBoth, SteelBoth and IncludeRisers take the default false.
        /// </summary>
        public int Count = 15;
        public bool CW;
        public bool FirstRiser = true;
        public bool LastRiser = true;
        public bool IncludeSteel;
        public bool FinishBoth;
        public bool SteelBoth;
        public bool IncludeRisers;
    }
}
