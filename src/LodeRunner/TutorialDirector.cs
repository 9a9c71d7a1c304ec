/*
 * Shows tutorial guide text in a popup window, triggered by a watched guide plate or a
 * ShowTextCall. ShowText stores the text and restarts one shared chore. The chore first closes a
 * window that is already showing if a replacement is queued. It then sizes the window to the text
 * while it is transparent, pops it in, holds it for GuideShowTime, and shrinks and hides it. The
 * size and colours captured in OnSetup cap the sizing and are restored at cleanup.
 */
using UnityEngine;
using Melvezo;
using LodeRunner.Model;
using System.Collections;

namespace LodeRunner
{
    public class TutorialDirector : ResettableEntity
    {
        #region Messages
        public class ShowTextCall : MessageBase
        {
            public string Text;
        }
        #endregion

        [SceneObject("UIRoot/StagePanel/TutorialWidget")]
        Transform               tr;

        [SceneObject("UIRoot/StagePanel/GuideWindow")]
        UIWidget                guideWindow;

        [SceneObject("UIRoot/StagePanel/GuideWindow/Background")]
        UISprite                guideBgSprite;

        [SceneObject("UIRoot/StagePanel/GuideWindow/BackgroundShadow")]
        UISprite                guideBgShadowSprite;

        [SceneObject("UIRoot/StagePanel/GuideWindow/MessageLabel")]
        UILabel                 guideLabel;

        /// <summary>
        /// Captured in OnSetup before any change; they cap the text-fitted size and are restored at
        /// every show and at cleanup.
        /// </summary>
        int                     originalGuideWindowWidth;
        int                     originalGuideWindowHeight;
        Color                   originalGuideBgColor;
        Color                   originalGuideBgShadowColor;
        Color                   originalGuideLabelColor;

        /// <summary>
        /// guidePlateText and guidePlateTime record the text on screen and when it was shown, to
        /// drop repeats. nextGuidePlateText holds a replacement while a window is open.
        /// </summary>
        float                   guidePlateTime;
        string                  guidePlateText;
        string                  nextGuidePlateText;

        Chore                   guideChore;

        protected override bool OnSetup()
        {
            tr.SetActive(true);
            guideWindow.SetActive(false);

            originalGuideWindowWidth = guideWindow.width;
            originalGuideWindowHeight = guideWindow.height;
            originalGuideBgColor = guideBgSprite.color;
            originalGuideBgShadowColor = guideBgShadowSprite.color;
            originalGuideLabelColor = guideLabel.color;

            guideLabel.overflowMethod = UILabel.Overflow.ClampContent;

            // One chore is created per setup and restarted for every text, so only one guide
            // sequence runs at a time.
            guideChore = Chore.Create(GuideChore);

            return true;
        }

        protected override void OnCleanup()
        {
            guideWindow.transform.localScale = Vector3.one;
            guideWindow.width = originalGuideWindowWidth;
            guideWindow.height = originalGuideWindowHeight;

            guideBgSprite.color = originalGuideBgColor;
            guideBgShadowSprite.color = originalGuideBgShadowColor;
            guideLabel.color = originalGuideLabelColor;

            tr.SetActive(false);
            Smart.Cleanup(ref guideChore);
        }

        #region Message Handlers
        [Handler]
        void Handler(GuidePlate.Watched msg)
        {
            ShowText(msg.Text);
        }

        [Handler]
        void Handler(ShowTextCall msg)
        {
            ShowText(msg.Text);
        }
        #endregion

        /// <summary>
        /// For example, with an ignore time of 3 seconds, the same text arriving 2 seconds later is
        /// dropped, and at 4 seconds it is shown again.
        /// </summary>
        void ShowText(string text)
        {
            float realTime = TimeEx.RealtimeSinceStartup;

            // 같은 가이드를 중복해서 보여주지 않음.
            if (guidePlateText == text && (realTime - guidePlateTime) < TutorialOptions.GuideIgnoreTime)
                return;

            guidePlateTime = realTime;

            // An empty current text means no window is open, because the chore clears it at the
            // end. In that case the text shows directly; otherwise it is queued so the chore
            // closes the open window first.
            if(guidePlateText.IsNullOrEmpty())
                guidePlateText = text;
            else
                nextGuidePlateText = text;

            // Reset before Execute restarts the sequence from the top and abandons any tween or
            // wait in progress.
            guideChore.Reset();
            guideChore.Execute();
        }

        IEnumerator GuideChore()
        {
            // 이전 가이드 창이 표시되어있을 경우 우선 닫아준다.
            if (!nextGuidePlateText.IsNullOrEmpty())
            {
                yield return UITween.Scale(guideWindow, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);

                // Restamps the time so the repeat window counts from when the replacement takes
                // over.
                guidePlateTime = TimeEx.RealtimeSinceStartup;
                guidePlateText = nextGuidePlateText;
                nextGuidePlateText = null;
            }

            // 출력되지 않게 가이드창의 색상을 투명으로 바꾸고 일단 보여준다.
            guideWindow.transform.localScale = Vector3.one;
            guideWindow.width = originalGuideWindowWidth;
            guideWindow.height = originalGuideWindowHeight;

            guideLabel.text = guidePlateText;

            guideBgSprite.color = Color.clear;
            guideBgShadowSprite.color = Color.clear;
            guideLabel.color = Color.clear;

            guideWindow.SetActive(true);

            // 창 크기를 다시 계산하여 정의해줄 수 있도록 1프레임 대기한다.
            yield return WaitFor.Update();

            guideLabel.UpdateNGUIText();
            
            Vector2 textSize = NGUIText.CalculatePrintedSize(guidePlateText);
            // Text printed at 300 by 40, with an original size of 600 by 200, gives a window of
            // 380 by 96; the original size is the upper bound.
            guideWindow.width = Mathf.Min((int)textSize.x + 80, originalGuideWindowWidth);
            guideWindow.height = Mathf.Min((int)textSize.y + 56, originalGuideWindowHeight);

            // 스프라이트의 새 크기 반영을 위해 1프레임 대기한다.
            yield return WaitFor.Update();

            // 창의 색상을 다시 출력되게 바꾸어준다.
            guideBgSprite.color = originalGuideBgColor;
            guideBgShadowSprite.color = originalGuideBgShadowColor;
            guideLabel.color = originalGuideLabelColor;

            // 크기를 출력가능하게 변경한 창을 작게 만들어놓고,
            guideWindow.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
            yield return UITween.Scale(guideWindow, Vector3.one, 0.25f, Easing.BackOut);

            // 지정된 시간 동안 유지한다.
            yield return WaitFor.Seconds(TutorialOptions.GuideShowTime);
            
            // 다시 작아지면서 사라진다.
            yield return UITween.Scale(guideWindow, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);
            // Clearing the text marks the window as closed, so the next ShowText shows directly
            // instead of queueing.
            guidePlateText = null;

            guideWindow.SetActive(false);
        }
    }
}
