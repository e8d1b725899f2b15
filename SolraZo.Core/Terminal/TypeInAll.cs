namespace SolraZo.Core.Terminal;

/// <summary>Whether what is typed goes only to the tab you are on, or to every tab at once.</summary>
/// <remarks>With only one tab this is nothing at all: there is nobody else to type to, and it behaves
/// exactly as a terminal should.</remarks>
public sealed class TypeInAll<T> where T : class
{
    /// <summary>How many must be chosen before what is typed goes anywhere but here.</summary>
    public const int Fewest = 2;

    public event Action Changed;

    /// <summary>The tabs that are shadowed.</summary>
    public IReadOnlyList<T> Included => _included;
    readonly List<T> _included = [];


    /// <summary>True while the tab you are typing to would send everywhere.</summary>
    public bool IsOn => _included.Count >= Fewest;

    /// <summary>Whether <paramref name="session"/> is shadowed.</summary>
    public bool Includes(T session) => _included.Contains(session);

    /// <summary>The tabs to start the dialog with: the chosen ones, or failing that every tab;
    /// none where fewer than two remain.</summary>
    public static IReadOnlyList<T> Candidates(IEnumerable<T> selected, IReadOnlyList<T> all)
    {
        var chosen = selected.ToHashSet();
        // Fewer than two chosen falls back to every tab. In both cases the order is that of all:
        // selecting C then A from [A, B, C] gives [A, C].
        var candidates = chosen.Count >= Fewest ? all.Where(chosen.Contains).ToList() : all.Distinct().ToList();
        // Fewer than two is returned as none, never as a single tab.
        return candidates.Count < Fewest ? [] : candidates;
    }

    /// <summary>Light up <paramref name="sessions"/>, down to none at fewer than two: one has nobody to write to.</summary>
    /// <returns>Whether what is typed now goes to every shadowed tab.</returns>
    public bool TurnOn(IEnumerable<T> sessions)
    {
        _included.Clear();
        foreach (var session in sessions)
            if (!_included.Contains(session)) _included.Add(session);
        // Changed is still raised when this leaves none, so a button lit before goes out.
        if (_included.Count < Fewest) _included.Clear();
        Changed?.Invoke();
        return IsOn;
    }

    /// <summary>From every tab back to one: what is typed goes to the one you are on and no other.</summary>
    public void TurnOff()
    {
        // Already off raises no Changed.
        if (_included.Count is 0) return;
        _included.Clear();
        Changed?.Invoke();
    }

    /// <summary>Light a tab out, or darken it again.</summary>
    /// <remarks>Down to one switches it off: one tab has nobody else to type to, and a button that
    /// continued to light would be a promise the next keystroke breaks.</remarks>
    public void Toggle(T session, IReadOnlyList<T> order)
    {
        // Toggle only adjusts a set that is already on. It never switches it on.
        if (!IsOn) return;
        if (!_included.Remove(session))
        {
            _included.Add(session);
            // In the order the tabs read, so sending to several stays in step.
            var position = order.Select((s, i) => (Session: s, Index: i)).ToDictionary(p => p.Session, p => p.Index);
            // A tab missing from order sorts last.
            _included.Sort((a, b) => position.GetValueOrDefault(a, int.MaxValue).CompareTo(position.GetValueOrDefault(b, int.MaxValue)));
        }
        // Taking out the second-to-last tab switches the whole set off.
        if (_included.Count < Fewest) _included.Clear();

        Changed?.Invoke();
    }

    /// <summary>Shadow several tabs at once, in the order the tabs read.</summary>
    public void Include(IEnumerable<T> sessions, IReadOnlyList<T> order)
    {
        if (!IsOn) return;
        var added = sessions.Where(s => !_included.Contains(s)).Distinct().ToList();
        if (added.Count is 0) return;

        _included.AddRange(added);
        // A tab that appears twice in order takes its first place.
        var position = order.Select((s, i) => (Session: s, Index: i))
                            .GroupBy(p => p.Session)
                            .ToDictionary(g => g.Key, g => g.First().Index);
        // In the order the tabs read, so what is sent to several stays in step.
        var sorted = _included.Select((s, i) => (Session: s, Index: i))
                              .OrderBy(p => position.GetValueOrDefault(p.Session, int.MaxValue))
                              .ThenBy(p => p.Index)
                              .Select(p => p.Session)
                              .ToList();
        _included.Clear();
        _included.AddRange(sorted);
        Changed?.Invoke();
    }

    /// <summary>The whole run of tabs between two that have just been touched, the way dragging covers it.</summary>
    public static IReadOnlyList<T> Range(T from, T to, IReadOnlyList<T> order)
    {
        var list = order.ToList();
        var a = list.IndexOf(from);
        var b = list.IndexOf(to);
        // When either tab is not in order, only the one touched last is taken.
        if (a < 0 || b < 0) return [to];
        List<T> between = [];
        // Both ends are included, in either direction: indices 4 and 1 give the tabs at 1, 2, 3
        // and 4.
        between.AddRange(list.Skip(Math.Min(a, b)).Take(Math.Abs(a - b) + 1));
        return between;
    }


    /// <summary>Drops the tabs that have gone, and turns the switch off where fewer than two remain.</summary>
    public void Keep(Func<T, bool> isOpen)
    {
        // Nothing closed means no Changed.
        if (_included.RemoveAll(s => !isOpen(s)) is 0) return;
        if (_included.Count < Fewest) _included.Clear();
        Changed?.Invoke();
    }

    /// <summary>The tabs that receive what has just been typed on <paramref name="source"/>.</summary>
    /// <remarks>The one typed on first, then the rest in order, so the tab the terminal followed
    /// stays the primary one and the others follow.</remarks>
    public IReadOnlyList<T> Targets(T source)
        => !Includes(source) ? [source] :
            [source, .. _included.Where(s => s != source)];

    /// <summary>Whether a paste of several lines is confirmed before it goes to several tabs.</summary>
    public static bool AsksBeforePaste(TerminalInput input, int sessions)
        => sessions >= Fewest && input is TerminalInput.Pasted { Lines: >= 2 };
}
