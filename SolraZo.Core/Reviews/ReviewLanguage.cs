namespace SolraZo.Core.Reviews;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Which language a review is written in.
///
/// This is not where the UI language is chosen: a person reading a review may not share
/// it, and a translation nobody reads points at how it behaved differently from the one
/// they did.
///
/// The specific culture is asked for before its language, because the language stops
/// saying which one it means: fr gives either France or Canada. Several cultures share
/// the same parent, so those are walked over too.</summary>
public static class ReviewLanguage
{
    /// <summary>The shipped code this machine's language falls back to.</summary>
    public static string Code(CultureInfo culture, IEnumerable<string> shipped)
    {
        // The shipped names are searched once per step of the walk, so they are enumerated only
        // once.
        var list = shipped.ToList();
        // Walks from specific to general, for example fr-CA, then fr, and stops at the invariant
        // culture, whose Name is empty.
        for (var candidate = culture; !string.IsNullOrEmpty(candidate.Name); candidate = candidate.Parent)
        {
            // Matching ignores case, but the shipped spelling is what gets returned.
            if (list.FirstOrDefault(n => string.Equals(n, candidate.Name, StringComparison.OrdinalIgnoreCase)) is { } found)
            {
                return found;
            }

            // pt reaches a catalogue that is really written for Brazil.
            if (candidate.Name.Equals("pt", StringComparison.OrdinalIgnoreCase) && list.Contains("pt-BR"))
            {
                return "pt-BR";
            }
        }
        return "en";
    }
}
