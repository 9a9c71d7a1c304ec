/*
 * Stage-wide timing and tuning values. They cover hole phases, fever mode, and camera shake for a
 * runner landing and a guard exploding. They also cover buffs, doors, switches, time-punisher
 * schedules for five sets, champion stage costs, and report variables for runner position and
 * state. The fields are plain statics with defaults, and only a few carry DevVariableBind or a
 * range attribute.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class StageOptions
{
	/// <summary>
	/// With the defaults a hole goes through 0.5 melting, 6.4 remaining and 0.5 mending. That
	/// totals 7.4 if the phases run back to back.
	/// </summary>
	public static float HoleMeltingPeriod = 0.5f;
	public static float HoleRemainPeriod = 6.4f;
	public static float HoleMendingPeriod = 0.5f;

	public static bool FeverMode;
	public static float FeverMultiplier = 3f;
	public static float GuardTrappingTime = 2.2f;

	public static float CameraMaxVel = 3.0f;
	public static float CameraSmoothTime = 0.75f;
	/// <summary>
	/// The Z frequency and Z power are 0 for both shake events, so only X and Y have non-zero
	/// defaults.
	/// </summary>
	public static float CameraShakeFrequencyZRunnerLanded = 0f;
	public static float CameraShakeFrequencyXRunnerLanded = 5f;
	public static float CameraShakeFrequencyYRunnerLanded = 7f;
	public static float CameraShakePowerZRunnerLanded = 0f;
	public static float CameraShakePowerXRunnerLanded = 0.03f;
	public static float CameraShakePowerYRunnerLanded = 0.07f;
	public static float CameraShakeDurationRunnerLanded = 0.7f;
	public static float CameraShakeFrequencyZGuardBoomed = 0;
	public static float CameraShakeFrequencyXGuardBoomed = 13f;
	public static float CameraShakeFrequencyYGuardBoomed = 20f;
	public static float CameraShakePowerZGuardBoomed = 0f;
	public static float CameraShakePowerXGuardBoomed = 0.1f;
	public static float CameraShakePowerYGuardBoomed = 0.1f;
	public static float CameraShakeDurationGuardBoomed = 1.5f;
	public static float CameraShakeAffectedDistance = 12.0f;

	public static float SpeedBuffPeriod = 3.5f;
	public static float SpeedBuffMultiplier = 1.7f;

	public static float SwapperWaitingTime = 1f;

	public static float PortalDriftTime = 0.3f;

	public static float DoorAnimTime = 0.2f;
	public static float UDDoorOpenTime = 4;
	public static float LRDoorSwitchHaltTime = 1f;

	public static float SwitchReactivateTime = 0.25f;
	public static float SwitchLightAnimTime = 0.1f;

	public static int TimePunisherSpawnRangeMin = 4;
	public static int TimePunisherSpawnRangeMax = 8;
	
	/// <summary>
	/// In sets 1 to 4 the hurry message default comes 15 before the first spawn time: 105 against
	/// 120, 165 against 180, 195 against 210, and 225 against 240. The spawn interval is 30 in each
	/// of these sets.
	/// </summary>
	public static float HurryMessageDisplayTimeForSet1 = 105f;
	public static float TimePunisherSpawnTimeForSet1 = 120f;
	public static float TimePunisherSpawnIntervalForSet1 = 30f;
	public static int TimePunisherCountForSet1 = 2;

	public static float HurryMessageDisplayTimeForSet2 = 165f;
	public static float TimePunisherSpawnTimeForSet2 = 180f;
	public static float TimePunisherSpawnIntervalForSet2 = 30f;
	public static int TimePunisherCountForSet2 = 3;
	
	public static float HurryMessageDisplayTimeForSet3 = 195f;
	public static float TimePunisherSpawnTimeForSet3 = 210f;
	public static float TimePunisherSpawnIntervalForSet3 = 30f;
	public static int TimePunisherCountForSet3 = 4;
	
	public static float HurryMessageDisplayTimeForSet4 = 225f;
	public static float TimePunisherSpawnTimeForSet4 = 240f;
	public static float TimePunisherSpawnIntervalForSet4 = 30f;
	public static int TimePunisherCountForSet4 = 4;

	// Test 용. HurryUp 이 빨리 나오게 하려고 임시로 세팅해 놓음
	public static float HurryMessageDisplayTimeForSet5 = 3f;
	public static float TimePunisherSpawnTimeForSet5 = 8f;
	public static float TimePunisherSpawnIntervalForSet5 = 3f;
	public static int TimePunisherCountForSet5 = 10;
	
	public static int ChampionStagePlayCost = 10000;
	public static int ChampionStageRetryCost = 7000;
	public static int ClassicStageLimit = 50;
	[DevVariableBind]
	public static int MaxGoldIndicatorCount = 2;

	[DevVariableRange(0f, 1f, 0f, "F")]
	public static float TouchControlTimeScale;

	[DevVariableBind]
	public static bool RefreshDailyStageList;

	/// <summary>
	/// Unlike the other fields, these are ReportVariable wrappers with no initializer.
	/// </summary>
	public static ReportVariable<float> RunnerX;
	public static ReportVariable<float> RunnerY;
	public static ReportVariable<string> RunnerState;

}}
