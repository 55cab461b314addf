/*
 * Holds track ids in _items in insertion order and plays them through _order, a list of indexes
 * into _items, with _pos indexing _order; Current resolves through both. Shuffle only rewrites
 * _order, so turning it off restores insertion order and maps the current track back by its _items
 * index. Next, PeekNext and Prev move _pos under the Repeat string, while PlayNext, Add, RemoveAt,
 * Move and Retain edit the lists and keep _pos on a valid entry or -1 when empty. Save and Restore
 * copy the three parts out and back in.
 */
namespace ObneRel.Core.Audio;

/// <summary>
/// The local playback queue: a list, an order, a position, repeat (NONE/ALL/ONE)
/// and shuffle that keeps the current track in place.
/// </summary>
public sealed class LocalQueue(int? seed = null)
{
    /// <summary>
    /// A seed makes the shuffle order repeatable; without one the order differs each run.
    /// </summary>
    private readonly Random _rng = seed is null ? new() : new Random(seed.Value);
    private readonly List<long> _items = new();
    private List<int> _order = new();
    private int _pos = -1;

    public string Repeat { get; set; } = "NONE";      // NONE | ALL | ONE
    public bool Shuffle { get; private set; }
    public int Count => _items.Count;
    public bool IsEmpty => _items.Count == 0;

    /// <summary>Current visible list in order, plus the current position within it.</summary>
    public (List<long> Ids, int Pos) View() => (_order.Select(i => _items[i]).ToList(), _pos);

    public long? Current => _pos is >= 0 && _pos < _order.Count ? _items[_order[_pos]] : null;

    public void Load(IEnumerable<long> ids, int start = 0, bool shuffle = false)
    {
        _items.Clear(); _items.AddRange(ids);
        _order = Enumerable.Range(0, _items.Count).ToList();
        // A start past either end is clamped, so start 9 on five ids selects the last one.
        _pos = _items.Count == 0 ? -1 : Math.Clamp(start, 0, _items.Count - 1);
        Shuffle = false;
        // A negative start turns off keepCurrent, so the clamped first track is shuffled with the
        // rest instead of staying first.
        if (shuffle) SetShuffle(true, start >= 0);
    }

    public void SetShuffle(bool on, bool keepCurrent = true)
    {
        // Only a repeated turn-off is ignored; turning shuffle on while already on reshuffles.
        if (on == Shuffle && !on) return;
        // cur is an _items index, not an order position, so it survives the rebuild of _order
        // below.
        var cur = _pos is >= 0 && _pos < _order.Count ? _order[_pos] : -1;
        if (on)
        {
            // With nothing kept first, the current index shuffles with the rest.
            var rest = Enumerable.Range(0, _items.Count).Where(i => i != cur || !keepCurrent)
                .OrderBy(_ => _rng.Next()).ToList();
            _order = cur >= 0 && keepCurrent ? new List<int> { cur }.Concat(rest).ToList() : rest;
            _pos = _order.Count == 0 ? -1 : 0;
        }
        else
        {
            _order = Enumerable.Range(0, _items.Count).ToList();
            // With the identity order restored, the current track's _items index is also its new
            // position.
            _pos = cur >= 0 ? cur : (_items.Count > 0 ? 0 : -1);
        }
        Shuffle = on;
    }

    /// <summary>Advance. Returns the new current id, or null to stop.</summary>
    public long? Next(bool userAction = false)
    {
        if (_order.Count == 0) return null;
        // Automatic advances replay the same track under ONE; a user skip falls through and moves
        // on.
        if (Repeat == "ONE" && !userAction) return Current;
        if (_pos + 1 < _order.Count) { _pos++; return Current; }
        // A user skip at the end wraps under ONE as well as ALL; under NONE it stops.
        if (Repeat == "ALL" || (userAction && Repeat != "NONE")) { _pos = 0; return Current; }
        return null;
    }

