/*
 * Settings for the in-game stage editor: zoom bounds from 0.6 to 2, slot price and bonus values,
 * and an upload limit of 20, which is its one bound field.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class InGameEditorOptions
{
	public static bool InverseCursorMove = false;

	public static float MinimumZoomFactor = 0.6f;
	public static float MaximumZoomFactor = 2f;

	[DevVariableBind]
	public static int UserStageUploadLimit = 20;

	public static int SlotPrice = 10000;

	// 기본 노출 유저 말판(슬롯) 갯수
	public static int DefaultOpenSlotCount = 5;

	public static int LikeBonus = 100;
}}
