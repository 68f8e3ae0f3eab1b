namespace RemoteConnections.Core.Terminal;

/// <summary>
/// Typing into several sessions at once: switched on by Select All or Select Range, every keystroke, paste and command goes to all of them.
/// The selection is shown at all only when, besides the one connection on top, at least one other connection is still included.
/// </summary>
public sealed class TypeInAll<T> where T : class
{
    /// <summary>The fewest connections, the one on top among them, that keep the feature on and the selection visible: two.</summary>
    public const int Fewest = 2;

    private readonly List<T> _included = [];

    /// <summary>The sessions every keystroke goes to, in the order seen in the sessions list, top first.</summary>
    public IReadOnlyList<T> Included => _included;

    /// <summary>On while at least the source and one other are included.</summary>
    public bool IsOn => _included.Count >= Fewest;

    public bool Includes(T session) => _included.Contains(session);

    /// <summary>
    /// The sessions Select Range and Select All would cover: Select All covers them all, Select Range the picked one besides the connection on top.
    /// A single one never counts: that is simply Select Range.
    /// </summary>
    /// <param name="selected">the sessions picked to type in, the connection on top among them</param>
    /// <param name="all">the sessions in the sessions list, top first</param>
    public static IReadOnlyList<T> Candidates(IEnumerable<T> selected, IReadOnlyList<T> all)
    {
        var picked = selected.ToHashSet();
        // With fewer than two picked, every session in the list is a candidate, once each;
        // otherwise only the picked ones found in the list, in list order.
        var shown = picked.Count >= Fewest ? all.Where(picked.Contains).ToList() : all.Distinct().ToList();
        // A list of one session, or a pick of two where only one is still listed, gives nothing.
        return shown.Count < Fewest ? [] : shown;
    }

    /// <summary>Turn typing into all on for exactly these (first one the connection on top), all the others and the selection off. Turned off again if there are fewer than the feature needs.</summary>
    public bool TurnOn(IEnumerable<T> sessions)
    {
        // Duplicates collapse to the first; the order given is kept, so the first one stays the
        // source.
        _included.Clear();
        foreach (var session in sessions)
            if (!_included.Contains(session))
                _included.Add(session);
        if (_included.Count < Fewest)
            _included.Clear();
        // Fires even when too few were given and the feature stays off.
        Changed?.Invoke();
        return IsOn;
    }

    public void TurnOff()
    {
        // Already off: no event.
        if (_included.Count == 0) return;
        _included.Clear();
        Changed?.Invoke();
    }

    /// <summary>Adding or taking out one connection of the selection under CTRL, as long as typing into all is on at all.</summary>
    /// <param name="order">all the sessions in the list, the connection on top among them, to sort by</param>
    public void Toggle(T session, IReadOnlyList<T> order)
    {
        if (!IsOn) return;
        // Present means taken out, absent means added; sessions missing from order sort after all
        // the listed ones.
        if (!_included.Remove(session))
        {
            _included.Add(session);
            var position = Positions(order);
            _included.Sort((a, b) =>
                (position.GetValueOrDefault(a, int.MaxValue))
                    .CompareTo(position.GetValueOrDefault(b, int.MaxValue)));
        }
        // Taking one out of two turns the whole feature off, not just that one.
        if (_included.Count < Fewest)
            _included.Clear();
        Changed?.Invoke();
    }

    /// <summary>Add connections to the selection as it grows with Select All (CTRL-A) or Select Range (SHIFT).</summary>
    /// <param name="order">all the sessions in the list the selection is sorted by, the connection on top among them</param>
    public void Include(IEnumerable<T> sessions, IReadOnlyList<T> order)
    {
        if (!IsOn) return;
        var added = sessions.Where(s => !_included.Contains(s)).Distinct().ToList();
        if (added.Count == 0) return;
        _included.AddRange(added);
        var position = Positions(order);
        // ThenBy on the old index keeps the current order among equal positions, including those
        // not in order.
        var sorted = _included.Select((s, i) => (s, i)).OrderBy(p => position.GetValueOrDefault(p.s, int.MaxValue)).ThenBy(p => p.i).Select(p => p.s).ToList();
        _included.Clear();
        _included.AddRange(sorted);
        Changed?.Invoke();
    }

    /// <summary>The connections between <paramref name="from"/> and <paramref name="to"/> in the list, in either direction, the last one always there.</summary>
    public static IReadOnlyList<T> Range(T from, T to, IReadOnlyList<T> order)
    {
        var all = order.ToList();
        var i = all.IndexOf(from);
        var j = all.IndexOf(to);
        // If either end is not in the list, only the clicked one is returned.
        if (i < 0 || j < 0) return [to];
        var list = new List<T>();
        // Always in list order, whatever the direction: from at 5 and to at 2 give positions 2 to
        // 5.
        list.AddRange(all.Skip(Math.Min(i, j)).Take(Math.Abs(i - j) + 1));
        return list;
    }

    /// <summary>Drop the sessions that are no longer there, and with them typing into all if that leaves fewer than the feature needs.</summary>
    public void Keep(Func<T, bool> isOpen)
    {
        // Nothing closed: no change and no event.
        if (_included.RemoveAll(s => !isOpen(s)) == 0) return;
        if (_included.Count < Fewest)
            _included.Clear();
        Changed?.Invoke();
    }

    /// <summary>The sessions one keystroke or paste goes to: all of them, or just the source if typing into all is off.</summary>
    public IReadOnlyList<T> Targets(T source) => Includes(source) ? [source, .. _included.Where(s => s != source)] : [source];

    /// <summary>Pasting is asked about, never done without asking, once there are several connections to paste to and the clipboard holds more than one line.</summary>
    /// <param name="input">what was taken from the clipboard, see <see cref="TerminalInput.PasteClipboard"/></param>
    /// <param name="sessions">how many connections the paste would go to</param>
    public static bool AsksBeforePaste(TerminalInput input, int sessions) =>
        sessions >= Fewest && input is TerminalInput.Pasted p && p.Lines >= 2;

    /// <summary>Each session's place in the list; GroupBy keeps the first place of a session listed
    /// twice, so a duplicate in order cannot throw.</summary>
    private static Dictionary<T, int> Positions(IReadOnlyList<T> order) =>
        order.Select((s, i) => (s, i)).GroupBy(p => p.s).ToDictionary(g => g.Key, g => g.First().i);

    /// <summary>Fires after the set of connections typed into all changes.</summary>
    public event Action? Changed;
}
