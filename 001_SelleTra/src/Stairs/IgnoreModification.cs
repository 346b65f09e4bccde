/*
 * Keeps a stack of normalized command names so that modification events can be skipped while the
 * innermost running command is in a fixed set or matches a prefix or substring rule. Callers push
 * when a command starts and pop when it ends, and popping tolerates ends that are unmatched or out
 * of order.
 */
using System;
using System.Collections.Generic;
namespace Stairs
{
    /// <summary>Normalizes command text and recognizes the commands whose own modifications are ignored.</summary>
    static class CommandNames
    {
        internal static bool IsIgnoredCommand(string text)
        {
            string n = Normalize(text);
            switch (n)
            {
                case "WELROZO": case "JSDPAGE": case "JSDPLAN": case "EXTEND": case "MIDERO":
                case "JSDLAYERSETUP": case "JSDRENAME": case "JSDFLIGHT": case "JSDLANDING":
                case "LAYTHW": case "LSEC": case "MLEADERSTYLE": case "FILESAVE": return true;
            }
            // Names not in the list are still ignored when they begin with the first listed name
            // or contain the title-block name anywhere.
            return n.StartsWith("WELROZO", StringComparison.Ordinal) || n.Contains("JSDTITLEBLOCK");
        }
        internal static string Normalize(string text)
        {
            // Example: "_.line" becomes "LINE" and "'ZOOM" becomes "ZOOM". A null value becomes an
            // empty string.
            return (text ?? "").Trim().TrimStart('_', '.', '\'').ToUpperInvariant();
        }
    }

    /// <summary>Tracks the running commands; modifications are ignored while the innermost
    /// running command is a recognized one.</summary>
    sealed class CommandStack
    {
        internal bool IgnoreModification
        {
            // Only the most recently pushed command counts, and an empty stack never ignores.
            get { return commands.Count > 0 && CommandNames.IsIgnoredCommand(commands[commands.Count - 1]); }
        }
        internal bool ShouldSkip(bool obj) { return obj && IgnoreModification; }
        internal void Push(string text) { commands.Add(CommandNames.Normalize(text)); }
        internal bool Pop(string text)
        {
            string n = CommandNames.Normalize(text);
            // Matching is exact on the normalized form, and the last occurrence is used so nested
            // repeats of the same command pop the innermost one.
            int i = commands.LastIndexOf(n);
            if (i < 0) return false;
            bool wasWELROZO = CommandNames.IsIgnoredCommand(n);
            // The matched entry and everything pushed after it are removed. For example, [A, B, C]
            // popped with "B" leaves [A]. The method returns false without changing the stack when
            // the name is not found.
            commands.RemoveRange(i, commands.Count - i);
            return wasWELROZO;
        }
        readonly List<string> commands = new List<string>();
    }
}
