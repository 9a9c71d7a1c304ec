/*
 * Moves values between a KeyData and the components of a GameObject tree using reflection. Each
 * non-tag key names an optional child path, a component type name and a field or property, as in
 * Body/Arm/Light.intensity. UpdateData reads the current member values into the stored strings,
 * while Apply converts stored strings to the member's type and writes them back. Instantiate loads
 * a prefab by PrefabName, renames it and applies the data.
 */
using UnityEngine;
using System;
using System.IO;
using System.Reflection;

namespace Melvezo
{
  [AddComponentMenu("Melvezo/View/KeyDataComponent")]
  public class KeyDataComponent : MonoBehaviour
  {
    public KeyData Data = new KeyData();

    /// <summary>
    /// Returns null with an error log when PrefabName is empty or the prefab cannot be
    /// instantiated; the instance keeps any KeyDataComponent it already has.
    /// </summary>
    public static GameObject Instantiate(KeyData data)
    {
      if (string.IsNullOrEmpty(data.PrefabName))
      {
        Debug.LogError("KeyDataComponent.Instantiate(): No PrefabName");
        return null;
      }
      var instance = ResourcesEx.Instantiate<GameObject>(data.PrefabName);
      if (instance == null)
      {
        Debug.LogError("KeyDataComponent.Instantiate(): No such Prefab: " + data.PrefabName);
        return null;
      }
      LinkToPrefab(ref instance, data.PrefabName);
      if (string.IsNullOrEmpty(data.IsntanceName) == false)
      {
        instance.name = data.IsntanceName;
      }
      Apply(instance, data, false);
      return instance;
    }

    /// <summary>
    /// The keys iterated come from the object's own KeyDataComponent when present, otherwise from
    /// data itself, and each key's value is then looked up in data. Errors are logged per key and
    /// the loop continues. Unity defers Destroy, so origData remains readable after the component
    /// is removed.
    /// </summary>
    public static void Apply(GameObject gameObj, KeyData data, bool removeKeyDataComponent = false)
    {
      KeyData origData = null;
      var comp = gameObj.GetComponent<KeyDataComponent>();
      if (comp != null)
      {
        origData = comp.Data;
        if (removeKeyDataComponent)
        {
          GameObject.Destroy(comp);
        }
      }
      origData = origData ?? data;
      for (int i = 0; i < origData.KeyValues.Count; ++i)
      {
        var origKv = origData.KeyValues[i];
        var kv = data.FindKeyValue(origKv.Key);
        try
        {
          Apply(gameObj, kv);
        }
        catch (Exception e)
        {
          Debug.LogException(e);
        }
      }
    }

    public void UpdateData()
    {
      Data.IsntanceName = this.name;
      for (int i = 0; i < Data.KeyValues.Count; ++i)
      {
        var kv = Data.KeyValues[i];
        UpdateKeyValue(kv);
      }
    }

    /// <summary>
    /// Tag keys (starting with '#') are skipped and keep their value. For other keys the value is
    /// cleared first, so a failed path, component or member lookup, or a null member value, leaves
    /// an empty string.
    /// </summary>
    private void UpdateKeyValue(KeyData.KeyValue kv)
    {
      var key = kv.Key;
      if (key.StartsWith("#"))
      {
        return;
      }
      kv.Value = string.Empty;
      GameObject gameObj = this.gameObject;
      // The last '/' separates the child path from the rest, and the first '.' after it separates
      // the component name from the member name.
      var slash = key.LastIndexOf('/');
      if (slash != -1)
      {
        string pathPart;
        key.Slice(slash, out pathPart, out key);
        gameObj = gameObj.FindChild(pathPart);
        if (gameObj == null)
        {
          Debug.Log("KeyDataComponent.UpdateKeyValue(): Invalid Path: " + kv.Key);
          return;
        }
      }
      var dot = key.IndexOf('.');
      if (dot == -1)
      {
        Debug.Log("KeyDataComponent.UpdateKeyValue(): No Component Part: " + kv.Key);
        return;
      }
      string compPart;
      key.Slice(dot, out compPart, out key);
      var comp = gameObj.GetComponent(compPart);
      if (comp == null)
      {
        Debug.Log("KeyDataComponent.UpdateKeyValue(): No such Component: " + kv.Key);
        return;
      }
      var value = Reflection<object>.Get(comp, key);
      if (value == null)
      {
        return;
      }
      kv.Value = ConvertEx.ToString(value);
    }

    private static void Apply(GameObject gameObj, KeyData.KeyValue kv)
    {
      string key = kv.Key;
      if (key.StartsWith("#"))
      {
        return;
      }
      var slash = key.LastIndexOf('/');
      if (slash != -1)
      {
        string pathPart;
        key.Slice(slash, out pathPart, out key);
        gameObj = gameObj.FindChild(pathPart);
        if (gameObj == null)
        {
          Debug.Log("KeyDataComponent.Apply(): Invalid Path: " + kv.Key);
          return;
        }
      }
      var dot = key.IndexOf('.');
      if (dot == -1)
      {
        Debug.Log("KeyDataComponent.Apply(): No Component Part: " + kv.Key);
        return;
      }
      string compPart;
      key.Slice(dot, out compPart, out key);
      var comp = gameObj.GetComponent(compPart);
      if (comp == null)
      {
        Debug.Log("KeyDataComponent.Apply(): No such Component: " + kv.Key);
        return;
      }

      // The member type drives ConvertEx.ToType. A missing member, or a conversion that returns
      // null, leaves the component unchanged, and a null stored value is converted from an empty
      // string.
      Type type = GetMemberType(comp, key);
      if (type == null)
      {
        return;
      }
      var value = ConvertEx.ToType(type, kv.Value ?? string.Empty);
      if (value == null)
      {
        return;
      }
      Reflection<object>.Set(comp, key, value);
    }

    /// <summary>
    /// Fields win over properties with the same name; both public and non-public instance members
    /// are searched.
    /// </summary>
    private static Type GetMemberType(System.Object obj, string memberName)
    {
      var type = obj.GetType();
      var field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      if (field != null)
      {
        return field.FieldType;
      }
      var prop = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      if (prop != null)
      {
        return prop.PropertyType;
      }
      Debug.Log("KeyDataComponent.GetMemberType(): No such Field/Property: " + type.Name + " / " + memberName);
      return null;
    }

    // internal use
    private static void LinkToPrefab(ref GameObject gameObj, string prefabName) { }
  }
}
