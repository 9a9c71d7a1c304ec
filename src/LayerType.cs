/// <summary>
/// MapData layer indices by what they hold. Brick is the play layer (layer 1), where bricks and
/// every other block of the map are placed.
/// </summary>
public static class LayerType
{
	public const int Brick = 1;
}
