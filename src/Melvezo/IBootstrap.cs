namespace Melvezo {
	/// <summary>
	/// InitialExecution이 부팅 단계마다 호출하는 훅. 호출 순서는 InitialExecution.Awake를 따릅니다.
	/// </summary>
	public interface IBootstrap {
		void BeginHook();
		void EndHook();
		void InitializeSystem();
		void InitializeEnvironment();
		void InitializeAssemblyCatalog(AssemblyCatalog catalog);
		void InitializeSerializer(MessageSerializer serializer);
		void InitializeWatcher();
		void InitializeModule();
	}
}
