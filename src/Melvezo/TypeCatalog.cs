/*
 * Keeps object instances keyed by their runtime type and an optional name, and fills fields and
 * properties marked with InjectionAttribute through reflection. Register stores an instance and
 * indexes its type by short and full name. It then retries any queued post-injections waiting on
 * that type and name, and sends Registered messages through the Dispatcher given to Initialize;
 * Unregister reverses these steps. Inject scans a type's hierarchy once, caches the marked
 * members, and fills each one from the registry or from EntitySystem. Members that cannot be
 * filled and are flagged PostInject are queued until a matching Register.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
    public class TypeCatalog
    {        
        /// <summary>
        /// Only instance members are scanned, public and non-public alike. Static members are never
        /// found for injection.
        /// </summary>
        private const BindingFlags FLAGS = BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.SetField|BindingFlags.SetProperty;
        private Dispatcher dispatcher;
        /// <summary>
        /// Per-type cache of marked members. CreateInjectionInfo fills it once for each concrete
        /// type, and only Cleanup clears it.
        /// </summary>
        Dictionary<Type, List<InjectionInfo>> typeInjectionInfoes = new Dictionary<Type, List<InjectionInfo>>();
        /// <summary>
        /// Maps each type to a map from name to instance. A null name is stored as string.Empty, so
        /// "unnamed" and "" are the same key.
        /// </summary>
        Dictionary<Type, Dictionary<object, object>> typeMap = new Dictionary<Type, Dictionary<object, object>>();
        /// <summary>
        /// Type.Name is not unique across namespaces, so two registered types with the same short
        /// name share one entry here.
        /// </summary>
        Dictionary<string, Type> nameToType = new Dictionary<string, Type>();
        Dictionary<string, Type> fullNameToType = new Dictionary<string, Type>();
        /// <summary>
        /// Pending post-injections are bucketed by how the attribute identifies its target (exact
        /// member Type, TypeName or TypeFullName), then by the requested instance name.
        /// </summary>
        Dictionary<Type, Dictionary<object, List<PostInjectEntry>>> typeToPostInjection = new Dictionary<Type, Dictionary<object, List<PostInjectEntry>>>();
        Dictionary<string, Dictionary<object, List<PostInjectEntry>>> typeNameToPostInjection = new Dictionary<string, Dictionary<object, List<PostInjectEntry>>>();
        Dictionary<string, Dictionary<object, List<PostInjectEntry>>> typeFullNameToPostInjection = new Dictionary<string, Dictionary<object, List<PostInjectEntry>>>();
        public TypeCatalog() {}
        
        public void Initialize(Dispatcher dispatcher_) {
            this.dispatcher = dispatcher_;
        }

        /// <summary>
        /// The dispatcher is cleared here, so Initialize must be called again before any Register
        /// or Unregister.
        /// </summary>
        public void Cleanup() {
            this.typeFullNameToPostInjection.Clear();
            this.typeNameToPostInjection.Clear();
            this.typeToPostInjection.Clear();
            this.fullNameToType.Clear();
            this.nameToType.Clear();
            this.typeMap.Clear();
            this.typeInjectionInfoes.Clear();
            this.dispatcher = null;
        }

        /// <summary>
        /// Returns false when the same type already holds an instance under this name, for example
        /// a second unnamed instance. In that case no post-injection or notification happens.
        /// Post-injection runs before notification, so waiting members are already filled when
        /// listeners hear about the instance.
        /// </summary>
        public bool Register(object obj, object name = null) {
            var type = obj.GetType();
            var nameMap = this.typeMap.GetOrDefault(type);
            if (nameMap == null) {
                nameMap = new Dictionary<object, object>();
                this.typeMap.Add(type, nameMap);

                this.nameToType.AddOrUpdate(type.Name, type);
                this.fullNameToType.AddOrUpdate(type.FullName, type);
            }            
            var isOk = nameMap.TryAdd(name ?? string.Empty, obj);
            if (isOk) {
                this.PostInject(type, name);
                this.NotifyRegistered(type, obj, name);                
            } 
            return isOk;
        }

        /// <summary>
        /// Removal is by type and name only, and obj is used just for the notification. When the
        /// type's last instance is removed, its short-name and full-name indexes are dropped too,
        /// even if the removal itself failed.
        /// </summary>
        public bool Unregister(object obj, object name = null) {
            var type = obj.GetType();
            var nameMap = this.typeMap.GetOrDefault(type);
            if (nameMap == null) return false;
            var isOk = nameMap.Remove(name ?? string.Empty);
            if (isOk) {
                this.NotifyUnregistered(type, obj, name);
            }
            if (nameMap.Count == 0) {
                this.fullNameToType.Remove(type.FullName);
                this.nameToType.Remove(type.Name);
                this.typeMap.Remove(type);
            }            
            return isOk;
        }

        /// <summary>
        /// The lookup matches the runtime type exactly, so asking for a base class or an interface
        /// finds nothing unless an instance was registered with exactly that runtime type.
        /// </summary>
        public T Find<T>(object objName = null) where T : class {
            return this.Find(typeof(T), objName) as T;
        }

        public object Find(Type type, object objName = null) {
            var nameMap = this.typeMap.GetOrDefault(type);
            if (nameMap == null) return null;
            return nameMap.GetOrDefault(objName ?? string.Empty);
        }

        /// <summary>
        /// The short name resolves only while some instance of that type is registered, because the
        /// index entry is removed along with the type's last instance.
        /// </summary>
        public object FindByTypeName(string typeName, object objName = null) {
            var type = this.nameToType.GetOrDefault(typeName);
            if (type == null) return null;
            var nameMap = this.typeMap.GetOrDefault(type);
            if (nameMap == null) return null;
            return nameMap.GetOrDefault(objName ?? string.Empty);
        }

        public object FindByTypeFullName(string typeFullName, object objName = null) {
            var type = this.fullNameToType.GetOrDefault(typeFullName);
            if (type == null) return null;
            var nameMap = this.typeMap.GetOrDefault(type);
            if (nameMap == null) return null;
            return nameMap.GetOrDefault(objName ?? string.Empty);
        }

        /// <summary>
        /// Each member is injected on its own. A member that throws is logged and the rest still
        /// proceed, and the per-member success result is ignored.
        /// </summary>
        public void Inject(object obj) {
            var type = obj.GetType();
            var list = this.typeInjectionInfoes.GetOrDefault(type) ?? this.CreateInjectionInfo(type);
            for (int i = 0; i < list.Count; i++) {
                var info = list[i];                                
                try {
                    this.InjectMember(obj, info);
                } catch (Exception) {
                    Debug.LogError("TypeCatalog.Inject(): Failed to injection: " + info.MemberInfo.DumpString());
                }
            }            
        }

        /// <summary>
        /// Requires that Inject was called earlier for this type, since the member list comes only
        /// from the cache. Every cached member is set to null, and any queued post-injection for it
        /// is dropped.
        /// </summary>
        public void Uninject(object obj) {
            var type = obj.GetType();
            var list = this.typeInjectionInfoes.GetOrDefault(type);
            if (list == null) {
                Debug.LogError("TypeCatalog.Uninject(): This object type has never injected: " + obj.GetType());
                return;
            }
            for (int i = 0; i < list.Count; i++) {
                this.UninjectMember(obj, list[i]);
            }           
        }
        
        /// <summary>
        /// The list is cached before it is filled. The loop walks from the concrete type up through
        /// its base types to object, and the IsDeclaredOn check records each member only at the
        /// level that declares it.
        /// </summary>
        private List<InjectionInfo> CreateInjectionInfo(Type type) {
            var list = new List<InjectionInfo>();
            this.typeInjectionInfoes.Add(type, list);            
            while (type != typeof(object)) {
                var members = type.GetMembers(FLAGS);                
                foreach (var member in members) {
                    if (!member.IsDeclaredOn(type)) continue;
                    var attr = member.GetAttribute<InjectionAttribute>(false);
                    if (attr == null) continue;
                    InjectionInfo info = new InjectionInfo();
                    info.MemberInfo = member;
                    info.Attribute = attr;
                    info.MemberType = member.GetFieldOrPropertyType();
                    info.IsEntity = info.MemberType.IsSubclassOf(typeof(EntityBase));
                    info.IsInterface = info.MemberType.IsInterface;
                    info.PropertyInfo = member as PropertyInfo;
                    info.FieldInfo = member as FieldInfo;
                    list.Add(info); 
                }
                type = type.BaseType;
            }
            return list;
        }

        /// <summary>
        /// Resolution order: EntityBase-derived members come only from EntitySystem. Other members
        /// use the type from FindTargetType plus Attribute.Name, and fall back to EntitySystem if
        /// no registered instance exists. If TypeName or TypeFullName names a type that is not
        /// registered, targetType is null and there is no fallback. A null result is queued when
        /// PostInject is set (even if CanBeNull is also set), ignored when only CanBeNull is set,
        /// and logged otherwise.
        /// </summary>
        private bool InjectMember(object obj, InjectionInfo info) {
            object injection = null;            
            if (info.IsEntity) {
                injection = this.InjectFromEntity(info);
            } else {
                var targetType = this.FindTargetType(info);
                if (targetType != null) {
                    injection = this.Find(targetType, info.Attribute.Name);
                    if (injection == null) {
                        injection = this.InjectFromEntity(info);
                    }
                } 
            }
            if (injection == null) {
                if (info.Attribute.PostInject) {
                    this.AddPostInjection(obj, info);
                    return false;
                }
                if (info.Attribute.CanBeNull) {
                    return false;
                } 
                Debug.LogError("GameSystem.InjectMember(): Can't find the Type: " + info.MemberInfo.DumpString());
                return false;
            }            
            if (info.FieldInfo != null) {
                info.FieldInfo.SetValue(obj, injection);
            } else if (info.PropertyInfo != null) {
                info.PropertyInfo.SetValue(obj, injection, null);
            } else {
                Debug.LogError("GameSystem.InjectMember(): FAIL: " + info.MemberInfo.DumpString()); 
            }
            return true;
        }

        /// <summary>
        /// A unique instance is preferred. Only when none exists and null is not allowed is any
        /// instance accepted, with a warning naming the member. With CanBeNull set, only a unique
        /// instance is used.
        /// </summary>
        private object InjectFromEntity(InjectionInfo info) {
            var injection = EntitySystem.GetUniqueInstance(info.MemberType);
            if (injection == null && info.Attribute.CanBeNull == false) {
                injection = EntitySystem.GetInstance(info.MemberType);
                if (injection != null) {
                    Debug.LogWarning("EntitySystem.Inject(): Multiple Entity: " + info.MemberInfo.DumpString());
                }                
            }  
            return injection;
        }

        /// <summary>
        /// Each info holds either a PropertyInfo or a FieldInfo, never both, so the order of the
        /// checks here does not matter.
        /// </summary>
        private void UninjectMember(object obj, InjectionInfo info) {
            if (info.Attribute.PostInject) {
                this.RemovePostInjection(obj, info);
            }

            if (info.PropertyInfo != null) {
                info.PropertyInfo.SetValue(obj, null, null);
            } else if (info.FieldInfo != null) {
                info.FieldInfo.SetValue(obj, null);
            } else {
                Debug.LogError("GameSystem.Uninject(): FAIL: " + info.MemberInfo.DumpString()); 
            }
        }

        /// <summary>
        /// TypeName takes priority over TypeFullName, which takes priority over the declared member
        /// type. Names resolve only against currently registered types.
        /// </summary>
        private Type FindTargetType(InjectionInfo info) {
            var attr = info.Attribute;
            if (!attr.TypeName.IsNullOrEmpty()) return this.nameToType.GetOrDefault(attr.TypeName);
            if (!attr.TypeFullName.IsNullOrEmpty()) return this.fullNameToType.GetOrDefault(attr.TypeFullName);            
            return info.MemberType;
        }

        #region Notification Methods
        /// <summary>
        /// Each event is sent twice: once as the plain message keyed by the Type, and once as the
        /// WithFullName variant keyed by the type's full name string. Both carry the same data.
        /// </summary>
        public class Registered : MessageBase {
            public Type Type;
            public object Name;
            public object Instance;
        }
        public class RegisteredWithFullName : MessageBase {
            public Type Type;
            public object Name;
            public object Instance;
        }   
        public class Unregistered : MessageBase {
            public Type Type;
            public object Name;
            public object Instance;
        }
        public class UnregisteredWithFullName: MessageBase {
            public Type Type;
            public object Name;
            public object Instance;
        }

        /// <summary>
        /// These message objects are reused on every call, and Instance is set to null after
        /// dispatch. Handlers must copy anything they need rather than keep the message.
        /// </summary>
        Registered registeredMsg = new Registered();
        RegisteredWithFullName registeredFullNameMsg = new RegisteredWithFullName();   
        Unregistered unregisteredMsg = new Unregistered();
        UnregisteredWithFullName unregisteredFullNameMsg = new UnregisteredWithFullName();            

        private void NotifyRegistered(Type type, object obj, object name) {
            this.registeredMsg.Type = type;
            this.registeredMsg.Instance = obj;
            this.registeredMsg.Name = name;        
            this.dispatcher.Dispatch(this.registeredMsg, this.registeredMsg.Type);
        
            this.registeredFullNameMsg.Type = type;
            this.registeredFullNameMsg.Instance = obj;
            this.registeredFullNameMsg.Name = name;
            this.dispatcher.Dispatch(this.registeredFullNameMsg, type.FullName);
                
            this.registeredMsg.Instance = null;
            this.registeredFullNameMsg.Instance = null;
        }

        private void NotifyUnregistered(Type type, object obj, object name) {
            this.unregisteredMsg.Type = type;
            this.unregisteredMsg.Instance = obj;
            this.unregisteredMsg.Name = name;        
            this.dispatcher.Dispatch(this.unregisteredMsg, this.unregisteredMsg.Type);
            
            this.unregisteredFullNameMsg.Type = type;
            this.unregisteredFullNameMsg.Instance = obj;
            this.unregisteredFullNameMsg.Name = name;
            this.dispatcher.Dispatch(this.unregisteredFullNameMsg, type.FullName);
                
            this.unregisteredMsg.Instance = null;
            this.unregisteredFullNameMsg.Instance = null;
        }
        #endregion

        #region Post Injection        
        /// <summary>
        /// List.Remove compares these structs field by field, so an entry matches only for the same
        /// Obj and the same cached InjectionInfo instance. That holds because InjectionInfo objects
        /// are cached per type.
        /// </summary>
        private struct PostInjectEntry {
            public object Obj;        
            public InjectionInfo Info;
        }

        /// <summary>
        /// The bucket chosen here follows the same priority as FindTargetType, and GetOrNew creates
        /// missing maps and lists. A null Attribute.Name is stored under string.Empty to match
        /// Register.
        /// </summary>
        private void AddPostInjection(object obj, InjectionInfo info) {
            Dictionary<object, List<PostInjectEntry>> nameMap;
            var attr = info.Attribute;
            if (!attr.TypeName.IsNullOrEmpty()) {
                nameMap = this.typeNameToPostInjection.GetOrNew(attr.TypeName);
            } else if (!attr.TypeFullName.IsNullOrEmpty()) {
                nameMap = this.typeFullNameToPostInjection.GetOrNew(attr.TypeFullName);
            } else {
                nameMap = this.typeToPostInjection.GetOrNew(info.MemberType);
            }
            var list = nameMap.GetOrNew(info.Attribute.Name ?? string.Empty);
            list.Add(new PostInjectEntry { Obj = obj, Info = info, });
        }

        /// <summary>
        /// Uses the same bucket rule as AddPostInjection, and removes only the first matching
        /// entry.
        /// </summary>
        private void RemovePostInjection(object obj, InjectionInfo info) {
            var nameMap = this.GetPostInjectionNameMap(info);
            if (nameMap == null) return;
            var list = nameMap.GetOrDefault(info.Attribute.Name ?? string.Empty);
            if (list != null) {
                list.Remove(new PostInjectEntry { Obj = obj, Info = info, });
            }
        }

        /// <summary>
        /// Example: a member whose attribute has TypeName "Foo" and no Name is queued under
        /// typeNameToPostInjection["Foo"][""]; registering an unnamed instance of a type named Foo
        /// injects it. The exact-type bucket is keyed by the member's declared type but looked up
        /// by the registered runtime type, so a member typed as an interface is never resolved
        /// through it.
        /// </summary>
        private void PostInject(Type type, object name) {
            name = name ?? string.Empty;
            this.PostInject(this.typeToPostInjection.GetOrDefault(type), name);
            this.PostInject(this.typeNameToPostInjection.GetOrDefault(type.Name), name);
            this.PostInject(this.typeFullNameToPostInjection.GetOrDefault(type.FullName), name);
        }

        private void PostInject(Dictionary<object, List<PostInjectEntry>> nameMap, object name) {
            if (nameMap == null) return;
            var list = nameMap.GetOrDefault(name);
            if (list == null) return;
            // Entries stay in the list after a successful injection, so registering a matching
            // instance again injects those members again.
            for (int i = 0; i < list.Count; i++) {
                var item = list[i];
                this.InjectMember(item.Obj, item.Info);
            }
        }

        private Dictionary<object, List<PostInjectEntry>> GetPostInjectionNameMap(InjectionInfo info) {
            var attr = info.Attribute;
            if (!attr.TypeName.IsNullOrEmpty()) return this.typeNameToPostInjection.GetOrDefault(attr.TypeName);
            if (!attr.TypeFullName.IsNullOrEmpty()) return this.typeFullNameToPostInjection.GetOrDefault(attr.TypeFullName);
            return this.typeToPostInjection.GetOrDefault(info.MemberType);
        }
        #endregion                

        /// <summary>
        /// 인젝션 정보 저장
        /// </summary>
        private class InjectionInfo {
            public MemberInfo MemberInfo;
            public InjectionAttribute Attribute;
            public Type MemberType;
            /// <summary>
            /// IsSubclassOf excludes the type itself, so a member declared exactly as EntityBase is
            /// not treated as an entity.
            /// </summary>
            public bool IsEntity;
            public bool IsInterface;
            public PropertyInfo PropertyInfo;
            public FieldInfo FieldInfo;            
        }
    }
}
