/*
 * Gives NGUI widgets exclusive-activation helpers. They hide sibling widgets under the same
 * parent, either all of them or only those at this widget's depth, and then set this widget's own
 * active state.
 */
using UnityEngine;


namespace Melvezo
{
    //-------------------------------------------------------------------------------------
    public static class UIWidgetExtMethod
    {
        public static void ActivateExclusively(this UIWidget widget, bool value)
        {
            Transform parent = widget.transform.parent;
            // The parent must exist. Only its direct children are visited, and each is counted
            // only if it has a UIWidget on its own GameObject.
            for (int pi = 0, pcnt = parent.childCount; pi < pcnt; ++pi)
            {
                Transform childTrans = parent.GetChild(pi);
                UIWidget childObj = childTrans.GetComponent<UIWidget>();
                if (childObj == null)
                {
                    continue;
                }

                // Siblings are switched off whatever value is passed, so passing false hides this
                // widget along with every sibling widget.
                if (childObj != widget)
                {
                    childObj.SetActive(false);
                }
            }

            widget.SetActive(value);
        }

        public static void ActivateDepthExclusively(this UIWidget widget, bool value)
        {
            Transform parent = widget.transform.parent;
            for (int pi = 0, pcnt = parent.childCount; pi < pcnt; ++pi)
            {
                Transform childTrans = parent.GetChild(pi);
                UIWidget childObj = childTrans.GetComponent<UIWidget>();
                if (childObj == null)
                {
                    continue;
                }

                // The depth check limits hiding to widgets at exactly this depth. Siblings at
                // other depths keep their current active state.
                if (childObj != widget && childObj.depth == widget.depth)
                {
                    childObj.SetActive(false);
                }
            }

            widget.SetActive(value);
        }
    }
}
