/*
 * Maps message types to integer ids for a wire protocol and converts messages to and from packets.
 * The base constructor registers Version and VersionResponse first, and a subclass adds its own
 * types and then calls Finish. Finish derives a Hash from the ids, directions and type names.
 * Version and VersionResponse let two ends compare the class name and the Hash. ToPacket writes
 * the id, then the body through GameSystem.MessageSerializer, and ToMessage reads them back in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Melvezo
{
    public static class MessageDirectionUtil
    {
        /// <summary>
        /// Swaps ToClient and ToServer. Any other value logs a warning and returns Both.
        /// </summary>
        public static MessageDirection ToOpposite(this MessageDirection dir)
        {
            switch (dir)
            {
            case MessageDirection.ToClient: return MessageDirection.ToServer;
            case MessageDirection.ToServer: return MessageDirection.ToClient;
            default:
                UnityEngine.Debug.LogWarning("MessageDirectionUtil.ToOpposite(): No Opposite direction for " + MessageDirection.Both); return MessageDirection.Both;
            }
        }
    }


    public class MessageProtocol
    {
        /// <summary>
        /// Kept in step with typeToEntry by Add; both maps hold the same entries keyed two ways.
        /// </summary>
        public Dictionary<int, Entry> IdToEntry = new Dictionary<int, Entry>();

        public string Id { get; private set; }

        public int Hash { get; private set; }


        /// <summary>
        /// Ids start at 1, so 0 and the -1 returned by ToId for an unknown type are never valid
        /// ids.
        /// </summary>
        private int nextId = 1;
        private Dictionary<Type, Entry> typeToEntry = new Dictionary<Type, Entry>();

        /// <summary>
        /// The base constructor runs before a subclass constructor body, so Version and
        /// VersionResponse always get ids 1 and 2.
        /// </summary>
        protected MessageProtocol()
        {
            Add<Version>();
            Add<VersionResponse>();
        }

        /// <summary>
        /// Returns -1 for a type that was never added.
        /// </summary>
        public int ToId(Type type)
        {
            var entry = typeToEntry.GetOrDefault(type);
            return (entry == null) ? -1 : entry.Id;
        }

        public Type ToType(int id)
        {
            var entry = IdToEntry.GetOrDefault(id);
            return (entry == null) ? null : entry.Type;
        }

        /// <summary>
        /// The Id field carries the class name, not this object's Id property, which also includes
        /// the hash.
        /// </summary>
        public Version GetVersionMessage()
        {
            return new Version
            {
                Id = GetType().Name,
                Hash = Hash,
            };
        }

        /// <summary>
        /// Accepts only when both the class name and the Hash match this protocol's.
        /// </summary>
        public VersionResponse GetVersionResponseMessage(Version versionMsg)
        {
            return new VersionResponse
            {
                Accepted = (versionMsg.Id == GetType().Name) && (versionMsg.Hash == Hash),
            };
        }

        public bool Equals(MessageProtocol rhs)
        {
            // Id is assigned only in Finish; an empty Id on either side gives false.
            if (Id.IsNullOrEmpty() || rhs.Id.IsNullOrEmpty())
                return false;
            return (Id == rhs.Id) && (Hash == rhs.Hash);
        }

        //// Marshalling

        public Packet ToPacket(MessageCore msg)
        {
            // An unregistered type gives -1, which fails this check, so null is returned before
            // any packet is spawned.
            int msgId = ToId(msg.GetType());
            if (msgId <= 0)
                return null;

            Packet packet = GameSystem.PacketPool.Spawn(128);

            // The id goes first so that ToMessage can choose the type before reading the body.
            packet.Writer.Write(msgId);
            GameSystem.MessageSerializer.Serialize(packet.Writer, msg);

            return packet;
        }

        public MessageCore ToMessage(Packet packet)
        {
            // Consumes the leading id. An unknown id logs an error and returns null, leaving the
            // body unread.
            int typeId = packet.Reader.ReadInt32();
            Type type = ToType(typeId);
            if (type == null)
            {
                UnityEngine.Debug.LogError("MessageProtocol.ToMessage(): InvalidTypeId: " + typeId);
                return null;
            }

            MessageCore msg = null;
            msg = GameSystem.MessageSerializer.Deserialize(packet.Reader, type);

            if (msg == null)
                UnityEngine.Debug.LogError("MessageProtocol.ToMessage(): Deserialize failed: " + typeId + " / " + packet.Length);

            return msg;
        }

        public bool IsOverrideFilter(Type type)
        {
            // Returns false for unregistered types.
            var entry = typeToEntry.GetOrDefault(type);
            return (entry == null) ? false : entry.IsOverrideFilter;
        }

        //// Auxiliaries

        protected int Add<T>(MessageDirection dir = MessageDirection.Both, object filter = null)
        {
            return Add(typeof(T), dir, filter);
        }

        /// <summary>
        /// The parameter named both is the direction stored on the entry. A duplicate type or one
        /// without [Serializable] logs an error, returns -1 and does not advance nextId.
        /// </summary>
        protected int Add(Type type, MessageDirection both, object filter)
        {
            if (typeToEntry.GetOrDefault(type) != null)
            {
                UnityEngine.Debug.LogError("MessageProtocol.Add(): Already Added: " + GetType().Name + " / " + type.FullName);
                return -1;
            }

            if (type.HasAttribute<System.SerializableAttribute>() == false)
            {
                UnityEngine.Debug.LogError("MessageProtocol.Add(): Message should have " + "[Serializable]" + ": " + GetType().Name + " / " + type.FullName);
                return -1;
            }

            var entry = new Entry();
            // Ids are handed out in call order, so the sequence of Add calls defines the wire ids.
            entry.Id = nextId++;
            entry.Type = type;
            entry.IsRequest = type.IsSubclassOf(typeof(RequestBase));
            entry.Direction = both;
            entry.Filter = filter;
            // Set only when the filter equals Filter.Override; a null filter gives false.
            entry.IsOverrideFilter = (filter != null) && filter.Equals(Filter.Override);

            IdToEntry.Add(entry.Id, entry);
            typeToEntry.Add(entry.Type, entry);

            return entry.Id;
        }

        /// <summary>
        /// Starting from 1, each entry reduces the Hash modulo Id times (direction value + 2), then
        /// multiplies it by every character code of the type's full name. A name "AB" multiplies by
        /// 65, then by 66. Filter does not feed in, so both ends agree only if they register the
        /// same types with the same directions in the same order.
        /// </summary>
        protected void Finish()
        {
            Hash = 1;

            foreach (var pair in typeToEntry)
            {
                var entry = pair.Value;
                Hash %= entry.Id * ((int)entry.Direction + 2);
                string name = entry.Type.FullName;
                for (int i = 0; i < name.Length; ++i)
                    Hash *= name[i];
            }

            // Id combines the class name with the final Hash, for example "EditorCommandProtocol /
            // " followed by the number.
            Id = GetType().Name + " / " + Hash;
        }


        /// <summary>
        /// Formats as the length, a colon, then each byte in decimal followed by a space, so {1, 2}
        /// becomes "2: 1 2 ".
        /// </summary>
        private string DumpString(byte[] data)
        {
            var sb = new StringBuilder();
            sb.Append(data.Length + ": ");
            for (int i = 0; i < data.Length; ++i)
            {
                var b = data[i];
                sb.Append(b);
                sb.Append(' ');
            }
            return sb.ToString();
        }

        [Serializable]
        public class Version : MessageBase
        {
            public string Id;
            public int Hash;
        }

        [Serializable]
        public class VersionResponse : MessageBase
        {
            public bool Accepted;
        }

        /// <summary>
        /// One registration record, reachable both by id and by type. IsRequest is true for
        /// subclasses of RequestBase.
        /// </summary>
        public class Entry
        {
            public int Id;
            public Type Type;
            public bool IsRequest;
            public MessageDirection Direction;
            public object Filter;
            public bool IsOverrideFilter;
        }

    }

}
