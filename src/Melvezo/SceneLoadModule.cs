/*
 * Loads scenes additively, one at a time, from a queue ordered by request priority. Requests come
 * through Load or a LoadRequest handled by Handler_LoadRequest, and both go through AddTask, which
 * inserts the task and executes the chore created in OnRegistered. The chore works on the head
 * task: it starts the async load, reports progress through the request's callbacks and dispatched
 * messages, and can hold the scene before activation until an ApplyCall message arrives. It then
 * fills Success and Elapsed, replies to the request and dispatches completion.
 */
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System;

namespace Melvezo
{
	public class SceneLoadModule : Module
	{
        public string CurrentLoadingScene { get; private set; }

        public bool Paused { get; set; } = false;

        /// <summary>
        /// Created in OnRegistered and executed by AddTask, so the module must be registered before
        /// any load is queued.
        /// </summary>
        private Chore loadingChore;

        // 요청된 씬 로딩 목록
        private List<Task> tasks = new List<Task>();

        /// <summary>
        /// The same message instances are reused for every dispatch, and each new load overwrites
        /// their fields.
        /// </summary>
        private LoadStarted startedMsg = new LoadStarted();
        private LoadProgress progressMsg = new LoadProgress();
        private LoadCompleted completedMsg = new LoadCompleted();
        private LoadStandBy standByMsg = new LoadStandBy();

        public SceneLoadModule() : base() { }

        public override void OnRegistered()
		{
            this.loadingChore = Chore.Create(LoadingChore);
        }

        public override void Update()
        {
        }

        public override void OnUnregistering()
        {
        }

        public class LoadRequest : RequestBase
        {
            public string SceneName;
            public int Priority;
            public bool StandBy;
            public Action<string, bool, float> OnCompleted;
            public Action<string, float> OnProgress;
            public Action<string> OnStandBy;
            [Reply] public bool Success;
            [Reply] public float Elapsed;
        }

        /// <summary>
        /// Requests from the request system join the same queue. Their reply is sent only when the
        /// load finishes, carrying Success and Elapsed.
        /// </summary>
        [RequestHandler]
        private void Handler_LoadRequest(LoadRequest req)
        {
            this.AddTask(req);
        }


        public class LoadStarted : MessageBase
        {
            public string SceneName;
        }

        public class LoadCompleted : MessageBase
        {
            public string SceneName;
            public bool Success;
            public float Elapsed;
        }

        public class LoadProgress : MessageBase
        {
            public string SceneName;
            public float Rate;
        }

        public class LoadStandBy : MessageBase
        {
            public string SceneName;
        }


        public class ApplyCall : MessageBase { }


        /// <summary>
        /// StartTime is set when the chore begins the task, so Elapsed covers loading and any
        /// standby wait, but not time spent in the queue.
        /// </summary>
        private class Task
        {
            public LoadRequest Request;
            public float StartTime;
            public bool Started;
            public UnityEngine.AsyncOperation Op;
        }


