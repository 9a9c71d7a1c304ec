namespace Melvezo {
	/// <summary>
	/// Chore가 yield한 ChoreInstruction의 종류. ChoreScheduler queues the chore by it.
	/// </summary>
	public enum ChoreInstructionType {
		WaitForUpdate,
		WaitForFixedUpdate,
		WaitForOnDisplaying,
		WaitForSeconds,
		WaitForGameSeconds,
		BreakAllChain,
	}
}
