using System;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Melvezo {
	//-----------------------------------------------------------------------------------------
	// Example:
	// [Prefab("TouchGuideWidget", "StagePanel/StageOverlay")] Transform widgetTr;
	// [Prefab("TouchGuideWidget", ChildPath = "GuideBubble")] GuideBubble bubble;
	// 주입될 때 프리팹을 하나 복제하여 Parent 아래에 두고, 같은 프리팹 이름의 멤버들은 그 복제본
	// (또는 ChildPath 자식)의 GameObject/Transform/컴포넌트를 받습니다. 해제될 때 복제본은 파괴됩니다.
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	[MeansImplicitUse(ImplicitUseKindFlags.Assign)]
	public class PrefabAttribute : Attribute {
		public string Prefab;
		public string Parent;
		/// <summary>
		/// 복제본 오브젝트 이름. null keeps the prefab's name.
		/// </summary>
		public string Name;
		public string ChildPath;

		/// <summary>
		/// For the named form: [PrefabPool(Prefab = "...", Parent = "...")].
		/// </summary>
		public PrefabAttribute() {
		}

		public PrefabAttribute(string prefab, string parent = null, string name = null) {
			Prefab = prefab;
			Parent = parent;
			Name = name;
		}

		public virtual bool Pooling {
			get { return false; }
		}
	}

	//-----------------------------------------------------------------------------------------
	// Example:
	// [PrefabPool("Gold", "2DRoot/StageOrigin")] Transform tr;
	// [PrefabPool("Gold", ChildPath = "Body")] tk2dSprite bodySprite;
	// [Prefab]과 같지만 복제본을 PrefabPool에서 꺼내고, 해제될 때 풀에 돌려줍니다.
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	[MeansImplicitUse(ImplicitUseKindFlags.Assign)]
	public class PrefabPoolAttribute : PrefabAttribute {
		public PrefabPoolAttribute() {
		}

		public PrefabPoolAttribute(string prefab, string parent = null, string name = null) : base(prefab, parent, name) {
		}

		public override bool Pooling {
			get { return true; }
		}
	}

	//-----------------------------------------------------------------------------------------
	/// <summary>
	/// Resources 프리팹의 복제본을 이름별로 재사용하는 풀, 그리고 [Prefab]/[PrefabPool] 주입기.
	/// Despawned instances are deactivated and kept until Spawn asks for the same prefab again.
	/// </summary>
	public static class PrefabPool {
		//---------------------------------------------------------------------------------------
		#region Pool
		/// <summary>
		/// 프리팹 원본 (Resources.Load). Returns null and logs when it is missing.
		/// </summary>
		public static GameObject GetOriginal(string prefabName) {
			GameObject prefab;
			if(prefabs.TryGetValue(prefabName, out prefab) && prefab != null) {
				return prefab;
			}
			prefab = Resources.Load<GameObject>(prefabName);
			if(prefab == null) {
				Debug.LogError("PrefabPool.GetOriginal(): No such prefab: " + prefabName);
				return null;
			}
			prefabs[prefabName] = prefab;
			return prefab;
		}

		/// <summary>
		/// 풀에서 꺼낸 복제본의 프리팹 원본. Null for an object that did not come from the pool.
		/// </summary>
		public static GameObject GetOriginal(Object instance) {
			var go = ToGameObject(instance);
			if(go == null) {
				return null;
			}
			string prefabName;
			if(!instanceToPrefab.TryGetValue(go, out prefabName)) {
				Debug.LogError("PrefabPool.GetOriginal(): Not spawned by PrefabPool: " + go.name);
				return null;
			}
			return GetOriginal(prefabName);
		}

		/// <summary>
		/// 풀과 상관없는 새 복제본 (비활성 원본을 틀로 쓸 때 등). It is not tracked by the pool.
		/// </summary>
		public static GameObject Instantiate(string prefabName) {
			var prefab = GetOriginal(prefabName);
			if(prefab == null) {
				return null;
			}
			var go = Object.Instantiate(prefab);
			go.name = prefab.name;
			return go;
		}

		/// <summary>
		/// 복제본을 꺼내 parent 아래에 둡니다 (local transform of the prefab kept). objName null keeps
		/// the prefab's name. active false leaves it inactive for the caller to show.
		/// </summary>
		public static GameObject Spawn(string prefabName, Transform parent = null, string objName = null, bool active = true) {
			GameObject go = null;
			var pooled = pool.GetOrDefault(prefabName);
			while(pooled != null && pooled.Count > 0 && go == null) {
				// Pooled objects destroyed from outside (e.g. with their parent) are skipped.
				go = pooled.Pop();
			}

			if(go == null) {
				var prefab = GetOriginal(prefabName);
				if(prefab == null) {
					return null;
				}
				go = Object.Instantiate(prefab);
				instanceToPrefab[go] = prefabName;
			}
			else {
				despawned.Remove(go);
				ResetTransform(go, GetOriginal(prefabName));
			}

			go.name = objName ?? GetOriginal(prefabName).name;
			go.transform.SetParent(parent, false);
			go.SetActive(active);
			return go;
		}

		/// <summary>
		/// 복제본을 비활성화하여 풀에 돌려줍니다. detach moves it under the pool's own root, so it does
		/// not go away with its current parent. An object that did not come from the pool is
		/// destroyed; one already despawned is ignored.
		/// </summary>
		public static void Despawn(Object obj, bool detach = false) {
			var go = ToGameObject(obj);
			if(go == null || despawned.Contains(go)) {
				return;
			}

			string prefabName;
			if(!instanceToPrefab.TryGetValue(go, out prefabName)) {
				Debug.LogWarning("PrefabPool.Despawn(): Not spawned by PrefabPool, destroyed: " + go.name);
				Object.Destroy(go);
				return;
			}

			go.SetActive(false);
			if(detach) {
				go.transform.SetParent(GetRoot(), false);
			}

			var pooled = pool.GetOrDefault(prefabName);
			if(pooled == null) {
				pooled = new Stack<GameObject>();
				pool.Add(prefabName, pooled);
			}
			pooled.Push(go);
			despawned.Add(go);
		}

		/// <summary>
		/// null entries are skipped; the list itself is left as it is.
		/// </summary>
		public static void DespawnAll<T>(IEnumerable<T> objs, bool detach = false) where T : Object {
			if(objs == null) {
				return;
			}
			foreach(var obj in objs) {
				if(obj != null) {
					Despawn(obj, detach);
				}
			}
		}

		/// <summary>
		/// 풀에 있는 복제본을 모두 파괴하고 기록을 지웁니다.
		/// </summary>
		public static void Cleanup() {
			foreach(var kv in pool) {
				foreach(var go in kv.Value) {
					if(go != null) {
						Object.Destroy(go);
					}
				}
			}
			pool.Clear();
			despawned.Clear();
			instanceToPrefab.Clear();
			prefabs.Clear();
			injected.Clear();
			if(root != null) {
				Object.Destroy(root.gameObject);
				root = null;
			}
		}
		#endregion

		//---------------------------------------------------------------------------------------
		#region Injection
		/// <summary>
		/// [Prefab]/[PrefabPool] 멤버를 채웁니다. Objects without such members are left alone.
		/// </summary>
		public static void Inject(object obj) {
			var classInfo = GetClassInfo(obj.GetType());
			if(classInfo.Groups.Count == 0) {
				return;
			}

			var instances = new List<InjectedInstance>();
			for(int i = 0; i < classInfo.Groups.Count; ++i) {
				var group = classInfo.Groups[i];
				var go = CreateInstance(group);
				if(go == null) {
					continue;
				}
				instances.Add(new InjectedInstance { GameObject = go, Pooling = group.Pooling });

				for(int j = 0; j < group.Members.Count; ++j) {
					InjectMember(obj, go, group.Members[j]);
				}
			}

			// A second Inject without Uninject gives back the earlier instances first.
			List<InjectedInstance> previous;
			if(injected.TryGetValue(obj, out previous)) {
				ReleaseInstances(previous);
			}
			injected[obj] = instances;
		}

		/// <summary>
		/// 주입한 복제본을 풀에 돌려주거나 ([Prefab]이면) 파괴하고, 멤버를 비웁니다.
		/// </summary>
		public static void Uninject(object obj) {
			var classInfo = GetClassInfo(obj.GetType());
			if(classInfo.Groups.Count == 0) {
				return;
			}

			for(int i = 0; i < classInfo.Groups.Count; ++i) {
				var group = classInfo.Groups[i];
				for(int j = 0; j < group.Members.Count; ++j) {
					group.Members[j].Member.SetValue(obj, null);
				}
			}

			List<InjectedInstance> instances;
			if(injected.TryGetValue(obj, out instances)) {
				injected.Remove(obj);
				ReleaseInstances(instances);
			}
		}

		private static GameObject CreateInstance(PrefabGroup group) {
			Transform parentTr = null;
			if(!group.Parent.IsNullOrEmpty()) {
				var parentObj = GameObjectEx.Find(group.Parent);
				if(parentObj == null) {
					Debug.LogWarning("PrefabPool.Inject(): Can't find parent: " + group.Parent);
				}
				else {
					parentTr = parentObj.transform;
				}
			}

			if(group.Pooling) {
				return Spawn(group.Prefab, parentTr, group.Name);
			}

			var prefab = GetOriginal(group.Prefab);
			if(prefab == null) {
				return null;
			}
			var go = Object.Instantiate(prefab);
			go.name = group.Name ?? prefab.name;
			go.transform.SetParent(parentTr, false);
			go.SetActive(true);
			return go;
		}

		private static void InjectMember(object obj, GameObject go, PrefabMember member) {
			var target = go;
			if(!member.Attr.ChildPath.IsNullOrEmpty()) {
				var child = go.transform.Find(member.Attr.ChildPath);
				if(child == null) {
					Debug.LogError("PrefabPool.Inject(): Can't find the child: " + member.Member.DumpString() + " / " + member.Attr.ChildPath);
					return;
				}
				target = child.gameObject;
			}

			if(member.Type == typeof(GameObject)) {
				member.Member.SetValue(obj, target);
				return;
			}

			var component = target.GetComponent(member.Type);
			if(component == null) {
				Debug.LogError("PrefabPool.Inject(): Can't find the Component: " + member.Member.DumpString() + " / " + member.Attr.Prefab);
				return;
			}
			member.Member.SetValue(obj, component);
		}

		private static void ReleaseInstances(List<InjectedInstance> instances) {
			for(int i = 0; i < instances.Count; ++i) {
				var instance = instances[i];
				if(instance.GameObject == null) {
					continue;
				}
				if(instance.Pooling) {
					Despawn(instance.GameObject);
				}
				else {
					Object.Destroy(instance.GameObject);
				}
			}
		}
		#endregion

		//---------------------------------------------------------------------------------------
		#region Inner helpers
		private static GameObject ToGameObject(Object obj) {
			if(obj == null) {
				return null;
			}
			var go = obj as GameObject;
			if(go != null) {
				return go;
			}
			var component = obj as Component;
			return component != null ? component.gameObject : null;
		}

		/// <summary>
		/// A reused instance gets its root back to the prefab's local pose.
		/// </summary>
		private static void ResetTransform(GameObject go, GameObject prefab) {
			if(prefab == null) {
				return;
			}
			var tr = go.transform;
			var prefabTr = prefab.transform;
			tr.localPosition = prefabTr.localPosition;
			tr.localRotation = prefabTr.localRotation;
			tr.localScale = prefabTr.localScale;
		}

		private static Transform GetRoot() {
			if(root == null) {
				var go = new GameObject("PrefabPool");
				go.SetActive(false);
				root = go.transform;
			}
			return root;
		}

		private class PrefabMember {
			public MemberInfo Member;
			public Type Type;
			public PrefabAttribute Attr;
		}

		/// <summary>
		/// Members of one prefab name share one instance. The parent and name come from the
		/// member that gives them.
		/// </summary>
		private class PrefabGroup {
			public string Prefab;
			public string Parent;
			public string Name;
			public bool Pooling;
			public List<PrefabMember> Members = new List<PrefabMember>();
		}

		private class ClassInfo {
			public List<PrefabGroup> Groups = new List<PrefabGroup>();
		}

		private struct InjectedInstance {
			public GameObject GameObject;
			public bool Pooling;
		}

		private static ClassInfo GetClassInfo(Type type) {
			var classInfo = classInfoes.GetOrDefault(type);
			if(classInfo != null) {
				return classInfo;
			}

			classInfo = new ClassInfo();
			const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
			for(var t = type; t != null && t != typeof(object); t = t.BaseType) {
				foreach(var m in t.GetMembers(FLAGS)) {
					var attr = m.GetAttribute<PrefabAttribute>(false);
					if(attr == null) {
						continue;
					}
					var memberType = m.GetFieldOrPropertyType();
					if(memberType == null || (memberType != typeof(GameObject) && !memberType.IsSubclassOf(typeof(Component)))) {
						Debug.LogError("PrefabPool.Inject(): Invalid member type: " + m.DumpString());
						continue;
					}

					var group = classInfo.Groups.Find(g => g.Prefab == attr.Prefab && g.Pooling == attr.Pooling);
					if(group == null) {
						group = new PrefabGroup { Prefab = attr.Prefab, Pooling = attr.Pooling };
						classInfo.Groups.Add(group);
					}
					if(group.Parent == null && attr.Parent != null) {
						group.Parent = attr.Parent;
					}
					if(group.Name == null && attr.Name != null) {
						group.Name = attr.Name;
					}
					group.Members.Add(new PrefabMember { Member = m, Type = memberType, Attr = attr });
				}
			}

			classInfoes.Add(type, classInfo);
			return classInfo;
		}

		private static Transform root;
		private static Dictionary<Type, ClassInfo> classInfoes = new Dictionary<Type, ClassInfo>();
		private static Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
		private static Dictionary<string, Stack<GameObject>> pool = new Dictionary<string, Stack<GameObject>>();
		private static HashSet<GameObject> despawned = new HashSet<GameObject>();
		private static Dictionary<GameObject, string> instanceToPrefab = new Dictionary<GameObject, string>();
		private static Dictionary<object, List<InjectedInstance>> injected = new Dictionary<object, List<InjectedInstance>>(ReferenceEqualityComparer.Instance);
		#endregion
	}
}
