/*
 * An insertion-ordered dictionary: values live in an inner hash dictionary, and a parallel key
 * list records the order in which keys first arrived. Every write updates both. Enumeration, Keys,
 * Values and CopyTo all walk the key list, so setting an existing key again keeps its original
 * position.
 */
namespace System.Collections.Generic {
  public class LinkedDictionary<TKey, TValue> : IDictionary<TKey, TValue> {
    /// <summary>
    /// Holds the values, and every lookup by key reads from here.
    /// </summary>
    private readonly IDictionary<TKey, TValue> datas= new Dictionary<TKey, TValue>();
    /// <summary>
    /// Holds the keys in insertion order and must contain exactly the keys in datas. ContainsKey
    /// and Count read this list, so key checks are linear scans.
    /// </summary>
    private readonly IList<TKey> keys= new List<TKey>();

    /// <summary>
    /// Unlike Dictionary.Add, a duplicate key overwrites the value instead of throwing, and the key
    /// keeps its position. For example, Add(a,1), Add(b,2), Add(a,3) enumerates a=3, b=2.
    /// </summary>
    public void Add(TKey key, TValue value) {
      if (keys.Contains(key)) {
        datas[key]=value;
      } else {
        keys.Add(key);
        datas.Add(key, value);
      }
    }

    public bool ContainsKey(TKey key) {
      return keys.Contains(key);
    }

    public ICollection<TKey> Keys {
      // Returns a copy, so later changes to the dictionary don't appear in it.
      get { return new List<TKey>(keys); }
    }

    public bool Remove(TKey key) {
      keys.Remove(key);
      return datas.Remove(key);
    }

    public bool TryGetValue(TKey key, out TValue value) {
      return datas.TryGetValue(key, out value);
    }

    public ICollection<TValue> Values {
      // Reads the values in key-list order, so they line up with Keys.
      get { return new List<TKey>(keys).ConvertAll(k => datas[k]); }
    }

    public TValue this[TKey key] {
      get { return datas[key]; }
      set {
        if (!keys.Contains(key)) keys.Add(key);
        datas[key]= value;
      }
    }

    public void Add(KeyValuePair<TKey, TValue> item) {
      if (keys.Contains(item.Key)) {
        datas[item.Key]= item.Value;
      } else {
        keys.Add(item.Key);
        datas.Add(item);
      }
    }

    public void Clear() {
      keys.Clear();
      datas.Clear();
    }

    public bool Contains(KeyValuePair<TKey, TValue> item) {
      return datas.Contains(item);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
      // Writes the pairs in insertion order, starting at arrayIndex.
      foreach (var k in keys) array[arrayIndex++]= new KeyValuePair<TKey, TValue>(k, datas[k]);
    }

    public int Count {
      get { return keys.Count; }
    }

    public bool IsReadOnly {
      get { return false; }
    }

    public bool Remove(KeyValuePair<TKey, TValue> item) {
      // The key is dropped only when both key and value matched an entry in datas.
      if (!datas.Remove(item)) return false;
      return keys.Remove(item.Key);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
      return new Enumerator(this, 0);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    private struct Enumerator : IEnumerator<KeyValuePair<TKey, TValue>> {
      private readonly LinkedDictionary<TKey, TValue> dictionary;
      private readonly IEnumerator<TKey> enumerator;

      internal Enumerator(LinkedDictionary<TKey, TValue> dictionary, int getEnumeratorRetType) {
        this.dictionary= dictionary;
        enumerator= dictionary.keys.GetEnumerator();
      }

      public KeyValuePair<TKey, TValue> Current {
        // The value is looked up again on each read of Current.
        get { return new KeyValuePair<TKey, TValue>(enumerator.Current, dictionary[enumerator.Current]); }
      }

      public void Dispose() {
        enumerator.Dispose();
      }

      object System.Collections.IEnumerator.Current {
        get { return Current; }
      }

      public bool MoveNext() {
        return enumerator.MoveNext();
      }

      public void Reset() {
        enumerator.Reset();
      }
    }
  }
}
