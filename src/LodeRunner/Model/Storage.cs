/*
 * Holds the player's saved state in static fields and persists it as one JSON file through the
 * LocalJsonStorage base class, which supplies the path, version, default, serialize, deserialize
 * and validate hooks. Serialize writes scalar settings first, then user maps keyed by slot number,
 * the daily map list, stage records and three string sets, and Deserialize reads them back in that
 * same order. Static helpers let game code look up stage records, resolve random or daily maps,
 * merge an incoming GameProgress, rebuild unlocks from the stage table and save through
 * StorageModule.SaveAll. Because the state is static, every Storage instance shares it. Stage
 * numbers fall into ranges: normal stages start at 1, championship at 1001, daily at 2001 and
 * classic at 3001.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Melvezo;
using LodeRunner.Common;

namespace LodeRunner.Model {
    public class Storage : LocalJsonStorage {
        /// <summary>
        /// Keyed by the integer parsed from each JSON property name when loading; when a key
        /// repeats, only the first map read is kept.
        /// </summary>
        public static Dictionary<int, UserMap> UserMaps = new Dictionary<int, UserMap>();
        public static List<StageRecord> StageRecords = new List<StageRecord>();
        /// <summary>
        /// Indexed by GetUserMap, where daily stage N maps to index N % 1000 - 1; for example,
        /// stage 2001 reads index 0.
        /// </summary>
        public static List<UserMap> DailyMap = new List<UserMap>();

        public static string LangCode;
        public static string UserName;
        /// <summary>
        /// MakeDefault and ValidateUnlocks always put this name back into UnlockCharacters, so the
        /// default character stays unlocked.
        /// </summary>
        public const string DEFAULT_RUNNER = "Runner";
        /// <summary>
        /// UpdateNpsnAndResetProgress compares against this value, and a different one resets stage
        /// progress.
        /// </summary>
        public static string Npsn;
        /// <summary>
        /// The four reached counters start at their range bases (1, 1001, 2001, 3001), and Validate
        /// raises three of them back to those bases.
        /// </summary>
        public static int NormalStageReached;
        public static int ChampionshipStageReached;
        public static int DailyStageReached;
        public static int ClassicStageReached;
        public static int AccGoldCollected;
        public static HashSet<string> UnlockCharacters = new HashSet<string>();
        public static HashSet<string> UnlockMenus = new HashSet<string>();
        public static HashSet<string> GuidedTutorials = new HashSet<string>();
        public static int AccLikeCount;
        /// <summary>
        /// UpdateProgress moves this by the same amount as AccLikeCount, so the difference between
        /// the two is kept.
        /// </summary>
        public static int LastAccLikeCount;
        public static int CreatorLevel;
        public static int OpenSlotCount;
        public static bool SoundMute;
        public static bool BGMMute;
        public static bool DpadFix;
        public static bool InverseEditorCursor;
        public static bool UseControlGuide;
        public static bool UseIndicator;
        public static string ServerName;
        public static string DailyMapUpdateDate;
        /// <summary>
        /// Each key is an offset into the championship range; UpdateLocalChampionshipRecord turns
        /// key 3 into stage 1003. A null value means there is nothing to apply.
        /// </summary>
        public static Dictionary<int, List<ChampionRank>> ChampionRanks;
        public static string SelectedCharacter;
        /// <summary>
        /// GetUserMap returns this for random stages; it is not written to the save file.
        /// </summary>
        public static UserMap RandomMap;

        public override string SavePath {
            get { return "Storage.json"; }
        }

        /// <summary>
        /// Deserialize compares the loaded version with this value and falls back to MakeDefault on
        /// any mismatch, so changing the number discards existing saves.
        /// </summary>
        public override int SaveVersion {
            get { return 6; }
        }

        /// <summary>
        /// Each construction resets SelectedCharacter, which is shared static state and is not
        /// saved to the file.
        /// </summary>
        public Storage() {
            SelectedCharacter = DEFAULT_RUNNER;
            UseIndentedFormat = true;
        }

        /// <summary>
        /// Resets progress, maps, records and unlocks. Fields not assigned here, such as DailyMap,
        /// Npsn, the like counts and the mute flags, keep their current values.
        /// </summary>
        public override void MakeDefault() {
            LangCode = GetDefaultLangCode();
            // Here a fresh profile gets null, while a loaded file that lacks the key gets an empty
            // string.
            UserName = null;

            CreatorLevel = 1;

            NormalStageReached = 1;
            ChampionshipStageReached = 1001;
            DailyStageReached = 2001;
            ClassicStageReached = 3001;
            UseControlGuide = true;
            UseIndicator = true;

            UserMaps.Clear();
            StageRecords.Clear();

            OpenSlotCount = InGameEditorOptions.DefaultOpenSlotCount;

            UnlockCharacters.Clear();
            UnlockCharacters.Add(DEFAULT_RUNNER);
            UnlockMenus.Clear();

            GuidedTutorials.Clear();
        }

        /// <summary>
        /// The keys are written in the order that Deserialize reads them back, so a new field must
        /// be added at the same position in both methods.
        /// </summary>
        protected override void Serialize(JsonTextWriter w) {
            ReplicateFromDevVariables();
            w.WriteStartObject();
            w.WriteProperty("LangCode", LangCode);
            w.WriteProperty("UserName", UserName);
            w.WriteProperty("Npsn", Npsn);
            w.WriteProperty("NormalStageReached", NormalStageReached);
            w.WriteProperty("ChampionshipStageReached", ChampionshipStageReached);
            w.WriteProperty("DailyStageReached", DailyStageReached);
            w.WriteProperty("ClassicStageReached", ClassicStageReached);
            w.WriteProperty("AccGoldCollected", AccGoldCollected);
            w.WriteProperty("AccLikeCount", AccLikeCount);
            w.WriteProperty("LastAccLikeCount", LastAccLikeCount);
            w.WriteProperty("CreatorLevel", CreatorLevel);
            w.WriteProperty("OpenSlotCount", OpenSlotCount);
            w.WriteProperty("SoundMute", SoundMute);
            w.WriteProperty("BGMMute", BGMMute);
            w.WriteProperty("DpadFix", DpadFix);
            w.WriteProperty("InverseEditorCursor", InverseEditorCursor);
            w.WriteProperty("UseControlGuide", UseControlGuide);
            w.WriteProperty("UseIndicator", UseIndicator);
            w.WriteProperty("ServerName", ServerName);
            w.WriteProperty("DailyMapUpdateDate", DailyMapUpdateDate);
            // JSON property names are strings, so integer slot keys are written as text, and
            // DeserializeUserMaps parses them back.
            w.WritePropertyName("UserMaps");
            w.WriteStartObject();
            foreach (var kv in UserMaps) {
                w.WritePropertyName(kv.Key.ToString());
                Serialize(w, kv.Value);
            }
            w.WriteEndObject();
            w.WritePropertyName("DailyMap");
            w.WriteStartArray();
            foreach (var m in DailyMap) {
                Serialize(w, m);
            }
            w.WriteEndArray();
            w.WritePropertyName("StageRecords");
            w.WriteStartArray();
            foreach (var r in StageRecords) {
                Serialize(w, r);
            }
            w.WriteEndArray();
            w.WritePropertyName("UnlockCharacters");
            w.WriteStartArray();
            foreach (var s in UnlockCharacters) {
                w.WriteValue(s);
            }
            w.WriteEndArray();
            w.WritePropertyName("UnlockMenus");
            w.WriteStartArray();
            foreach (var s in UnlockMenus) {
                w.WriteValue(s);
            }
            w.WriteEndArray();
            w.WritePropertyName("GuidedTutorials");
            w.WriteStartArray();
            foreach (var s in GuidedTutorials) {
                w.WriteValue(s);
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }

        protected override void Deserialize(JsonTextReader r) {
            // A file from another SaveVersion is not parsed at all; defaults replace it.
            if (LoadedVersion != SaveVersion) {
                MakeDefault();
                return;
            }
            r.ReadStartObject();
            // A missing LangCode falls back to the system language name, the same value
            // MakeDefault uses.
            r.ReadProperty<string>("LangCode", out LangCode, GetDefaultLangCode());
            r.ReadProperty<string>("UserName", out UserName, string.Empty);
            r.ReadProperty<string>("Npsn", out Npsn, string.Empty);
            r.ReadProperty("NormalStageReached", out NormalStageReached);
            r.ReadProperty("ChampionshipStageReached", out ChampionshipStageReached);
            r.ScanProperty("DailyStageReached", out DailyStageReached);
            r.ReadProperty("ClassicStageReached", out ClassicStageReached, 0);
            r.ScanProperty("AccGoldCollected", out AccGoldCollected);
            r.ReadProperty("AccLikeCount", out AccLikeCount, 0);
            r.ReadProperty("LastAccLikeCount", out LastAccLikeCount, 0);
            r.ReadProperty("CreatorLevel", out CreatorLevel, 1);
            r.ReadProperty("OpenSlotCount", out OpenSlotCount, InGameEditorOptions.DefaultOpenSlotCount);
            r.ReadProperty("SoundMute", out SoundMute, false);
            r.ScanProperty("BGMMute", out BGMMute);
            r.ScanProperty("DpadFix", out DpadFix);
            r.ScanProperty("InverseEditorCursor", out InverseEditorCursor);
            r.ScanProperty("UseControlGuide", out UseControlGuide);
            r.ReadProperty("UseIndicator", out UseIndicator, true);
            r.ScanProperty("ServerName", out ServerName);
            r.ReadProperty("DailyMapUpdateDate", out DailyMapUpdateDate, null as string);
            DeserializeUserMaps(r);
            // Each collection is cleared and refilled only when ScanProperty reports its property,
            // so if the key is absent the collection keeps its in-memory contents.
            if (r.ScanProperty("DailyMap")) {
                DailyMap.Clear();
                r.BeginArray();
                while (!r.EndArray()) {
                    var m = new UserMap();
                    Deserialize(r, m);
                    DailyMap.Add(m);
                }
            }
            if (r.ScanProperty("StageRecords")) {
                StageRecords.Clear();
                r.BeginArray();
                while (!r.EndArray()) {
                    var s = new StageRecord();
                    Deserialize(r, s);
                    StageRecords.Add(s);
                }
            }
            if (r.ScanProperty("UnlockCharacters")) {
                UnlockCharacters.Clear();
                r.BeginArray();
                while (!r.EndArray()) {
                    // The current token's value is taken before Read advances past it; the HashSet
                    // ignores a name that repeats.
                    var s = (string)r.Value;
                    r.Read();
                    UnlockCharacters.Add(s);
                }
            }
            if (r.ScanProperty("UnlockMenus")) {
                UnlockMenus.Clear();
                r.BeginArray();
                while (!r.EndArray()) {
                    var s = (string)r.Value;
                    r.Read();
                    UnlockMenus.Add(s);
                }
            }
            if (r.ScanProperty("GuidedTutorials")) {
                GuidedTutorials.Clear();
                r.BeginArray();
                while (!r.EndArray()) {
                    var s = (string)r.Value;
                    r.Read();
                    GuidedTutorials.Add(s);
                }
            }
            r.ReadEndObject();
            ReplicateToDevVariables();
        }

        /// <summary>
        /// Clamps the stage counters to their range bases with a warning; for example, a
        /// ChampionshipStageReached of 5 becomes 1001.
        /// </summary>
        protected override void Validate() {
            if (NormalStageReached < 1) {
                UnityEngine.Debug.LogWarning("Storage.Validate(): NormalStageReached: " + NormalStageReached);
                NormalStageReached = 1;
            }
            if (ChampionshipStageReached < 1001) {
                UnityEngine.Debug.LogWarning("Storage.Validate(): ChampionshipStageReached: " + ChampionshipStageReached);
                ChampionshipStageReached = 1001;
            }
            if (ClassicStageReached < 3001) {
                UnityEngine.Debug.LogWarning("Storage.Validate(): ClassicStageReached: " + ClassicStageReached);
                ClassicStageReached = 3001;
            }
        }

        /// <summary>
        /// Works as get-or-create. The linear search returns the first record whose name matches
        /// exactly; otherwise a new record with default fields is added to StageRecords, so later
        /// calls find it. It is saved only when storage is next written.
        /// </summary>
        public static StageRecord GetStageRecord(string stageName) {
            foreach (var r in StageRecords) {
                if (r.StageName == stageName) {
                    return r;
                }
            }
            var newRecord = new StageRecord();
            newRecord.StageName = stageName;
            StageRecords.Add(newRecord);
            return newRecord;
        }

        /// <summary>
        /// Walks backward so that RemoveAt does not shift entries the loop has not yet visited.
        /// Every record whose name starts with the prefix is removed, so an empty prefix clears all
        /// of them.
        /// </summary>
        public static void ClearStageRecords(string stageNamePrefix) {
            for (int i = StageRecords.Count - 1; i >= 0; i--) {
                if (StageRecords[i].StageName.StartsWith(stageNamePrefix)) {
                    StageRecords.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Random stages are checked before daily ones. Daily stage 2003 gives 2003 % 1000 - 1 = 2,
        /// the third daily map. Any other stage number returns null.
        /// </summary>
        public static UserMap GetUserMap(int stageNumber) {
            UserMap userMap = null;
            if (DB.IsRandomStage(stageNumber)) {
                userMap = RandomMap;
            }
            else if (DB.IsDailyStage(stageNumber)) {
                int at = stageNumber % 1000 - 1;
                userMap = Storage.DailyMap[at];
            }
            return userMap;
        }

        /// <summary>
        /// Parses the stored code as a LangCode enum. If it is null or does not parse, the system
        /// language mapping is returned instead, without being stored.
        /// </summary>
        public static LangCode GetLangCode() {
            LangCode langCode;
            if (StringConv.TryParseEnum<LangCode>(LangCode, out langCode)) {
                return langCode;
            }
            return GetSystemLangCode();
        }

        /// <summary>
        /// The snapshot carries only these five fields; DailyStageReached, gold and like counts are
        /// not included.
        /// </summary>
        public static GameProgress GetProgress() {
            return new GameProgress() {
                NormalStageReached = NormalStageReached,
                ChampionshipStageReached = ChampionshipStageReached,
                ClassicStageReached = ClassicStageReached,
                CreatorLevel = CreatorLevel,
                OpenSlotCount = OpenSlotCount
            };
        }

        /// <summary>
        /// Merges progress by taking the maximum of each field, so it never moves backward; for
        /// example, local 5 and incoming 3 stay at 5. It then raises AccLikeCount to at least the
        /// Exp of the resulting creator level and rebuilds unlocks, which also saves.
        /// </summary>
        public static void UpdateProgress(GameProgress progress) {
            if (progress == null) {
                return;
            }
            NormalStageReached = Math.Max(NormalStageReached, progress.NormalStageReached);
            ChampionshipStageReached = Math.Max(ChampionshipStageReached, progress.ChampionshipStageReached);
            ClassicStageReached = Math.Max(ClassicStageReached, progress.ClassicStageReached);
            CreatorLevel = Math.Max(CreatorLevel, progress.CreatorLevel);
            OpenSlotCount = Math.Max(OpenSlotCount, progress.OpenSlotCount);
            var creatorLevel = DB.GetCreatorLevel(CreatorLevel);
            // Example: AccLikeCount 40 and Exp 100 give d = 60, so AccLikeCount becomes 100 and
            // LastAccLikeCount also rises by 60.
            if (AccLikeCount < creatorLevel.Exp) {
                UnityEngine.Debug.LogFormat("Update Progress... Exp Fix {0} to {1}", AccLikeCount, creatorLevel.Exp);
                var d = creatorLevel.Exp - AccLikeCount;
                AccLikeCount += d;
                LastAccLikeCount += d;
            }
            ValidateUnlocks();
        }

        /// <summary>
        /// Rebuilds both unlock sets from scratch rather than adding to them. A stage counts as
        /// cleared when its Order is below the reached counter for its normal, championship or
        /// classic range, so daily stages never unlock anything. The method ends by saving all
        /// storage.
        /// </summary>
        public static void ValidateUnlocks() {
            UnlockCharacters.Clear();
            UnlockMenus.Clear();
            UnlockCharacters.Add(DEFAULT_RUNNER);
            foreach (var stageRow in DB.StageTable.Rows) {
                if ((DB.IsNormalStage(stageRow.Order) && stageRow.Order < NormalStageReached) || (DB.IsChampionshipStage(stageRow.Order) && stageRow.Order < ChampionshipStageReached) || (DB.IsClassicStage(stageRow.Order) && stageRow.Order < ClassicStageReached)) {
                    if (!string.IsNullOrEmpty(stageRow.UnlockCharacter)) {
                        var characerRow = DB.CharacterTable.Find(stageRow.UnlockCharacter);
                        // A character is unlocked only if its id resolves in CharacterTable and it
                        // has a SpriteId above 0.
                        if (characerRow != null && characerRow.SpriteId > 0) {
                            UnlockCharacters.Add(characerRow.Id);
                        }
                    }
                    if (!string.IsNullOrEmpty(stageRow.UnlockMenu)) {
                        UnlockMenus.Add(stageRow.UnlockMenu);
                    }
                }
            }
            StorageModule.SaveAll();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the method returns early when both values are
        /// null or empty, or when they are equal. Otherwise it resets the stage counters, creator
        /// level and slot count and saves, while records and unlocks stay as they are.
        /// </summary>
        public static void UpdateNpsnAndResetProgress(string npsn) {
            if (Npsn.IsNullOrEmpty() && npsn.IsNullOrEmpty() || Npsn == npsn) {
                return;
            }
            Npsn = npsn;
            NormalStageReached = 1;
            ChampionshipStageReached = 1001;
            ClassicStageReached = 3001;
            CreatorLevel = 1;
            OpenSlotCount = InGameEditorOptions.DefaultOpenSlotCount;
            StorageModule.SaveAll();
        }

        /// <summary>
        /// For each championship rank list, it finds the current user's entry by
        /// ServerModule.UserId and overwrites the record named after the stage's TileMap, not the
        /// stage number. If the user has no entry, the record's score becomes 0 and its character
        /// becomes null. Stage numbers that DB.FindStage does not know are skipped.
        /// </summary>
        public static void UpdateLocalChampionshipRecord() {
            if (ChampionRanks == null) {
                return;
            }
            var serverModule = GameSystem.FindModule<ServerModule>();
            foreach (var ranks in ChampionRanks) {
                var stageNumber = 1000 + ranks.Key;
                var stage = DB.FindStage(stageNumber);
                if (stage == null) {
                    continue;
                }
                var rankRow = ranks.Value.Find(r => r.UserId == serverModule.UserId);
                var record = GetStageRecord(stage.TileMap);
                record.BestScore = rankRow == null ? 0 : rankRow.Score;
                record.CharacterId = rankRow == null ? null : rankRow.CharacterId;
            }
            StorageModule.SaveAll();
        }

        /// <summary>
        /// Property names are converted with StringExtMethod.ToInt using 0 as its second argument.
        /// TryAdd keeps the first map for a repeated key and drops the later ones.
        /// </summary>
        private void DeserializeUserMaps(JsonTextReader r) {
            if (r.ScanProperty("UserMaps")) {
                UserMaps.Clear();
                r.BeginObject();
                while (!r.EndObject()) {
                    var at = r.ReadPropertyName();
                    var key = StringExtMethod.ToInt(at, 0);
                    var m = new UserMap();
                    Deserialize(r, m);
                    UserMaps.TryAdd(key, m);
                }
            }
        }

        /// <summary>
        /// The Hash value is split into its Lo and Hi longs, because it is written as two separate
        /// properties.
        /// </summary>
        private void Serialize(JsonTextWriter w, UserMap userMap) {
            w.WriteStartObject();
            w.WriteProperty("Author", userMap.Author);
            w.WriteProperty("Title", userMap.Title);
            w.WriteProperty("Width", userMap.Width);
            w.WriteProperty("Height", userMap.Height);
            w.WriteProperty("Data", userMap.Data);
            w.WriteProperty("IsClearable", userMap.IsClearable);
            w.WriteProperty("IsUploaded", userMap.IsUploaded);
            w.WriteProperty("Hash-Lo", userMap.Hash.Lo);
            w.WriteProperty("Hash-Hi", userMap.Hash.Hi);
            w.WriteProperty("LikeCount", userMap.LikeCount);
            w.WriteProperty("DislikeCount", userMap.DislikeCount);
            w.WriteProperty("PlayCount", userMap.PlayCount);
            w.WriteProperty("ClearCount", userMap.ClearCount);
            w.WriteProperty("UserMapId", userMap.UserMapId);
            w.WriteProperty("LastLikeCount", userMap.LastLikeCount);
            w.WriteProperty("LastDislikeCount", userMap.LastDislikeCount);
            w.WriteProperty("LastPlayCount", userMap.LastPlayCount);
            w.WriteProperty("LastClearCount", userMap.LastClearCount);
            w.WriteEndObject();
        }

        /// <summary>
        /// Reads the fields in the same order Serialize writes them. Counters and flags that are
        /// absent get 0 or false.
        /// </summary>
        private void Deserialize(JsonTextReader r, UserMap userMap) {
            r.ReadStartObject();
            r.ReadProperty<string>("Author", out userMap.Author);
            r.ReadProperty<string>("Title", out userMap.Title);
            r.ReadProperty("Width", out userMap.Width);
            r.ReadProperty("Height", out userMap.Height);
            r.ReadProperty<string>("Data", out userMap.Data);
            r.ReadProperty<bool>("IsClearable", out userMap.IsClearable, false);
            r.ReadProperty<bool>("IsUploaded", out userMap.IsUploaded, false);
            r.ReadProperty<long>("Hash-Lo", out userMap.Hash.Lo, 0);
            r.ReadProperty<long>("Hash-Hi", out userMap.Hash.Hi, 0);
            r.ReadProperty("LikeCount", out userMap.LikeCount, 0);
            r.ReadProperty("DislikeCount", out userMap.DislikeCount, 0);
            r.ReadProperty("PlayCount", out userMap.PlayCount, 0);
            r.ReadProperty("ClearCount", out userMap.ClearCount, 0);
            r.ReadProperty<long>("UserMapId", out userMap.UserMapId, 0);
            r.ReadProperty("LastLikeCount", out userMap.LastLikeCount, 0);
            r.ReadProperty("LastDislikeCount", out userMap.LastDislikeCount, 0);
            r.ReadProperty("LastPlayCount", out userMap.LastPlayCount, 0);
            r.ReadProperty("LastClearCount", out userMap.LastClearCount, 0);
            r.ReadEndObject();
        }

        /// <summary>
        /// Only StageName and BestScore are written. CharacterId, which
        /// UpdateLocalChampionshipRecord sets, is not saved and exists only in memory.
        /// </summary>
        private void Serialize(JsonTextWriter w, StageRecord stageRecord) {
            w.WriteStartObject();
            w.WriteProperty("StageName", stageRecord.StageName);
            w.WriteProperty("BestScore", stageRecord.BestScore);
            w.WriteEndObject();
        }

        private void Deserialize(JsonTextReader r, StageRecord stageRecord) {
            r.ReadStartObject();
            r.ReadProperty<string>("StageName", out stageRecord.StageName);
            r.ReadProperty("BestScore", out stageRecord.BestScore);
            r.ReadEndObject();
        }

        private void ReplicateFromDevVariables() {
        }

        private void ReplicateToDevVariables() {
        }

        /// <summary>
        /// Returns the enum name as a string, the form GetLangCode later parses back.
        /// </summary>
        private string GetDefaultLangCode() {
            return GetSystemLangCode().ToString();
        }

        /// <summary>
        /// Maps Unity's system language to a LangCode. All three Chinese variants map to ZH, and
        /// any language not listed falls back to EN.
        /// </summary>
        private static LangCode GetSystemLangCode() {
            switch (UnityEngine.Application.systemLanguage) {
                case UnityEngine.SystemLanguage.Korean:
                    return LodeRunner.Common.LangCode.KO;
                case UnityEngine.SystemLanguage.English:
                    return LodeRunner.Common.LangCode.EN;
                case UnityEngine.SystemLanguage.Chinese:
                case UnityEngine.SystemLanguage.ChineseSimplified:
                case UnityEngine.SystemLanguage.ChineseTraditional:
                    return LodeRunner.Common.LangCode.ZH;
                case UnityEngine.SystemLanguage.Japanese:
                    return LodeRunner.Common.LangCode.JA;
                case UnityEngine.SystemLanguage.Italian:
                    return LodeRunner.Common.LangCode.IT;
                case UnityEngine.SystemLanguage.French:
                    return LodeRunner.Common.LangCode.FR;
                case UnityEngine.SystemLanguage.Spanish:
                    return LodeRunner.Common.LangCode.ES;
                case UnityEngine.SystemLanguage.German:
                    return LodeRunner.Common.LangCode.DE;
                case UnityEngine.SystemLanguage.Thai:
                    return LodeRunner.Common.LangCode.TH;
                default:
                    return LodeRunner.Common.LangCode.EN;
            }
        }
    }
}
