/*
 * Keeps one scene-wide manager that gathers every UIELayer beneath it, orders them by their LayerZ
 * value and stacks them along the local z axis so that each layer gets its own depth band with no
 * overlap. The first instance to initialize becomes the static Singleton. The static helpers for
 * showing, hiding, toggling, suppression checks and lookup by LayerName all work through its
 * Layers list, so they need that Singleton to be set. A visibility change goes through
 * GameSystem.Dispatch: a Showing message is sent before the GameObject is switched and a Showed
 * message after it, both keyed by the layer name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Awake and Update also run in the editor, so ticking the RepositionNow flag in the inspector
    /// restacks the layers without entering play mode.
    /// </summary>
    [ExecuteInEditMode]
    [AddComponentMenu("Melvezo/NGUI/UIELayerManager")]
    public class UIELayerManager : MonoBehaviour, IFirstAwake
    {
        //============================================================================================================//
        // EVENT                                                                                                      //
        //============================================================================================================//

        public class Showing : MessageBase
        {
            /// <summary>
            /// The visibility the layer is about to take; this message is dispatched while the old
            /// state is still in effect.
            /// </summary>
            public bool Active;
        }

        /// <summary>
        /// Dispatched right after SetActive, so receivers already see the new activeSelf state.
        /// </summary>
        public class Showed : MessageBase
        {
            public bool Active;
        }

        //============================================================================================================//
        // STATIC FIELD/PROPERTY                                                                                      //
        //============================================================================================================//

        public static UIELayerManager Singleton;

        //============================================================================================================//
        // SERIALIZE FIELD/PROPERTY                                                                                   //
        //============================================================================================================//

        public bool RepositionNow = false;

        //============================================================================================================//
        // FIELD/PROPERTY                                                                                             //
        //============================================================================================================//

        public List<UIELayer> Layers = new List<UIELayer>();

        //============================================================================================================//
        // UNITY METHOD                                                                                               //
        //============================================================================================================//

        #region IFirstAwake
        int IFirstAwake.FirstAwakePriority { get { return 3000; } }
        /// <summary>
        /// Same path as Awake. Initialze only claims the Singleton when none is set, so if both
        /// paths run on one instance the second call does nothing.
        /// </summary>
        void IFirstAwake.FirstAwake() { if (!enabled) return; Initialze(); }
        #endregion

        void Awake()
        {
            if (!enabled) return;
            Initialze();
        }

        /// <summary>
        /// Restacks a second time at Start, which picks up the UIELayer children present at that
        /// point.
        /// </summary>
        void Start()
        {
            Reposition();
        }

        void Update()
        {
            if (RepositionNow)
            {
                // The flag is cleared first, so one tick in the inspector causes exactly one
                // Reposition.
                RepositionNow = false;
                Reposition();
            }
        }

        void OnDestroy()
        {
            // In the editor the static Singleton is left in place when this object is destroyed.
            // Elsewhere only the owning instance clears it, so destroying a duplicate does not
            // drop the real manager.
            if (Application.isEditor)
                return;

            if (Singleton == this)
                Singleton = null;
        }

        //============================================================================================================//
        // STATIC METHOD                                                                                              //
        //============================================================================================================//

        #region Show/Hide, Visibility

        public static bool GetVisible(string layerName)
        {
            // Reads activeSelf, so a layer whose own object is active still counts as visible even
            // when a parent is inactive. An unknown name logs an error and reads as hidden.
            var layer = Find(layerName);
            if (layer != null)
                return layer.gameObject.activeSelf;

            Debug.LogError("UIELayerManager.GetVisible(): Can't find layer(" + layerName + ")");
            return false;
        }

        public static void SetVisible(string layerName, bool active)
        {
            var layer = Find(layerName);
            if (layer == null) { Debug.LogError("UIELayerManager.SetVisible(): Can't find layer(" + layerName + ")"); return; }
            // Asking for the state the layer already has returns here, so no Showing/Showed pair
            // is sent.
            if (layer.gameObject.activeSelf == active) return;

            GameSystem.Dispatch(new Showing() { Active = active }, layerName);
            layer.gameObject.SetActive(active);
            GameSystem.Dispatch(new Showed() { Active = active }, layerName);
        }

        /// <summary>
        /// Covers every registered layer and skips those already in the requested state. Passing
        /// noMessage as true switches the objects without sending any messages.
        /// </summary>
        public static void SetAllVisible(bool active, bool noMessage = false)
        {
            for (int i = 0; i < Singleton.Layers.Count; i++)
            {
                var layer = Singleton.Layers[i];
                if (layer.gameObject.activeSelf == active) continue;

                if (!noMessage)
                    GameSystem.Dispatch(new Showing() { Active = active }, layer.LayerName);
                layer.gameObject.SetActive(active);
                if (!noMessage)
                    GameSystem.Dispatch(new Showed() { Active = active }, layer.LayerName);
            }
        }

        /// <summary>
        /// An unknown name reads as hidden, so SetVisible is then asked to show it and logs its own
        /// not-found error as well.
        /// </summary>
        public static void ToggleVisible(string name)
        {
            bool active = GetVisible(name);
            SetVisible(name, !active);
        }

        #endregion

        /// <summary>
        /// A layer counts as suppressed when any layer earlier in Layers (lower LayerZ once
        /// Reposition has sorted the list) is active and has Suppress set. An unknown name logs an
        /// error and is treated as suppressed.
        /// </summary>
        public static bool IsSuppressed(string layerName)
        {
            int layerIndex = Singleton.Layers.FindIndex(l => l.LayerName == layerName);
            if (layerIndex == -1) { Debug.LogError("UIELayerManager.IsSuppressed(): Can't find layer(" + layerName + ")"); return true; }

            // layerIndex 보다 앞의 Layer가 진짜로 활성화 되어 있는지 체크
            for (int i = layerIndex - 1; i >= 0; i--)
            {
                var layer = Singleton.Layers[i];
                // An inactive layer never suppresses, even when its Suppress flag is set.
                if (!layer.gameObject.activeSelf) continue;
                if (layer.Suppress) return true;
            }
            return false;
        }

        public static GameObject FindGameObject(string layerName)
        {
            var layer = Singleton.Layers.Find(l => l.LayerName == layerName);
            if (layer != null)
                return layer.gameObject;

            Debug.LogError("UIELayerManager.FindLayerVisible(): Can't find layer(" + layerName + ")");
            return null;
        }

        /// <summary>
        /// Does nothing before a Singleton exists. Reposition rebuilds Layers from the current
        /// children, so afterwards the list reflects the hierarchy, not only this removal.
        /// </summary>
        public static void RemoveLayer(UIELayer layer)
        {
            if (Singleton == null)
                return;

            if (Singleton.Layers.Remove(layer))
                Reposition();
        }

        public static void Reposition()
        {
            if (Singleton == null)
            {
                Debug.LogError("UIELayerManager.Reposition(): Not Initialized");
                return;
            }

            var layers = Singleton.Layers;
            // The list is rebuilt from scratch on each call. Passing true includes inactive
            // layers, so hidden layers keep their depth band.
            layers.Clear();
            layers.AddRange(Singleton.gameObject.GetComponentsInChildren<UIELayer>(true));
            // Sorts by ascending LayerZ. This order is both the stacking order and the order
            // IsSuppressed walks.
            layers.Sort((l1, l2) => l1.LayerZ - l2.LayerZ);
            if (layers.IsEmpty())
                return;

            int layerZ = 0;
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                var trans = layer.transform;

                // Each layer is centred at the running total plus one plus its Range and reaches
                // Range on each side. The total then grows by twice the Range plus two, which
                // leaves one unused unit between bands. Example: Ranges of 10 and then 5 put the
                // first centre at z 11 (band 1 to 21, total 22) and the second centre at z 28
                // (band 23 to 33, total 34).
                int newZ = layerZ + 1 + layer.Range;

                // 다음 뎁스의 계산을 위하여 미리 두께를 계산함
                layerZ += layer.Range * 2 + 1 + 1;

                // Only z is replaced; the layer keeps its x and y.
                trans.localPosition = trans.localPosition.OverrideZ(newZ);

                // These fields only record the computed order and band for inspection; nothing in
                // this class reads them.
                layer.Debug_LayerOrder = i;
                layer.Debug_LayerMin = newZ - layer.Range;
                layer.Debug_LayerMax = newZ + layer.Range;
            }
        }

        /// <summary>
        /// Activates the layer directly, without Showing/Showed messages. A missing Singleton or an
        /// unknown name is ignored without logging.
        /// </summary>
        public static void Debug_MakeLayerVisible(string layerName)
        {
            if (Singleton == null)
                return;

            var layer = Singleton.Layers.Find(l => l.LayerName == layerName);
            if (layer == null)
                return;

            layer.gameObject.SetActive(true);
        }

        //============================================================================================================//
        // CUSTOM METHOD                                                                                              //
        //============================================================================================================//

        private void Initialze()
        {
            // The first instance to get here takes the role and performs the initial stacking. Any
            // other instance only logs a warning and manages no layers.
            if (Singleton == null)
            {
                Singleton = this;
                Reposition();
            }
            else if (Singleton != this)
            {
                Debug.LogWarning("UIELayerManager: There must be one Singleton");
            }
        }

        /// <summary>
        /// Linear search by LayerName that returns the first match or null. It reads Singleton
        /// without a null check, so the manager must already be initialized.
        /// </summary>
        private static UIELayer Find(string layerName)
        {
            for (int i = 0; i < Singleton.Layers.Count; i++)
            {
                var layer = Singleton.Layers[i];
                if (layer.LayerName == layerName)
                    return layer;
            }
            return null;
        }
    }
}
