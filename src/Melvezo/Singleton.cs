namespace Melvezo {
	/// <summary>
	/// 인스턴스 하나를 공유하는 클래스의 기반 (예: FSM 이벤트 BeginState). Single is created on
	/// first use and never replaced.
	/// </summary>
	public class Singleton<T> where T : class, new() {
		public static readonly T Single = new T();
	}
}
