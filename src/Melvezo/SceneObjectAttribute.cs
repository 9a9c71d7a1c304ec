using System;
using JetBrains.Annotations;

namespace Melvezo {
	//-----------------------------------------------------------------------------------------
	// Example:
	// [SceneObject("UIRoot/Camera")]
	// Camera uiCamera;
	// 씬의 경로로 찾은 게임 오브젝트(또는 그 컴포넌트)를 AssetInjector가 주입합니다.
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	[MeansImplicitUse(ImplicitUseKindFlags.Assign)]
	public class SceneObjectAttribute : Attribute {
		public string Path;
		/// <summary>
		/// Path split on '/', empty segments dropped.
		/// </summary>
		public string[] PathTokens;

		public SceneObjectAttribute(string path) {
			Path = path;
			PathTokens = (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
