/*
 * Runs one play session. Setup resets the counters and state, attaches an optional per-stage
 * script module and dispatches Setuped. Update dispatches Started once, then drives the other
 * entities each frame. Controllers, the listener and map entities advance only while playing and
 * unpaused; Runner, Guard, camera, background and lighting update every frame. Collected and lost
 * gold are counted to decide when AllGoldCollected fires, and the first burial, death or exit ends
 * the stage through StageFinish, which dispatches Finished.
 */
using UnityEngine;
using System.Collections.Generic;
using Melvezo;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // Stage
    //
    // 一つのプレイ単位。
    // ユーザーが選択した/ロードしたステージや、ゲームオーバーした時点で破棄される。
    //--------------------------------------------------------------------------

    public class Stage : EntityBase
    {
        /// <summary>
        /// Incremented once per Judge.GoldCollected since Setup. CollectedGold plus lostGoldCount
        /// is compared with the map's GoldCount.
        /// </summary>
        public int CollectedGold;

        [SceneObject("2DRoot/Camera")]
        private Camera camera;

        [Injection]
        private TileMap map;

        private StageState stageState;
        private StageScript stageScript;

        private float playTime;

        private int lostGoldCount;

        // ゲームスピードを調整するために追加した数値管理用.
        private List<object> timeScaleKeys = new List<object>();
        /// <summary>
        /// Parallel to timeScaleKeys: entry i holds the scale requested by key i, so both lists
        /// must stay the same length.
        /// </summary>
        private List<float> timeScaleValues = new List<float>();

        /// <summary>
        /// These message objects are reused for every dispatch, so their fields are overwritten
        /// each time.
        /// </summary>
        private Stage.Finished finishedMsg = new Finished();
        private Stage.TimeScaleChanged timeScaleChangedMsg = new TimeScaleChanged();

        public Stage()
        {
        }

        public int Number { get; private set; }
        public bool IsStarted { get; private set; }
        public bool IsPaused { get; private set; }
        public StageState StageState { get { return stageState; } }
        /// <summary>
        /// The effective scale is the minimum over all active requests. UpdateTimeScale copies it
        /// to Unity's Time.timeScale while the stage is Playing.
        /// </summary>
        public float TimeScale { get; protected set; }
        public float PlayTime { get { return playTime; } }

        /// <summary>
        /// The stage starts paused with IsStarted false. AttachScript registers the stage script
        /// before Setuped is dispatched, so the script is already in place when that message goes
        /// out.
        /// </summary>
        public void Setup(int stageNumber)
        {
            BeginSetup();
            this.Number = stageNumber;
            this.CollectedGold = 0;
            this.lostGoldCount = 0;
            this.stageState = StageState.Playing;
            this.IsStarted = false;
            this.IsPaused = true;
            this.playTime = 0;
            this.TimeScale = 1;
            AttachScript();
            new Stage.Setuped().Dispatch();
            EndSetup();
        }

        /// <summary>
        /// Unity's Time.timeScale is global, so it is restored to 1 here along with dropping the
        /// script module and all time scale requests.
        /// </summary>
        protected override void OnCleanup()
        {
            if (stageScript != null) {
                GameSystem.UnregisterModule(stageScript);
                stageScript = null;
            }
            timeScaleKeys.Clear();
            timeScaleValues.Clear();
            Time.timeScale = 1;
        }

        public override void Update()
        {
            // Started goes out on the first Update after Setup rather than inside Setup, once per
            // stage.
            if (!IsStarted) {
                new Stage.Started().Dispatch();
                IsStarted = true;
            }
            // Time scale is applied only while Playing. After StageFinish forces it to 1, it stays
            // there.
            if (stageState == StageState.Playing) {
                UpdateTimeScale();
            }
            // playTime adds Time.deltaTime, which Unity scales by timeScale. For example, one real
            // second at scale 0.5 adds 0.5.
            if (stageState == StageState.Playing && !IsPaused) {
                playTime += Time.deltaTime;
                EntitySystem.Update<RunnerControllerBase>();
                EntitySystem.Update<SoundListener>();
                EntitySystem.UpdateInterface<IActiveMapEntity>();
            }
            // These entities update every frame, even while paused or finished. Guard updates only
            // when the AI option is enabled.
            EntitySystem.Update<Runner>();
            if (Model.AIOptions.EnableAI) {
                EntitySystem.Update<Guard>();
            }
            EntitySystem.Update<CameraController>();
            EntitySystem.Update<Background>();
            EntitySystem.Update<LightEnv>();
            EntitySystem.Update<Spotlight>();
        }

        /// <summary>
        /// タイムスケールの設定.
        /// </summary>
        public void SetTimeScale(object key, float timeScale)
        {
            // Replaces the value for an existing key or appends a new entry, taking the minimum
            // over all entries in the same pass. Keys are compared with object ==, which is
            // reference equality. For example, requests A=0.5 and B=0.8 give 0.5; setting A to 1
            // then gives 0.8.
            bool isExist = false;
            float minTimeScale = float.PositiveInfinity;
            for(int i = 0; i < timeScaleKeys.Count; ++i){
                if(timeScaleKeys[i] == key){
                    timeScaleValues[i] = timeScale;
                    isExist = true;
                }
                minTimeScale = Mathf.Min(minTimeScale, timeScaleValues[i]);
            }
            if(!isExist){
                timeScaleKeys.Add(key);
                timeScaleValues.Add(timeScale);
                minTimeScale = Mathf.Min(minTimeScale, timeScale);
            }
            float saveTimeScale = TimeScale;
            TimeScale = minTimeScale;
            // TimeScaleChanged is sent only when the effective scale actually changes.
            // Time.timeScale itself is written later, in UpdateTimeScale.
            if(saveTimeScale != TimeScale) {
                timeScaleChangedMsg.TimeScale = TimeScale;
                timeScaleChangedMsg.Dispatch();
            }
        }

        /// <summary>
        /// タイムスケールのリセット.
        /// </summary>
        public void ResetTimeScale(object key)
        {
            // Removes every entry with the key, stepping i back after each removal so the shifted
            // element is not skipped, and takes the minimum of the entries that remain. With no
            // entries left, the scale returns to 1.
            float minTimeScale = float.PositiveInfinity;
            for(int i = 0; i < timeScaleKeys.Count; ++i){
                if(timeScaleKeys[i] == key){
                    timeScaleKeys.RemoveAt(i);
                    timeScaleValues.RemoveAt(i);
                    --i;
                }else{
                    minTimeScale = Mathf.Min(minTimeScale, timeScaleValues[i]);
                }
            }
            float saveTimeScale = TimeScale;
            TimeScale = (timeScaleKeys.Count == 0) ? 1 : minTimeScale;
            if(saveTimeScale != TimeScale) {
                timeScaleChangedMsg.TimeScale = TimeScale;
                timeScaleChangedMsg.Dispatch();
            }
        }

        /// <summary>
        /// Unpausing lets play time, controllers, the listener and map entities advance in Update.
        /// It is triggered by a controller's MoveStarted.
        /// </summary>
        public void Resume()
        {
            IsPaused = false;
            new Stage.Resumed().Dispatch();
        }

        /// <summary>
        /// Offsets the runner to its tile centre (0.5, 0.5), converts that to world space, then
        /// converts it to the camera's extended viewport coordinates.
        /// </summary>
        public Vector2 GetRunnerViewportPos()
        {
            var runner = EntitySystem.GetInstance<Runner>();
            var runnerWorldPos = Coordinates.MapToWorld(runner.Pos + new Vector2(0.5f, 0.5f), 0);
            return camera.WorldToExtendedViewportPoint(runnerWorldPos);
        }

        public bool IsAllGoldCollected()
        {
            // Lost gold counts toward completion. For example, GoldCount 5 with 3 collected and 2
            // lost is complete.
            return map.GoldCount == CollectedGold + lostGoldCount;
        }

        void StageFinish(bool cleared)
        {
            // Only the first finishing event counts. Once the state leaves Playing, later burial,
            // death or exit messages are ignored.
            if (stageState != StageState.Playing) {
                return;
            }
            // Time.timeScale is reset directly because UpdateTimeScale stops running once the
            // state is no longer Playing. This change sends no TimeScaleChanged.
            TimeScale = 1;
            Time.timeScale = TimeScale;
            IsPaused = true;
            stageState = cleared ? StageState.Cleared : StageState.Failed;
            finishedMsg.StageNumber = Number;
            finishedMsg.Cleared = cleared;
            finishedMsg.PlayTime = playTime;
            finishedMsg.Dispatch();
        }

        [Handler]
        private void Handler(Runner.Buried msg)
        {
            StageFinish(false);
        }

        [Handler]
        private void Handler(Runner.Exited msg)
        {
            StageFinish(true);
        }

        [Handler]
        private void Handler(Judge.GoldCollected msg)
        {
            CollectedGold += 1;
            CheckAllGoldCollected();
        }

        [Handler]
        private void Handler(Judge.RunnerDied msg)
        {
            StageFinish(false);
        }

        [Handler]
        private void Handler(RunnerControllerBase.MoveStarted msg)
        {
            // Every controller MoveStarted resumes the stage. On a map with no gold,
            // AllGoldCollected is sent at once with TotalGold left at 0.
            Resume();
            if (map.GoldCount == 0) {
                new Stage.AllGoldCollected().Dispatch();
            }
        }

        [Handler]
        private void Handler(Exit.RunnerArrived msg)
        {
            // Pausing stops play time and controller updates at the exit; the stage finishes only
            // on Runner.Exited.
            IsPaused = true;
        }

        [Handler]
        private void Handler(Gold.Lost msg)
        {
            lostGoldCount += 1;
            CheckAllGoldCollected();
        }

        private void UpdateTimeScale()
        {
            // Time.timeScale is written only when it differs from TimeScale, so it is re-synced on
            // any playing frame where something else changed it.
            float timeSecale = Time.timeScale;
            if(TimeScale == timeSecale) return;
            Time.timeScale = TimeScale;
        }

        /// <summary>
        /// ステージ用スクリプトのアタッチ.
        /// </summary>
        private void AttachScript()
        {
            // A stage with a Script name gets a module created from that name plus "StageScript";
            // for example, Script "Boss" creates BossStageScript. A missing stage, an empty name
            // or a failed creation leaves stageScript null.
            var stage = LodeRunner.Model.DB.FindStage(Number);
            if (stage == null || stage.Script.IsNullOrEmpty()) {
                return;
            }
            stageScript = GameSystem.AssemblyCatalog.Create<StageScript>(stage.Script + "StageScript");
            if (stageScript != null) {
                GameSystem.RegisterModule(stageScript, ModulePriority.Default);
            }
        }

        /// <summary>
        /// 全てのゴールドが回収されたか確認します.
        /// </summary>
        private void CheckAllGoldCollected()
        {
            // Can fire from either gold collection or gold loss, and plays the final gold sound
            // together with the message.
            if (IsAllGoldCollected()) {
                new Stage.AllGoldCollected {
                    TotalGold = map.GoldCount
                }.Dispatch();

                DarkTonic.MasterAudio.MasterAudio.PlaySound("GetGoldFinal");
            }
        }

        /// <summary>
        /// セットアップ完了時に送られるメッセージ.
        /// ステージ用スクリプトのStage.Setuped参照用.
        /// MapGenerate.Generatedの後に送られる.
        /// 全て参照する場合はEntitySystem.GetInstanceを使用.
        /// </summary>
        public class Setuped : MessageBase
        {
            public Setuped()
            {
            }
        }

        //--------------------------------------------------------------------------
        // AllGoldCollected メッセージ
        //--------------------------------------------------------------------------
        public class AllGoldCollected : MessageBase
        {
            /// <summary>
            /// Set to the map's gold count when sent from CheckAllGoldCollected; the MoveStarted
            /// handler leaves it at 0.
            /// </summary>
            public int TotalGold;

            public AllGoldCollected()
            {
            }
        }

        public class Started : MessageBase
        {
            public Started()
            {
            }
        }

        public class Finished : MessageBase
        {
            /// <summary>
            /// StageFinish fills these fields from the stage number, the outcome and the
            /// accumulated scaled play time.
            /// </summary>
            public float PlayTime;
            public int StageNumber;
            public bool Cleared;

            public Finished()
            {
            }
        }

        //--------------------------------------------------------------------------
        // TimeScaleChanged メッセージ
        //--------------------------------------------------------------------------
        public class TimeScaleChanged : MessageBase
        {
            /// <summary>
            /// The new effective scale after SetTimeScale or ResetTimeScale changes it.
            /// </summary>
            public float TimeScale;

            public TimeScaleChanged()
            {
            }
        }

        //--------------------------------------------------------------------------
        // Resumed メッセージ
        //--------------------------------------------------------------------------
        public class Resumed : MessageBase
        {
            public Resumed()
            {
            }
        }
    }
}
