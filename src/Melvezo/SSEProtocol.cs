/*
 * Holds a table of packet types: each type maps to a direction, a numeric id and a field
 * signature, with a reverse lookup from id to type. Subclasses fill the table through Add, and the
 * lookups return 0, null or None for unknown entries. FieldSignatures and CheckFieldSignatures
 * turn the table into a flat "id,sig" list and compare such a list against it.
 */
using Melvezo;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;


namespace Melvezo
{
    /// <summary>
    /// gs-server와 송수신할 packet을 프로토콜로 등록해두고 필요한 정보를 제공합니다.
    /// </summary>
    public class SSEProtocol
    {
        public class MessageInfo
        {
            public Type Type;
            public MessageDirection Direction;
            public int Id;
            public int FieldSig;
        }

        /// <summary>
        /// These two maps are kept in step by Add, so every id resolves to the type that registered
        /// it.
        /// </summary>
        public Dictionary<Type, MessageInfo> TypeToInfo = new Dictionary<Type, MessageInfo>();
        public Dictionary<int, Type> IdToType = new Dictionary<int, Type>();

        public bool IsValid(Type t)
        {
            return TypeToInfo.ContainsKey(t);
        }

        public int ToId(Type t)
        {
            MessageInfo info = TypeToInfo.GetOrDefault(t);
            return info != null ? info.Id : 0;
        }

        public Type ToType(int id)
        {
            return IdToType.GetOrDefault(id);
        }

        public MessageDirection ToDirection(Type t)
        {
            MessageInfo info = TypeToInfo.GetOrDefault(t);
            return info != null ? info.Direction : MessageDirection.None;
        }

        /// <summary>
        /// For example, ids 3 and 7 with signatures 11 and 20 give "3,11,7,20"; pairs follow the
        /// dictionary's enumeration order.
        /// </summary>
        public string FieldSignatures()
        {
            var builder = new StringBuilder();
            foreach (var kVal in TypeToInfo)
            {
                var info = kVal.Value;
                if (builder.Length > 0)
                    builder.Append(',');

                builder.Append(info.Id).Append(',').Append(info.FieldSig);
            }

            return builder.ToString();
        }

        /// <summary>
        /// An odd field count or an unparsable number returns false with mismatchId 0, and ids
        /// unknown here are skipped. Against the example above, "3,11,7,21" returns false with
        /// mismatchId 7.
        /// </summary>
        public bool CheckFieldSignatures(string signatures, out int mismatchId)
        {
            mismatchId = 0;
            string[] fields = signatures.Split(Separator.COMMA_SEPARATORS);
            if (fields.Length.IsOdd()) 
                return false;

            for (int i = 0; i < fields.Length; i += 2)
            {
                int id;
                if (int.TryParse(fields[i], out id) == false)
                    return false;
                int sig;
                if (int.TryParse(fields[i + 1], out sig) == false)
                    return false;

                var type = ToType(id);
                if (type == null)
                    continue;

                MessageInfo info = TypeToInfo.GetOrDefault(type);
                if (info.FieldSig != sig)
                {
                    mismatchId = id;
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Dictionary.Add throws on a duplicate type or id, so each type and each id can be
        /// registered only once.
        /// </summary>
        protected void Add(Type type, MessageDirection dir, int id, int sig)
        {
            MessageInfo info = new MessageInfo();
            info.Type = type;
            info.Direction = dir;
            info.Id = id;
            info.FieldSig = sig;
            TypeToInfo.Add(info.Type, info);
            IdToType.Add(info.Id, info.Type);
        }
    }
}
