// Stand-in for Dark Tonic Master Audio (MasterAudio, PlaylistController, PlaySoundResult): the sound art is absent, so nothing is heard; group volumes, pauses, bus mutes and the playlist choice are held.
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
	/// <summary>What a play call did; with no sound art nothing is played or scheduled.</summary>
	public class PlaySoundResult
	{
		public bool SoundPlayed;
		public bool SoundScheduled;
	}

	public class PlaylistController : MonoBehaviour
	{
		public delegate void SongChangedEventHandler(string newSongName);
		public delegate void SongEndedEventHandler(string songName);

		/// <summary>Raised when a song starts; without songs it is never raised.</summary>
		public event SongChangedEventHandler SongChanged;
		/// <summary>Raised when a song ends; without songs it is never raised.</summary>
		public event SongEndedEventHandler SongEnded;
	}

	public class MasterAudio : MonoBehaviour
	{
		static readonly Dictionary<string, float> groupVolumes = new Dictionary<string, float>();
		static readonly HashSet<string> pausedGroups = new HashSet<string>();
		static readonly HashSet<string> mutedBuses = new HashSet<string>();

		/// <summary>Name of the playlist last started or changed to.</summary>
		public static string PlaylistName { get; private set; }
		public static float PlaylistVolume { get; private set; } = 1f;
		public static bool PlaylistsMuted { get; private set; }

		public static PlaySoundResult PlaySound(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
		{
			return new PlaySoundResult();
		}

		public static PlaySoundResult PlaySound3DAtVector3(string sType, Vector3 sourcePosition, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
		{
			return new PlaySoundResult();
		}

		public static void StopAllOfSound(string sType) { }

		public static void PauseSoundGroup(string sType) { pausedGroups.Add(sType); }
		public static void UnpauseSoundGroup(string sType) { pausedGroups.Remove(sType); }

		public static void SetGroupVolume(string sType, float volumeLevel) { groupVolumes[sType] = volumeLevel; }

		/// <summary>Sets the group's volume at once (nothing is heard, so there is nothing to fade).</summary>
		public static void FadeSoundGroupToVolume(string sType, float newVolume, float fadeTime) { groupVolumes[sType] = newVolume; }

		public static void MuteBus(string busName) { mutedBuses.Add(busName); }
		public static void UnmuteBus(string busName, bool shouldCheckMuteStatus = true) { mutedBuses.Remove(busName); }

		public static void StartPlaylist(string playlistName) { PlaylistName = playlistName; }
		public static void ChangePlaylistByName(string playlistName, bool playFirstClip = true) { PlaylistName = playlistName; }
		public static void StopPlaylist() { }
		public static void TriggerNextPlaylistClip() { }

		/// <summary>Sets the playlist volume at once (nothing is heard, so there is nothing to fade).</summary>
		public static void FadePlaylistToVolume(float targetVolume, float fadeTime) { PlaylistVolume = targetVolume; }

		public static void MuteAllPlaylists() { PlaylistsMuted = true; }
		public static void UnmuteAllPlaylists() { PlaylistsMuted = false; }
	}
}
