/*
 * Extension helpers for NGUI panels. Two of them switch a panel on or off among the panels under
 * the same parent. A third maps a base material to the dynamic copy that one of the panel's draw
 * calls renders with.
 */
using UnityEngine;

namespace Melvezo
{
    //=============================================================================================================================
    public static class UIPanelExtMethod
    {
        public static void ActivateExclusively(this UIPanel panel, bool value)
        {
            // The panel must have a parent transform. Only the parent's direct children that carry
            // a UIPanel on their own object are considered.
            var parent = panel.transform.parent;
            for (var pi = 0; pi < parent.childCount; ++pi)
            {
                var childTrans = parent.GetChild(pi);
                var childPanel = childTrans.GetComponent<UIPanel>();
                if (childPanel == null)
                    continue;

                // Every other sibling panel is turned off whatever value is passed, so
                // ActivateExclusively(false) leaves this panel and all its sibling panels
                // inactive.
                if (childPanel != panel)
                    childPanel.SetActive(false);
            }
            panel.SetActive(value);
        }
        public static void ActivateDepthExclusively(this UIPanel panel, bool value)
        {
            var parent = panel.transform.parent;
            for (var pi = 0; pi < parent.childCount; ++pi)
            {
                var childTrans = parent.GetChild(pi);
                var childPanel = childTrans.GetComponent<UIPanel>();
                if (childPanel == null)
                    continue;

                // Only siblings at the same depth are hidden. With sibling depths 1, 2 and 2,
                // activating one depth-2 panel hides the other depth-2 panel and leaves the
                // depth-1 panel as it was.
                if (childPanel != panel && childPanel.depth == panel.depth)
                    childPanel.SetActive(false);
            }
            panel.SetActive(value);
        }
        //----------------------------------------------------------
        public static Material FindDynamicMaterial(this UIPanel panel, Material mat)
        {
            // Linear scan that returns the dynamic material of the first draw call whose base
            // material is mat, or null when no draw call uses it.
            for (int i = 0; i < panel.drawCalls.Count; ++i)
            {
                var drawcall = panel.drawCalls[i];
                if (drawcall.baseMaterial == mat)
                    return drawcall.dynamicMaterial;
            }
            return null;
        }
    }
}
