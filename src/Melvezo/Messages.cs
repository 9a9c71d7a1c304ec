/*
 * Supplies the base classes that messages derive from and the calls that send them. Each send call
 * hands the message to one of three places. MessageCore.Dispatcher handles immediate dispatch,
 * query, request or reply. GameSystem.DelayedMessageQueue takes either a delay or a target time.
 * MessageCore.Queue is called with a null first argument. The Success variants write the result
 * onto the message before handing it on. ChannelRequestBase packs a match id and its state bits
 * into one RequestFlag field.
 */
namespace Melvezo
{
    public class MessageBase : MessageCore
    {
        public bool Dispatch(object filter = null)
        {
            return MessageCore.Dispatcher.Dispatch(this, filter);
        }

        public void DelayedDispatch(float delay, object filter = null)
        {
            GameSystem.DelayedMessageQueue.EnqueueDispatch(delay, this, filter);
        }

        public void DelayedDispatchAt(float targetTime, object filter = null)
        {
            GameSystem.DelayedMessageQueue.EnqueueDispatchAt(targetTime, this, filter);
        }

        public void EnqueueDispatch(object filter = null)
        {
            MessageCore.Queue.EnqueueDispatch(null, this, filter);
        }
    }

    public class SuccessMessageBase : MessageBase
    {
        public bool Success;

        /// <summary>
        /// Success is written before dispatch, so every handler in this dispatch sees the new
        /// value. Because the same message object is reused, any earlier result is overwritten.
        /// </summary>
        public bool DispatchResult(bool success, object filter = null)
        {
            this.Success = success;
            return MessageCore.Dispatcher.Dispatch(this, filter);
        }

        public void DelayedDispatchResult(bool success, float delay, object filter = null)
        {
            this.Success = success;
            GameSystem.DelayedMessageQueue.EnqueueDispatch(delay, this, filter);
        }

        public void DelayedDispatchResultAt(bool success, float targetTime, object filter = null)
        {
            this.Success = success;
            GameSystem.DelayedMessageQueue.EnqueueDispatchAt(targetTime, this, filter);
        }

        public void EnqueueDispatchResult(bool success, object filter = null)
        {
            this.Success = success;
            MessageCore.Queue.EnqueueDispatch(null, this, filter);
        }
    }

    public class QueryBase : MessageCore
    {
        public bool Success;

        public bool Query(object filter = null)
        {
            return MessageCore.Dispatcher.Query(this, filter);
        }
    }

    public class RequestBase : MessageCore
    {
        public object ReplyAs;

        public bool Request<T>(System.Action<T> replyHandler, object filter = null)
            where T : RequestBase
        {
            // The `as` cast gives null when this message is not a T, and that null is what the
            // dispatcher receives.
            return MessageCore.Dispatcher.Request<T>(this as T, replyHandler, filter);
        }

        public bool Request(object replyAs, object filter = null)
        {
            return MessageCore.Dispatcher.Request(this, replyAs, filter);
        }


        public void DelayedRequest<T>(float delay, System.Action<T> replyHandler, object filter = null)
            where T : RequestBase
        {
            GameSystem.DelayedMessageQueue.EnqueueRequestWithHandler(delay, this, replyHandler, filter);
        }

        public void DelayedRequest(float delay, object replayAs, object filter = null)
        {
            GameSystem.DelayedMessageQueue.EnqueueRequest(delay, this, replayAs, filter);
        }

        public void DelayedRequestAt<T>(float targetTime, System.Action<T> replyHandler, object filter = null)
            where T : RequestBase
        {
            GameSystem.DelayedMessageQueue.EnqueueRequestWithHandlerAt(targetTime, this, replyHandler, filter);
        }

        public void DelayedRequestAt(float targetTime, object replyAs, object filter = null)
        {
            GameSystem.DelayedMessageQueue.EnqueueRequestAt(targetTime, this, replyAs, filter);
        }

        /// <summary>
        /// Sends this same request object back through the dispatcher as its reply, so any reply
        /// fields must be set beforehand, as ReplyResult does with Success.
        /// </summary>
        public bool Reply()
        {
            return MessageCore.Dispatcher.Reply(this);
        }

        public void DelayedReply(float delay)
        {
            GameSystem.DelayedMessageQueue.EnqueueReply(delay, this);
        }

        public void DelayedReplyAt(float targetTime)
        {
            GameSystem.DelayedMessageQueue.EnqueueReplyAt(targetTime, this);
        }

        public void EnqueueReply()
        {
            MessageCore.Queue.EnqueueReply(null, this);
        }
    }

    public class SuccessRequestBase : RequestBase
    {
        [Reply]
        public bool Success;

        public bool ReplyResult(bool success)
        {
            this.Success = success;
            return MessageCore.Dispatcher.Reply(this);
        }

        public void DelayedReplyResult(bool success, float delay)
        {
            this.Success = success;
            GameSystem.DelayedMessageQueue.EnqueueReply(delay, this);
        }

        public void DelayedReplyResultAt(bool success, float targetTime)
        {
            this.Success = success;
            GameSystem.DelayedMessageQueue.EnqueueReplyAt(targetTime, this);
        }

        public void EnqueueReplyResult(bool success)
        {
            this.Success = success;
            MessageCore.Queue.EnqueueReply(null, this);
        }
    }

    public class ChannelRequestBase : RequestBase
    {
        /// <summary>
        /// MatchId occupies the low 28 bits (mask 0x0fffffff). The Reply, Success and ChannelClosed
        /// states are RequestFlag bits tested in the same field.
        /// </summary>
        [RequestReply]
        public RequestFlag Flag;

        public bool IsRequesting
        {
            // Requesting is defined as the absence of the Reply bit, so the two properties always
            // disagree and setting one flips the other.
            get { return !IsReplying; }
            set { IsReplying = !value; }
        }

        public bool IsReplying
        {
            get { return GetFlag(RequestFlag.Reply); }
            set { SetFlag(RequestFlag.Reply, value); }
        }

        public bool Success
        {
            get { return GetFlag(RequestFlag.Success); }
            set { SetFlag(RequestFlag.Success, value); }
        }

        public bool ChannelClosed
        {
            get { return GetFlag(RequestFlag.ChannelClosed); }
            set { SetFlag(RequestFlag.ChannelClosed, value); }
        }

        public int MatchId
        {
            get { return (int)Flag & 0x0fffffff; }
            // Assigning MatchId replaces the whole Flag with the masked id instead of merging into
            // it, so set MatchId first and the state flags afterwards.
            set { Flag = (RequestFlag)(value & 0x0fffffff); }
        }

        public static int GetNextMatchId(int id)
        {
            // Increments and wraps within 28 bits: 0x0fffffff + 1 = 0x10000000, which masks to 0.
            id++;
            return id & 0x0fffffff;
        }

        public void SetChannelClosed()
        {
            // A closed channel always reports failure, so Success is cleared along with setting
            // ChannelClosed.
            Success = false;
            ChannelClosed = true;
        }

        private void SetFlag(RequestFlag flag, bool on)
        {
            // Sets or clears only the given bits and keeps the rest of Flag, including the match
            // id.
            this.Flag = (RequestFlag)((uint)(on ? Flag | flag : Flag & ~flag));
        }

        private bool GetFlag(RequestFlag flag)
        {
            return (Flag & flag) != 0;
        }
    }
}
