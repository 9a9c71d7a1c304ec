/*
 * Relays the sibling PlaylistController's song-changed and song-ended events as messages carrying
 * the song name and that controller. It subscribes in Awake and unsubscribes in OnDestroy.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

namespace Melvezo {
  [AddComponentMenu("Melvezo/MasterAudio/MaPlaylistAssistant")]
  [RequireComponent (typeof(PlaylistController))]
  public class MAPlaylistAssistant : MonoBehaviour {

    public class SongChanged : MessageBase {
      public string NewSongName;
      public PlaylistController ListController;
    }

    public class SongEnded : MessageBase {
      public string SongName;
      public PlaylistController ListController;
    }

    /// <summary>
    /// One instance per message kind is shared by every assistant, so each event overwrites its
    /// fields before Dispatch. A handler that keeps the message will see the next event's values.
    /// </summary>
    static SongChanged changedMsg = new SongChanged();
    static SongEnded endedMsg = new SongEnded();

    // private vars
    PlaylistController listController;

    // methods
    void Awake()
    {
      // RequireComponent guarantees this controller exists, so no null check is made.
      listController = GetComponent<PlaylistController>();
      listController.SongChanged += ListController_SongChanged;
      listController.SongEnded += ListController_SongEnded;
    }

    void OnDestroy()
    {
      listController.SongEnded -= ListController_SongEnded;
      listController.SongChanged -= ListController_SongChanged;
    }

    void ListController_SongChanged(string newSongName)
    {
      changedMsg.NewSongName = newSongName;
      changedMsg.ListController = listController;
      changedMsg.Dispatch();
    }

    void ListController_SongEnded(string songName)
    {
      endedMsg.SongName = songName;
      endedMsg.ListController = listController;
      endedMsg.Dispatch();
    }
  }
}
