using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Melvezo {
	/// <summary>
	/// Resources의 머티리얼을 복제해서 쓰고, GameSystem.Cleanup에서 한꺼번에 파괴합니다.
	/// </summary>
	public static class MaterialEx {
		/// <summary>
		/// Resources 경로의 머티리얼을 새로 복제합니다. Returns null (and logs) when it is missing.
		/// </summary>
		public static Material Instantiate(string path) {
			var source = Resources.Load<Material>(path);
			if(source == null) {
				Debug.LogError("MaterialEx.Instantiate(): No such material: " + path);
				return null;
			}
			var mat = new Material(source);
			mat.name = source.name;
			instances.Add(mat);
			return mat;
		}

		/// <summary>
		/// 경로와 이름 쌍마다 하나만 복제해 두고 같은 인스턴스를 돌려줍니다 (여러 곳에서 한 머티리얼을
		/// 공유할 때). The copy lives until Cleanup.
		/// </summary>
		public static Material LoadPathManaged(string path, string name) {
			var key = path + "/" + name;
			Material mat;
			if(managed.TryGetValue(key, out mat) && mat != null) {
				return mat;
			}
			var source = Resources.Load<Material>(path);
			if(source == null) {
				Debug.LogError("MaterialEx.LoadPathManaged(): No such material: " + path);
				return null;
			}
			mat = new Material(source);
			mat.name = name;
			managed[key] = mat;
			return mat;
		}

		/// <summary>
		/// 머티리얼을 복제합니다. The copy lives until Cleanup.
		/// </summary>
		public static Material CreateManagedCopy(this Material source) {
			var mat = new Material(source);
			mat.name = source.name;
			instances.Add(mat);
			return mat;
		}

		public static void Cleanup() {
			foreach(var mat in instances) {
				if(mat != null) {
					Object.Destroy(mat);
				}
			}
			instances.Clear();
			foreach(var kv in managed) {
				if(kv.Value != null) {
					Object.Destroy(kv.Value);
				}
			}
			managed.Clear();
		}

		private static List<Material> instances = new List<Material>();
		private static Dictionary<string, Material> managed = new Dictionary<string, Material>();
	}
}
