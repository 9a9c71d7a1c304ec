/*
 * Switches between sibling tab objects under one parent: activating a tab turns it on and turns
 * off every sibling that carries a UIETab, while siblings without the component are left alone.
 */
using UnityEngine;

namespace Melvezo
{
    [AddComponentMenu("Melvezo/NGUI/UIETab")]
    public class UIETab : MonoBehaviour
    {
        public string TabName;

        /// <summary>
        /// Only direct children of parent are searched, and the first one whose TabName matches is
        /// activated. If none matches, an error is logged and nothing changes.
        /// </summary>
        public static void Activate(GameObject parent, string tabName)
        {
            var trans = parent.transform;
            for (int i = 0; i < trans.childCount; i++)
            {
                var child = trans.GetChild(i);
                var tab = child.GetComponent<UIETab>();
                if (tab == null)
                    continue;

                if (tab.TabName == tabName)
                {
                    tab.Activate();
                    return;
                }
            }

            Debug.LogError("UIETab.Activate(): No Such Tab: " + tabName);
        }

        public void Activate()
        {
            // The chosen tab is activated before its siblings are hidden. The object needs a
            // parent transform, because its siblings are reached through it.
            gameObject.SetActive(true);

            var trans = transform.parent;
            for (int i = 0; i < trans.childCount; i++)
            {
                var child = trans.GetChild(i);
                var tab = child.GetComponent<UIETab>();
                if (tab == null)
                    continue;
                if (tab == this)
                    continue;

                tab.gameObject.SetActive(false);
            }
        }
    }
}
