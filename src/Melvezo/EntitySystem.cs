/*
 * Keeps static per-type registries of live entities and drives their per-frame updates. Inject and
 * Uninject run the reflection-based injectors. Register and Unregister hook the entity into the
 * dispatcher and add it to one list for its concrete type, one for each type named in its listing
 * attribute, and one for each effective interface. Per-type sheets and lists are built lazily and
 * cached in static dictionaries, and the lookup methods read those lists directly. A removal made
 * while a list is being iterated only flags the list. The pass that owns the iteration then sweeps
 * out entries whose IsInitialized is false, so every begun pass must reach its end to clear the
 * Iterating flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

namespace Melvezo
{
    public class EntitySystem
    {
        public EntitySystem()
        {
        }

        /// <summary>
        /// Registers a typed list factory for T ahead of time, so CreateList skips the reflection
        /// path for T. Dictionary.Add throws on a duplicate key, so this fails if T already has a
        /// factory, including one cached by CreateList.
        /// </summary>
        public static void PrepareAOT<T>()
        {
            listCreators.Add(typeof(T), new Func<IList>(Prepare<T>));
        }

        private static IList Prepare<T>()
        {
            return new List<T>();
        }

        /// <summary>
        /// Finds or builds the cached sheet for the runtime type, then runs the four injectors in a
        /// fixed order with parts last; Uninject runs the same steps in reverse.
        /// </summary>
        public static void Inject(EntityBase e)
        {
            Type sourceType = e.GetType();
            EntitySheet sheet = entitySheets.GetOrDefault(sourceType)
                ?? CreateSheet(sourceType);

            if (sheet.UseInjection)
            {
                GameSystem.TypeCatalog.Inject(e);
                AssetInjector.Inject(e);
                PrefabPool.Inject(e);
                GameSystem.PartCatalog.Inject(e); // Keep order. Be careful for cycle-reference.
            }
        }

        /// <summary>
        /// Unlike Inject, this never creates a sheet, so a type that was never injected or
        /// registered only logs an error and returns.
        /// </summary>
        public static void Uninject(EntityBase e)
        {
            EntitySheet sheet = entitySheets.GetOrDefault(e.GetType());
            if (sheet == null)
            {
                Debug.LogError("EntitySystem.Unregister(): No such Type: " + e.GetType());
                return;
            }

            if (sheet.UseInjection)
            {
                GameSystem.PartCatalog.Uninject(e); // Keep order. Be careful for cycle-reference.
                PrefabPool.Uninject(e);
                AssetInjector.Uninject(e);
                GameSystem.TypeCatalog.Uninject(e);
            }
        }

        /// <summary>
        /// For example, a type with one ListingAsTypes entry and two effective interfaces ends up
        /// in four lists. Nothing checks for duplicates, so registering the same entity twice lists
        /// it twice everywhere.
        /// </summary>
        public static void Register(EntityBase e)
        {
            Type sourceType = e.GetType();
            EntitySheet sheet = entitySheets.GetOrDefault(sourceType)
                ?? CreateSheet(sourceType);

            if (sheet.UseDispatcher)
            {
                GameSystem.Dispatcher.RegisterMethods(e, null);
            }

            if (sheet.UseListing)
            {
                AddToInstanceList(sheet.Type, e);

                for (int i = 0; i < sheet.ListingAsTypes.Length; ++i)
                {
                    AddToInstanceList(sheet.ListingAsTypes[i], e);
                }

                for (int i = 0; i < sheet.Interfaces.Count; ++i)
                {
                    AddToInstanceList(sheet.Interfaces[i], e);
                }
            }
        }

        /// <summary>
        /// Undoes Register in reverse order. A removal from a list that is being iterated is
        /// deferred, so the entity stays visible in that list until the pass ends and sweeps it.
        /// </summary>
        public static void Unregister(EntityBase e)
        {
            Type sourceType = e.GetType();
            EntitySheet sheet = entitySheets.GetOrDefault(sourceType);
            if (sheet == null)
            {
                Debug.LogError($"EntitySystem.Unregister(): No such Type: {sourceType}");
                return;
            }

            if (sheet.UseListing)
            {
                for (int i = 0; i < sheet.Interfaces.Count; ++i)
                {
                    RemoveFromInstanceList(sheet.Interfaces[i], e);
                }

                for (int i = 0; i < sheet.ListingAsTypes.Length; ++i)
                {
                    RemoveFromInstanceList(sheet.ListingAsTypes[i], e);
                }

                RemoveFromInstanceList(sheet.Type, e);
            }

            if (sheet.UseDispatcher)
            {
                GameSystem.Dispatcher.UnregisterMethods(e, null);
            }
        }

        /// <summary>
        /// Sums every list, including interface and listing lists, so an entity registered under
        /// three keys counts three times. Entities still waiting for a deferred removal are counted
        /// too.
        /// </summary>
        public static int GetTotalEntityCount()
        {
            int count = 0;

            foreach (KeyValuePair<Type, InstanceList> kv in typeToList)
            {
                count += kv.Value.List.Count;
            }

            return count;
        }

        /// <summary>
        /// Returns the live internal list, not a copy, or null if no list has been created for
        /// exactly T. CreateList builds each list with its key as the element type, so the cast to
        /// List&lt;T&gt; matches.
        /// </summary>
        public static List<T> GetList<T>()
        {
            InstanceList instanceList = typeToList.GetOrDefault(typeof(T));
            if (instanceList == null)
            {
                return null;
            }

            return instanceList.List as List<T>;
        }

        /// <summary>
        /// Returns a snapshot copy that later registrations and removals do not change, or null
        /// when no list exists for T.
        /// </summary>
        public static List<T> GetNewList<T>()
        {
            InstanceList instanceList = typeToList.GetOrDefault(typeof(T));
            if (instanceList == null)
            {
                return null;
            }

            List<T> list = instanceList.List as List<T>;
            return new List<T>(list);
        }

        public static T GetInstance<T>() where T : class
        {
            return GetInstance(typeof(T)) as T;
        }

        /// <summary>
        /// Returns the first entry, or null for a missing or empty list. With several entries,
        /// which one is first depends on registration and removal order.
        /// </summary>
        public static object GetInstance(Type t)
        {
            InstanceList instanceList = typeToList.GetOrDefault(t);
            if (instanceList == null)
            {
                return null;
            }

            if (instanceList.List.Count == 0)
            {
                return null;
            }

            return instanceList.List[0];
        }

        public static T GetUniqueInstance<T>() where T : class
        {
            return GetUniqueInstance(typeof(T)) as T;
        }

        /// <summary>
        /// Returns null both when there is no instance and when there are two or more, so a null
        /// result does not tell these cases apart.
        /// </summary>
        public static object GetUniqueInstance(Type t)
        {
            InstanceList instanceList = typeToList.GetOrDefault(t);
            if (instanceList == null)
            {
                return null;
            }

            if (instanceList.List.Count != 1)
            {
                return null;
            }

            return instanceList.List[0];
        }

        /// <summary>
        /// Walks the list keyed by TListing and returns the first entry that is also a TConcrete.
        /// It returns null when the list is missing or empty, or when no entry matches.
        /// </summary>
        public static TConcrete GetInstance<TConcrete, TListing>() where TConcrete : class
        {
            InstanceList instanceList = typeToList.GetOrDefault(typeof(TListing));
            if (instanceList == null)
            {
                return null;
            }

            if (instanceList.List.Count == 0)
            {
                return null;
            }

            for (int i = 0; i < instanceList.List.Count; ++i)
            {
                object instance = instanceList.List[i];
                var instanceT = instance as TConcrete;
                if (instanceT != null)
                {
                    return instanceT;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls Update on each initialized entity in T's list. Iterating is set for the loop, so
        /// unregistrations made from inside an Update only flag the list. There is no try/catch
        /// here: an exception leaves Iterating set, and later calls for T log and return.
        /// </summary>
        public static void Update<T>() where T : EntityBase
        {
            InstanceList instanceList = typeToList.GetOrDefault(typeof(T));
            if (instanceList == null)
            {
                return;
            }

            if (instanceList.Iterating)
            {
                // This case will never happen.
                Debug.LogError("EntitySystem.Update(): Last iteration terminated abnormally: " + typeof(T).FullName);
                return;
            }

            instanceList.Iterating = true;
            List<T> list = instanceList.List as List<T>;
            for (int i = 0; i < list.Count; ++i)
            {
                var e = list[i];
                // Entries whose IsInitialized is false are skipped, including ones already cleaned
                // up earlier in this pass.
                if (e.IsInitialized)
                {
                    e.Update();
                }
            }

            // The sweep walks backward, so removing entry i only disturbs positions that were
            // already checked. It drops every entry whose IsInitialized is false.
            if (instanceList.UnregisteringHappens == true)
            {
                for (int i = list.Count - 1; 0 <= i; --i)
                {
                    var e = list[i];
                    if (!e.IsInitialized)
                    {
                        list.SwitchingRemove(e);
                    }
                }
                instanceList.UnregisteringHappens = false;
            }

            instanceList.Iterating = false;
        }

        /// <summary>
        /// Works like Update&lt;T&gt; but is keyed by an interface, and it calls Update on every
        /// entry regardless of IsInitialized. An exception is logged and ends the loop, so later
        /// entries miss this pass, but the sweep and the flag reset still run.
        /// </summary>
        public static void UpdateInterface<T>() where T : IEntityUpdate
        {
            InstanceList instanceList = typeToList.GetOrDefault(typeof(T));
            if (instanceList == null)
            {
                return;
            }

            if (instanceList.Iterating)
            {
                // This case will never happen.
                Debug.LogError("EntitySystem.UpdateInterface(): Last iteration terminated abnormally: " + typeof(T).FullName);
                return;
            }

            instanceList.Iterating = true;
            List<T> list = instanceList.List as List<T>;

            try
            {
                for (int i = 0; i < list.Count; ++i)
                {
                    var e = list[i];
                    e.Update();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            if (instanceList.UnregisteringHappens == true)
            {
                for (int i = list.Count - 1; 0 <= i; --i)
                {
                    // The cast holds because entries only come from Register and CleanupExcept,
                    // and both add EntityBase instances.
                    var e = list[i] as EntityBase;
                    if (!e.IsInitialized)
                    {
                        list.SwitchingRemove(e);
                    }
                }
                instanceList.UnregisteringHappens = false;
            }

            instanceList.Iterating = false;
        }

        /// <summary>
        /// Opens a manual pass: returns the live list and sets Iterating so removals are deferred.
        /// It must be paired with EndIteration&lt;T&gt; for the same T, otherwise removals for that
        /// key stay pending.
        /// </summary>
        public static List<T> BeginIteration<T>()
        {
            InstanceList instanceList = typeToList.GetOrDefault(typeof(T));
            if (instanceList == null)
            {
                return null;
            }

            if (instanceList.Iterating)
            {
                // This case will never happen.
                Debug.LogError("EntitySystem.Update(): Last iteration terminated abnormally: " + typeof(T).Name);
                // On a nested begin, the list is still returned and the flag stays set, so the
                // first EndIteration clears it for the outer pass as well.
                return instanceList.List as List<T>;
            }

            instanceList.Iterating = true;
            return instanceList.List as List<T>;
        }

        /// <summary>
        /// Closes a pass opened by BeginIteration&lt;T&gt;: sweeps out entries whose removal was
        /// deferred, then clears Iterating. Without a matching begin it only logs an error.
        /// </summary>
        public static void EndIteration<T>()
        {
            InstanceList instanceList = typeToList.GetOrDefault(typeof(T));
            if (instanceList == null)
            {
                return;
            }

            if (!instanceList.Iterating)
            {
                // This case will never happen.
                Debug.LogError("EntitySystem.EndIteration(): BeginIteration() not invoked: " + typeof(T).Name);
                return;
            }

            if (instanceList.UnregisteringHappens == true)
            {
                var list = instanceList.List as List<T>;
                for (int i = list.Count - 1; 0 <= i; --i)
                {
                    var e = list[i] as EntityBase;
                    if (!e.IsInitialized)
                    {
                        list.SwitchingRemove(e);
                    }
                }
                instanceList.UnregisteringHappens = false;
            }

            instanceList.Iterating = false;
        }

        /// <summary>
        /// Drains each concrete-type list by calling Cleanup on its first entry until the list is
        /// empty. This relies on an entity's Cleanup unregistering it and so removing it from this
        /// list. Interface keys are skipped because their entries also sit in a concrete list. With
        /// debug set, each leftover entity is logged before it is cleaned.
        /// </summary>
        public static void Cleanup(bool debug = false)
        {
            foreach (KeyValuePair<Type, InstanceList> kv in typeToList)
            {
                if (kv.Key.IsInterface)
                {
                    // Process at concrete type.
                    continue;
                }
                var e = null as EntityBase;
                IList list = kv.Value.List;
                while (0 < list.Count)
                {
                    var newE = list[0] as EntityBase;
                    if (debug)
                    {
                        Debug.LogError("EntitySystem.Cleanup(): Entity left: " + newE.GetType());
                    }
                    // If the same entity is still first after its own Cleanup, it did not remove
                    // itself, so it is dropped directly to keep the loop moving.
                    if (newE == e)
                    {
                        Debug.LogError("EntitySystem.Cleanup(): Invalid Object: " + newE.GetType().FullName);
                        list.RemoveAt(0);
                        continue;
                    }
                    newE.Cleanup(); // Low performance (O(n) at Unregister())
                    e = newE;
                }
            }
        }

        /// <summary>
        /// Drains only T's list by cleaning its first entry until none is left. Each entry's
        /// Cleanup must take it out of this list for the loop to advance.
        /// </summary>
        public static void Cleanup<T>()
        {
            Type t = typeof(T);
            InstanceList instanceList = typeToList.GetOrDefault(t);
            if (instanceList == null)
            {
                return;
            }

            IList list = instanceList.List;
            while (0 < list.Count)
            {
                var child = list[0] as EntityBase;
                child.Cleanup();
            }
        }

        /// <summary>
        /// Pulls the excepted entity out of its concrete-type list, cleans up everything else, then
        /// appends it back at the end of that list.
        /// </summary>
        public static void CleanupExcept(EntityBase exceptedEntity)
        {
            InstanceList instanceList = typeToList.GetOrDefault(exceptedEntity.GetType());
            if (instanceList == null)
            {
                Debug.LogError("EntitySystem.CleanupExcept(): No such Type: " + exceptedEntity.GetType());
                return;
            }

            instanceList.List.SwitchingRemove(exceptedEntity);
            Cleanup();
            instanceList.List.Add(exceptedEntity);
        }

        /// <summary>
        /// Per-type registration plan built once by CreateSheet. The defaults turn injection,
        /// dispatching and listing on, with no extra listing types.
        /// </summary>
        private class EntitySheet
        {
            public Type Type;

            public bool UseInjection                       = true;
            public bool UseDispatcher                      = true;
            public bool UseListing                         = true;

            public Type[] ListingAsTypes                   = new Type[0];

            public List<Type> Interfaces                   = new List<Type>();
        }

        /// <summary>
        /// Uses a factory registered by PrepareAOT when one exists. Otherwise it builds
        /// List&lt;t&gt; through reflection and caches that factory, so the constructor lookup
        /// happens once per type. Add throws if t already has a list, so callers check typeToList
        /// first.
        /// </summary>
        private static InstanceList CreateList(Type t)
        {
            Func<IList> creator = listCreators.GetOrDefault<Type, Func<IList>>(t);
            if (creator == null)
            {
                Type listType = typeof(List<>).MakeGenericType(t);
                ConstructorInfo ctor = listType.GetConstructor(TypeEx.ZERO_TYPE_ARRAY);
                creator = () => ctor.Invoke(null) as IList;
                listCreators.Add(t, creator);
            }

            InstanceList instanceList = new InstanceList();
            instanceList.List = creator();
            typeToList.Add(t, instanceList);

            return instanceList;
        }

        /// <summary>
        /// Attribute values replace the defaults only when the attribute is present. GetInterfaces
        /// returns every interface the type implements, including inherited ones, and each is
        /// filtered by IsEffectiveInterface.
        /// </summary>
        private static EntitySheet CreateSheet(Type t)
        {
            EntitySheet sheet = new EntitySheet();
            sheet.Type = t;

            EntitySheetAttribute sheetAttribute = t.GetAttribute<EntitySheetAttribute>(false);
            if (sheetAttribute != null)
            {
                sheet.UseInjection                = sheetAttribute.UseInjection;
                sheet.UseDispatcher               = sheetAttribute.UseDispatcher;
            }

            EntityListingAttribute listingAttribute = t.GetAttribute<EntityListingAttribute>(false);
            if (listingAttribute != null)
            {
                sheet.UseListing                  = listingAttribute.UseListing;
                sheet.ListingAsTypes              = listingAttribute.ListingAsTypes;
            }

            Type[] interfaces = sheet.Type.GetInterfaces();
            for (int i = 0; i < interfaces.Length; ++i)
            {
                if (IsEffectiveInterface(interfaces[i]))
                {
                    sheet.Interfaces.Add(interfaces[i]);
                }
            }
            entitySheets.Add(sheet.Type, sheet);

            return sheet;
        }

        /// <summary>
        /// Drops IEntityBase, IEntityUpdate and anything assignable to the disposable or resettable
        /// base interfaces, so those lifecycle interfaces never get instance lists. Interfaces
        /// derived from IEntityUpdate are kept, which gives UpdateInterface a list to walk.
        /// </summary>
        private static bool IsEffectiveInterface(Type interf)
        {
            // Ignore basic interface.
            if (interf == typeof(IEntityBase) || interf == typeof(IEntityUpdate))
            {
                return false;
            }

            if (typeof(IDisposableEntityBase).IsAssignableFrom(interf) ||
                typeof(IResettableEntityBase).IsAssignableFrom(interf))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the list on first use, so lists exist only for keys that something has
        /// registered under.
        /// </summary>
        private static void AddToInstanceList(Type regardAsType, EntityBase e)
        {
            InstanceList instanceList = typeToList.GetOrDefault(regardAsType)
                ?? CreateList(regardAsType);

            instanceList.List.Add(e);
        }

        /// <summary>
        /// While the list is being iterated, the entity is not removed; only the flag is set. The
        /// later sweep removes it only if its IsInitialized is false by then.
        /// </summary>
        private static void RemoveFromInstanceList(Type regardAsType, EntityBase e)
        {
            InstanceList instanceList = typeToList.GetOrDefault(regardAsType);
            if (instanceList == null)
            {
                Debug.LogError("EntitySystem.Unregister(): No such Type: " + regardAsType);
                return;
            }

            if (instanceList.Iterating)
            {
                instanceList.UnregisteringHappens = true;
            }
            else
            {
                instanceList.List.SwitchingRemove(e);
            }
        }

        /// <summary>
        /// Caches of per-type sheets and list factories, filled on first use of each type.
        /// </summary>
        private static Dictionary<Type, EntitySheet> entitySheets   = new Dictionary<Type, EntitySheet>();
        private static Dictionary<Type, Func<IList>> listCreators   = new Dictionary<Type, Func<IList>>();

        private class InstanceList
        {
            public IList List;
            public bool Iterating                       = false; // Disable SwitchingRemove() invoking.
            /// <summary>
            /// Set when a removal was deferred; it tells the end of the pass to sweep.
            /// </summary>
            public bool UnregisteringHappens            = false;
        }

        /// <summary>
        /// Keys are concrete types, ListingAsTypes entries and effective interfaces. A list is kept
        /// after it empties.
        /// </summary>
        private static Dictionary<Type, InstanceList> typeToList    = new Dictionary<Type, InstanceList>();
    }
}
