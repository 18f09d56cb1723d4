using System.Collections;

namespace RelationshipEngine.Core;

/// <summary>
/// Fixed-capacity ring buffer: index 0 is the oldest entry, and adding to a full buffer drops the
/// oldest. A capacity of 0 keeps nothing.
/// </summary>
public sealed class BoundedBuffer<T> : IReadOnlyList<T>
{
    private T[] _items;
    private int _start;

    public BoundedBuffer(int capacity) => _items = new T[Math.Max(0, capacity)];

    public int Capacity => _items.Length;
    public int Count { get; private set; }

    public T this[int index]
    {
        get
        {
            // The unsigned casts turn a negative index into a large value, so one comparison
            // rejects both negative indices and those at or past Count.
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            return _items[(_start + index) % _items.Length];
        }
    }

    public void Add(T item)
    {
        // With capacity 0 nothing is stored, which also keeps the modulo below from dividing by
        // zero.
        if (_items.Length == 0) return;
        // While not full, the write goes just after the newest entry: capacity 4, start 2, count 3
        // → slot (2+3)%4 = 1.
        if (Count < _items.Length) { _items[(_start + Count++) % _items.Length] = item; return; }
        // Full: the oldest slot is overwritten and start moves on, so the next-oldest becomes
        // index 0.
        _items[_start] = item;
        _start = (_start + 1) % _items.Length;
    }

    public void AddRange(IEnumerable<T> items)
    {
        foreach (var item in items) Add(item);
    }

    public void Clear()
    {
        Array.Clear(_items);
        _start = 0;
        Count = 0;
    }

    public T[] ToArray()
    {
        var result = new T[Count];
        CopyTo(result);
        return result;
    }

    public void CopyTo(Span<T> destination)
    {
        for (int i = 0; i < Count; i++) destination[i] = this[i];
    }

    /// <summary>Changes the capacity, keeping the newest entries that still fit.</summary>
    public void Resize(int capacity)
    {
        var kept = ToArray();
        _items = new T[Math.Max(0, capacity)];
        _start = 0;
        Count = 0;
        // Only the newest entries that fit are re-added: 5 kept, new capacity 3 → the first 2 are
        // skipped.
        foreach (var item in kept.AsSpan(Math.Max(0, kept.Length - _items.Length))) Add(item);
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < Count; i++) yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
