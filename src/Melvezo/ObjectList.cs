using System.Collections.Generic;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// 여러 에셋을 묶어 두는 에셋. Repository registers it and every object it holds by name.
	/// </summary>
	public class ObjectList : ScriptableObject {
		public List<Object> Objects = new List<Object>();
	}
}
