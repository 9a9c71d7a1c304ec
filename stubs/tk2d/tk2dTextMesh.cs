// Stand-in for 2D Toolkit's text mesh and font data (tk2dTextMesh, tk2dFontData, tk2dFontChar): hold text settings and glyph metrics; draw nothing.
using UnityEngine;

public class tk2dFontChar
{
	public float advance;
}

public class tk2dFontData : MonoBehaviour
{
	public float lineHeight;
	public tk2dFontChar[] chars = new tk2dFontChar[0];
}

public class tk2dTextMesh : MonoBehaviour
{
	public tk2dFontData font;
	public int maxChars = 16;
	public Vector3 scale = Vector3.one;
}
