namespace Stairs;

/// <summary>One pattern file of the infill library as the browser lists it.</summary>
internal sealed class LibraryEntry
{
    public string Name = "";
    public string Path = "";
    public EntryMetadata Metadata = new();

    /// <summary>The list box shows each entry by its name.</summary>
    public override string ToString() => Name;
}
