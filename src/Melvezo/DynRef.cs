using JetBrains.Annotations;

namespace Melvezo {
	/// <summary>
	/// Querying에 의해 Lazy하게 대상을 참조하는 인스턴스 구조체. 일종의 스마트 포인터.
	/// </summary>
	public struct DynRef<T> where T: class {
		/// <summary>
		/// Raw가 null인지에 따라 Type을 이용하여 찾은 대상. Non-Directional and Cordless Querying를 사용.
		/// </summary>
		public T Target {
			// The lookup is repeated on every access while Raw is null; once a target is found, it
			// is kept in Raw.
			get {
				if(Raw == null) {
					Raw = GameSystem.TypeCatalog.Find<T>();
				}
				return Raw;
			}
		}

		//----------------------------------------------------------------------------------------
		public static T operator - (DynRef<T> value) { return value.Target; }
		public static implicit operator T (DynRef<T> value) { return value.Target; }
		public static bool operator true (DynRef<T> value) { return value.Target != null; }
		public static bool operator false (DynRef<T> value) { return value.Target == null; }
		public static bool operator ! (DynRef<T> value) { return value.Target == null; }

		//---------------------------------------------------------------------------------------
		// 대상에 대한 참조
		public T Raw;
	}
}
