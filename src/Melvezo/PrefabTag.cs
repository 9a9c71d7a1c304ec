using UnityEngine;

namespace Melvezo
{
	/// <summary>
	///	유니티의 프리팹 기능과 연결하기 위한 태그. 오브젝트풀링에 사용된다.
	/// Twin클래스에서 유니티의 프리팹을 등록하기 위해 꼭 필요하다고 보면된다.
	/// </summary>
	public class PrefabTag : MonoBehaviour {
		
		// 이름(프리팹풀 등록용)
		public string PrefabName;
		
		// 풀 사용여부(프리팹풀 등록용)
		public bool UsePool;
		
		// 풀에서 객체를 가져올 때마다 로그를 찍고 싶다면.
		public bool DebugFlag = false;
		
		/// <summary>
		/// Twin.DestroyAll 같은 풀 청소 때문에 이 프리팹 객체가 죽을 때는 파괴 로그를 출력한다(DebugFlag 가 참일때).
		/// </summary>
		void OnDestroy()
		{
			// Logs only when this flag is set on the object being destroyed.
			if ( DebugFlag )
				Debug.Log( "Pooled prefab destroyed: " + this.transform.GetFullName() );
		}
		
	} // class PrefabTag

} // namespace Melvezo
