/*
 * On Stage.Started this entity fades the MasterAudio playlist volume up to 1 over 0.5 seconds and
 * starts the playlist named in the injected LightEnv's Row. The song-changed and song-ended
 * messages are received but do nothing.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // SoundEnv
    //
    // サウンド周りを管理。いまのところ背景BGMの再生だけ
    //--------------------------------------------------------------------------

    public class SoundEnv : ResettableEntity
    {
        [Injection]
        private LightEnv lightEnv;

        public SoundEnv()
        {
        }

        /// @name Implementation of ResettableEntity
        //@{
        protected override bool OnSetup()
        {
            // There is nothing to prepare, so setup always reports success.
            return true;
        }

        protected override void OnCleanup()
        {
        }
        //@}

        /// @name Handler of message
        //@{
        [Handler]
        private void Handler(Stage.Started msg)
        {
            // ステージ開始時にプレイリストを再生
            DarkTonic.MasterAudio.MasterAudio.FadePlaylistToVolume(1f, 0.5f);
            // The playlist is read from lightEnv.Row when the message arrives, so LightEnv must
            // already hold its Row by the time Stage.Started is dispatched.
            DarkTonic.MasterAudio.MasterAudio.StartPlaylist(lightEnv.Row.Playlist);
        }

        [Handler]
        private void Handler(MAPlaylistAssistant.SongChanged msg)
        {
        }

        [Handler]
        private void Handler(MAPlaylistAssistant.SongEnded msg)
        {
        }
        //@}
    }
}
