/*
 * Restarts a Master Audio sound group from a clean state: it stops every playing instance, sets
 * the group volume, then plays the group again.
 */
using DarkTonic.MasterAudio;


using UnityEngine;

namespace Melvezo
{
    public static class MasterAudioEx
    {
        //----------------------------------------------------------
        public static void PlayLoopedChainSound(string groupName, float volume = 1f)
        {
            MasterAudio.StopAllOfSound(groupName);
            MasterAudio.SetGroupVolume(groupName, volume);
            MasterAudio.PlaySound(groupName);
        }
    }
}
