// Stands in for .NET 6's System.Collections.Generic.PriorityQueue<TElement, TPriority>, which net48
// lacks: a binary min-heap with the members the program calls (Enqueue, TryDequeue, Count).
// Equal priorities come out in no set order, as in the original.
namespace System.Collections.Generic
{
    public class PriorityQueue<TElement, TPriority>
    {
        readonly List<(TElement E, TPriority P)> _h = new List<(TElement, TPriority)>();
        readonly IComparer<TPriority> _cmp = Comparer<TPriority>.Default;

        public int Count => _h.Count;

        public void Enqueue(TElement element, TPriority priority)
        {
            _h.Add((element, priority));
            for (int i = _h.Count - 1; i > 0;)
            {
                int p = (i - 1) / 2;
                if (_cmp.Compare(_h[i].P, _h[p].P) >= 0) break;
                (_h[i], _h[p]) = (_h[p], _h[i]); i = p;
            }
        }

        public bool TryDequeue(out TElement element, out TPriority priority)
        {
            if (_h.Count == 0) { element = default; priority = default; return false; }
            (element, priority) = _h[0];
            int last = _h.Count - 1;
            _h[0] = _h[last]; _h.RemoveAt(last);
            for (int i = 0; ;)
            {
                int l = 2 * i + 1, r = l + 1, m = i;
                if (l < _h.Count && _cmp.Compare(_h[l].P, _h[m].P) < 0) m = l;
                if (r < _h.Count && _cmp.Compare(_h[r].P, _h[m].P) < 0) m = r;
                if (m == i) break;
                (_h[i], _h[m]) = (_h[m], _h[i]); i = m;
            }
            return true;
        }
    }
}
