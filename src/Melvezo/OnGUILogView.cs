using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// OnGUI로 표시되는 로그 뷰어 스크립트.
	/// OnGUI로 표시하는 것이기 때문에 일반 텍스트 기반의 문서 복사 기능은 사용할 수 없다.
	/// 좀 더 완전한 기능을 원하면 LogView를 참고해서 작성하자.
	/// </summary>
	[AddComponentMenu("Melvezo/View/OnGUILogView")]
	public class OnGUILogView : MonoBehaviour {
		
		// Window에 표시될 로그 한 줄의 높이
		public int TextHeight = 20;

		// 윈도우 여백 크기
		public int WindowMargin = 6;

		// 로그 윈도우 위치
		public int LogWindowPosX;
		public int LogWindowPosY;
		
		// 로그 윈도우 크기
		public int LogWindowWidth = 200;
		public int LogWindowHeight = 100;

		// 로그 윈도우의 표시 여부
		public bool DisplayWindow = true;
		
		// 로그 윈도우 표시 토글 키
		public KeyCode DisplayKey = KeyCode.Slash;	// 'PrintScreen'키가 유니티에선 입력되지 않는다.
		
		// 로그 윈도우용 ID
		const int LOG_WINDOW_ID = 1;

		// 저장중인 로그 참조.	로그는 GameSystem이 관리한다.
		StorageLogOutput storage;
		
		
		void Awake()
		{
		}
		
		void Start()
		{
		}
		void Update()
		{
			// 표시 토글
			if (Input.GetKeyDown(DisplayKey))
				DisplayWindow = !DisplayWindow;
		}
		void LateUpdate()
		{
		}
		void FixedUpdate()
		{
		}
		
		void OnGUI()
		{
			if (DisplayWindow == false)
			{
				return;
			}
			
			// 표시 공간이 없으면 그리지 않는다.
			if (LogWindowWidth > 0 && LogWindowHeight > 0)
			{
				// 여기에 그릴 윈도우 크기를 결정한다.
				Rect wndRect = new Rect(LogWindowPosX, LogWindowPosY , LogWindowWidth, LogWindowHeight);
				
				// 윈도우 그리기
				GUI.Window(LOG_WINDOW_ID, wndRect, LogWindow_Function, string.Empty);
			}
		}
		
		void OnDestroy()
		{
		}

		void LogWindow_Function(int id)
		{
			// 로그에 참조가 없으면 로그 스토리지를 찾는다.
			if (storage == null)
			{
				// 스토리지 검색
				storage = GameSystem.Logger.FindOutput<StorageLogOutput>();
				
				// 못찾았으면 로그 뷰를 그리지 않는다.
				if (storage == null)
				{
					return;
				}
			}

			// 텍스트를 그릴 최대 높이 계산
			int textRegionHeight = LogWindowHeight - WindowMargin * 2;

			// 그릴 수 있는 로그 라인의 수 계산
			int drawableLines = textRegionHeight / TextHeight;
			
			// 표시할 로그 수가 0 이하면 출력을 그만둔다
			if (drawableLines <= 0)
			{
				return;
			}
			
			// 최신 로그 순으로 그린다.
			for (int i = 0; i < drawableLines && i < storage.Logs.Count; ++i)
			{
				// 최신 로그 순으로 인덱스를 구한다.
				string text = storage.Logs.GetLatestLine(i);
				
				// 라벨 위치 계산
				int labelTop = LogWindowHeight - WindowMargin - TextHeight * (i + 1);
				
				// 라벨 그릴 위치 계산
				Rect labelRect = new Rect(WindowMargin, labelTop, LogWindowWidth - WindowMargin * 2, TextHeight);
				
				// 라벨 그리기
				GUI.Label(labelRect, text);
			}
		}

	} // class OnGUILogView

} // namespace Melvezo
