/*
 * Stores named string values for one instance and its prefab in a list kept sorted by Key, so
 * lookups use binary search. Adding inserts and then re-sorts, while removal keeps the order.
 * Typed getters parse the found string through ConvertEx and return zero or identity when the key
 * is missing or empty. Keys starting with '#' are tag keys added by AddTagKey.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Melvezo
{
  [Serializable]
  public class KeyData
  {
    [Serializable]
    public class KeyValue
    {
      public string Key;
      public string Value;
    }

    /// <summary>
    /// A single static probe reused by every binary search, so lookups allocate nothing; its Key is
    /// overwritten on each call.
    /// </summary>
    private static KeyValue bsKv = new KeyValue();
    private static readonly IComparer<KeyValue> comparer = new Comparer();
    private class Comparer : IComparer<KeyValue>
    {
      public int Compare(KeyValue l, KeyValue r) { return string.Compare(l.Key, r.Key); }
    }

    public string IsntanceName;
    public string PrefabName;
    /// <summary>
    /// Must stay sorted with the same comparer (string.Compare) for Find, FindKeyValue and
    /// RemoveKey to be correct; items added to this public list directly bypass that sorting.
    /// </summary>
    public List<KeyValue> KeyValues = new List<KeyValue>();

    public bool AddKey(string key)
    {
      var kv = this.FindKeyValue(key);
      if (kv != null)
      {
        return false;
      }
      kv = new KeyValue();
      kv.Key = key;
      this.KeyValues.Add(kv);
      this.KeyValues.Sort(comparer);
      return true;
    }

    /// <summary>
    /// Prefixes '#' when absent, so AddTagKey("team", "red") stores the key #team. An existing key
    /// only has its value replaced, and the method returns false.
    /// </summary>
    public bool AddTagKey(string key, string value)
    {
      if (!key.StartsWith("#"))
      {
        key = '#' + key;
      }
      var kv = this.FindKeyValue(key);
      if (kv != null)
      {
        kv.Value = value;
        return false;
      }
      kv = new KeyValue();
      kv.Key = key;
      kv.Value = value;
      this.KeyValues.Add(kv);
      this.KeyValues.Sort(KeyData.comparer);
      return true;
    }

    public string Find(string key)
    {
      bsKv.Key = key;
      var index = this.KeyValues.BinarySearch(bsKv, comparer);
      return index < 0 ? null : this.KeyValues[index].Value;
    }

    /// <summary>
    /// Linear scan in sorted key order, returning the value of the first key that ends with the
    /// suffix, or null.
    /// </summary>
    public string FindSurfix(string surfix)
    {
      for (int i = 0; i < this.KeyValues.Count; ++i)
      {
        var kv = this.KeyValues[i];
        if (kv.Key.EndsWith(surfix) == true)
        {
          return kv.Value;
        }
      }
      return null;
    }

    public KeyValue FindKeyValue(string key)
    {
      bsKv.Key = key;
      var index = this.KeyValues.BinarySearch(bsKv, comparer);
      return index < 0 ? null : this.KeyValues[index];
    }

    public string GetString(string key)
    {
      var value = this.Find(key);
      return value ?? string.Empty;
    }

    public Vector2 GetVector2(string key)
    {
      var value = this.Find(key);
      return string.IsNullOrEmpty(value) ? Vector2.zero : ConvertEx.ToVector2(value);
    }

    public Vector3 GetVector3(string key)
    {
      var value = this.Find(key);
      return string.IsNullOrEmpty(value) ? Vector3.zero : ConvertEx.ToVector3(value);
    }

    public Vector4 GetVector4(string key)
    {
      var value = this.Find(key);
      return string.IsNullOrEmpty(value) ? Vector4.zero : ConvertEx.ToVector4(value);
    }

    public Quaternion GetQuaternion(string key)
    {
      var value = this.Find(key);
      return string.IsNullOrEmpty(value) ? Quaternion.identity : ConvertEx.ToQuaternion(value);
    }

    /// <summary>
    /// Never adds a key: returns false when the key is absent.
    /// </summary>
    public bool Set(string key, string value)
    {
      var kv = this.FindKeyValue(key);
      if (kv == null)
      {
        return false;
      }
      kv.Value = value;
      return true;
    }

    public bool RemoveKey(string key)
    {
      var index = this.FindIndex(key);
      if (index >= 0)
      {
        this.KeyValues.RemoveAt(index);
        return true;
      }
      return false;
    }

    private int FindIndex(string key)
    {
      bsKv.Key = key;
      return this.KeyValues.BinarySearch(bsKv, comparer);
    }
  }
}
