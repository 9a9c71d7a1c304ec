using UnityEngine;

/// <summary>
/// Widget that shows one stage's preview out of the StageThumbnail atlas (StageThumbnailData).
/// Setting TileMap picks the preview slot stored under that key; an unknown key gives an empty
/// rectangle.
/// </summary>
public class StageThumbnailSprite : UITexture
{
    private string tileMap;

    public string TileMap
    {
        get { return tileMap; }
        set
        {
            tileMap = value;
            var thumbnailData = Resources.Load<StageThumbnailData>("StageThumbnail");
            Dimensions = thumbnailData != null ? thumbnailData.GetDimensions(value) : Vector4.zero;
        }
    }

    /// <summary>
    /// The preview's rectangle in the atlas texture in UV space: left, top, right, bottom.
    /// </summary>
    public Vector4 Dimensions { get; private set; }
}
