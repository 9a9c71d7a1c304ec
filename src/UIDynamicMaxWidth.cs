/*
 * Each time it is enabled, including in edit mode, sets TargetLabel's overflow width to SizeFrom's
 * width plus SizeOffset, and skips this when either reference is missing.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(UILabel))]
public class UIDynamicMaxWidth : MonoBehaviour
{
    public UILabel TargetLabel;
    public UIWidget SizeFrom;
    public int SizeOffset;

    [Melvezo.UnityHandler]
    private void OnEnable()
    {
        UpdateMaxWidth();
    }

    private void UpdateMaxWidth()
    {
        if(!TargetLabel || !SizeFrom)
            return;

        TargetLabel.overflowWidth = SizeFrom.width + SizeOffset;
    }
}
