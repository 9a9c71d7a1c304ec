/*
 * Builds a per-type registry of binary serialization routines by reflecting over the static
 * methods of a supplied type, then dispatches serialize, deserialize and request/reply calls to
 * them by the message's exact runtime type. Parse groups methods named Serialize, SerializeReq,
 * SerializeRep, Deserialize, DeserializeReq, DeserializeRep and MergeRequestReply by their second
 * parameter type. CreateSerializer then binds each group into typed delegates held by a generic
 * Serializer<T>, stored in typeToSerializer. Parse must run before any Serialize or Deserialize
 * call, since lookups for unregistered types fail with a logged error. Separately, the class hands
 * out and takes back TokenFilter objects from a bag under a lock.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Melvezo 
{
    public class MessageSerializer
    {
        /// <summary>
        /// Type-erased view of a Serializer&lt;T&gt;, letting the registry hold serializers for
        /// different message types in one dictionary and call them with base-typed arguments.
        /// </summary>
        private interface ISerializer
        {
            Type SupportType { get; }

            void Initialize(object seriFunc, object seriReqFunc, object seriRepFunc, object deseriFunc, object deseriReqFunc, object deseriRepFunc, object mergeFunc);
            void Serialize(BinaryWriter writer, MessageCore msg);
            void SerializeReq(BinaryWriter writer, RequestBase req);
            void SerializeRep(BinaryWriter writer, RequestBase req);
            MessageCore Deserialize(BinaryReader reader);
            RequestBase DeserializeReq(BinaryReader reader);
            RequestBase DeserializeRep(BinaryReader reader);
            void MergeRequestReply(RequestBase req, RequestBase rep);
        }
        
        /// <summary>
        /// Holds the reflected routines for one message type T as strongly typed delegates; each
        /// base-typed argument is cast back to T with as, so a message of another type reaches the
        /// delegate as null.
        /// </summary>
        private class Serializer<T> : ISerializer 
            where T : MessageCore
        {
            /// <summary>
            /// Only serializeFunc and deserializeFunc come from methods Parse requires; the Req,
            /// Rep and merge delegates are null when no matching method was found.
            /// </summary>
            private Action<BinaryWriter, T> serializeFunc;
            private Action<BinaryWriter, T> serializeReqFunc;
            private Action<BinaryWriter, T> serializeRepFunc;
            private Func<BinaryReader, T, MessageCore> deserializeFunc;
            private Func<BinaryReader, T, RequestBase> deserializeReqFunc;
            private Func<BinaryReader, T, RequestBase> deserializeRepFunc;
            private Action<T, T> mergeReqRepFunc;

            private Type type = typeof(T);

            public Type SupportType { get { return type; } }

            /// <summary>
            /// Receives the delegates built by CreateSerializer as object and casts each to its
            /// typed form; a null argument stays null, while a delegate of another type throws
            /// InvalidCastException.
            /// </summary>
            public void Initialize(object seriFunc, object seriReqFunc, object seriRepFunc, object deseriFunc, object deseriReqFunc, object deseriRepFunc, object mergeFunc)
            {
                serializeFunc = (Action<BinaryWriter, T>)seriFunc;
                serializeReqFunc = (Action<BinaryWriter, T>)seriReqFunc;
                serializeRepFunc = (Action<BinaryWriter, T>)seriRepFunc;
                deserializeFunc = (Func<BinaryReader, T, MessageCore>)deseriFunc;
                deserializeReqFunc = (Func<BinaryReader, T, RequestBase>)deseriReqFunc;
                deserializeRepFunc = (Func<BinaryReader, T, RequestBase>)deseriRepFunc;
                mergeReqRepFunc = (Action<T, T>)mergeFunc;
            }

            public void Serialize(BinaryWriter writer, MessageCore msg)
            {
                serializeFunc(writer, msg as T);
            }

            public void SerializeReq(BinaryWriter writer, RequestBase req)
            {
                serializeReqFunc(writer, req as T);
            }

            public void SerializeRep(BinaryWriter writer, RequestBase req)
            {
                serializeRepFunc(writer, req as T);
            }

            /// <summary>
            /// The reflected deserializer is called with null as its T argument, which only served
            /// to key the method by type; any exception it throws, such as EndOfStreamException
            /// from reading past the end of the stream, is swallowed and reported as a null result.
            /// </summary>
            public MessageCore Deserialize(BinaryReader reader)
            {
                try
                {
                    return deserializeFunc(reader, null);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Same null-argument call and exception-to-null rule as Deserialize; when Parse found
            /// no DeserializeReq method the delegate is null, the resulting exception is caught,
            /// and this also returns null.
            /// </summary>
            public RequestBase DeserializeReq(BinaryReader reader)
            {
                try
                {
                    return deserializeReqFunc(reader, null);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            public RequestBase DeserializeRep(BinaryReader reader)
            {
                try
                {
                    return deserializeRepFunc(reader, null);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            public void MergeRequestReply(RequestBase req, RequestBase rep)
            {
                mergeReqRepFunc(req as T, rep as T);
            }
        }

        /// <summary>
        /// Registry keyed by the exact message type; entries are added only by CreateSerializer and
        /// never replaced.
        /// </summary>
        private Dictionary<Type, ISerializer> typeToSerializer = new Dictionary<Type, ISerializer>();

        /// <summary>
        /// Guards only the token bag; the serializer registry is used without taking this lock.
        /// </summary>
        private object lockObj = new object();
        private TokenFilterBag bag = new TokenFilterBag(0);

        public MessageSerializer()
        {
        }

        /// <summary>
        /// Empties the registry, so every type must be parsed again before use; Cleanup does the
        /// same.
        /// </summary>
        public void Initialize()
        {
            typeToSerializer.Clear();
        }

        public void Parse<T>()
        {
            Parse(typeof(T));
        }

        /// <summary>
        /// Scans all public and non-public static methods of type, keys each recognized method name
        /// by its second parameter type, and registers a serializer for every type that has both a
        /// Serialize and a Deserialize method.
        /// </summary>
        public void Parse(Type type)
        {
            Dictionary<Type, MethodInfo> serializerTable = new Dictionary<Type, MethodInfo>();
            Dictionary<Type, MethodInfo> serializerReqTable = new Dictionary<Type, MethodInfo>();
            Dictionary<Type, MethodInfo> serializerRepTable = new Dictionary<Type, MethodInfo>();
            Dictionary<Type, MethodInfo> deserializerTable = new Dictionary<Type, MethodInfo>();
            Dictionary<Type, MethodInfo> deserializerReqTable = new Dictionary<Type, MethodInfo>();
            Dictionary<Type, MethodInfo> deserializerRepTable = new Dictionary<Type, MethodInfo>();
            Dictionary<Type, MethodInfo> mergeReqRepTable = new Dictionary<Type, MethodInfo>();

            MethodInfo[] mi = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

            foreach (MethodInfo m in mi)
            {
                ParameterInfo[] pi = m.GetParameters();

                // Methods with fewer than two parameters cannot carry the message-type parameter
                // that keys the tables.
                if (pi.Length < 2)
                    continue;

                // Despite its name, retType holds the second parameter's type, the one after the
                // BinaryWriter or BinaryReader, and that type identifies the message.
                Type retType = pi[1].ParameterType;

                // IsSubclassOf is strict, so methods taking MessageCore itself are ignored; only
                // derived message types register.
                if (!retType.IsSubclassOf(typeof(MessageCore)))
                    continue;

                // Dictionary.Add throws ArgumentException if two methods of the same name take the
                // same second parameter type, which aborts the whole Parse call before any
                // serializer is created.
                switch (m.Name)
                {
                    case "Serialize":
                        serializerTable.Add(retType, m);
                        break;

                    case "SerializeReq":
                        serializerReqTable.Add(retType, m);
                        break;

                    case "SerializeRep":
                        serializerRepTable.Add(retType, m);
                        break;


                    case "Deserialize":
                        deserializerTable.Add(retType, m);
                        break;

                    case "DeserializeReq":
                        deserializerReqTable.Add(retType, m);
                        break;

                    case "DeserializeRep":
                        deserializerRepTable.Add(retType, m);
                        break;

                    case "MergeRequestReply":
                        mergeReqRepTable.Add(retType, m);
                        break;
                }
            }

            // Serialize drives registration: a type with Deserialize but no Serialize is silently
            // skipped, and the other five methods are optional.
            foreach (KeyValuePair<Type, MethodInfo> kvp in serializerTable) // Make Serializer
            {
                Type targetType = kvp.Key;

                MethodInfo seriMethod = kvp.Value;
                MethodInfo seriReqMethod = serializerReqTable.GetOrDefault(targetType);
                MethodInfo seriRepMethod = serializerRepTable.GetOrDefault(targetType);
                MethodInfo deseriMethod = deserializerTable.GetOrDefault(targetType);
                MethodInfo deseriReqMethod = deserializerReqTable.GetOrDefault(targetType);
                MethodInfo deseriRepMethod = deserializerRepTable.GetOrDefault(targetType);
                MethodInfo mergeReqRepmethod = mergeReqRepTable.GetOrDefault(targetType);

                // Without a Deserialize method the type is skipped with a warning rather than
                // registered half-complete.
                if (deseriMethod == null)
                {
                    Debug.LogWarning("MessageSerializer.Parse(): Can't find Deserializer for: " + targetType.FullName);
                    continue;
                }

                CreateSerializer(targetType, seriMethod, seriReqMethod, seriRepMethod, deseriMethod, deseriReqMethod, deseriRepMethod, mergeReqRepmethod);
            }
        }

        public void Cleanup()
        {
            typeToSerializer.Clear();
        }

        /// <summary>
        /// Unlike GetSerializer, this check logs nothing, so callers can probe a type before
        /// serializing.
        /// </summary>
        public bool IsSupported(Type type)
        {
            if (typeToSerializer.GetOrDefault(type) == null)
                return false;

            return true;
        }

        /// <summary>
        /// Dispatch uses msg.GetType(), the exact runtime type, so a subclass of a registered
        /// message is unsupported unless it was parsed itself; msg must not be null, and false
        /// means nothing was written.
        /// </summary>
        public bool Serialize(BinaryWriter writer, MessageCore msg)
        {
            ISerializer ser = GetSerializer(msg.GetType());

            if (ser == null)
                return false;

            ser.Serialize(writer, msg);
            return true;
        }

        public bool SerializeReq(BinaryWriter writer, RequestBase req)
        {
            ISerializer ser = GetSerializer(req.GetType());

            if (ser == null)
                return false;

            ser.SerializeReq(writer, req);
            return true;
        }

        public bool SerializeRep(BinaryWriter writer, RequestBase req)
        {
            ISerializer ser = GetSerializer(req.GetType());

            if (ser == null)
                return false;

            ser.SerializeRep(writer, req);
            return true;
        }

        /// <summary>
        /// The type argument only selects the serializer; T is unconstrained, so an unregistered or
        /// unrelated type logs an error and returns null.
        /// </summary>
        public MessageCore Deserialize<T>(BinaryReader reader)
        {
            return Deserialize(reader, typeof(T));
        }

        public RequestBase DeserializeReq<T>(BinaryReader reader)
        {
            return DeserializeReq(reader, typeof(T));
        }

        public RequestBase DeserializeRep<T>(BinaryReader reader)
        {
            return DeserializeRep(reader, typeof(T));
        }

        /// <summary>
        /// Null means either no serializer for type or a failure inside the deserializer; only the
        /// logged error tells the two apart.
        /// </summary>
        public MessageCore Deserialize(BinaryReader reader, Type type)
        {
            ISerializer ser = GetSerializer(type);

            if (ser == null)
                return null;

            return ser.Deserialize(reader);
        }

        public RequestBase DeserializeReq(BinaryReader reader, Type type)
        {
            ISerializer ser = GetSerializer(type);

            if (ser == null)
                return null;

            return ser.DeserializeReq(reader);
        }

        public RequestBase DeserializeRep(BinaryReader reader, Type type)
        {
            ISerializer ser = GetSerializer(type);

            if (ser == null)
                return null;

            return ser.DeserializeRep(reader);
        }

        /// <summary>
        /// Looks up the serializer from the request's runtime type and passes both objects to it;
        /// an unregistered type is logged and ignored.
        /// </summary>
        public void MergeRequestReply(RequestBase req, RequestBase rep)
        {
            ISerializer ser = GetSerializer(req.GetType());

            if (ser == null)
                return;

            ser.MergeRequestReply(req, rep);
        }

        /// <summary>
        /// SpawnExplicit and Despawn on the shared bag both go through lockObj, so concurrent
        /// callers do not interleave on the bag.
        /// </summary>
        public TokenFilter SpawnToken(int value)
        {
            lock (lockObj)
            {
                return bag.SpawnExplicit(value);
            }
        }

        public void DespawnToken(TokenFilter t)
        {
            lock (lockObj)
            {
                bag.Despawn(t);
            }
        }

        /// <summary>
        /// Builds typed delegates for each reflected method and wraps them in a
        /// Serializer&lt;targetType&gt; created by reflection. A type already present is left as
        /// is, so the first Parse that registers it wins. With throwOnBindFailure false,
        /// CreateDelegate returns null instead of throwing when a method's signature does not fit
        /// the delegate type.
        /// </summary>
        private void CreateSerializer(Type targetType, MethodInfo seriMethod, MethodInfo seriReqMethod, MethodInfo seriRepMethod, MethodInfo deseriMethod, MethodInfo deseriReqMethod, MethodInfo deseriRepMethod, MethodInfo mergeReqRepMethod)
        {
            if (typeToSerializer.ContainsKey(targetType))
                return;

            Type serializeDelType = typeof(Action<,>);
            // Serialize, SerializeReq and SerializeRep must each match Action<BinaryWriter,
            // targetType>, a static void method taking the writer and the message.
            Type serializeFuncType = serializeDelType.MakeGenericType(typeof(BinaryWriter), targetType);
            Delegate seriFunc = Delegate.CreateDelegate(serializeFuncType, seriMethod, false);
            Delegate seriReqFunc = seriReqMethod != null ? Delegate.CreateDelegate(serializeFuncType, seriReqMethod, false) : null;
            Delegate seriRepFunc = seriRepMethod != null ? Delegate.CreateDelegate(serializeFuncType, seriRepMethod, false) : null;

            Type deserializeDelType = typeof(Func<,,>);
            // Deserialize must fit Func<BinaryReader, targetType, MessageCore>; delegate return
            // covariance lets a method returning a class derived from MessageCore bind as well.
            Type deserializeFuncType = deserializeDelType.MakeGenericType(typeof(BinaryReader), targetType, typeof(MessageCore));
            Delegate deseriFunc = Delegate.CreateDelegate(deserializeFuncType, deseriMethod, false);

            Type deserializeRequestDelType = typeof(Func<,,>);
            // DeserializeReq and DeserializeRep share one shape, returning RequestBase.
            Type deserializeRequestFuncType = deserializeRequestDelType.MakeGenericType(typeof(BinaryReader), targetType, typeof(RequestBase));
            Delegate deseriReqFunc = deseriReqMethod != null ? Delegate.CreateDelegate(deserializeRequestFuncType, deseriReqMethod, false) : null;
            Delegate deseriRepFunc = deseriRepMethod != null ? Delegate.CreateDelegate(deserializeRequestFuncType, deseriRepMethod, false) : null;

            Type mergeRequestDelType = typeof(Action<,>);
            // The merge method takes two values of the target type, the request first and the
            // reply second, matching MergeRequestReply's argument order.
            Type mergeRequestFuncType = mergeRequestDelType.MakeGenericType(targetType, targetType);
            Delegate mergeReqRepFunc = mergeReqRepMethod != null ? Delegate.CreateDelegate(mergeRequestFuncType, mergeReqRepMethod, false) : null;

            Type serializerType = typeof(Serializer<>).MakeGenericType(targetType);
            ConstructorInfo[] ci = serializerType.GetConstructors();

            // Serializer<T> declares no constructor, so the compiler-supplied public parameterless
            // one is the only entry in ci.
            ISerializer trueSerializer = ci[0].Invoke(null) as ISerializer;
            trueSerializer.Initialize(seriFunc, seriReqFunc, seriRepFunc, deseriFunc, deseriReqFunc, deseriRepFunc, mergeReqRepFunc);

            typeToSerializer.Add(targetType, trueSerializer);
        }

        /// <summary>
        /// Single lookup used by every dispatch method; a missing type is logged as an error and
        /// yields null, which callers turn into false or null.
        /// </summary>
        private ISerializer GetSerializer(Type type)
        {
            ISerializer ser = typeToSerializer.GetOrDefault(type);

            if (ser == null)
            {
                Debug.LogError("MessageSerializer.GetSerializer(): No such type: " + type.FullName);
                return null;
            }

            return ser;
        }
    }
}
