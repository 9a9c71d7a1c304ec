/*
 * Shows a localized text label over a map tile. Setup looks up the text by TextId. An unknown id
 * makes setup fail with an error log. Otherwise the label is placed at the top of the tile in
 * pixel coordinates and tinted by the stage's dark colour.
 */
using UnityEngine;
using Vectrosity;
using Melvezo;

namespace LodeRunner
{
  public class TextPlate : Melvezo.ResettableEntity<Melvezo.PointI, TileExtraInfo>, IPassiveMapEntity
  {
    [Melvezo.Injection]
    LightEnv lightEnv = null;

    [Melvezo.PrefabPool(Prefab="TextPlateLabel", Parent="2DRoot/TextPanel")]
    UILabel label = null;
    
    Melvezo.PointI pos = default;
    
    string text = null;

    public TextPlate()
    {
    }
    
    protected override bool OnSetup(Melvezo.PointI pos_, TileExtraInfo extra)
    {
      pos = pos_;
            
      text = Model.I17N.GetText(extra.TextId);
      if(text == null)
      {
        Debug.LogError("GuidePlate.Setup(): No such TextId: " + extra.TextId);
        // Returning false reports the failed setup, and the label is never arranged or shown.
        return false;
      }
      
      ArrangeLabel();
      
      return true;
    }
    
    protected override void OnCleanup()
    {
    }
              
    void ArrangeLabel()
    {
      var prefab = PrefabPool.GetOriginal(label);
      label.text = text;
      // Multiplies the dark environment colour with the prefab label's own colour, so each prefab
      // tint stays but is darkened.
      label.color = lightEnv.DarkColor * prefab.GetComponent<UILabel>().color;
      
      var pixelPos = (Vector3)Coordinates.MapToPixel(pos.ToVector2() + Coordinates.TILE_TOP_OFFSET);
      // A z of -1 puts the label in front of the panel.
      pixelPos.z = -1f;
      label.transform.localPosition = pixelPos;
      
      label.SetActive(true);
      // Activates the parent panel as well, since the label stays hidden while its parent is
      // inactive.
      label.transform.parent.SetActive(true);
    }
  }
}
