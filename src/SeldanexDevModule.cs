/*
 * Keeps named debug gizmos in a static dictionary and draws all of them each time the helper
 * component raises its draw-gizmos callback. The static Draw helpers reuse the gizmo stored under
 * a name, or create one, and then update its fields. Calling the same name every frame therefore
 * moves one shape and does not stack new ones. The helpers are conditional on BUILDHOST_SELDANEX
 * and do nothing until OnRegistered has created the dictionary.
 */
using Melvezo;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;
using System.Diagnostics;
using Dest.Math;
using System.Collections.Generic;

public class SeldanexDevModule : Module
{
    /// <summary>
    /// The dictionary is shared by every helper call and is keyed by the caller's chosen name. It
    /// stays null until the module is registered.
    /// </summary>
    public static Dictionary<string, GizmoBase> Gizmos;

    public SeldanexDevModule()
    {
    }

    public override void OnRegistered()
    {
        UnityEngine.Debug.Log("SeldanexDevModule Registered.");

        Transform tr = TransformEx.Create("SeldanexDev");
        var comp = tr.GetOrAddComponent<SeldanexDevComponent>();
        // The callback is subscribed before the dictionary exists, which is why OnDrawGizmos
        // checks for null.
        comp.OnDrawGizmosAction += OnDrawGizmos;

        Gizmos = new Dictionary<string, GizmoBase>();
    }

    /// <summary>
    /// Calls to these helpers are compiled away unless BUILDHOST_SELDANEX is defined.
    /// </summary>
    [Conditional("BUILDHOST_SELDANEX")]
    public static void DrawGuideLine(string name, bool horizontal, float pos, Color color)
    {
        var gizmo = GetGizmo<GuideLine>(name);
        if (gizmo == null)
            return;

        gizmo.Horizontal = horizontal;
        gizmo.Pos = pos;
        gizmo.Color = color;
    }

    [Conditional("BUILDHOST_SELDANEX")]
    public static void DrawRect(string name, float left, float right, float top, float bottom, Color color)
    {
        var gizmo = GetGizmo<Rect>(name);
        if (gizmo == null)
            return;

        gizmo.Left = left;
        gizmo.Right = right;
        gizmo.Top = top;
        gizmo.Bottom = bottom;
        gizmo.Color = color;
    }

    [Conditional("BUILDHOST_SELDANEX")]
    public static void DrawRect(string name, Vector2 center, Vector2 size, Color color)
    {
    }

    [Conditional("BUILDHOST_SELDANEX")]
    public static void DrawRect(string name, RectF rect, Color color)
    {
    }

    [Conditional("BUILDHOST_SELDANEX")]
    public static void DrawSphere(string name, Vector2 center, float radius, Color color, bool wire = false)
    {
        var gizmo = GetGizmo<Sphere>(name);
        if (gizmo == null)
            return;

        // The 2D center is lifted to 3D at z = -1, the same depth used for the other gizmos.
        gizmo.Center = center.ToVector3XY().OverrideZ(-1f);
        gizmo.Radius = radius;
        gizmo.Wire = wire;
        gizmo.Color = color;
    }

    [Conditional("BUILDHOST_SELDANEX")]
    public static void RemoveGizmo(string name)
    {
        // Removing a name stops that gizmo from being drawn. Removing a name that is not present
        // leaves the dictionary unchanged.
        Gizmos.Remove(name);
    }

    static T GetGizmo<T>(string name) where T : GizmoBase, new()
    {
        if (Gizmos == null)
            return null;

        T gizmo;
        // A name that already holds a gizmo of another type is replaced by a new T. For example,
        // calling DrawRect("a") after DrawSphere("a") turns "a" into a rectangle.
        if (Gizmos.ContainsKey(name) && (Gizmos[name] is T))
        {
            gizmo = (T)Gizmos[name];
        }
        else
        {
            gizmo = new T();
            Gizmos[name] = gizmo;
        }

        return gizmo;
    }

    void OnDrawGizmos()
    {
        if (Gizmos == null)
            return;

        // Gizmos are drawn in the dictionary's enumeration order.
        foreach (var gizmo in Gizmos.Values)
        {
            gizmo.Draw();
        }
    }

    #region GIZMOS
    public abstract class GizmoBase
    {
        public Color Color;

        protected GizmoBase()
        {
        }

        public virtual void Draw()
        {
            // This sets the shared gizmo color, so subclasses call it first and their shapes come
            // out in their own Color.
            UnityEngine.Gizmos.color = Color;
        }
    }

    public class GuideLine : GizmoBase
    {
        public bool Horizontal;
        public float Pos;

        public GuideLine()
        {
        }

        public override void Draw()
        {
            base.Draw();

            // The line spans -10000 to 10000 along one axis and sits at Pos on the other. For
            // example, Horizontal with Pos 3 draws from (-10000, 3, -1) to (10000, 3, -1).
            Vector3 start = new Vector3(Horizontal ? -10000 : Pos, Horizontal ? Pos : -10000, -1f);
            Vector3 end = new Vector3(Horizontal ? 10000 : Pos, Horizontal ? Pos : 10000, -1f);

            UnityEngine.Gizmos.DrawLine(start, end);
        }
    }

    public class Rect : GizmoBase
    {
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;

        public Rect()
        {
        }

        public override void Draw()
        {
            base.Draw();

            // Four edges outline the rectangle at z = -1: the top edge, the bottom edge, the left
            // edge and the right edge.
            UnityEngine.Gizmos.DrawLine(new Vector3(Left, Top, -1f), new Vector3(Right, Top, -1f));
            UnityEngine.Gizmos.DrawLine(new Vector3(Left, Bottom, -1f), new Vector3(Right, Bottom, -1f));
            UnityEngine.Gizmos.DrawLine(new Vector3(Left, Top, -1f), new Vector3(Left, Bottom, -1f));
            UnityEngine.Gizmos.DrawLine(new Vector3(Right, Top, -1f), new Vector3(Right, Bottom, -1f));
        }
    }

    public class Sphere : GizmoBase
    {
        public Vector3 Center;
        public float Radius;
        public bool Wire;

        public Sphere()
        {
        }

        public override void Draw()
        {
            base.Draw();

            // Wire draws only the outline of the sphere, and otherwise the sphere is drawn solid.
            if (Wire)
            {
                UnityEngine.Gizmos.DrawWireSphere(Center, Radius);
            }
            else
            {
                UnityEngine.Gizmos.DrawSphere(Center, Radius);
            }
        }
    }
    #endregion
}
