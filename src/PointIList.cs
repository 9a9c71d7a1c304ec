/*
 * A List of PointI whose search and removal members compare items with
 * PointIEqualityComparer.Default. These members hide the base List methods rather than override
 * them, so the comparer is used only when a call goes through a PointIList reference; a
 * List<PointI> reference reaches the base versions. Each overload funnels into the three-argument
 * IndexOf or LastIndexOf, which check their ranges and then scan linearly.
 */
using System;
using Melvezo;
using System.Collections.Generic;
public class PointIList : List<PointI> {
    public PointIList() {}

    public bool Contains(PointI item) {
        for(int i = 0; i < this.Count; ++i) {
            if(PointIEqualityComparer.Default.Equals(this[i], item)) {
                return true;
            }
        }

        return false;
    }

    public new int IndexOf(PointI item) {
        return this.IndexOf(item, 0, this.Count);
    }

    public int IndexOf(PointI item, int index) {
        return this.IndexOf(item, index, this.Count - index);
    }

    /// <summary>
    /// Scans [index, index + count). index may equal Count when count is 0; for example, with Count
    /// 5, IndexOf(p, 5) scans nothing and returns -1.
    /// </summary>
    public new int IndexOf(PointI item, int index, int count) {
        if(index > this.Count) {
            throw new ArgumentOutOfRangeException();
        }

        if(count < 0 || index > this.Count - count) {
            throw new ArgumentOutOfRangeException();
        }

        int endIndex = index + count;
        for(int i = index; i < endIndex; ++i) {
            if(PointIEqualityComparer.Default.Equals(this[i], item)) {
                return i;
            }
        }

        return -1;
    }

    public new int LastIndexOf(PointI item) {
        return this.LastIndexOf(item, this.Count - 1, this.Count);
    }

    public int LastIndexOf(PointI item, int index) {
        return this.LastIndexOf(item, index, index + 1);
    }

    /// <summary>
    /// Scans backwards from index over count items. An empty list returns -1 before index and count
    /// are checked, so LastIndexOf(item), which passes index -1 in that case, does not throw. For
    /// example, Count 4 passes index 3 and count 4, scanning from 3 down to 0.
    /// </summary>
    public new int LastIndexOf(PointI item, int index, int count) {
        if((this.Count != 0) && (index < 0)) {
            throw new ArgumentOutOfRangeException();
        }

        if((this.Count != 0) && (count < 0)) {
            throw new ArgumentOutOfRangeException();
        }

        if(this.Count == 0) {
            return -1;
        }

        if(index >= this.Count) {
            throw new ArgumentOutOfRangeException();
        }

        if(count > index + 1) {
            throw new ArgumentOutOfRangeException();
        }

        int endIndex = index - count + 1;
        for(int i = index; i >= endIndex; --i) {
            if(PointIEqualityComparer.Default.Equals(this[i], item)) {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Removes only the first matching item.
    /// </summary>
    public new bool Remove(PointI item) {
        int index = this.IndexOf(item);
        if(index >= 0) {
            this.RemoveAt(index);
            return true;
        }

        return false;
    }
}
