/*
 * A growable list that scripts can index like an array, backed by a List<object>. Indexer reads
 * out of range return null and writes out of range are ignored, but removeAt and insert pass the
 * index straight to List<T>, which throws when it is out of range. contains, indexOf and remove
 * compare with == on object, which is reference equality.
 */
using System;
using System.Collections.Generic;
using ICallisto;
using smnetjs;
using CallistoScript.Objects;

namespace CallistoScript.Objects
{
    [JSEmbedded(Indexed=true)]
    class List
    {
        List<object> list = new List<object>();

        [JSProperty(Enumerate = false)]
        public object this[int index]
        {
            get { if (index >= 0 && index < list.Count) return list[index]; return null; }
            set { if (index >= 0 && index < list.Count) list[index] = value; }
        }

        public int length { get { return list.Count; } }

        public bool contains(object obj) { return list.Find(x => x == obj) != null; }
        public int indexOf(object obj) { return list.FindIndex(x => x == obj); }
        public void clear() { list.Clear(); }
        public void add(object obj) { list.Add(obj); }
        public void remove(object obj) { list.RemoveAll(x => x == obj); }
        public void removeAt(int index) { list.RemoveAt(index); }
        public void insert(int index, object obj) { list.Insert(index, obj); }
    }
}
