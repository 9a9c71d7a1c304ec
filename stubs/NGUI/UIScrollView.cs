// Stand-in for NGUI's UIScrollView and UIGrid (a scroll view that tracks press/drag and moves its content; a grid that lines up its active children).
using UnityEngine;

public class UIScrollView : MonoBehaviour
{
	public enum Movement { Horizontal, Vertical, Unrestricted, Custom }

	public Movement movement = Movement.Horizontal;

	bool mPressed;
	bool mDragging;

	/// <summary>True between a drag that follows a press and the release.</summary>
	public bool isDragging { get { return mPressed && mDragging; } }

	public void Press(bool pressed)
	{
		mPressed = pressed;
		mDragging = false;
	}

	public void Drag()
	{
		if (mPressed) mDragging = true;
	}

	/// <summary>Mouse wheel: moves the content along the scroll axis by delta (in steps of 100 pixels).</summary>
	public void Scroll(float delta)
	{
		MoveRelative(new Vector3(delta * 100f, delta * 100f, 0f));
	}

	public void OnPan(Vector2 delta)
	{
		MoveRelative(new Vector3(delta.x, delta.y, 0f));
	}

	/// <summary>No spring animation is ever running here, so there is none to stop.</summary>
	public void DisableSpring() { }

	/// <summary>Moves the content and shifts the panel's clip offset the other way, so the view keeps its place.</summary>
	void MoveRelative(Vector3 delta)
	{
		if (movement == Movement.Horizontal) delta.y = 0f;
		else if (movement == Movement.Vertical) delta.x = 0f;
		transform.localPosition = transform.localPosition + delta;
		UIPanel panel = GetComponent<UIPanel>();
		if (panel != null) panel.clipOffset = new Vector2(panel.clipOffset.x - delta.x, panel.clipOffset.y - delta.y);
	}
}

public class UIGrid : MonoBehaviour
{
	// Cell size and direction of the grid (a row of 200-pixel cells).
	const float CellWidth = 200f;

	void OnEnable() { Reposition(); }

	/// <summary>Places the active children one cell apart in a row, in sibling order; inactive children leave no gap.</summary>
	public void Reposition()
	{
		Transform t = transform;
		int index = 0;
		for (int i = 0; i < t.childCount; ++i)
		{
			Transform child = t.GetChild(i);
			if (!child.gameObject.activeSelf) continue;
			Vector3 pos = child.localPosition;
			child.localPosition = new Vector3(index * CellWidth, 0f, pos.z);
			++index;
		}
	}
}
