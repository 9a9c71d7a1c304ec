/*
 * Sets materials, sorting order and sorting layer on a transform's Renderer, either on one
 * transform or depth-first over it and all of its descendants.
 */
using UnityEngine;

namespace Melvezo
{
    public static class RendererEx
    {
        public static void SetMaterial(Transform tr, Material mat)
        {
            Renderer rend = tr.GetComponent<Renderer>();

            if (rend != null)
            {
                rend.material = mat;
            }
            else
            {
                // Unlike the recursive and Z-based setters, which skip quietly, a missing Renderer
                // here is logged as an error.
                Debug.LogError("RendererEx.SetMaterial(): No Renderer Component: " + tr.GetFullName());
            }
        }

        public static void SetSharedMaterial(Transform tr, Material mat)
        {
            Renderer rend = tr.GetComponent<Renderer>();

            if (rend != null)
            {
                rend.sharedMaterial = mat;
            }
            else
            {
                Debug.LogError("RendererEx.SetSharedMaterial(): No Renderer Component: " + tr.GetFullName());
            }
        }

        public static void SetSharedMaterialRecursive(Transform tr, Material mat)
        {
            Renderer rend = tr.GetComponent<Renderer>();

            if (rend != null)
            {
                rend.sharedMaterial = mat;
            }

            // Children are visited even when this transform has no Renderer, so a renderer-less
            // group root still passes the material down.
            for (int i = 0; i < tr.childCount; ++i)
            {
                Transform child = tr.GetChild(i);
                SetSharedMaterialRecursive(child, mat);
            }
        }

        public static void SetOrderRecursive(Transform tr, int order)
        {
            Renderer rend = tr.GetComponent<Renderer>();
            if (rend != null)
            {
                rend.sortingOrder = order;
            }

            for (int i = 0; i < tr.childCount; ++i)
            {
                Transform child = tr.GetChild(i);
                SetOrderRecursive(child, order);
            }
        }

        public static void SetLayerRecursive(Transform tr, string layerName)
        {
            Renderer rend = tr.GetComponent<Renderer>();
            if (rend != null)
            {
                // This sets the renderer's sorting layer, not the GameObject's layer.
                rend.sortingLayerName = layerName;
            }

            for (int i = 0; i < tr.childCount; ++i)
            {
                Transform child = tr.GetChild(i);
                SetLayerRecursive(child, layerName);
            }
        }

        public static void SetOrderFromZ(Transform tr, float multiplier)
        {
            Renderer rend = tr.GetComponent<Renderer>();
            if (rend == null)
            {
                return;
            }

            // The cast truncates toward zero: with multiplier 10, z=2.7 gives 27 and z=-0.35 gives
            // -3.
            rend.sortingOrder = (int)(tr.position.z * multiplier);
        }

        public static void SetOrderFromZRecursive(Transform tr, float multiplier)
        {
            Renderer rend = tr.GetComponent<Renderer>();
            if (rend != null)
            {
                rend.sortingOrder = (int)(tr.position.z * multiplier);
            }

            for (int i = 0; i < tr.childCount; ++i)
            {
                Transform child = tr.GetChild(i);
                SetOrderFromZRecursive(child, multiplier);
            }
        }
    }
}
