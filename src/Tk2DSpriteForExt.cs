/*
 * Subclasses tk2dSprite, overriding its geometry, color and vertex updates with empty methods.
 */
using UnityEngine;

public class Tk2DSpriteForExt : tk2dSprite {

	protected override void UpdateGeometry() {}
	protected override void UpdateColors() {}
	protected override void UpdateVertices() {}
}
