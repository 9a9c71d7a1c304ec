// Stand-in for 2D Toolkit's sprite collection and its loader (tk2dSpriteCollectionData, tk2dSystem): the sprite art is absent, so a collection holds only the sprite names listed in its JSON resource (none without one), one blank texture and one blank material.
using UnityEngine;

public class tk2dSpriteCollectionData : MonoBehaviour
{
	[SerializeField] string _spriteCollectionName;
	[SerializeField] tk2dSpriteDefinition[] _spriteDefinitions;
	[SerializeField] Texture[] _textures;
	[SerializeField] Material[] _materials;
	[System.NonSerialized] Material[] _materialInsts;

	public string spriteCollectionName
	{
		get { return string.IsNullOrEmpty(_spriteCollectionName) ? name : _spriteCollectionName; }
		set { _spriteCollectionName = value; }
	}

	public tk2dSpriteDefinition[] spriteDefinitions
	{
		get { return _spriteDefinitions ?? (_spriteDefinitions = new tk2dSpriteDefinition[0]); }
		set { _spriteDefinitions = value; }
	}

	public Texture[] textures
	{
		get { return _textures ?? (_textures = new Texture[] { new Texture2D(1, 1) }); }
		set { _textures = value; }
	}

	public Material[] materials
	{
		get
		{
			if (_materials == null)
			{
				var mat = new Material(Shader.Find("tk2d/BlendVertexColor"));
				mat.mainTexture = textures[0];
				_materials = new Material[] { mat };
			}
			return _materials;
		}
		set { _materials = value; _materialInsts = null; }
	}

	/// <summary>Run-time instances of the materials, one a material, made on first use.</summary>
	public Material[] materialInsts
	{
		get
		{
			if (_materialInsts == null)
			{
				var src = materials;
				_materialInsts = new Material[src.Length];
				for (int i = 0; i < src.Length; ++i)
					_materialInsts[i] = src[i] == null ? null : new Material(src[i]);
			}
			return _materialInsts;
		}
	}

	/// <summary>Index of the sprite with that name, or defaultValue when there is none.</summary>
	public int GetSpriteIdByName(string spriteName, int defaultValue)
	{
		var defs = spriteDefinitions;
		for (int i = 0; i < defs.Length; ++i)
		{
			if (defs[i] != null && defs[i].name == spriteName)
				return i;
		}
		return defaultValue;
	}
}

public static class tk2dSystem
{
	class SpriteList
	{
		public string[] spriteNames;
	}

	/// <summary>
	/// Loads a collection by name from the resources (a blank placeholder when its art is absent). A collection's
	/// sprites are named by the JSON resource of the same name, {"spriteNames": [...]}, ids in list order.
	/// </summary>
	public static T LoadResourceByName<T>(string name) where T : Object
	{
		T asset = Resources.Load<T>(name);
		var data = asset as tk2dSpriteCollectionData;
		if (data != null && data.spriteDefinitions.Length == 0)
		{
			var list = Resources.Load<TextAsset>(name);
			if (list != null)
			{
				var names = Newtonsoft.Json.JsonConvert.DeserializeObject<SpriteList>(list.text).spriteNames;
				var defs = new tk2dSpriteDefinition[names.Length];
				for (int i = 0; i < names.Length; ++i)
					defs[i] = new tk2dSpriteDefinition { name = names[i], material = data.materials[0] };
				data.spriteDefinitions = defs;
			}
		}
		return asset;
	}
}
