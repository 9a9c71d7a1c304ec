using Melvezo;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Netics를 위한 패치수단. 코드베이스가 변경되지 않는 선에서 Netics가 원하는 것을 추가해서 빌드해본다.
/// 코드베이스가 변경될 때는 아래 과정을 따른다.
///
/// 1. BUILDHOST_SELVIREN 전처리기를 해당 모듈(만약 없다면 생성)에 복사한다.
/// 2. 코드 작성...
/// 3. 문의.
/// 4. 돌아온 답변에 기반한 코드 수정.
///
/// 범위를 하나의 모듈에 한정시켜 수정범위를 최대한 줄인다.
/// 수정 범위가 UnityMainScripts 디렉터리나 LodeRunnerCoreScripts 디렉터리에 속하지 않도록 조심한다.
/// 이번 빌드에 참여하는 다른 수행한 작업과 간섭이 최대한 없도록 조심한다.
/// </summary>
public class SelvirenDevModule : Module
{
    [Injection]
    BundleModule bundleModule;
    Chore logChore;

    public SelvirenDevModule()
    {
    }

    public override void OnRegistered()
    {
    }

    public override void Update()
    {
    }

    [DevCommand("Selviren")]
    [KeyBind(KeyCode.F9)]
    void KeyF9()
    {
    }

    [DevCommand("Selviren")]
    [KeyBind(KeyCode.F10)]
    void KeyF10()
    {
    }

    [DevCommand("Selviren")]
    [KeyBind(KeyCode.F11)]
    void KeyF11()
    {
        // Fades out and back in over 2 with black.
        TransitionUIModule.Fade(TransitionDirection.OutIn, 2, Color.black);
    }

    [Handler]
    void Handler(InitialExecution.Started msg)
    {
    }

    void Periodic()
    {
        float random = UnityEngine.Random.Range(0.1f, 0.9f);
        UnityEngine.Debug.Log("SelvirenDevModule.Periodic(): " + random);
    }

    IEnumerator LogChore()
    {
        while (true)
        {
            yield return WaitFor.Seconds(1f);

            float random = UnityEngine.Random.Range(0.1f, 0.9f);
            UnityEngine.Debug.Log("SelvirenDevModule.Periodic(): " + random);
        }
    }

    [Serializable]
    public class Request01 : RequestBase
    {
        public string StringValue;
        public int IntValue;

        public Request01()
        {
        }
    }
}
