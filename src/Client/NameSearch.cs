/*
 * Decides whether a portal name matches typed text: first a case-insensitive substring match,
 * otherwise equal short names before the first separator.
 */
namespace JALVATOR.PortalPins.Client;

using System;

/// <summary>Matches of the portal name field and of the name filter.</summary>
internal static class NameSearch
{
    /// <summary>Characters that end the short name of a portal.</summary>
    private static readonly char[] Separators = { '_', '-', '#', '@', ':', '.' };

    /// <summary>True when the search text is in the name, ignoring case, or when the
    /// search has a separator and the part before it equals the name's short name.</summary>
    internal static bool Matches(string name, string search)
    {
        name = (name ?? "").Trim();
        search = (search ?? "").Trim();
        // An empty search matches every name, since IndexOf of an empty string returns 0.
        if (name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
        {
            return true;
        }

        // For example, search "Home_2" and name "home-north" fail the substring test, but their
        // short names "Home" and "home" are equal ignoring case.
        int cut = SeparatorIndex(search);
        return cut >= 0
            && string.Equals(Prefix(name), search.Substring(0, cut).TrimEnd(), StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>Short name of a name, the part before its first separator.</summary>
    private static string Prefix(string name)
    {
        int cut = SeparatorIndex(name);
        return cut < 0 ? name : name.Substring(0, cut).TrimEnd();
    }

    /// <summary>Position of the first separator after any leading ones, -1 when there is none.</summary>
    private static int SeparatorIndex(string text)
    {
        int start = 0;
        // Leading separators are skipped, so "_base" counts as having no separator, and text made
        // only of separators gives -1.
        while (start < text.Length && Array.IndexOf(Separators, text[start]) >= 0)
        {
            start++;
        }

        if (start >= text.Length)
        {
            return -1;
        }

        return text.IndexOfAny(Separators, start);
    }
}
