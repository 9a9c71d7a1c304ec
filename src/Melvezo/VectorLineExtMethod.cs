/*
 * Extension methods that set a VectorLine's layer, or its MeshRenderer's sorting layer, by name.
 */
using UnityEngine;
using Vectrosity;


namespace Melvezo
{
public static class VectorLineExtMethod
{
    //=======================================
    // Static methods:
    //=======================================
    #region [Static methods]

    public static void SetLayer(this VectorLine line, string layerName)
    {
        // NameToLayer returns -1 for an unknown name.
        line.layer = UnityEngine.LayerMask.NameToLayer(layerName);
    }

    public static void SetRenderLayer(this VectorLine line, string layerName)
    {
        MeshRenderer renderer = line.rectTransform.GetComponent<MeshRenderer>();
        renderer.sortingLayerName = layerName;        
    }

    #endregion
}
}
