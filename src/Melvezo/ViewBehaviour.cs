using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// Model <T> 를 설정하여 MVC 에서 눈에 해당하는 컴포넌트를 만들때 사용하는 기본 클래스
	/// </summary>
	public class ViewBehaviour<T> : MonoBehaviour where T : class
	{
		T model;		// '디자인 패턴' T가 View 를 참조해야하나 View.T를 참조하는(역) 방식으로 언어적 의존성을 부여하려는 느낌
		public T Model
		{
			get { return model; }
			set
			{
				// The old model is unregistered before the new one is stored. Assigning a non-null
				// model while one is already set gives an unregister followed by a register.
				if ( model != null ) { GameSystem.UnregisterObject( this ); }
				model = value;
				if ( model != null ) { GameSystem.RegisterObject( this ); }
			}
		}
		
		protected virtual void OnDestroy()
		{
			// Going through the setter unregisters this view; subclasses that override must call
			// the base.
			Model = null;		// 해제
		}

	} // class ViewBehaviour

} // namespace Melvezo
