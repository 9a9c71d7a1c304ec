/*
 * Tuning values for guard AI, grouped by a prefix for each behaviour kind. EnableAI is the only
 * field here marked DevVariableBind.
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class AIOptions
{
	[DevVariableBind]
	public static bool EnableAI = true;

	public static bool ShowDebug;
	public static bool ShowGuardTarget;
	public static bool ShowGuardPath;

	public static int Smart_SearchPeriod = 5;

	public static int Smarter_SearchPeriod = 5;

	public static int Cooperative_SearchPeriod = 5;

	public static int Local_SearchPeriod = 5;
	public static int Local_ChaseDistance = 10;
	/// <summary>
	/// With the Local defaults the give-up distance (13) is three more than the chase distance
	/// (10).
	/// </summary>
	public static int Local_GiveUpDistance = 13;

	public static int Blind_SearchPeriod = 5;
	public static int Blind_ChaseDistance = 10;
	public static int Blind_StrayDistance = 5;
	public static int Blind_MinWaitStray = 20;
	/// <summary>
	/// The Blind stray-wait defaults span 20 to 40.
	/// </summary>
	public static int Blind_MaxWaitStray = 40;

	public static int Limit_SearchPeriod = 5;
	public static int Limit_MaxTurnCount = 2;

	public static float Quadruped_WaitTurn = 2f;
	public static float Quadruped_DelayToChase = 0.5f;
}}
