/*
 * Marks a GameObject as a named UI layer. It reports each enable and disable to the OnEnabled
 * delegate and removes itself from UIELayerManager when it is destroyed.
 */
using UnityEngine;


namespace Melvezo
{
    [AddComponentMenu("Melvezo/NGUI/UIELayer")]
    public class UIELayer : MonoBehaviour
    {
        //--------------------------------------------------------------------------------------
        public delegate void EnableDelegate(UIELayer layer, bool bEnabled);
        /// <summary>
        /// A delegate field, so assigning it with = replaces earlier listeners. It is checked for
        /// null before each call.
        /// </summary>
        public EnableDelegate OnEnabled;


        //--------------------------------------------------------------------------------------
        public string LayerName;
        public int LayerZ;
        public bool Suppress = true;
        /// <summary>
        /// Public settings for UIELayerManager; this class itself never reads Suppress or Range.
        /// </summary>
        public int Range = 2;
        
        public int Debug_LayerOrder;
        public float Debug_LayerMin;
        public float Debug_LayerMax;


        //--------------------------------------------------------------------------------------
        void OnEnable()
        {
            if (OnEnabled != null)
            {
                OnEnabled(this, true);
            }
        }

        //--------------------------------------------------------------------------------------
        void OnDisable()
        {
            if (OnEnabled != null)
            {
                OnEnabled(this, false);
            }
        }

        //--------------------------------------------------------------------------------------
        void OnDestroy()
        {
            // Disabling only notifies OnEnabled. Removal from UIELayerManager happens here, on
            // destruction.
            UIELayerManager.RemoveLayer(this);
        }
    }
}
