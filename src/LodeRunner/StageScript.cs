/*
 * Empty Module subclass used as the base type of TitleStageScript.
 */
using Melvezo;

namespace LodeRunner
{
  public class StageScript : Module
  {
  }
}
