namespace SelleTra;

/// <summary>
/// Layers of the stringer fabrication output and of its DXF export. Each name is the one the
/// other fabrication code already reaches for the same layer, so both sides meet: saw blanks and
/// their trim lines (JSDFABEXTEND), split pieces' children (JSDFABSPLIT), owned fixings
/// (RefreshBlankFixings).
/// </summary>
internal static class Layers
{
    /// <summary>Saw blanks; RequiredSplits gives no splits for outlines on it.</summary>
    public static string SawBlank => StringTable.sj();
    /// <summary>An outline on the blank layer is an existing stringer blank: its allowances are already drawn.</summary>
    public static string Stringer => SawBlank;
    /// <summary>The overview copy of the view curve, the other fabrication-output layer RequiredSplits skips.</summary>
    public static string StringerSaw => StringTable.sk();
    /// <summary>Trim lines where an allowance is cut back off.</summary>
    public static string WeldMark => StringTable.si();
    /// <summary>Piece edges where neighbouring slices join (split trims).</summary>
    public static string Outline => StringTable.TreadCutLayer();
    /// <summary>Saw-fill cuts below the planed face.</summary>
    public static string Sawcut => StringTable.HoldoutLayer();
    public static string Marker => StringTable.MarkerLayer();
    /// <summary>Balustrade fixings owned by a blank.</summary>
    public const string FixA = "GFA_FIXINGS";
    /// <summary>Through cut-outs and holes carried onto a piece.</summary>
    public static string FixB => StringTable.BoreLayer();
    /// <summary>Etch layer of the drawing; its entities are not taken as etch sources.</summary>
    public const string Etch = "WELROZO_ETCH";
    /// <summary>The face caption a view has when it names none (MirrorHelpers.GetSideName).</summary>
    public static string AFace => StringTable.GetString1624();
}
