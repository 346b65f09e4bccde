/*
 * Holds one group's cleat and bolt-hole dimensions and moves them to and from a settings object,
 * whose public fields are looked up by name through reflection. Field names are built as
 * "CleatStyle" plus the group plus the value name, and Keys and LandingKeys list those names. Read
 * chooses between per-group fields and shared fields based on the stored CleatHoleCount, while
 * Save writes per-group fields.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace SelleTra;

public sealed class CleatConfig
{
	public int HoleCount;
	public double HoleDiameter = 14;
	public double HoleEndDistance = 25;
	public bool Enabled, Both = true;
	public double Offset = 10, Length = 150, Width = 50, Thickness = 6, Drop, Edge;
	public static readonly string[] Groups = ["Door", "FloorWall", "DoorOpening"];
	public static readonly string[] LandingGroups = ["LandingWall", "LandExtended", "LandIsland", "LandStairs", "LandingWall2", "LandExtended2"];
	/// <summary>
	/// A UseServices key is added only for groups whose names end in "Door".
	/// </summary>
	public static string[] LandingKeys
		=> LandingGroups.SelectMany(g =>
		new[] { "CleatStyle" + g + "Enabled" }
		.Concat(g.EndsWith("Door") ? new[] { "CleatStyle" + g + "UseServices" } : Array.Empty<string>())
		.Concat(Values.Select(v => "CleatStyle" + g + v))).ToArray();
	public static readonly string[] Values = ["Offset", "Length", "Width", "Thickness", "Drop", "Edge", "HoleCount", "HoleDiameter", "HoleEndDistance"];
	public static string[] Keys => new[] { "CleatHoleCount", "CleatOpeningBoth" }.Concat(Groups.SelectMany(g => new[] { "CleatStyle" + g + "Enabled" }.Concat(Values.Select(v => "CleatStyle" + g + v)))).ToArray();
	public static double Number(object s, string key, double fallback = 0)
	{
		// If the field is missing, the fallback is returned rather than an error raised.
		var f = s.GetType().GetField(key);
		return f == null ? fallback : Convert.ToDouble(f.GetValue(s));
	}
	public static bool Flag(object s, string key, bool fallback = false)
	{
		var f = s.GetType().GetField(key);
		return f == null ? fallback : Convert.ToBoolean(f.GetValue(s));
	}
	public static CleatConfig Read(object s, string group)
	{
		int holes = (int)Number(s, "CleatHoleCount", 0);
		// For a landing group with fewer than 3 holes, the leading "Land" is stripped and the
		// shorter name is read instead; for example, "LandIsland" becomes "Island".
		if (LandingGroups.Contains(group) && holes < 3) return Read(s, group.StartsWith("Land") ? group.Substring(4) : group.Substring(5));
		// A CleatHoleCount of 2 or more selects per-group fields; below 2, the shared "CleatStyle"
		// prefix and the door and floor-wall flags apply.
		bool advanced = holes >= 2;
		string prefix = advanced ? "CleatStyle" + group : "CleatStyle";
		// Hole fields are always read per group; in basic mode, FloorWall is enabled only when
		// both the door flag and the floor-wall flag are set.
		return new CleatConfig
		{
			HoleCount = (int)Number(s, "CleatStyle" + group + "HoleCount", 0),
			HoleDiameter = Number(s, "CleatStyle" + group + "HoleDiameter", 14),
			HoleEndDistance = Number(s, "CleatStyle" + group + "HoleEndDistance", 25),
			Enabled = advanced ? Flag(s, prefix + "Enabled", false) : Flag(s, "CleatDoorEnabled", false) && (group != "FloorWall" || Flag(s, "CleatFloorWallEnabled", true)),
			Both = advanced ? Flag(s, group.EndsWith("Door") ? prefix + "UseServices" : "CleatOpeningBoth", true) : Flag(s, "CleatFloorWallEnabled", true),
			Offset = Number(s, prefix + "Offset", 10),
			Length = Number(s, prefix + "Length", 150),
			Width = Number(s, prefix + "Width", 50),
			Thickness = Number(s, prefix + "Thickness", 6),
			Drop = Number(s, prefix + "Drop", 0),
			Edge = Number(s, prefix + "Edge", 0)
		};
	}
	public void Save(object s, string group)
	{
		Set(s, "CleatStyle" + group + "HoleCount", HoleCount);
		Set(s, "CleatStyle" + group + "HoleDiameter", HoleDiameter);
		Set(s, "CleatStyle" + group + "HoleEndDistance", HoleEndDistance);
		string prefix = "CleatStyle" + group;
		Set(s, prefix + "Enabled", Enabled);
		Set(s, prefix + "Offset", Offset);
		Set(s, prefix + "Length", Length);
		Set(s, prefix + "Width", Width);
		Set(s, prefix + "Thickness", Thickness);
		Set(s, prefix + "Drop", Drop);
		Set(s, prefix + "Edge", Edge);
		if (group.EndsWith("Door")) Set(s, prefix + "UseServices", Both);
	}
	/// <summary>
	/// There is no fallback here, so the named field must exist on the settings object.
	/// </summary>
	public static void Set(object s, string name, object value) => s.GetType().GetField(name).SetValue(s, value);
}
