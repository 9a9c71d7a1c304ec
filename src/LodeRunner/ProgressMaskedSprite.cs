using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// A tile sprite drawn through a mask material that shows only part of it: the melting and
    /// mending brick of a hole. SetProgress(0..1) moves the mask.
    /// </summary>
    public class ProgressMaskedSprite : tk2dBaseSprite
    {
        private const string PROGRESS_PROPERTY = "_Progress";

        private Material material;

        public float Progress { get; private set; }

        /// <summary>
        /// The material is owned by this sprite (the caller passes a copy); the progress is set on
        /// it.
        /// </summary>
        public void SetMaterial(Material mat)
        {
            material = mat;
            var r = GetComponent<Renderer>();
            if (r != null)
                r.material = mat;
            ApplyProgress();
        }

        /// <summary>
        /// Sorting order from the world depth, e.g. z -1.5 with a factor of -10 gives 15.
        /// </summary>
        public void SetOrderFromZ(float depthToOrder)
        {
            SortingOrder = Mathf.RoundToInt(transform.position.z * depthToOrder);
        }

        public void SetProgress(float progress)
        {
            Progress = Mathf.Clamp01(progress);
            ApplyProgress();
        }

        void ApplyProgress()
        {
            if (material != null)
                material.SetFloat(PROGRESS_PROPERTY, Progress);
        }
    }
}
