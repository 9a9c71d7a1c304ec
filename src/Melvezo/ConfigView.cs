/*
 * Holds an inspector-edited list of search folders, starting with one empty entry.
 */
using UnityEngine;

namespace Melvezo
{
  [AddComponentMenu("Melvezo/ConfigView")]
  public class ConfigView : MonoBehaviour
  {
    public string[] SearchFolders = new string[] { string.Empty };
  }
}
