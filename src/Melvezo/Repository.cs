using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Melvezo
{
	/// <summary>
	/// [GameObject를 물리적 계층구조가 아닌 '이름'으로서 자유롭게 제어하기 위한 장소]
	/// 다음과 같은 것이 가능합니다:
	/// 1. Object.Instantiate( "Prefab/A" )		<-- 이름으로 Prefab 을 가져와서 인스턴스하기
	/// 2. Repository.Find( "App/Config" )	<-- 이름으로 GameObject 찾기
	/// 
	/// 예를들면 AppConfig 오브젝트를 찾을 때 부모 자식 관계를 조사하지 않아도 되고,
	/// Resources 파일 구조와는 상관없이 직접 계층을 (물리적으로) 셋업할 수 있습니다.
	/// 
	/// tolua 에서는 
	/// 1. Resource.Instantiate( "Prefab/A" )	<-- 이름으로 Prefab 을 가져와서 인스턴스하기
	/// 2. Resource.FindGameObject( "App/Config" )
	///    Resource.FindChild( parentTransform, "AppConfig" )
	/// 
	/// Repository를 사용할 때 가장 중요한 부분은, 함수-에일리어스가 필수라는 것입니다: 함수-에일리어스는
	/// 문법상의 의미를 추가합니다
	/// </summary>
	[ExecuteInEditMode]
	[AddComponentMenu("Melvezo/Repository")]
	public class Repository : MonoBehaviour, IFirstAwake
	{
		public static Repository Singleton;		// 'Assets.Thirdparty/Script/Repository/Repository.cs' 에서 사용합니다

		/// <summary>
		/// Combined repositories get a priority one higher than the main one (3001 against 3000).
		/// </summary>
		int IFirstAwake.FirstAwakePriority { get { return 3000 + ( Combine ? 1 : 0 ); } }
		void IFirstAwake.FirstAwake()
		{
			Arrange();
			
			// 결합되었으면 Singleton 에 등록하지 않습니다
			if ( Combine ) { return; }
			
			// 중복된 저장소는 치명적인 오류입니다
			if ( Singleton != null )
			{
				Debug.LogError( "Repository: Repository component duplicated!!" );
			}
			// A duplicate still takes over Singleton after the error is logged.
			Singleton = this;
		}
		
		public bool ArrangeNow = false;			// 목록을 강제 재배치합니다
		public bool Combine = false;			// 계층을 검사해서 사용하던 Repository를 찾아 Awake시 결합시킵니다. FixedRepository 에서 사용합니다
		public List<Object> Resources;
		public Dictionary<string, Object> NameMap = new Dictionary<string, Object>();	// 등록된 리소스 이름리스트
		
		void Awake()
		{
			if ( Combine )
			{
				// 싱글톤이 null 이면 메인이 아직 Awake 이기 이전의 상황을 의미합니다. 
				// 따라서 Repository 유무에 따른 제어가 가능하지 않게 됩니다
				if ( Singleton == null )
				{
					// The warning is suppressed in edit mode, since ExecuteInEditMode runs Awake
					// there too.
					if ( ApplicationEx.IsEditingMode == false )
						Debug.LogWarning( "Repository.Awake(): Can't fine the Repository to combine: " + name );
				}
				else
				{
					// The merge copies the resource list, so this object can then be destroyed.
					Singleton.CombineFrom( this );
					Destroy( gameObject );
				}
			}
		}
		
		void Update()
		{
			if ( ArrangeNow )
			{
				// Cleared first so the rebuild runs only once per request.
				ArrangeNow = false;
				Arrange();
			}
		}
		
		/// <summary>
		/// Only the main repository clears Singleton, so destroying a combined one leaves it in
		/// place.
		/// </summary>
		void OnDestroy() { if ( Combine == false ) { Singleton = null; } }
		
		// 이름으로 리소스 있는지 체크
		public static bool Contains( string name )
		{
			// Every static lookup needs Singleton to be set; before the main one has awoken, these
			// calls fail.
			return Singleton.NameMap.GetOrDefault( name ) != null;
		}
		
		// 이름으로 리소스 찾기 (없으면 에러 로그를 출력합니다), 반드시 등록되어 있어야 합니다
		public static Object Find( string name )
		{
			var o = Singleton.NameMap.GetOrDefault( name );
			if ( o == null ) { Debug.LogError( "Repository.Find(): FAIL: " + name ); }
			return o;
		}
		
		// 이름으로 리소스 찾기 (없으면 에러 로그를 출력합니다), 반드시 등록되어 있어야 합니다
		public static T Find<T>( string name ) where T : class
		{
			var o = Singleton.NameMap.GetOrDefault( name );
			if ( o == null ) { Debug.LogError( "Repository.Find<T>(): FAIL: " + name ); }
			return o as T;
		}
		
		// 이름으로 컴포넌트 찾기 (없으면 에러 로그를 출력합니다), 반드시 등록되어 있어야 합니다
		public static T FindComponentOf<T>( string name ) where T : UnityEngine.Component
		{
			var go = Singleton.NameMap.GetOrDefault( name ) as GameObject;
			// This null also covers a name that maps to something other than a GameObject.
			if ( go == null ) { Debug.LogError( "Repository.FindComponentOf<T>(): FAIL: " + name ); return null; }
			return go.GetComponent<T>();
		}
		
		// Instaiate( name, x, y ) 를 더 효과적으로 사용하세요. Instantiate 가 검색하는 수고를 생략해준다고 합니다
		public static GameObject Instantiate( string name )
		{
			var p = Repository.Find<GameObject>( name );
			if ( p == null ) { Debug.LogError( "Repository.Instantate(): Can't fine the name(" + name + ")" ); return null; }
			return GameObject.Instantiate( p );
		}
		
		// tolua에서 사용되며, 템플릿에 문제가 생겨서 일반 Instantiate가 불가능하여 이를 대신합니다
		public static GameObject Instantiate( string name, Vector3 pos, Quaternion rot )
		{
			var p = Repository.Find<GameObject>( name );
			if ( p == null ) { Debug.LogError( "Repository.Instantate(): Can't fine the name(" + name + ")" ); return null; }
			return GameObject.Instantiate( p, pos, rot ) as GameObject;
		}
		
		// name에 해당하는 프리팹을 자식 인스턴스로  맵에 치환한다. 
		public static void ReplacePrefabToInstance( string name, Object obj )
		{
			var map = Singleton.NameMap;
			// Only a name that is already registered can be replaced, so this never adds a new
			// entry.
			if ( map.ContainsKey( name ) == false )
			{
				Debug.LogError( "Repository.ReplacePrefabToInstance(): Can't fine the name(" + name + ")" );
				return;
			}
			map[name] = obj;
		}
		
		// 리소스 배열을 정리합니다.
		// - null / 중복 / 이름 순 정렬 / 맵 작성
		void Arrange()
		{
			// null 리소스와 중복 리소스를 완전히 제거
			Resources.RemoveAll( r => ( r == null ) );
			Resources = Resources.Distinct().ToList();
			
			// 이름 순으로 정렬 (이름이 같을 경우 타입이름 순으로 <GameObject & GameObject2 같은 구분을 위해 필요할 수 있습니다>)
			Resources.Sort( (l,r) => string.CompareOrdinal( l.GetType().Name + l.name, r.GetType().Name + r.name ) );
			
			// 리소스 맵 생성
			NameMap.Clear();		
			for ( int n = 0; n < Resources.Count; ++ n )
			{
				var r = Resources[n];
				AddName( r );
			}
		}
		
		// 처리된 리소스를 맵에 아이템을 추가합니다. true 면 리소스 파일이 추가된 것입니다.
		bool AddName( Object resource )
		{
			// 중복 이름 예외처리
			if ( NameMap.ContainsKey( resource.name ) )
			{
				Debug.LogError( "Repository: Resource.name(" + resource.name + ") is duplicated" );
				return false;
			}
			
			// An ObjectList is registered under its own name, and so is every object it contains.
			NameMap.Add( resource.name, resource );
			
			var list = resource as ObjectList;
			if ( list != null )
			{
				// ObjectList 이면 포함된 객체들도 함께 등록
				for ( int n = 0; n < list.Objects.Count; ++ n )
				{
					var r = list.Objects[n];
					AddName( r );
				}
			}
			return true;
		}

		// 결합(마스터 Repository)
		void CombineFrom( Repository rhs )
		{
			// Duplicates from the merge are removed by the Arrange call that follows.
			Resources.AddRange( rhs.Resources );
			Arrange();
		}
		
		
	} // class Repository

} // namespace Melvezo
