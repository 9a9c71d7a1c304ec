/*
 * On setup, moves the panel bound to scene object 2DRoot/TextPanel to local z -0.5 and sets its
 * sorting order to 5.
 */
using Melvezo;

namespace LodeRunner
{
  public class TextPanel : ResettableEntity
  {
    [SceneObject("2DRoot/TextPanel")]
    UIPanel panel;

    protected override bool OnSetup()
    {
      panel.transform.SetLocalPositionZ(-0.5f);
      panel.sortingOrder = 5;
      return true;
    }

    protected override void OnCleanup()
    {
    }
  }
}
