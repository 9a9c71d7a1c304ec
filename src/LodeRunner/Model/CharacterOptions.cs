/*
 * Movement, attack and timer values for characters. With these defaults the runner runs about
 * twice as fast as a guard (3.6 against 1.7). The quadruped falls at half its run speed (2 against
 * 4). Both ratio fields default to 1.
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class CharacterOptions
{
	public static bool IgnoreCharacterScale;

	[DevVariableRange(0.1f, 2f, 0, "F")]
	public static float RunnerSpeedRatio = 1f;

	[DevVariableRange(0.1f, 2f, 0, "F")]
	public static float GuardSpeedRatio = 1f;

	public static float RunnerRunSpeed = 3.6f;
	public static float RunnerFallSpeed = 3.6f;
	
	public static float GuardRunSpeed = 1.7f;
	public static float GuardFallSpeed = 1.7f;

	public static float QuadrupedRunSpeed = 4f;
	public static float QuadrupedFallSpeed = 2f;

	public static float AttackHitFrame = 5f;
	public static float AttackDistance = 1.5f;

	public static float IdleDisguiseWait = 3f;
	public static float ResetCharacterDigInputDelay = 0.2f;

	public static float HulkRetentionTime = 5f;
	public static float SpiritPenaltyTime = 10f;
}}
