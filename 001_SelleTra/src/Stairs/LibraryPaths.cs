namespace Stairs;

using System.IO;

/// <summary>Where the infill library keeps its pattern files, and which names a new pattern may take.</summary>
internal static class LibraryPaths
{
    public static string Folder => Path.Combine(IxteRo.Store.Root, "InfillLibrary");

    /// <summary>
    /// Returns the trimmed name. A blank name, one over 100 characters, one with characters a file
    /// name cannot hold, or one starting with "._" (the side files the browser skips) is refused
    /// with an ArgumentException.
    /// </summary>
    public static string ValidateName(string? name)
    {
        var value = (name ?? "").Trim();
        if (value.Length == 0) throw new ArgumentException("Enter a name for the infill.");
        if (value.Length > 100) throw new ArgumentException("The infill name must be 100 characters or fewer.");
        if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.StartsWith("._") || value.Trim('.').Length == 0)
            throw new ArgumentException("The infill name contains characters that a file name cannot hold.");
        return value;
    }
}
