/*
 * Keeps one XML conversion record per source part in the SolmeMexSnapshots store of a drawing
 * database. Record builds a record from a conversion request, Read loads the store into a
 * dictionary keyed by each record's source key, and Apply takes that dictionary to update one
 * source entity. Read therefore comes before Apply, and Apply acts only on records whose
 * destination still resolves to a live object.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
#pragma warning disable CA1416
namespace SelleTra;
public static class AdvanceConversionRegistry
{
    public const string Store = "SolmeMexSnapshots";
    public const string AttributesTag = "WELROZOPartAttributes";
    /// <summary>
    /// Names of a conversion record. Those the converter, the mover and the live parts also read
    /// come from the same table entries they use: the source key is the record id, as LiveParts
    /// writes it, and the destination, source handle, category, target and fingerprint as the
    /// converter reads them.
    /// </summary>
    static class Names
    {
        public const string Item = "conversion";
        public const string Hash = "hash";
        public static string Source => UiText.StringTable.GetString33();
        public static string Destination => UiText.StringTable.GetString731();
        public static string SourceHandle => UiText.StringTable.GetString733();
        public static string Category => UiText.StringTable.GetString734();
        public static string Target => UiText.StringTable.GetString735();
        public const string Subtype = "subtype";
        public const string Profile = "profile";
        public static string Source2 => UiText.StringTable.GetString738();
        public const string Dirty = "dirty";
        public const string Updated = "updated";
    }
    /// <summary>
    /// Elements without a source attribute are skipped, and ToDictionary throws if two records
    /// share a source key.
    /// </summary>
    public static Dictionary<string,XElement> Read(Database db) { return LiveRecords.Read(db, Store).Where(d=>d.Attribute(Names.Source)!=null).ToDictionary(d=>(string)d.Attribute(Names.Source)!); }
    /// <summary>
    /// Any exception while resolving the destination counts as no destination, as do null, invalid
    /// or erased ids.
    /// </summary>
    public static bool DestinationExists(Database db, XElement record) { try { var id=LiveRecords.Resolve(db,(string)record.Attribute(Names.Destination)); return !id.IsNull&&id.IsValid&&!id.IsErased; } catch (Exception) { return false; } }
    /// <summary>
    /// BitConverter gives dash-separated pairs such as "AB-CD", so removing the dashes leaves 64
    /// uppercase hex characters for a SHA-256 digest.
    /// </summary>
    static string HashKey(string s) { using var sha=SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-",""); }
    /// <summary>
    /// New records start with dirty set to "true" and a round-trip UTC timestamp, and a request
    /// without a beam stores an empty subtype and profile.
    /// </summary>
    public static XElement Record(AdvanceConversionRequest request, string destination, string fingerprint)
        => new(Names.Item,new XAttribute(Names.Hash,HashKey(request.SourceKey)),new XAttribute(Names.Source,request.SourceKey),
            new XAttribute(Names.SourceHandle,request.SourceHandle),new XAttribute(Names.Destination,destination),
            new XAttribute(Names.Category,request.Category),new XAttribute(Names.Target,request.Target),
            new XAttribute(Names.Subtype,request.Beam==null?"":request.Beam.Description),
            new XAttribute(Names.Profile,request.Beam?.ProfileName??""),
            new XAttribute(Names.Source2,fingerprint),new XAttribute(Names.Dirty,true),
            new XAttribute(Names.Updated,DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)));
    public static void Apply(Database db, Transaction tr, Entity source, XElement identity, Dictionary<string,XElement> records)
    {
        if(!records.TryGetValue((string)identity.Attribute(Names.Source)!,out var record)||!DestinationExists(db,record))return;
        // Records built by Record keep the source as it is; the source is hidden only once the
        // stored dirty value is no longer exactly "true".
        if((string?)record.Attribute(Names.Dirty)!="true")source.Visible=false;
        // Saves only when the handle differs. The in-memory record changes too, so later lookups
        // in the same dictionary see the new handle.
        if((string?)record.Attribute(Names.SourceHandle)!=source.Handle.ToString()){record.SetAttributeValue(Names.SourceHandle,source.Handle.ToString());LiveRecords.Save(db,tr,Store,record);}
    }
}
#pragma warning restore CA1416
