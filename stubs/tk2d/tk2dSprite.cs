// Stand-in for 2D Toolkit's sprites (tk2dBaseSprite, tk2dSprite, tk2dSpriteDefinition): hold collection, sprite id, colour, scale and flips; draw nothing.
using System;
using UnityEngine;

public class tk2dSpriteDefinition
{
	public string name;
	public Material material;
	public Vector3[] positions = new Vector3[0];
	public Vector2[] uvs = new Vector2[0];
}

public class tk2dBaseSprite : MonoBehaviour
{
	[SerializeField] tk2dSpriteCollectionData collection;
	[SerializeField] int _spriteId;
	[SerializeField] Color _color = Color.white;
	[SerializeField] Vector3 _scale = Vector3.one;
	[SerializeField] int _sortingOrder;

	/// <summary>Raised after the sprite or its collection changed.</summary>
	public event Action<tk2dBaseSprite> SpriteChanged;

	public tk2dSpriteCollectionData Collection { get { return collection; } }

	public int spriteId
	{
		get { return _spriteId; }
		set { SetSprite(value); }
	}

	/// <summary>The definition of the current sprite; null when the collection does not hold it.</summary>
	public tk2dSpriteDefinition CurrentSprite
	{
		get
		{
			if (collection == null)
				return null;
			var defs = collection.spriteDefinitions;
			return _spriteId >= 0 && _spriteId < defs.Length ? defs[_spriteId] : null;
		}
	}

	public Color color
	{
		get { return _color; }
		set { if (_color != value) { _color = value; UpdateColors(); } }
	}

	public Vector3 scale
	{
		get { return _scale; }
		set { if (_scale != value) { _scale = value; UpdateVertices(); } }
	}

	/// <summary>Flips are the sign of the scale, as in the toolkit.</summary>
	public bool FlipX
	{
		get { return _scale.x < 0; }
		set { var s = _scale; s.x = value ? -Mathf.Abs(s.x) : Mathf.Abs(s.x); scale = s; }
	}

	public bool FlipY
	{
		get { return _scale.y < 0; }
		set { var s = _scale; s.y = value ? -Mathf.Abs(s.y) : Mathf.Abs(s.y); scale = s; }
	}

	/// <summary>Sorting order of the sprite's renderer (kept here too when it has none).</summary>
	public int SortingOrder
	{
		get { return _sortingOrder; }
		set
		{
			_sortingOrder = value;
			var r = GetComponent<Renderer>();
			if (r != null)
				r.sortingOrder = value;
		}
	}

	public void SetSprite(int newSpriteId)
	{
		SetSprite(collection, newSpriteId);
	}

	/// <summary>False (and nothing changed) when the collection has no sprite of that name.</summary>
	public bool SetSprite(string spriteName)
	{
		return SetSprite(collection, spriteName);
	}

	public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
	{
		bool changed = collection != newCollection || _spriteId != newSpriteId;
		collection = newCollection;
		_spriteId = newSpriteId;
		if (changed)
		{
			UpdateGeometry();
			SpriteChanged?.Invoke(this);
		}
	}

	public bool SetSprite(tk2dSpriteCollectionData newCollection, string spriteName)
	{
		int id = newCollection == null ? -1 : newCollection.GetSpriteIdByName(spriteName, -1);
		if (id == -1)
			return false;
		SetSprite(newCollection, id);
		return true;
	}

	/// <summary>Bounds of the current sprite's vertices in local space, scaled; empty without a sprite.</summary>
	public Bounds GetUntrimmedBounds()
	{
		var def = CurrentSprite;
		if (def == null || def.positions.Length == 0)
			return new Bounds(Vector3.zero, Vector3.zero);
		Vector3 min = Vector3.Scale(def.positions[0], _scale), max = min;
		foreach (var p in def.positions)
		{
			var q = Vector3.Scale(p, _scale);
			min = Vector3.Min(min, q);
			max = Vector3.Max(max, q);
		}
		var b = new Bounds();
		b.SetMinMax(min, max);
		return b;
	}

	// Mesh updates; nothing is drawn, so the base does nothing.
	protected virtual void UpdateGeometry() { }
	protected virtual void UpdateColors() { }
	protected virtual void UpdateVertices() { }
}

[RequireComponent(typeof(MeshRenderer))]
public class tk2dSprite : tk2dBaseSprite
{
}
