/*
 * Keeps the set of channels by Id and applies changes to it from the update loop. Register and
 * Unregister only append to pending lists under a lock and must follow Initialize. Update swaps
 * those lists into buffers and applies additions before removals, dispatching Registered or
 * Unregistered on each channel's Id. It then updates the channels flagged UpdateRequired. Cleanup
 * stops new registrations, applies what is still pending, then dispatches Unregistered for every
 * remaining channel and empties all collections.
 */
using System.Collections.Generic;

using UnityEngine;


namespace Melvezo
{
    public class ChannelMaster
    {
        /// <summary>
        /// Mutated only while applying pending changes and in UnregisterAll.
        /// </summary>
        public List<IChannel> AllChannels = new List<IChannel>();
        
        
        private Dictionary<string, IChannel> idToChannel = new Dictionary<string, IChannel>();

        private List<IChannel> updatingChannels = new List<IChannel>();



        /// <summary>
        /// Set by Initialize and cleared by Cleanup; while false, Register and Unregister log an
        /// error and do nothing.
        /// </summary>
        private bool isInitialized;

        // Dirty or not.
        private bool isModified;

        // Mutex
        private object lockObj = new object();

        /// <summary>
        /// Filled by Register and Unregister under lockObj.
        /// </summary>
        private List<IChannel> channelsToAdd = new List<IChannel>();
        private List<IChannel> channelsToRemove = new List<IChannel>();



        /// <summary>
        /// After the swap, these are read and cleared without the lock while producers write into
        /// the emptied lists.
        /// </summary>
        private List<IChannel> channelsToAddBuffer = new List<IChannel>();
        private List<IChannel> channelsToRemoveBuffer = new List<IChannel>();

        public void Initialize()
        {
            isInitialized = true;
        }

        /// <summary>
        /// The flag is cleared first so later Register calls are refused. Already queued channels
        /// still get their Registered or Unregistered messages before everything is unregistered.
        /// </summary>
        public void Cleanup()
        {
            isInitialized = false;

            ProcessChannelsToWait();
            UnregisterAll();
        }

        /// <summary>
        /// Pending changes are applied first, so a channel added since the last call is updated in
        /// the same call.
        /// </summary>
        public void Update()
        {
            ProcessChannelsToWait();

            for( int i = 0; i < updatingChannels.Count; i++ )
            {
                updatingChannels[i].Update();
            }
        }

        public void Register( IChannel channel )
        {
            if( isInitialized == false )
            {
                Debug.LogError( "ChannelMaster.Register(): ChannelMaster not initialized." );
                return;
            }

            // Rejected because both idToChannel and the Registered and Unregistered dispatches use
            // the Id.
            if( channel.Id.IsNullOrEmpty() == true )
            {
                Debug.LogError( "ChannelMaster.Register(): Id is null or empty: " );
                return;
            }

            lock( lockObj ) // or spin-lock
            {
                channelsToAdd.Add( channel );
                isModified = true;
            }
        }

        public void Unregister( IChannel channel )
        {
            if( isInitialized == false )
            {
                Debug.LogError( "ChannelMaster.Unregister(): ChannelMaster not initialized." );
                return;
            }

            if( channel.Id.IsNullOrEmpty() == true ) return;

            lock( lockObj ) // or spin-lock
            {
                channelsToRemove.Add( channel );
                isModified = true;
            }
        }

        /// <summary>
        /// Dispatches Unregistered on each channel's Id before clearing, which makes each
        /// ChannelGate listening on that Id deactivate. One shared message instance is reused for
        /// every dispatch.
        /// </summary>
        public void UnregisterAll()
        {
            for( int i = 0; i < AllChannels.Count; i++ )
            {
                var channel = AllChannels[i];

                unregisteredMsg.Channel = channel;
                unregisteredMsg.Dispatch( channel.Id );
            }
            unregisteredMsg.Channel = null;

            idToChannel.Clear();
            AllChannels.Clear();
            updatingChannels.Clear();
        }

        public IChannel Find( string id )
        {
            return idToChannel.GetOrDefault(id);
        }


        #region Auxiliaries
        /// <summary>
        /// Reused for every dispatch; Channel is reset to null after each batch.
        /// </summary>
        private Registered registeredMsg = new Registered();
        private Unregistered unregisteredMsg = new Unregistered();


        private void ProcessChannelsToWait()
        {
            // Read outside the lock only to skip locking when nothing has been queued since the
            // last swap.
            if( isModified )
            {
                lock( lockObj ) // or spin-lock
                {
                    // The buffers are always empty at this point because each batch clears them,
                    // so the producers receive empty lists.
                    Util.Swap( ref channelsToAdd , ref channelsToAddBuffer );
                    Util.Swap( ref channelsToRemove , ref channelsToRemoveBuffer );

                    isModified = false;
                }
            }

            // Additions come first, so a channel registered and unregistered in the same batch is
            // added and then removed, with both messages dispatched.
            AddRegistered();
            RemoveUnregistered();
        }

        private void AddRegistered()
        {
            for( int i = 0; i < channelsToAddBuffer.Count; i++ )
            {
                IChannel channel = channelsToAddBuffer[i];

                // A duplicate Id is logged and skipped; the earlier channel stays and no
                // Registered message is sent.
                if( idToChannel.TryAdd( channel.Id, channel ) == false )
                {
                    Debug.LogError( "ChannelMaster.AddRegistered(): Id Duplicated: " + channel.Id );
                    continue; // 타 채널 계속 진행
                }

                AllChannels.Add( channel );
                if( channel.UpdateRequired ) updatingChannels.Add( channel );
                
                registeredMsg.Channel = channel;
                registeredMsg.Dispatch( channel.Id );
            }
            channelsToAddBuffer.Clear();
            registeredMsg.Channel = null;
        }

        private void RemoveUnregistered()
        {
            for( int i = 0; i < channelsToRemoveBuffer.Count; i++ )
            {
                IChannel channel = channelsToRemoveBuffer[i];
                // An Id that is not registered is logged and skipped, and no Unregistered message
                // is sent.
                if( idToChannel.Remove( channel.Id ) == false )
                {
                    Debug.LogError( "ChannelMaster.RemoveUnregistered(): No such id: " + channel.Id );
                    continue; // 타 채널 계속 진행
                }

                AllChannels.Remove( channel );
                if( channel.UpdateRequired ) updatingChannels.Remove( channel );

                unregisteredMsg.Channel = channel;
                unregisteredMsg.Dispatch( channel.Id );
            }
            channelsToRemoveBuffer.Clear();
            unregisteredMsg.Channel = null;
        }
        #endregion


        #region Messages
        public class Registered : MessageBase
        {
            public IChannel Channel;
        }

        public class Unregistered : MessageBase
        {
            public IChannel Channel;
        }
        #endregion
    }

}
