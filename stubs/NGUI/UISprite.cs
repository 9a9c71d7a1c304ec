// Stand-in for NGUI's UISprite and UITexture (widgets that hold their sprite name or material; nothing is drawn).
using UnityEngine;

public class UISprite : UIWidget
{
	string mSpriteName;

	public string spriteName { get { return mSpriteName; } set { if (mSpriteName != value) { mSpriteName = value; MarkAsChanged(); } } }
}

public class UITexture : UIWidget
{
}