    /// <summary>Peek the id that Next() would return, without moving.</summary>
    public long? PeekNext()
    {
        if (_order.Count == 0) return null;
        if (Repeat == "ONE") return Current;
        if (_pos + 1 < _order.Count) return _items[_order[_pos + 1]];
        return Repeat == "ALL" ? _items[_order[0]] : null;
    }

    public long? Prev()
    {
        if (_order.Count == 0) return null;
        // At the first position without ALL, _pos stays 0 and the same track is returned.
        if (_pos > 0) _pos--;
        else if (Repeat == "ALL") _pos = _order.Count - 1;
        return Current;
    }

    /// <summary>Jump to an absolute order index.</summary>
    public long? JumpTo(int orderIndex)
    {
        if (orderIndex < 0 || orderIndex >= _order.Count) return null;
        _pos = orderIndex;
        return Current;
    }

    public void PlayNext(long id)
    {
        _items.Add(id);
        var arrayIdx = _items.Count - 1;
        // With no position (-1) the new track goes to the front; otherwise it goes right after the
        // current one.
        _order.Insert(Math.Max(0, _pos + 1), arrayIdx);
        if (_pos < 0) _pos = 0;
    }

    public void Add(IEnumerable<long> ids)
    {
        foreach (var id in ids) { _items.Add(id); _order.Add(_items.Count - 1); }
        if (_pos < 0 && _order.Count > 0) _pos = 0;
    }

    public void RemoveAt(int orderIndex)
    {
        if (orderIndex < 0 || orderIndex >= _order.Count) return;
        var arr = _order[orderIndex];
        _order.RemoveAt(orderIndex);
        _items.RemoveAt(arr);
        // Removing from _items shifts later items down one, so every order entry above the removed
        // index is decremented; removing position 1 from order [2,0,1] leaves [1,0].
        for (int k = 0; k < _order.Count; k++) if (_order[k] > arr) _order[k]--;
        if (orderIndex < _pos) _pos--;
        // If the last position was current and removed, _pos moves back to the new last entry; an
        // emptied queue gives -1.
        if (_pos >= _order.Count) _pos = _order.Count - 1;
    }

    public void Move(int from, int to)
    {
        if (from < 0 || from >= _order.Count || to < 0 || to >= _order.Count || from == to) return;
        var cur = _pos >= 0 ? _order[_pos] : -1;
        var v = _order[from];
        _order.RemoveAt(from);
        _order.Insert(to, v);
        if (cur >= 0) _pos = _order.IndexOf(cur);   // _pos tracks the array index, so re-find it
    }

    /// <summary>Drop every other track, keeping only the current one.</summary>
    public void ClearUpcoming()
    {
        if (_pos < 0) { _items.Clear(); _order.Clear(); return; }
        var curId = _items[_order[_pos]];
        _items.Clear(); _items.Add(curId);
        // The one remaining id sits at index 0 of both lists.
        _order = new List<int> { 0 }; _pos = 0;
    }

    public (List<long> Ids, List<int> Order, int Pos) Save() => (_items.ToList(), _order.ToList(), _pos);

    public void Restore(List<long> ids, List<int> order, int index, bool shuffle)
    {
        _items.Clear(); _items.AddRange(ids);
        // A saved order is kept only if it is a permutation of 0..n-1 for the given ids; anything
        // else falls back to insertion order.
        _order = order.Count == ids.Count && order.All(i => i >= 0 && i < ids.Count) &&
                 order.Distinct().Count() == order.Count ? order.ToList() : Enumerable.Range(0, ids.Count).ToList();
        _pos = ids.Count == 0 ? -1 : Math.Clamp(index, 0, ids.Count - 1);
        Shuffle = shuffle;
    }

    /// <summary>Drop any track for which the predicate returns false.</summary>
    public void Retain(Func<long, bool> exists)
    {
        // Walking backwards keeps unvisited positions valid while RemoveAt shifts later entries.
        for (int k = _order.Count - 1; k >= 0; k--)
            if (!exists(_items[_order[k]])) RemoveAt(k);
    }
}
