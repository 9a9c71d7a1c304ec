/*
 * Turns NGUI input callbacks on a widget into typed messages sent through GameSystem.Dispatcher
 * under a filter string. Start caches the owning GameObject and builds the filter from EventName,
 * or the object name, plus any UIEventPrefix ancestors. It then hooks the change and submit
 * delegates of a slider, toggle, popup list or input on the same object, and OnDestroy unhooks
 * them. Each handler fills the payload of one static message instance per event kind, shared by
 * every UIAssistant. Dispatch sets the sender on that message before dispatching and clears it
 * afterwards.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System;

namespace Melvezo
{
    [AddComponentMenu("Melvezo/NGUI/UIAssistant")]
    public class UIAssistant : MonoBehaviour
    {
        //--------------------------------------------------------------------------------------
        #region Public Functions
        //--------------------------------------------------------------------------------------
        public string EventName;
        /// <summary>
        /// When set, each handler logs its own name and the cached filter before dispatching;
        /// OnPress also logs the pressed flag.
        /// </summary>
        public bool DebugLog;


        //--------------------------------------------------------------------------------------
        public class UIMessageBase : MessageBase
        {
            /// <summary>
            /// Holds the sending GameObject only while Dispatch runs and is reset to null
            /// afterwards, so a handler must not read it later.
            /// </summary>
            public GameObject GameObject;
        };

        public class Clicked : UIMessageBase
        {
        };

        public class DoubleClicked : UIMessageBase
        {
        };

        public class Pressed : UIMessageBase
        {
        };

        public class Released : UIMessageBase
        {
        };

        public class Hovered : UIMessageBase
        {
            /// <summary>
            /// Payload fields like this one are not cleared after dispatch. They keep the last
            /// value sent by any UIAssistant until the next event of the same kind.
            /// </summary>
            public bool IsOver;
        };

        public class Scrolled : UIMessageBase
        {
            public float Delta;
        };

        public class DragStarted : UIMessageBase
        {
        };

        public class Dragged : UIMessageBase
        {
            /// <summary>
            /// Drag movement reported by NGUI for this one OnDrag callback.
            /// </summary>
            public Vector2 Delta;
        };

        public class DragEnded : UIMessageBase
        {
        };

        public class Submitted : UIMessageBase
        {
        };

        public class Selected : UIMessageBase
        {
            public bool IsSelected;
        };

        public class StringInputted : UIMessageBase
        {
            public string Input;
        };

        public class KeyInputted : UIMessageBase
        {
            public KeyCode Key;
        };

        public class SliderChanged : UIMessageBase
        {
            public float Value;
        };

        public class StateChanged : UIMessageBase
        {
            public bool State;
        };

        public class PopupListChanged : UIMessageBase
        {
            public string Value;
        };

        public class InputChanged : UIMessageBase
        {
            public string Value;
        };

        public class InputSubmited : UIMessageBase
        {
            public string Value;
        };

        #endregion

        //--------------------------------------------------------------------------------------
        // Monobehaviour Events
        //--------------------------------------------------------------------------------------
        void Start()
        {
            // The filter is built only once, here. Renaming the object or moving it under
            // different UIEventPrefix ancestors later does not change the filter that Dispatch
            // uses.
            gameObj = gameObject;
            messageFilter = BuildMessageFilter();

            // Subscribes to the sibling components' delegates. OnDestroy calls the same method in
            // removal mode, so the delegates stop calling this component once it is destroyed.
            RegisterComponentEventHandler();
        }

        void OnClick()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnClick(): {0}", messageFilter));
            }

            Dispatch(clickedMsg);
        }

        void OnDoubleClick()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnDoubleClick(): {0}", messageFilter));
            }

            Dispatch(doubleClickedMsg);
        }

        void OnPress(bool isPressed)
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnPress(): {0} / {1}", messageFilter, isPressed));
            }

            // NGUI sends OnPress both on press and on release, so one callback becomes two message
            // kinds: true sends Pressed and false sends Released.
            if (isPressed)
            {
                Dispatch(pressedMsg);
            }
            else
            {
                Dispatch(releasedMsg);
            }
        }

        void OnHover(bool isOver)
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnHover(): {0}", messageFilter));
            }

            // The payload is written into the shared static instance just before dispatch. A
            // handler that keeps the message would see this value replaced by the next hover from
            // any widget.
            hoveredMsg.IsOver = isOver;
            Dispatch(hoveredMsg);
        }

        void OnScroll(float delta)
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnScroll(): {0}", messageFilter));
            }

            scrolledMsg.Delta = delta;
            Dispatch(scrolledMsg);
        }

        void OnDragStart()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnDragStart(): {0}", messageFilter));
            }

            Dispatch(dragStartedMsg);
        }

        void OnDrag(Vector2 delta)
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnDrag(): {0}", messageFilter));
            }

            draggedMsg.Delta = delta;
            Dispatch(draggedMsg);
        }

        void OnDragEnd()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnDragEnd(): {0}", messageFilter));
            }

            Dispatch(dragEndedMsg);
        }

        void OnSubmit()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnSubmit(): {0}", messageFilter));
            }

            Dispatch(submittedMsg);
        }

        void OnSelect(bool selected)
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnSelect(): {0}", messageFilter));
            }

            selectedMsg.IsSelected = selected;
            Dispatch(selectedMsg);
        }

        void OnInput(string text)
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnInput(): {0}", messageFilter));
            }

            stringInputtedMsg.Input = text;
            Dispatch(stringInputtedMsg);
        }

        void OnKey(KeyCode key)
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.OnKey(): {0}", messageFilter));
            }

            keyInputtedMsg.Key = key;
            Dispatch(keyInputtedMsg);
        }

        void OnDestroy()
        {
            // Same lookups as in Start, but removing the handlers that Start added.
            RegisterComponentEventHandler(true);
        }

        //--------------------------------------------------------------------------------------
        // UI Components Events
        //--------------------------------------------------------------------------------------
        void Slider_OnChange()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.Slider_OnChange(): {0}", messageFilter));
            }

            // NGUI sets UIProgressBar.current only while it runs onChange delegates, which is when
            // this runs. UISlider derives from UIProgressBar, so the slider's value is read here.
            sliderChangedMsg.Value = UIProgressBar.current.value;
            Dispatch(sliderChangedMsg);
        }

        void Toggle_OnChange()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.Toggle_OnChange(): {0}", messageFilter));
            }

            // UIToggle.current refers to the toggle whose onChange list is running.
            stateChangedMsg.State = UIToggle.current.value;
            Dispatch(stateChangedMsg);
        }

        void PopupList_OnChange()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.PopupList_OnChange(): {0}", messageFilter));
            }

            // UIPopupList.current is the list that raised the change; its value is the selected
            // item text.
            popupListChangedMsg.Value = UIPopupList.current.value;
            Dispatch(popupListChangedMsg);
        }

        void Input_OnChange()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.Input_OnChange(): {0}", messageFilter));
            }

            // Reads the value from UIInput.current, which is valid only during this delegate call.
            inputChangedMsg.Value = UIInput.current.value;
            Dispatch(inputChangedMsg);
        }

        void Input_OnSubmit()
        {
            if (DebugLog)
            {
                Debug.Log(String.Format("UIAssistant.Input_OnSubmit(): {0}", messageFilter));
            }

            // Same source as Input_OnChange, but raised through the onSubmit list, so the Value is
            // the submitted text.
            inputSubmittedMsg.Value = UIInput.current.value;
            Dispatch(inputSubmittedMsg);
        }

        //--------------------------------------------------------------------------------------
        static Clicked clickedMsg = new Clicked();
        /// <summary>
        /// One instance per event kind, static and shared by all UIAssistant components, so no
        /// message is allocated per event. A handler that raises the same kind of event during
        /// dispatch reuses, and so overwrites, this same instance.
        /// </summary>
        static DoubleClicked doubleClickedMsg = new DoubleClicked();
        static Pressed pressedMsg = new Pressed();
        static Released releasedMsg = new Released();
        static Hovered hoveredMsg = new Hovered();
        static Scrolled scrolledMsg = new Scrolled();
        static DragStarted dragStartedMsg = new DragStarted();
        static Dragged draggedMsg = new Dragged();
        static DragEnded dragEndedMsg = new DragEnded();
        static Submitted submittedMsg = new Submitted();
        static Selected selectedMsg = new Selected();
        static StringInputted stringInputtedMsg = new StringInputted();
        static KeyInputted keyInputtedMsg = new KeyInputted();
        static SliderChanged sliderChangedMsg = new SliderChanged();
        static StateChanged stateChangedMsg = new StateChanged();
        static PopupListChanged popupListChangedMsg = new PopupListChanged();
        static InputChanged inputChangedMsg = new InputChanged();
        static InputSubmited inputSubmittedMsg = new InputSubmited();


        //-------------------------------------------------------------------------
        public bool UsePrefix = true;
        const char SEPARATOR = '/';
        GameObject gameObj;
        /// <summary>
        /// Null until Start runs; after that it is the cached result of BuildMessageFilter.
        /// </summary>
        string messageFilter;


        //-------------------------------------------------------------------------
        public void PrintMessageFilter()
        {
            // Builds the filter anew instead of using the cached one, so it shows what the current
            // hierarchy and names would produce.
            Debug.Log("FullPath: " + transform.GetFullName() + " / MessageFilter: " + BuildMessageFilter());
        }


        //-------------------------------------------------------------------------
        string BuildMessageFilter()
        {
            var builder = new StringBuilder();
            // A null or empty EventName falls back to the GameObject name.
            builder.Append(string.IsNullOrEmpty(EventName) ? this.gameObject.name : EventName);

            if (UsePrefix)
            {
                var prefix = this.FindUpward<UIEventPrefix>();
                while (prefix != null)
                {
                    // Inserting the prefix at 0 and then a slash right after it adds "Prefix/" at
                    // the front. For example, "Ok" under a "Dialog" prefix under a "Main" prefix
                    // becomes "Dialog/Ok", then "Main/Dialog/Ok", outermost last in the loop but
                    // first in the string.
                    builder.Insert(0, prefix.Prefix);
                    builder.Insert(prefix.Prefix.Length, '/');

                    // Searches again from the prefix just found, so each further UIEventPrefix
                    // above it adds one more leading segment.
                    prefix = prefix.FindUpward<UIEventPrefix>();
                }
            }
            return builder.ToString();
        }


        //-------------------------------------------------------------------------
        void RegisterComponentEventHandler(bool bRemove = false)
        {
            // Only components on this same GameObject are hooked. Each kind found is handled on
            // its own, so one object can carry several.
            UISlider uiSlider = GetComponent<UISlider>();
            if (uiSlider != null)
            {
                if (bRemove)
                    EventDelegate.Remove(uiSlider.onChange, Slider_OnChange);
                else
                    EventDelegate.Add(uiSlider.onChange, Slider_OnChange);
            }

            UIToggle uiToggle = GetComponent<UIToggle>();
            if (uiToggle != null)
            {
                if (bRemove)
                    EventDelegate.Remove(uiToggle.onChange, Toggle_OnChange);
                else
                    EventDelegate.Add(uiToggle.onChange, Toggle_OnChange);
            }

            UIPopupList uiPopupList = GetComponent<UIPopupList>();
            if (uiPopupList != null)
            {
                if (bRemove)
                    EventDelegate.Remove(uiPopupList.onChange, PopupList_OnChange);
                else
                    EventDelegate.Add(uiPopupList.onChange, PopupList_OnChange);
            }

            UIInput uiInput = GetComponent<UIInput>();
            if (uiInput != null)
            {
                // An input raises two kinds of message, change and submit, so both lists are
                // hooked and unhooked together.
                if (bRemove)
                {
                    EventDelegate.Remove(uiInput.onChange, Input_OnChange);
                    EventDelegate.Remove(uiInput.onSubmit, Input_OnSubmit);
                }
                else
                {
                    // Added without the one-shot flag, so these handlers stay in the lists until
                    // OnDestroy removes them.
                    EventDelegate.Add(uiInput.onChange, Input_OnChange);
                    EventDelegate.Add(uiInput.onSubmit, Input_OnSubmit);
                }
            }
        }


        //-------------------------------------------------------------------------
        void Dispatch(UIMessageBase msg)
        {
            // Set the sender, dispatch, then clear it: the shared message carries this GameObject
            // only while the dispatcher runs handlers for messageFilter.
            msg.GameObject = gameObj;
            GameSystem.Dispatcher.Dispatch(msg, messageFilter);
            msg.GameObject = null;
        }
    }
}
