/*
 * Shows loading progress and error text while content is prepared. ProgressChore, started in
 * OnRegistered, waits for the DLCReady, BundleReady and Completed messages in that order. It
 * raises targetPercent to 80, then 99, then to 100 once a user name exists, and any failure shows
 * an error and ends the chore. DownloadProgress messages move the target within 0..80 in between.
 * Update eases curPercent toward targetPercent and writes it to the bar and label.
 */
using UnityEngine;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;

public class LoadingPanelController : Module
{
    public class ProgressCompleted : MessageBase
    {
    }

    [SceneObject("2DRoot/Camera")]
    tk2dCamera tk2DCamera;
    [SceneObject("UIRoot/LoadingPanel")]
    UIPanel panel;
    [SceneObject("UIRoot/LoadingPanel/ProgressBar")]
    UIProgressBar progressBar;
    [SceneObject("UIRoot/LoadingPanel/ProgressBar/Label")]
    UILabel progressLabel;
    [SceneObject("UIRoot/LoadingPanel/MessageLabel")]
    UILabel messageLabel;
    [SceneObject("UIRoot/LoadingPanel/ErrorMessage")]
    UIWidget errorMessageWidget;
    [SceneObject("UIRoot/LoadingPanel/ErrorMessageLabel")]
    UILabel errorMessageLabel;


    const float DOWNLOAD_PART = 80f;
    float curPercent;
    float targetPercent;

    public override void OnRegistered()
    {
        // On mobile the panel stays hidden until the ResolutionSetted handler shows it.
        if (Application.isMobilePlatform)
        {
            panel.SetActive(false);
        }
        else
        {
            panel.SetActive(true);
        }
        errorMessageWidget.SetActive(false);
        progressBar.SetActive(GameSystem.IsConfigOn("ContentDownload"));

        // Provides a default name, so the final UserName wait in ProgressChore normally passes at
        // once.
        if (Storage.UserName.IsNullOrEmpty())
        {
            Storage.UserName = SystemInfo.deviceName;
        }

        Chore.Execute(ProgressChore);
    }

    public override void Update()
    {
        if (curPercent < targetPercent)
        {
            // Speed in percent per second is 24 times the remaining gap, and at least 400.
            // Example: a gap of 50 gives 1200 per second, about 20 per frame at 60 fps; a gap of
            // 10 gives 240, which is raised to 400.
            var d = (targetPercent - curPercent) * 24f; // 시간 단수 조절 상수
            d = Mathf.Max(d, 400f); // 최소 속도 조절 상수
            curPercent += d * Time.deltaTime;
            // Clamped so the bar never overshoots the target.
            curPercent = Mathf.Min(curPercent, targetPercent);

            SetProgress(curPercent);
        }

        // Once curPercent reaches 100, the message is dispatched on every Update for as long as
        // the module stays registered.
        if (curPercent == 100f)
        {
            new ProgressCompleted().Dispatch();
        }
    }

    public override void OnUnregistering()
    {
        panel.SetActive(false);
    }

    System.Collections.IEnumerator ProgressChore()
    {
        SetProgress(0f);
        messageLabel.text = string.Empty;

        var wait01 = WaitFor.Message<LoadingController.DLCReady>();
        yield return wait01;

        if (!wait01.Message.Success)
        {
            DisplayErrorMessage("리소스를 다운로드하는데 실패하였습니다.");
            yield break;
        }

        targetPercent = DOWNLOAD_PART;

        var wait02 = WaitFor.Message<LoadingController.BundleReady>();
        yield return wait02;

        if (!wait02.Message.Success)
        {
            DisplayErrorMessage("번들을 로드하는데 실패하였습니다.");
            yield break;
        }

        // 일반적으로 DOWNLOAD_PART부터 100의 범위이나 데이터 로드 및 초기화 관련 처리가 남아있으므로 99로 설정 
        targetPercent = 99f;

        var wait03 = WaitFor.Message<LoadingController.Completed>();
        yield return wait03;

        if (!wait03.Message.Success)
        {
            DisplayErrorMessage("사운드 로드하는데 실패하였습니다.");
            yield break;
        }

        // The final step waits frame by frame for a non-empty user name before allowing 100%.
        while (true)
        {
            if (!Storage.UserName.IsNullOrEmpty())
            {
                break;
            }
            yield return null;
        }
        targetPercent = 100f;
    }

    [Handler]
    void Handler(LoadingController.ResolutionSetted msg)
    {
        panel.SetActive(true);
        tk2DCamera.nativeResolutionWidth = (int)Number.Proportion((float)Screen.height, (float)Screen.width, tk2DCamera.nativeResolutionHeight);
    }

    [Handler]
    void Handler(DLCModule.DownloadProgress msg)
    {
        // CurrentFileSequence counts from 1, hence the -1 index.
        var name = msg.DLC.Meta.Files[msg.CurrentFileSequence - 1].Path;
        messageLabel.text = string.Format("DLC: {0}/{1} Count: {2}/{3} Size: {4:##,###}/{5:##,###}", msg.DLC.Def.Name, name, msg.CurrentFileSequence, msg.TotalFileCount, msg.DownloadedSize, msg.TotalSize);
        // The download maps onto 0..80 of the bar: 500 of 1000 gives 40.
        targetPercent = DOWNLOAD_PART * msg.DownloadedSize / (float)msg.TotalSize;
    }

    [Handler("LoadingPanel/QuitButton")]
    void Handler_LoadingPanel_QuitButton(UIAssistant.Clicked msg)
    {
        Application.Quit();
    }

    /// <summary>
    /// Does nothing when the module is not registered; otherwise it replaces the message line,
    /// which later DownloadProgress messages overwrite.
    /// </summary>
    public static void Show(string text)
    {
        var module = GameSystem.FindModule<LoadingPanelController>();
        if (module == null)
        {
            return;
        }

        module.messageLabel.text = text;
    }

    void SetProgress(float percent)
    {
        progressBar.value = percent / 100f;
        // The label truncates the value: 99.7 shows as 99%.
        progressLabel.text = string.Format("{0}%", (int)percent);
    }

    void DisplayErrorMessage(string text)
    {
        errorMessageLabel.text = text;
        errorMessageWidget.SetActive(true);
    }
}
