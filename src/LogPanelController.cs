/*
 * Copies log output into an in-game text list that a debug button shows or hides. On registration
 * it makes sure a StorageLogOutput exists, registering one with 100 when none is found. It then
 * adds itself as a logger output until unregistering removes it.
 */
using UnityEngine;
using Melvezo;

public class LogPanelController : Module, Logger.IOutput
{
    const int LINE_COUNT = 50;

    [SceneObject("UIRoot/LogPanel")]
    UIPanel panel;
    [SceneObject("UIRoot/LogPanel/TextList")]
    UITextList textList;

    StorageLogOutput storageLogOutput;

    public override void OnRegistered()
    {
        storageLogOutput = GameSystem.Logger.FindOutput<StorageLogOutput>();
        if (storageLogOutput == null)
        {
            StorageLogOutput.Register(100);
        }

        panel.SetActive(false);

        // Only the last 50 entries are kept in the list.
        textList.paragraphHistory = LINE_COUNT;
        GameSystem.Logger.AddOutput(this);
    }

    public override void OnUnregistering()
    {
        GameSystem.Logger.RemoveOutput(this);
    }

    // Logger.IOutput

    public void Log(LogSource source, LogLevel level, System.DateTime ts, object channel, string message, string stacktrace)
    {
        textList.Add(message);
        // Stack traces are added only for Error and more severe levels.
        if (LogLevel.Error <= level)
        {
            textList.Add(stacktrace);
        }
    }

    public void LogException(LogSource source, System.DateTime ts, object channel, System.Exception e)
    {
        textList.Add(e.ToString());
    }

    public void Cleanup()
    {
    }

    [Handler("DebugPanel/LogWindowButton")]
    void Handler_LogWindowButton(UIAssistant.Clicked msg)
    {
        panel.ToggleActive();
    }
}
