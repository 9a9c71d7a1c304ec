/*
 * Stretches chosen edges of an NGUI UIRect onto its current parent. It re-anchors whenever the
 * component is enabled or the transform moves under a new parent. Each selected edge is anchored
 * to the parent at a relative position with zero offset. The rect's anchors are then reset and
 * recomputed so the new targets take effect.
 */
using UnityEngine;

namespace Melvezo
{
    [RequireComponent(typeof(UIRect))]
    public class UIDynamicFitAnchor : MonoBehaviour
    {
        public bool AnchorFitLeft;
        public bool AnchorFitRight;
        public bool AnchorFitTop;
        public bool AnchorFitBottom;

        UIRect uiRect;


        //----------------------------------------------------------
        private void Awake()
        {
            uiRect = GetComponent<UIRect>();

            if (uiRect == null)
            {
                // With no UIRect the component turns itself off, so OnEnable never reaches
                // UpdateAnchors with a null uiRect.
                enabled = false;
            }
        }
        //--------------------------------------------------------------------------------------
        private void OnEnable()
        {
            UpdateAnchors();
        }
        //--------------------------------------------------------------------------------------
        public void OnTransformParentChanged()
        {
            // Unity calls this after reparenting, so the anchors follow the new parent instead of
            // the old one.
            UpdateAnchors();
        }

        //--------------------------------------------------------------------------------------
        private void UpdateAnchors()
        {
            var parent = this.transform.parent;

            //----------------------------------------------------------
            if (AnchorFitLeft == true)
            {
                // Relative 0 is the parent's left or bottom edge, and 1 its right or top edge. The
                // offset 0 places this edge exactly on the parent's edge, so all four flags
                // together make the rect fill its parent.
                uiRect.leftAnchor.Set(parent, 0f, 0f);
            }
            if (AnchorFitRight == true)
            {
                uiRect.rightAnchor.Set(parent, 1f, 0f);
            }
            if (AnchorFitBottom == true)
            {
                uiRect.bottomAnchor.Set(parent, 0f, 0f);
            }
            if (AnchorFitTop == true)
            {
                uiRect.topAnchor.Set(parent, 1f, 0f);
            }
            //----------------------------------------------------------
            uiRect.ResetAndUpdateAnchors();
        }
    }
}
