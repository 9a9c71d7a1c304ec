using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using Melvezo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class ModelTests {
	// ---- helpers ---------------------------------------------------------------------------

	/// <summary>
	/// The framework with the tables loaded afresh (DB keeps them in statics between tests).
	/// </summary>
	static void StartWithTables() {
		Harness.StartFramework();
		DB.IsInitialized = false;
		Assert.True(DB.Initialize());
	}

	/// <summary>
	/// The number of data lines of a table file in the output's Resources (the two header lines
	/// and blank lines excepted).
	/// </summary>
	static int DataLines(string resourcesPath) {
		string file = Path.Combine(AppContext.BaseDirectory, "Resources", resourcesPath + ".csv");
		return File.ReadAllLines(file).Count(l => l.Trim().Length > 0) - 2;
	}

	/// <summary>
	/// Registers the storage module as LodeRunnerBootstrap does; its constructor resets the
	/// static Storage to defaults and registration loads Storage.json.
	/// </summary>
	static StorageModule<Storage> RegisterStorage() {
		var module = new StorageModule<Storage>();
		GameSystem.RegisterModule(module, ModulePriority.Default);
		return module;
	}

	/// <summary>
	/// Exposes the loader's protected header check, on a real table file.
	/// </summary>
	class HeaderProbe : TableLoader {
		public string[] Load(string path, string firstLine, string secondLine) { return LoadCSV(path, firstLine, secondLine); }
		public List<int> Columns { get { return ColumnIndices; } }
	}

	class LanguageListener : Module {
		public int Count;
		[Handler] void On(I17N.LanguageChanged msg) { Count++; }
	}

	// ---- jobs ------------------------------------------------------------------------------

	[Fact]
	public void DbInitializeLoadsEveryTableAndBuildsItsIndexes() {
		StartWithTables();

		Assert.Equal(DataLines("CSV/Character/Character"), DB.CharacterTable.Count);
		Assert.Equal(DataLines("CSV/CreatorLevel/CreatorLevel"), DB.CreatorLevelTable.Count);
		Assert.Equal(DataLines("CSV/Block/Block"), DB.BlockTable.Count);
		Assert.Equal(DataLines("CSV/Tile/Tile"), DB.TileTable.Rows.Count);
		Assert.Equal(DataLines("CSV/Stage/Stage"), DB.StageTable.Count);
		Assert.Equal(DataLines("CSV/LightEnv/LightEnv"), DB.LightEnvTable.Rows.Count);
		Assert.Equal(DataLines("CSV/TileLight/TileLight"), DB.TileLightTable.Rows.Count);
		Assert.Equal(DataLines("CSV/TileParticle/TileParticle"), DB.TileParticleTable.Rows.Count);
		Assert.Equal(DataLines("CSV/Event/Event"), DB.EventTable.Count);
		Assert.Equal(DataLines("CSV/Text/Text"), DB.TextTable.Rows.Count);

		// Stage by number and by map.
		Assert.Equal("st1001", DB.FindStage(1001).Id);
		Assert.Equal("Maps/Stage001", DB.FindStage(1).TileMap);
		Assert.Equal(PunisherType.Set1, DB.FindStage(3).PunisherType);
		Assert.Null(DB.FindStage(4));
		Assert.Equal(3001, DB.TileMapToOrder["Maps/Classic001"]);
		Assert.Equal(3, DB.LastNormalStageNumber);
		Assert.Equal(1001, DB.LastChampionshipStageNumber);
		Assert.Equal(3001, DB.LastClassicStageNumber);

		// Tiles by tileset, keyed with the Sprites suffix.
		Assert.Equal(BlockType.Ladder, DB.FindBlockFromTile("Tileset01EditorSprites", "T01_L2_Ladder01"));
		Assert.Equal(BlockType.None, DB.FindBlockFromTile("Tileset01Editor", "T01_L2_Ladder01"));
		Assert.Equal("DullHead", DB.FindTile("Tileset01EditorSprites", "T01_L2_GuardStart_DullHead").PlayAttr);
		Assert.Equal("T01_L2_Brick01", DB.FindTileByEditorAttr("Tileset01EditorSprites", "DefaultBrick").TileName);
	}

	[Fact]
	public void TableLoadFailsOnMissingFileOtherColumnsOrOtherTypes() {
		Harness.StartFramework();

		var stages = new StageTable();
		Assert.False(stages.LoadCSV("CSV/Stage/NoSuchTable"));
		// The tile table's file has other header lines than the stage loader expects.
		Assert.False(stages.LoadCSV("CSV/Tile/Tile"));
		Assert.Empty(stages.Rows);
		Assert.True(stages.LoadCSV("CSV/Stage/Stage"));

		var probe = new HeaderProbe();
		// Same column names, but Order declared as another type.
		Assert.Null(probe.Load("CSV/Stage/Stage", "ID,Order", "TYPE,string"));
		// Columns may be asked for in any order; each maps to its place in the file.
		Assert.NotNull(probe.Load("CSV/Stage/Stage", "Zone,ID", "int,TYPE"));
		Assert.Equal(new[] { 2, 0 }, probe.Columns);
	}

	[Fact]
	public void TextsByIdFollowTheLanguage() {
		StartWithTables();
		var listener = new LanguageListener();
		GameSystem.RegisterModule(listener, ModulePriority.Default);

		TextRow row = DB.TextTable["id1106"];
		string ko = row.KO;
		try {
			I17N.ChangeLanguage(LangCode.EN);
			Assert.Equal("Stage {0}", I17N.GetText("id1106"));
			Assert.Equal("Championship 15", I17N.GetStageTitleText(1015));
			Assert.Equal(string.Empty, I17N.GetText("no-such-id"));

			// The table's KO column is the English text; give it its own to see the switch.
			row.KO = "KO Stage {0}";
			int before = listener.Count;
			I17N.ChangeLanguage(LangCode.KO);
			Assert.Equal(LangCode.KO, I17N.Code);
			Assert.Equal(before + 1, listener.Count);
			Assert.Equal("KO Stage 7", I17N.GetStageTitleText(7));
			// The shared Lang font now stands for the KO font (prefab placeholders here).
			UIFont lang = Resources.Load<GameObject>("FontRef_Lang").GetComponent<UIFont>();
			Assert.Same(Resources.Load<GameObject>("FontRef_KO").GetComponent<UIFont>(), lang.replacement);

			// A language with no text of its own falls back to EN.
			I17N.ChangeLanguage(LangCode.ZH);
			Assert.Equal("Stage {0}", I17N.GetText("id1106"));
		} finally {
			row.KO = ko;
		}
	}

	[Fact]
	public void StorageSavesAndLoadsBackAndDropsAnotherVersion() {
		Harness.StartFramework();
		StorageModule<Storage> module = RegisterStorage();
		Assert.Equal(1, Storage.NormalStageReached);

		Storage.UserName = "runner1";
		Storage.NormalStageReached = 5;
		Storage.UnlockMenus.Add(DB.CLASSIC_MENU);
		Storage.GetStageRecord("Maps/Stage001").BestScore = 1200;
		module.SaveNow();
		string file = Path.Combine(Application.persistentDataPath, "Storage.json");
		Assert.True(File.Exists(file));

		GameSystem.UnregisterModule(module);
		RegisterStorage();
		Assert.Equal("runner1", Storage.UserName);
		Assert.Equal(5, Storage.NormalStageReached);
		Assert.Contains(DB.CLASSIC_MENU, Storage.UnlockMenus);
		Assert.Equal(1200, Storage.GetStageRecord("Maps/Stage001").BestScore);

		// A file of another SaveVersion is not migrated: everything goes back to defaults.
		JObject saved = JObject.Parse(File.ReadAllText(file));
		saved["Version"] = 5;
		File.WriteAllText(file, saved.ToString());
		Storage.UserName = "changed";
		RegisterStorage();
		Assert.Null(Storage.UserName);
		Assert.Equal(1, Storage.NormalStageReached);
		Assert.Empty(Storage.UnlockMenus);
	}

	[Fact]
	public void UserMapSavesToSlotWithItsHashAndLoadsBack() {
		StartWithTables();
		StorageModule<Storage> storage = RegisterStorage();
		var userMaps = new UserMapStorageModule();
		GameSystem.RegisterModule(userMaps, ModulePriority.Default);

		string data = ResourcesEx.LoadTextResource("Maps/Stage002");
		var map = new UserMap { Author = "me", Title = "Mine", Width = 12, Height = 8, Data = data };
		userMaps.SaveTo(2, map);
		Assert.NotEqual(default(HashValue128), map.Hash);

		var same = new UserMap { Data = data };
		userMaps.SaveTo(3, same);
		var other = new UserMap { Data = ResourcesEx.LoadTextResource("Maps/Stage003") };
		userMaps.SaveTo(4, other);
		Assert.Equal(map.Hash, same.Hash);
		Assert.NotEqual(map.Hash, other.Hash);

		// Through Storage.json and back.
		storage.SaveNow();
		GameSystem.UnregisterModule(storage);
		RegisterStorage();
		UserMap loaded = userMaps.LoadFrom(2);
		Assert.Equal("Mine", loaded.Title);
		Assert.Equal(data, loaded.Data);
		Assert.Equal(map.Hash, loaded.Hash);
		Assert.Null(userMaps.LoadFrom(5));
	}

	[Fact]
	public void StageMapParsesIntoBlocksAndDeployInfos() {
		StartWithTables();

		// As TileMap.LoadData(stageNumber) reads a stage's map.
		StageRow stage = DB.FindStage(1);
		string json = ResourcesEx.LoadTextResource(stage.TileMap);
		MapData data;
		using(var r = new JsonTextReader(new StringReader(json))) {
			data = MapData.Deserialize(r);
		}
		data.Parse(true);

		Assert.Equal(new PointI(12, 8), data.Size);
		// Logical y grows downward: the solid floor is the last row, bricks above it.
		Assert.Equal(BlockType.Solid, data.Blocks[0, 7]);
		Assert.Equal(BlockType.Brick, data.Blocks[0, 6]);
		Assert.Equal(BlockType.Ladder, data.Blocks[4, 5]);
		Assert.Equal(BlockType.Bar, data.Blocks[5, 4]);
		Assert.Equal(BlockType.Space, data.Blocks[0, 0]);
		Assert.Equal("T01_L2_Brick01", data.BlockInfoes[0, 6].TileName);

		// Special blocks become deploy infos; their grid cell is left passable.
		MapData.DeployInfo runner = data.GetAnySpecialBlock(BlockType.RunnerStart);
		Assert.Equal(new PointI(1, 5), runner.Pos);
		Assert.Equal("Runner", runner.Row.PlayAttr);
		Assert.Equal(BlockType.Space, data.Blocks[1, 5]);
		Assert.Equal("DullHead", data.SpecialL2Blocks[10, 5].Row.PlayAttr);
		Assert.Equal(BlockType.GuardStart, data.SpecialL2Blocks[10, 5].Block);
		Assert.Equal(2, data.GetBlockCount(BlockType.Gold));
		Assert.Equal(1, data.GetBlockCount(BlockType.Exit));
	}

	[Fact]
	public void StageNumberRangesClassifyAsDbSays() {
		StartWithTables();

		Func<int, string> kind = n => string.Join("+", new[] {
			DB.IsNormalStage(n) ? "normal" : null,
			DB.IsChampionshipStage(n) ? "championship" : null,
			DB.IsDailyStage(n) ? "daily" : null,
			DB.IsClassicStage(n) ? "classic" : null,
			DB.IsTestPlayStage(n) ? "testplay" : null,
			DB.IsRandomStage(n) ? "random" : null,
			DB.IsDevStage(n) ? "dev" : null,
		}.Where(s => s != null));

		var expected = new Dictionary<int, string> {
			{ 0, "" }, { 1, "normal" }, { 999, "normal" }, { 1000, "" },
			{ 1001, "championship" }, { 1999, "championship" }, { 2000, "" },
			{ 2001, "daily" }, { 2999, "daily" }, { 3000, "" },
			{ 3001, "classic" }, { 3999, "classic" }, { 4000, "" },
			{ 7000, "" }, { 7001, "testplay" }, { 7002, "random" }, { 7003, "" },
			{ 9000, "" }, { 9001, "dev" }, { 9999, "dev" }, { 10000, "" },
		};
		foreach(var p in expected) {
			Assert.Equal(p.Key + ":" + p.Value, p.Key + ":" + kind(p.Key));
		}

		// Every stage of the table falls in exactly one range, and its icon follows it.
		foreach(StageRow row in DB.StageTable.Rows) {
			Assert.DoesNotContain("+", kind(row.Order));
			Assert.NotEqual("", kind(row.Order));
		}
		Assert.Equal("Mainmenu_Champion", DB.GetStageIconName(1001));
		Assert.Equal("Mainmenu_Editor", DB.GetStageIconName(7001));
		Assert.Equal("Mainmenu_Random", DB.GetStageIconName(7002));
	}

	// ---- rules -----------------------------------------------------------------------------

	[Fact]
	public void CsvLineJoinsQuotedFieldsAndStripsTheirQuotes() {
		Assert.Equal(new[] { "a", "b,c", "d" }, TableLoader.ParseLine("a,\"b,c\",d"));
		Assert.Equal(new[] { "a", "b", "c" }, TableLoader.ParseLine("a,\"b\",c"));
		Assert.Equal(new[] { "x, y, z", "" }, TableLoader.ParseLine("\"x, y, z\","));
		Assert.Equal(new[] { "", "", "" }, TableLoader.ParseLine(",,"));
	}

	[Fact]
	public void ResavingAnUnchangedMapCountsOnlyNewLikes() {
		StartWithTables();
		RegisterStorage();
		var userMaps = new UserMapStorageModule();
		GameSystem.RegisterModule(userMaps, ModulePriority.Default);
		string data = ResourcesEx.LoadTextResource("Maps/Stage001");
		Storage.AccLikeCount = 0;

		userMaps.SaveTo(1, new UserMap { Data = data, LikeCount = 3 });
		Assert.Equal(3, Storage.AccLikeCount);
		// Same data: the stored counts are the baseline, so only 2 likes are new.
		var again = new UserMap { Data = data, LikeCount = 5 };
		userMaps.SaveTo(1, again);
		Assert.Equal(3, again.LastLikeCount);
		Assert.Equal(5, Storage.AccLikeCount);
		// Changed data starts from no baseline.
		userMaps.SaveTo(1, new UserMap { Data = data + " ", LikeCount = 5 });
		Assert.Equal(10, Storage.AccLikeCount);
	}
}
