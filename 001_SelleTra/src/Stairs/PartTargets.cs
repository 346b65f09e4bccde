/*
 * Names the part targets and selects or matches them by a kind string and flags, all through
 * StringTable lookups. It also finds folders that hold a part script by searching breadth-first up
 * to three levels below each root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UiText;

namespace Stairs
{
    internal static class PartTargets
    {
        internal const string Native = "Advance Steel part";
        internal const string Beam = "Advance Steel beam / flat";
        internal const string Plate = "Advance Steel plate";
        internal const string Special = "Special part";
        internal const string Model = "WELROZO 3D";

        /// <summary>
        /// The targets come from StringTable entries, in this order.
        /// </summary>
        internal static readonly string[] Targets = { StringTable.GetString783(), StringTable.GetString785(), StringTable.GetString786(), StringTable.GetString784(), StringTable.GetString774() };

        /// <summary>
        /// Three kinds map to entry 774. Otherwise entry 784 is returned only when the kind equals
        /// entry 782, second is set and first is not; every other case gets entry 783.
        /// </summary>
        internal static string ChooseTargetName(string kind, bool first, bool second)
        {
            if (kind == StringTable.GetString256() || kind == StringTable.GetString780() || kind == StringTable.GetString781())
                return StringTable.GetString774();
            return !(kind == StringTable.GetString782() && second) || first ? StringTable.GetString783() : StringTable.GetString784();
        }

        internal static bool IsTargetMatch(string kind, bool first, bool second, bool third)
        {
            // Kinds 774 and 784 match regardless of flags. Kind 783 needs any flag, kind 785 needs
            // first, and kind 786 needs second or third.
            return kind == StringTable.GetString774() || kind == StringTable.GetString784() || (kind == StringTable.GetString783() && (first || second || third)) || (kind == StringTable.GetString785() && first) || (kind == StringTable.GetString786() && (second || third));
        }

        /// <summary>
        /// Folders are produced lazily, as the caller enumerates.
        /// </summary>
        internal static IEnumerable<string> EnumerateCandidateDirectories(IEnumerable<string> roots)
        {
            // A folder reached twice, also in different spellings, is visited once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The seen set is shared across roots, so a folder already visited from an earlier
            // root is skipped.
            foreach (string item in roots)
            {
                // Blank roots are ignored.
                if (string.IsNullOrWhiteSpace(item))
                    continue;
                var queue = new Queue<Tuple<string, int>>();
                queue.Enqueue(Tuple.Create(item, 0));
                while (queue.Count > 0)
                {
                    Tuple<string, int> next = queue.Dequeue();
                    string path;
                    // Paths that cannot be resolved are skipped.
                    try { path = Path.GetFullPath(next.Item1); } catch { continue; }
                    // Folders seen before or no longer present are passed over.
                    if (!seen.Add(path) || !Directory.Exists(path))
                        continue;
                    // A folder holding the part script is yielded at any depth; the depth limit only bounds
                    // the subfolders searched below it.
                    if (File.Exists(Path.Combine(path, StringTable.GetString861())))
                        yield return path;
                    // Roots have depth 0, so folders down to depth 3 are visited, but their
                    // children are never queued.
                    if (next.Item2 < 3)
                    {
                        string[] dirs;
                        // A folder whose subfolders cannot be listed is not descended into.
                        try { dirs = Directory.GetDirectories(path); } catch { continue; }
                        foreach (string dir in dirs)
                            queue.Enqueue(Tuple.Create(dir, next.Item2 + 1));
                    }
                }
            }
        }
    }
}
