using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// Base of the stage cameras. Subclasses are listed as CameraController, and only one of them
    /// is active at a time; Activate switches to the one of the given type.
    /// </summary>
    public abstract class CameraController : ResettableEntity
    {
        private bool active;

        public virtual bool Active
        {
            get { return active; }
            set { active = value; }
        }

        /// <summary>
        /// The active controller, or null when none is active.
        /// </summary>
        public static CameraController GetCurrentController()
        {
            List<CameraController> list = EntitySystem.GetList<CameraController>();
            if (list == null)
                return null;

            for (int i = 0; i < list.Count; ++i)
            {
                if (list[i].Active)
                    return list[i];
            }
            return null;
        }

        public static void Activate<T>() where T : CameraController
        {
            Activate(typeof(T));
        }

        /// <summary>
        /// The others are deactivated before the controller of the given type is activated.
        /// </summary>
        public static void Activate(Type type)
        {
            List<CameraController> list = EntitySystem.GetList<CameraController>();
            if (list == null)
                return;

            CameraController target = null;
            for (int i = 0; i < list.Count; ++i)
            {
                if (list[i].GetType() == type)
                    target = list[i];
                else
                    list[i].Active = false;
            }

            if (target == null)
            {
                Debug.LogWarning("CameraController.Activate(): No such controller: " + type.Name);
                return;
            }
            target.Active = true;
        }
    }
}
