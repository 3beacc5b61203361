// Stand-in for the missing UtilFs library, written from its callers: a read-only array indexed by
// the 0-based ids that the Primavera stand-in hands out (Activity.Id, WBS node ids).
using System.Collections;

namespace UtilFs.Collections;

public sealed class TypedIndexArray<T> : IEnumerable<T>
{
    private readonly T[] items;

    internal TypedIndexArray(T[] items) => this.items = items;

    public T this[int index] => items[index];

    public int Length => items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
