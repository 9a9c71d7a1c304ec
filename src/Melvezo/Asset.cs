/*
 * Fills fields and properties tagged with asset or scene-object attributes, and clears them again,
 * using reflection. On the first Inject for a type, CreateClassInfo walks the type and its base
 * types and records each tagged member in a per-type ClassInfo, which is cached in classInfoes.
 * Later calls reuse that cache. Injection resolves scene objects first by path lookup, then assets
 * through Resources.Load, and converts the loaded object to the member's type. Uninject needs a
 * cache entry from an earlier Inject and clears assets before scene objects, the reverse of
 * injection order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Melvezo {
	//-----------------------------------------------------------------------------------------
	// Example:
	// [SerializeField]
	// [Asset("Prefabs/Cube_Blue")]
	// public GameObject BluePrefab;
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	[MeansImplicitUse(ImplicitUseKindFlags.Assign)]
	public class AssetAttribute : Attribute {
		/// <summary>
		/// Resource path handed unchanged to Resources.Load, relative to a Resources folder and
		/// without a file extension, as in the example above.
		/// </summary>
		public string Path;
		/// <summary>
		/// When true, InjectAsset stores a clone made with Object.Instantiate instead of the loaded
		/// asset, and UninjectAsset destroys whatever the member holds before nulling it.
		/// </summary>
		public bool Instancing;

		public AssetAttribute(string path) {
			Path = path;
		}
	}

	//-----------------------------------------------------------------------------------------
	// Example:
	// [SerializeField]
	// [AssetInstance("Prefabs/Cube_Blue")]
	// public GameObject BluePrefab;
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	[MeansImplicitUse(ImplicitUseKindFlags.Assign)]
	public class AssetInstanceAttribute : AssetAttribute {
		/// <summary>
		/// Same as AssetAttribute except that Instancing is forced on, so each injection gets its
		/// own copy that is destroyed on uninject.
		/// </summary>
		public AssetInstanceAttribute(string path) : base(path) {
			Instancing = true;
		}
	}

	//-----------------------------------------------------------------------------------------
	// 지정한 오브젝트에 [Asset]/[AssetInstance]/[SceneObject] 어트리뷰트가 붙은 필드에 연결된 에셋을 설정합니다.
	// ClassInfo 캐시를 사용합니다.
	public class AssetInjector {
		// 대상 객체에 에셋을 주입합니다. (Asset, AssetInstance, SceneObject)
		public static void Inject(object obj) {
			Type type = obj.GetType();
			// The first call for a type builds and caches its ClassInfo, so reflection runs once
			// per concrete type.
			ClassInfo classInfo = classInfoes.GetOrDefault(type) ?? CreateClassInfo(type);
			foreach(var info in classInfo.SceneObjInfoes) {
				// Instance injection skips static members; those are handled by the Inject(Type)
				// overload with a null target.
				if(info.IsStatic) continue;
				InjectSceneObj(obj, info);
			}
			foreach(var info in classInfo.AssetInfoes) {
				if(info.IsStatic) continue;
				InjectAsset(obj, info);
			}
		}

		// 대상 객체에 지정된 에셋을 해제합니다. (Asset, AssetInstance, SceneObject)
		public static void Uninject(object obj) {
			Type type = obj.GetType();
			// Unlike Inject, this never builds a ClassInfo, so uninjecting an object whose type
			// was never injected only logs an error.
			ClassInfo classInfo = classInfoes.GetOrDefault(type);
			if(classInfo == null) {
				Debug.LogError($"{nameof(AssetInjector)}.{nameof(Uninject)}(): This type have never injected: {type.Name}");
				return;
			}

			foreach(var info in classInfo.AssetInfoes) {
				if(info.IsStatic) continue;
				UninjectAsset(obj, info);
			}
			foreach(var info in classInfo.SceneObjInfoes) {
				if(info.IsStatic) continue;
				UninjectSceneObj(obj, info);
			}
		}

		// static type 에 에셋을 주입한다. (Asset, AssetInstance, SceneObject)
		public static void Inject(Type type) {
			// Shares the same per-type cache as the instance overload, so either overload can be
			// the first to build it.
			ClassInfo classInfo = classInfoes.GetOrDefault(type) ?? CreateClassInfo(type);
			foreach(var info in classInfo.SceneObjInfoes) {
				if(!info.IsStatic) continue;
				// A null target is what reflection's SetValue takes for a static member.
				InjectSceneObj(null, info);
			}
			foreach(var info in classInfo.AssetInfoes) {
				if(!info.IsStatic) continue;
				InjectAsset(null, info);
			}
		}

		// static type 에 지정된 에셋을 해제한다. (Asset, AssetInstance, SceneObject)
		public static void Uninject(Type type) {
			ClassInfo classInfo = classInfoes.GetOrDefault(type);
			if(classInfo == null) {
				Debug.LogError($"{nameof(AssetInjector)}.{nameof(Uninject)}(): This type have never injected: {type.Name}");
				return;
			}

			foreach(var info in classInfo.AssetInfoes) {
				if(!info.IsStatic) continue;
				UninjectAsset(null, info);
			}
			foreach(var info in classInfo.SceneObjInfoes) {
				if(!info.IsStatic) continue;
				UninjectSceneObj(null, info);
			}
		}

		//-----------------------------------------------------------------------------------------
		#region SceneObject injection
		private static void InjectSceneObj(object obj, SceneObjInfo info) {
			// On a lookup failure the member keeps its previous value, and injection continues
			// with the next member.
			GameObject targetObj = GameObjectEx.Find(info.Attr.PathTokens);
			if(targetObj == null) {
				Debug.LogError($"{nameof(AssetInjector)}.{nameof(InjectSceneObj)}(): Can't find the SceneObject: {info.Member.DumpString()} / {info.Attr.Path}");
				return;
			}

			// 필드나 프라퍼티에 대응되는 컴포넌트를 찾아서 넣어줌
			if(info.Property != null) {
				// A GameObject member receives the found object itself; any other type is treated
				// as a component to fetch from it.
				if(info.Property.PropertyType == typeof(GameObject)) {
					info.Property.SetValue(obj, targetObj, null);
				} else {
					Component retrieved = targetObj.GetComponent(info.Property.PropertyType);
					if(retrieved == null) {
						Debug.LogError($"{nameof(AssetInjector)}.{nameof(InjectSceneObj)}(): Can't find the Component: {info.Property.DumpString()} / {info.Attr.Path}");
						return;
					}
					info.Property.SetValue(obj, retrieved, null);
				}
			} else {
				if(info.Field.FieldType == typeof(GameObject)) {
					info.Field.SetValue(obj, targetObj);
				} else {
					Component retrieved = targetObj.GetComponent(info.Field.FieldType);
					if(retrieved == null) {
						Debug.LogError($"SceneInjector.{nameof(InjectSceneObj)}(): Can't find the Component: {info.Field.DumpString()} / {info.Attr.Path}");
						return;
					}
					info.Field.SetValue(obj, retrieved);
				}
			}
		}

		private static void UninjectSceneObj(object obj, SceneObjInfo info) {
			if(info.Property != null) {
				// Only nulls the reference; the scene object is left alive, unlike instanced
				// assets.
				info.Property.SetValue(obj, null, null);
			} else {
				info.Field.SetValue(obj, null);
			}
		}
		#endregion


		#region Asset injection
		private static void InjectAsset(object obj, AssetInfo info) {
			Object asset = Resources.Load(info.Attr.Path);
			if(asset == null) {
				Debug.LogError($"{nameof(AssetInjector)}.{nameof(InjectAsset)}(): No such asset: {info.Member.DumpString()} / {info.Attr.Path}");
				return;
			}
			// Cloning happens before the type dispatch, so for a Component member the component is
			// taken from the clone, not from the loaded prefab.
			if(info.Attr.Instancing) {
				asset = Object.Instantiate(asset);
			}

			MemberInfo member = info.Member;
			Type memberType = member.GetFieldOrPropertyType();
			// For string and byte[] members the asset must be a TextAsset, and its text or bytes
			// are stored instead of the asset object.
			if(memberType == typeof(string)) {
				TextAsset textAsset = asset as TextAsset;
				if(textAsset == null) {
					Debug.LogError($"{nameof(AssetInjector)}.{nameof(InjectAsset)}(): Asset is not a TextAsset: {info.Member.DumpString()} / {info.Attr.Path}");
					return;
				}
				member.SetValue(obj, textAsset.text);
				return;
			}
			if(memberType == typeof(byte[])) {
				TextAsset textAsset = asset as TextAsset;
				if(textAsset == null) {
					Debug.LogError($"{nameof(AssetInjector)}.{nameof(InjectAsset)}(): Asset is not a TextAsset: {info.Member.DumpString()} / {info.Attr.Path}");
					return;
				}
				member.SetValue(obj, textAsset.bytes);
				return;
			}
			// For a component type, the asset must be a prefab GameObject; e.g. a Rigidbody member
			// with "Prefabs/Cube_Blue" gets that prefab's Rigidbody.
			if(memberType.IsSubclassOf(typeof(Component))) {
				GameObject prefab = asset as GameObject;
				if(prefab == null) {
					Debug.LogError($"{nameof(AssetInjector)}.{nameof(InjectAsset)}(): Asset is not a GameObject: {info.Member.DumpString()} / {info.Attr.Path}");
					return;
				}
				Component component = prefab.GetComponent(memberType);
				if(component == null) {
					Debug.LogError($"{nameof(AssetInjector)}.{nameof(InjectAsset)}(): Can't find the Component: {info.Member.DumpString()} / {info.Attr.Path}");
					return;
				}
				member.SetValue(obj, component);
				return;
			}
			// Any other type is assigned as loaded; ParseAsset already limited members to
			// UnityEngine.Object subclasses, string or byte[].
			member.SetValue(obj, asset);
		}

		private static void UninjectAsset(object obj, AssetInfo info) {
			// With instancing on, the member holds a clone owned by this injector, so it is
			// destroyed before the reference is cleared.
			if(info.Attr.Instancing) {
				var instance = info.Member.GetValue(obj);
				Object.Destroy(instance as Object);
			}
			info.Member.SetValue(obj, null);
		}
		#endregion


		#region ClassInfo operation
		private static ClassInfo CreateClassInfo(Type type) {
			ClassInfo classInfo = new ClassInfo();
			classInfo.Type = type;
			// The entry is stored before the members are parsed, and the same object is then
			// filled in place.
			classInfoes.Add(type, classInfo);

			const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
			// Walks up to but not including System.Object, visiting each class in the chain once.
			while(type != typeof(object)) {
				foreach(MemberInfo m in type.GetMembers(FLAGS)) {
					// Derived 에서 BindingFlags.FlattenHierarchy 를 지정해서 Base 의 private member 가 불리는 것을 배제
					if(!m.IsDeclaredOn(type)) {
						continue;
					}
					// A member can carry both kinds of attribute and is then recorded in both
					// lists.
					ParseSceneObj(m, classInfo);
					ParseAsset(m, classInfo);
				}
				// Without the IsDeclaredOn check, an inherited member would be parsed once per
				// level; e.g. a public field declared on A seen from B is skipped on B's pass and
				// recorded on A's pass.
				type = type.BaseType;
			}

			return classInfo;
		}

		private static void ParseSceneObj(MemberInfo m, ClassInfo classInfo) {
			SceneObjectAttribute attr = m.GetAttribute<SceneObjectAttribute>(inherit: false);
			if(attr == null) {
				return;
			}

			SceneObjInfo info = new SceneObjInfo();
			info.Member = m;
			info.Attr = attr;
			info.Property = m as PropertyInfo;
			info.Field = m as FieldInfo;
			// Only fields and properties can be assigned, so any other member kind is reported and
			// left out of the lists.
			if(info.Property == null && info.Field == null) {
				Debug.LogError($"{nameof(AssetInjector)}.CreateInjectionInfo(): WTH??: {m.DumpString()}");
				return;
			}
			info.IsStatic = info.Field != null ? info.Field.IsStatic : info.Property.GetGetMethod(nonPublic: true).IsStatic;
			classInfo.SceneObjInfoes.Add(info);
		}

		private static void ParseAsset(MemberInfo m, ClassInfo classInfo) {
			AssetAttribute attr = m.GetAttribute<AssetAttribute>(inherit: false);
			if(attr == null) {
				return;
			}

			AssetInfo info = new AssetInfo();
			info.Member = m;
			info.Attr = attr;
			info.Property = m as PropertyInfo;
			info.Field = m as FieldInfo;
			if(info.Property == null && info.Field == null) {
				Debug.LogError($"{nameof(AssetInjector)}.{nameof(CreateClassInfo)}(): WTH??: {m.DumpString()}");
				return;
			}
			info.IsStatic = info.Field != null ? info.Field.IsStatic : info.Property.GetGetMethod(nonPublic: true).IsStatic;
			Type memberType = info.Property != null ? info.Property.PropertyType : info.Field.FieldType;
			// Unsupported types such as int are rejected here with an error and never reach
			// InjectAsset.
			if(!memberType.IsSubclassOf(typeof(Object)) && memberType != typeof(string) && memberType != typeof(byte[])) {
				Debug.LogError($"{nameof(AssetInjector)}.{nameof(CreateClassInfo)}(): Invalid asset type: {m.DumpString()}");
				return;
			}
			classInfo.AssetInfoes.Add(info);
		}
		#endregion

		//-----------------------------------------------------------------------------------------
		#region local data
		private class SceneObjInfo {
			public MemberInfo Member;
			public SceneObjectAttribute Attr;
			public PropertyInfo Property;
			public FieldInfo Field;
			public bool IsStatic;
		}

		private class AssetInfo {
			public MemberInfo Member;
			public AssetAttribute Attr;
			public PropertyInfo Property;
			public FieldInfo Field;
			public bool IsStatic;
		}

		private class ClassInfo {
			public Type Type;
			/// <summary>
			/// Filled only by ParseSceneObj and read by both Inject and Uninject.
			/// </summary>
			public List<SceneObjInfo> SceneObjInfoes = new List<SceneObjInfo>();
			public List<AssetInfo> AssetInfoes = new List<AssetInfo>();
		}

		private const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
		/// <summary>
		/// Cache keyed by concrete runtime type; entries are added in CreateClassInfo and nothing
		/// in this class removes them.
		/// </summary>
		private static Dictionary<Type, ClassInfo> classInfoes = new Dictionary<Type, ClassInfo>();
		#endregion
	}
}
