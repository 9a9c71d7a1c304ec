/*
 * Records the outcome of each finished stage. On a clear, it adds the score and any bonuses to
 * accumulated gold, updates the stage's best score and advances the reached-stage counter for the
 * stage's category. It then applies the stage's unlocks and checks achievements and the
 * total-score leaderboard. A test-play result is written onto the last edited user map instead,
 * and a failed daily or random stage is reported to the server. The Stage.Finished handler is a
 * coroutine run at late priority; it saves all storage and, only after a clear, makes sure of
 * login and syncs game progress to the server.
 */
using System;
using System.Collections;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
	public class StageRecord
	{
		public string StageName;
		/// <summary>
		/// Compared with a strict greater-than, so an equal score keeps the existing record and its
		/// character.
		/// </summary>
		public int BestScore;
		// 최고점수를 낸 character
		public string CharacterId;
	}

	/// <summary>
	/// Keeps no state of its own: setup and cleanup do nothing, and all work happens in the
	/// Stage.Finished handler.
	/// </summary>
	public class Annals : ResettableEntity
	{
		[Melvezo.Injection] private TileMap map;
		[Melvezo.Injection] private Runner runner;
		[Melvezo.Injection] private ScoreCalculator scoreCalculator;
		[Melvezo.Injection] private Model.UserMapStorageModule userMapStorage;
		[Melvezo.Injection] private ToyModule toy;

		public Annals()
		{ 
		}

		protected override bool OnSetup()
		{
			return true;
		}

		protected override void OnCleanup()
		{ 
		}

		// Stage.Finished는 다른 이벤트와 겹칠 수 있지 때문에 Annals의 Finished 이벤트는 가장 늦게 받는다. 
		[Melvezo.Handler(HandlerPriority.Late)]
		private IEnumerator Handler(Stage.Finished msg)
		{
			var score = scoreCalculator.Score;
			var stageNumber = msg.StageNumber;
			var isNewRecord = false;
			// Cleared non-test stages of every category take this branch, so the branches below
			// only see test plays or uncleared stages.
			if (msg.Cleared && Model.DB.IsTestPlayStage(stageNumber) == false)
			{
				Model.Storage.AccGoldCollected += score;
				if (Model.DB.IsDifficult(stageNumber))
				{
					Debug.Log("Difficult STage Bonus + " + Model.ScoreOptions.DifficultStageBonus);
					Model.Storage.AccGoldCollected += Model.ScoreOptions.DifficultStageBonus;
				}
				// The bonus goes only to the last daily map. With 5 daily maps, only stage 2005
				// earns it, since 2005 - 2000 == 5.
				if (Model.DB.IsDailyStage(stageNumber)
				 && (stageNumber - 2000) == Model.Storage.DailyMap.Count)
				{
					Debug.Log("Daily Complete Bonus + " + Model.ScoreOptions.DailyCompleteBonus);
					Model.Storage.AccGoldCollected += Model.ScoreOptions.DailyCompleteBonus;
				}						
				// The cap is applied after all additions, so any gold past 99999999 is dropped.
				Model.Storage.AccGoldCollected = Mathf.Min(Model.Storage.AccGoldCollected, 99999999);
				// Daily stages are keyed by number, so stage 2007 becomes "Daily_007"; every other
				// stage is keyed by its map name.
				var stageName = Model.DB.IsDailyStage(stageNumber) ? "Daily_" + ((stageNumber % 1000).ToString("000")) : map.Data.Name;
				var stageRecord = Model.Storage.GetStageRecord(stageName);
				isNewRecord = score > stageRecord.BestScore;
				if (isNewRecord)
				{
					stageRecord.BestScore = score;
					stageRecord.CharacterId = Model.Storage.SelectedCharacter;
				}

				if (Model.DB.IsNormalStage(stageNumber))
				{
					// Reached counters never shrink: the max with stageNumber + 1 opens the next
					// stage. The clamp keeps each category in its range: normal from 1,
					// championship from 1001, daily from 2001 to 2000 + map count + 1, and classic
					// from 3001.
					var maxStageReached = Mathf.Max(Model.Storage.NormalStageReached, stageNumber + 1);
					Model.Storage.NormalStageReached = Number.Clamp(1, maxStageReached, Model.DB.LastNormalStageNumber+1);
				}
				else if (Model.DB.IsChampionshipStage(stageNumber))
				{
					var maxStageReached = Mathf.Max(Model.Storage.ChampionshipStageReached, stageNumber + 1);
					Model.Storage.ChampionshipStageReached = Number.Clamp(1001, maxStageReached, Model.DB.LastChampionshipStageNumber + 1);
				}
				else if ( Model.DB.IsDailyStage(stageNumber))
				{
					var maxStageReached = Mathf.Max(Model.Storage.DailyStageReached, stageNumber + 1);
					Model.Storage.DailyStageReached = Number.Clamp(2001, maxStageReached, 2000 + Model.Storage.DailyMap.Count + 1);
				}
				else if (Model.DB.IsClassicStage(stageNumber))
				{
					var maxStageReached = Mathf.Max(Model.Storage.ClassicStageReached, stageNumber + 1);
					Model.Storage.ClassicStageReached = Number.Clamp(3001, maxStageReached, Model.DB.LastClassicStageNumber + 1);
				}

				var stageRow = Model.DB.FindStage(stageNumber);
				// A character unlocks only if the stage row names one that exists in the character
				// table. The all-characters achievement is rechecked right after adding it.
				if (!stageRow.UnlockCharacter.IsNullOrEmpty() && Model.DB.CharacterTable.Find(stageRow.UnlockCharacter) != null)
				{
					Debug.Log("UnlockCharacter:" + stageRow.UnlockCharacter);
					Model.Storage.UnlockCharacters.Add(stageRow.UnlockCharacter);
					CheckAchievementUnlockCharacter(stageRow.UnlockCharacter);
				}
				if (!stageRow.UnlockMenu.IsNullOrEmpty())
				{
					Debug.Log("UnlockMenu:" + stageRow.UnlockMenu);
					Model.Storage.UnlockMenus.Add(stageRow.UnlockMenu);
					CheckAchievementUnlockMenu(stageRow.UnlockMenu);
				}
			}
			// AppState.Editor2로 넘어가면 스테이지 번호를 모르기 대문에 Annals가 관리하고 있다.
			else if (Model.DB.IsTestPlayStage(stageNumber))
			{
				// Edit slots are counted from 1, hence the -1 index. The clearable flag follows
				// this test play only while the server slot is empty or the map is not uploaded.
				var lastEditSlotNumber = AppStateModule.GetLastEditSlotNumber();
				var slotState = userMapStorage.ServerSlotStates[lastEditSlotNumber - 1];
				var userMap = userMapStorage.LoadFrom(lastEditSlotNumber);
				if (slotState.IsEmpty == true || userMap.IsUploaded == false)
				{
					userMap.IsClearable = msg.Cleared;
				}
			}
			else if (Model.DB.IsDailyStage(stageNumber) || Model.DB.IsRandomStage(stageNumber))
			{
				// Reached only for a failed daily or random stage, because cleared ones took the
				// first branch. The failure is reported as value 0 for that user map, and the
				// coroutine waits for the reply.
				if (msg.Cleared == false)
				{
					yield return ServerModule.AssureLogin();

					var req = new Protocol.ReportUserMapPlayReq();
					var userMap = Model.Storage.GetUserMap(stageNumber);
					req.UserMapId = userMap.UserMapId;
					req.Value = 0;
					req.IsCleared = false;
					yield return WaitFor.Reply(req, "ToServer");
				}
			}

			// Achievement and leaderboard checks run only on a clear, while SaveAll below runs for
			// every outcome.
			if (msg.Cleared)
			{
				CheckAchievementClearStage(stageNumber);
				CheckLeaderBoardTotalScore();
			}

			StorageModule.SaveAll();

			// The server sync comes after the local save, so a failed sync, which is only logged,
			// leaves local progress saved.
			if (msg.Cleared)
			{
				yield return ServerModule.AssureLogin();

				var syncReq = new Protocol.SyncGameProgressReq();
				syncReq.Progress = Model.Storage.GetProgress();
				yield return WaitFor.Reply(syncReq, "ToServer");
				Debug.Log("Sync Game Progress " + (syncReq.Success ? "Success" : "Fail"));
			}
		}

		/// <summary>
		/// Stages 1, 13, 31 and 35 each unlock one fixed achievement and return early, skipping the
		/// later checks. Any other normal stage that equals its zone's end stage e unlocks that
		/// zone's achievement for zones 1 to 4; other zone orders unlock nothing.
		/// </summary>
		private void CheckAchievementClearStage(int stageNumber)
		{
			if (stageNumber == 1)
			{
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_GET_GOLD");
				return;
			}
			if (stageNumber == 13)
			{
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_DIG_1");
				return;
			}
			if (stageNumber == 31)
			{
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_MOVE_ROPE");
				return;
			}
			if (stageNumber == 35)
			{
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_DIG_2");
				return;
			}

			if (Model.DB.IsNormalStage(stageNumber))
			{
				var z = Model.DB.GetNoramlStageZoneOrder(stageNumber);
				int s; 
				int e; 
				Model.DB.SearchNoramlStageZone(z, out s,out e);
				if (stageNumber == e)
				{
					switch (z)
					{
					case 1: toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_CLEAR_ZONE1"); break;
					case 2: toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_CLEAR_ZONE2"); break;
					case 3: toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_CLEAR_ZONE3"); break;
					case 4: toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_CLEAR_ZONE4"); break;
					}
				}
			}

			if (Model.DB.IsRandomStage(stageNumber))
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_RANDOM_1");
		}

		/// <summary>
		/// Exact name matches only; any other menu unlocks nothing.
		/// </summary>
		private void CheckAchievementUnlockMenu(string menu)
		{
			if (menu == "Champion")
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_UNLOCK_CHAMP");

			if (menu == "Editor")
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_UNLOCK_EDITOR");

			if (menu == "Classic")
				toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_UNLOCK_CLASSIC");
		}

		/// <summary>
		/// Walks the whole stage table rather than the given character. It returns at the first
		/// named unlock character not yet in storage, so the achievement is granted only when every
		/// such character is unlocked.
		/// </summary>
		private void CheckAchievementUnlockCharacter(string character)
		{
			foreach (var stageRow in Model.DB.StageTable.Rows)
			{
				if (stageRow.UnlockCharacter.IsNullOrEmpty())
					continue;

				if (Model.Storage.UnlockCharacters.Contains(stageRow.UnlockCharacter) == false)
					return;
			}			
			toy.UnlockAchievement("YOUR_ACHIEVEMENT_ID_UNLOCK_ALL_CHARACTER");				
		}

		/// <summary>
		/// Rebuilt from scratch on each clear: it sums the best scores of records whose name maps
		/// through TileMapToOrder to a normal, championship or classic order. Records with unmapped
		/// names add nothing.
		/// </summary>
		private void CheckLeaderBoardTotalScore()
		{
			var totalScore = 0;
			foreach (var stageRecord in Model.Storage.StageRecords)
			{
				int order;
				if (Model.DB.TileMapToOrder.TryGetValue(stageRecord.StageName, out order))
				{
					if (Model.DB.IsNormalStage(order) || Model.DB.IsChampionshipStage(order) || Model.DB.IsClassicStage(order))
						totalScore += stageRecord.BestScore;
				}
			}
			toy.SubmitLeaderBoardScore("YOUR_LEADERBOARD_ID_TOTAL_SCORE", totalScore);
		}
	}

}
