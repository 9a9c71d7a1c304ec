// Stand-in for NGUI's UIRect, UIWidget, UIPanel and UIDrawCall (rectangles that hold alpha, colour, size, depth and anchors; nothing is drawn).
using System.Collections.Generic;
using UnityEngine;

public class UIRect : MonoBehaviour
{
	/// <summary>One edge anchor: the edge sits at target's edge interpolated by relative, plus absolute pixels.</summary>
	public class AnchorPoint
	{
		public Transform target;
		public float relative;
		public int absolute;

		public AnchorPoint() { }
		public AnchorPoint(float relative) { this.relative = relative; }

		public void Set(Transform target, float relative, float absolute)
		{
			this.target = target;
			this.relative = relative;
			this.absolute = Mathf.FloorToInt(absolute + 0.5f);
		}
	}

	public AnchorPoint leftAnchor = new AnchorPoint(0f);
	public AnchorPoint rightAnchor = new AnchorPoint(1f);
	public AnchorPoint bottomAnchor = new AnchorPoint(0f);
	public AnchorPoint topAnchor = new AnchorPoint(1f);

	float mRectAlpha = 1f;

	public virtual float alpha { get { return mRectAlpha; } set { mRectAlpha = value; } }

	public Transform cachedTransform { get { return transform; } }

	/// <summary>Anchors every edge to the object's rectangle (null clears the anchors).</summary>
	public void SetAnchor(GameObject go)
	{
		Transform t = go != null ? go.transform : null;
		leftAnchor.Set(t, 0f, 0f);
		rightAnchor.Set(t, 1f, 0f);
		bottomAnchor.Set(t, 0f, 0f);
		topAnchor.Set(t, 1f, 0f);
		ResetAndUpdateAnchors();
	}

	public void ResetAndUpdateAnchors() { UpdateAnchors(); }

	/// <summary>Moves the anchored edges to their targets now.</summary>
	public void UpdateAnchors() { OnAnchor(); }

	/// <summary>Edges (left, bottom, right, top) of a rect component on t, in t's parent space; false when t has none.</summary>
	internal static bool TryGetEdges(Transform t, out Vector4 edges)
	{
		edges = Vector4.zero;
		if (t == null) return false;
		Vector4 local;
		var widget = t.GetComponent<UIWidget>();
		var panel = widget == null ? t.GetComponent<UIPanel>() : null;
		if (widget != null) local = widget.drawingDimensions;
		else if (panel != null && panel.clipping != UIDrawCall.Clipping.None)
		{
			Vector4 r = panel.baseClipRegion;
			local = new Vector4(r.x - r.z * 0.5f, r.y - r.w * 0.5f, r.x + r.z * 0.5f, r.y + r.w * 0.5f);
		}
		else return false;
		Vector3 p = t.localPosition;
		Vector3 s = t.localScale;
		edges = new Vector4(p.x + local.x * s.x, p.y + local.y * s.y, p.x + local.z * s.x, p.y + local.w * s.y);
		return true;
	}

	protected virtual void OnAnchor() { }

	public void Update()
	{
		OnUpdate();
	}

	protected virtual void OnUpdate() { }

	protected virtual void OnEnable() { OnInit(); }

	protected virtual void OnDisable() { }

	protected virtual void OnInit() { }
}

public class UIWidget : UIRect
{
	public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

	protected Color mColor = Color.white;
	protected Pivot mPivot = Pivot.Center;
	protected int mWidth = 100;
	protected int mHeight = 100;
	protected int mDepth;
	protected bool mChanged = true;
	protected Material mMat;
	UIPanel mPanel;

	public Color color { get { return mColor; } set { mColor = value; mChanged = true; } }

	public override float alpha { get { return mColor.a; } set { mColor.a = value; mChanged = true; } }

	/// <summary>Own alpha times the alpha of the panel it sits in.</summary>
	public float finalAlpha { get { return panel != null ? mColor.a * panel.alpha : mColor.a; } }

	public virtual int minWidth { get { return 2; } }
	public virtual int minHeight { get { return 2; } }

	public int width { get { return mWidth; } set { mWidth = Mathf.Max(value, minWidth); mChanged = true; } }
	public int height { get { return mHeight; } set { mHeight = Mathf.Max(value, minHeight); mChanged = true; } }
	public int depth { get { return mDepth; } set { mDepth = value; mChanged = true; } }
	public Pivot pivot { get { return mPivot; } set { mPivot = value; mChanged = true; } }