        IEnumerator LoadingChore()
        {
            // The loop ends once the queue is empty. Paused is checked only before a task begins,
            // so a load already in progress keeps running.
            while (0 < this.tasks.Count)
            {
                // 일시 정지시에는 진행 안함
                // 하지만, 미리 배치된 씬 리소스 로딩에 문제는 없는 듯 하다...
                if (this.Paused) { yield return null; continue; }

                // The head is only read here and stays first in the list until its load finishes.
                // AddTask relies on this so it never places a task ahead of a started load.
                var task = this.tasks[0];
                var req = task.Request;

                // 로딩중인 씬 이름 설정
                this.CurrentLoadingScene = req.SceneName;

                // 로딩 시작
                task.Started = true;
                task.StartTime = TimeEx.RealtimeSinceStartup;
                req.Success = false;

                // 시작 메시지
                this.startedMsg.SceneName = req.SceneName;
                this.startedMsg.Dispatch(this.startedMsg.SceneName);

                // 처리할 씬과 진행 구간 설정
                task.Op = SceneManager.LoadSceneAsync(req.SceneName, LoadSceneMode.Additive);
                // If LoadSceneAsync returns no operation, loading is skipped and the request still
                // completes with Success false.
                if (task.Op != null)
                {
                    // StandBy 옵션이 켜져 있으면, 로딩시 90% 단계까지 진행
                    task.Op.allowSceneActivation = !req.StandBy;

                    // Waits one frame before the first progress check.
                    yield return null;

                    // 씬 로딩
                    while (!task.Op.isDone)
                    {
                        // StandBy 옵션이 켜져 있으면, 로딩시 90% 단계까지 진행
                        if (req.StandBy && 0.9f <= task.Op.progress)
                            break;

                        // While activation is withheld, Unity holds progress at 0.9 and isDone
                        // stays false, so the standby break just above is the only way out of this
                        // loop in that case.
                        if (req.OnProgress != null)
                            req.OnProgress(req.SceneName, task.Op.progress);

                        // 진행 상황 Report
                        this.progressMsg.SceneName = req.SceneName;
                        this.progressMsg.Rate = task.Op.progress;
                        this.progressMsg.Dispatch(this.progressMsg.SceneName);

                        yield return null;
                    }

                    if (req.StandBy)
                    {
                        if (req.OnStandBy != null)
                            req.OnStandBy(req.SceneName);

                        this.standByMsg.SceneName = req.SceneName;
                        this.standByMsg.Dispatch(this.standByMsg.SceneName);

                        // 씬을 활성화 할 때까지 대기
                        yield return WaitFor.Message<ApplyCall>();

                        // 씬 Activate
                        task.Op.allowSceneActivation = true;
                        // Waits only one frame after activation before Success is set; isDone is
                        // not checked again.
                        yield return null;
                    }
                    req.Success = true;
                }

                // 종료 시간 계각
                float elapsed = TimeEx.RealtimeSinceStartup - task.StartTime;
                // Callbacks run before the reply and the completion message, while the task is
                // still at the head of the queue.
                if (req.OnCompleted != null)
                    req.OnCompleted(req.SceneName, req.Success, elapsed);

                // Async Operation의 반환값을 그대로 받고 싶으면 이쪽으로.
                req.Elapsed = elapsed;

                // Request Reply
                req.Reply();

                // 완료 메시지
                this.completedMsg.SceneName = req.SceneName;
                this.completedMsg.Success = req.Success;
                this.completedMsg.Elapsed = elapsed;
                this.completedMsg.Dispatch(this.completedMsg.SceneName);

                // The head is removed last, so a load queued from a completion callback is placed
                // with the finished task still counted as the started head.
                this.tasks.RemoveAt(0);
            }
        }

        // 인터페이스는 이런 식으로 깔끔함.
        public void Load(
            string sceneName,                       // 씬 이름
			int priority = 0,                       // 로딩 큐 우선순위 (낮을수록 앞쪽 배치, 0 이상 값 권장)
			bool standBy = false,                   // true이면, 씬 로딩 후 대기 시간을 갖으며 씬을 활성화 하지 않는다. (씬 초기화 시 제약이 생길 수 있다)
			Action<string, bool, float> onCompleted = null,
			Action<string, float> onProgress = null,
			Action<string> onStandBy = null)
        {
            var req = new LoadRequest();
            req.SceneName = sceneName;
			req.Priority = priority;
            req.StandBy = standBy;
			req.OnCompleted = onCompleted;
			req.OnProgress = onProgress;
			req.OnStandBy = onStandBy;
            req.Filter = this;
            AddTask(req);
        }

        // <true: Successfully Applied, false: Failed and Aborted
        public bool Apply()
        {
            // Dispatches the ApplyCall message that a standby load waits for, and returns whatever
            // Dispatch returns.
            return new ApplyCall().Dispatch();
        }


        /// <summary>
        /// Inserts the task before the first task whose Priority is lower, so larger values run
        /// sooner and equal values keep arrival order. Example: with queue [A 5 started, B 2, C 1],
        /// a new 3 gets index 1, before B. A new 9 also gets index 1, because the started head A is
        /// skipped.
        /// </summary>
        void AddTask(LoadRequest req)
        {
            var task = new Task();
            task.Request = req;
            task.Started = false;

            // 우선순위가 높은 경우 앞부분에 삽입
            int index = -1;
            for (int i = 0; i < this.tasks.Count; ++i)
            {
                var tempTask = this.tasks[i];
                if (tempTask.Request.Priority < req.Priority)
                {
                    // 실행 중인 요청보다 우선한다면
                    if (i == 0 && tempTask.Started)
                        continue;

                    index = i;
                    break;
                }
            }
            // index stays -1 when no task has a lower Priority, and InsertOrAdd receives that
            // value. The chore is executed after every enqueue.
            this.tasks.InsertOrAdd(index, task);
			this.loadingChore.Execute();
        }
    }
}
