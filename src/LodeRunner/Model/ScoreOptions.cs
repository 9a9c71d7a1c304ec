/*
 * Score constants. The daily completion bonus (20000) is larger than the difficult-stage bonus
 * (3000).
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class ScoreOptions
{
	public static int ExitScore = 500;
	public static float ScoreLabelRiseDist = 25f;
	public static float ComboBlinkTime = 2.0f;
	public static int DifficultStageBonus = 3000;
	public static int DailyCompleteBonus = 20000;
}}