	/// <summary>Where the pivot lies inside the rect: (0,0) bottom-left .. (1,1) top-right.</summary>
	public Vector2 pivotOffset
	{
		get
		{
			int p = (int)mPivot;
			return new Vector2((p % 3) * 0.5f, 1f - (p / 3) * 0.5f);
		}
	}

	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }

	/// <summary>The rect in local space as (left, bottom, right, top).</summary>
	public virtual Vector4 drawingDimensions
	{
		get
		{
			Vector2 po = pivotOffset;
			float x0 = -po.x * mWidth;
			float y0 = -po.y * mHeight;
			return new Vector4(x0, y0, x0 + mWidth, y0 + mHeight);
		}
	}

	public Bounds CalculateBounds()
	{
		Vector4 d = drawingDimensions;
		return new Bounds(new Vector3((d.x + d.z) * 0.5f, (d.y + d.w) * 0.5f, 0f), new Vector3(d.z - d.x, d.w - d.y, 0f));
	}

	public UIPanel panel
	{
		get { if (mPanel == null) mPanel = GetComponentInParent<UIPanel>(); return mPanel; }
		set { mPanel = value; }
	}

	public virtual Material material { get { return mMat; } set { mMat = value; mChanged = true; } }

	public virtual void MarkAsChanged() { mChanged = true; }

	public virtual void OnFill(List<Vector3> verts, List<Vector2> uvs, List<Color> cols) { }

	/// <summary>Edges anchored to a sibling or parent rect follow it; the widget's position and size are set from them.</summary>
	protected override void OnAnchor()
	{
		Transform parent = transform.parent;
		Vector4 d = drawingDimensions;
		Vector3 pos = transform.localPosition;
		float left = pos.x + d.x, bottom = pos.y + d.y, right = pos.x + d.z, top = pos.y + d.w;
		bool changed = false;
		changed |= ApplyEdge(leftAnchor, parent, true, ref left);
		changed |= ApplyEdge(rightAnchor, parent, true, ref right);
		changed |= ApplyEdge(bottomAnchor, parent, false, ref bottom);
		changed |= ApplyEdge(topAnchor, parent, false, ref top);
		if (!changed) return;
		mWidth = Mathf.Max(Mathf.RoundToInt(right - left), minWidth);
		mHeight = Mathf.Max(Mathf.RoundToInt(top - bottom), minHeight);
		Vector2 po = pivotOffset;
		transform.localPosition = new Vector3(left + po.x * mWidth, bottom + po.y * mHeight, pos.z);
		mChanged = true;
	}

	static bool ApplyEdge(AnchorPoint ap, Transform parent, bool horizontal, ref float edge)
	{
		if (ap == null || ap.target == null) return false;
		Vector4 e;
		if (ap.target == parent)
		{
			// The parent's rect in its own space is our local space.
			if (!TryGetEdges(parent, out e)) return false;
			Vector3 pp = parent.localPosition;
			Vector3 ps = parent.localScale;
			e = new Vector4((e.x - pp.x) / ps.x, (e.y - pp.y) / ps.y, (e.z - pp.x) / ps.x, (e.w - pp.y) / ps.y);
		}
		else if (ap.target.parent == parent)
		{
			if (!TryGetEdges(ap.target, out e)) return false;
		}
		else return false;
		float a = horizontal ? e.x : e.y;
		float b = horizontal ? e.z : e.w;
		edge = a + (b - a) * ap.relative + ap.absolute;
		return true;
	}
}

public class UIDrawCall : MonoBehaviour
{
	public enum Clipping { None = 0, TextureMask = 1, SoftClip = 3, ConstrainButDontClip = 4 }

	public Material baseMaterial;
	public Material dynamicMaterial;
}

public class UIPanel : UIRect
{
	float mAlpha = 1f;

	public int depth;
	public int sortingOrder;
	public UIDrawCall.Clipping clipping = UIDrawCall.Clipping.None;
	public Vector4 baseClipRegion = Vector4.zero;
	public Vector2 clipOffset = Vector2.zero;
	public Vector2 clipSoftness = new Vector2(4f, 4f);
	public readonly List<UIDrawCall> drawCalls = new List<UIDrawCall>();

	public override float alpha { get { return mAlpha; } set { mAlpha = Mathf.Clamp01(value); } }

	/// <summary>Size of the visible area: the clip region when clipped, otherwise the screen.</summary>
	public Vector2 GetViewSize()
	{
		if (clipping != UIDrawCall.Clipping.None) return new Vector2(baseClipRegion.z, baseClipRegion.w);
		return new Vector2(Screen.width, Screen.height);
	}

	/// <summary>The draw call that batches the widget's material, or null when none does (nothing is batched here).</summary>
	public UIDrawCall FindDrawCall(UIWidget w)
	{
		Material mat = w != null ? w.material : null;
		for (int i = 0; i < drawCalls.Count; ++i)
			if (drawCalls[i] != null && drawCalls[i].baseMaterial == mat) return drawCalls[i];
		return null;
	}
}
