/*
 * Indexes the types of one assembly into lookup tables and creates instances from them by name.
 * The tables are keyed by a registered attribute, base class, interface, name prefix, name suffix
 * or namespace prefix. Callers first register keys with the Add methods, each of which starts an
 * empty table, then call Build, which scans every type of the assembly and refills each registered
 * table by simple type name. The Find methods read those tables, and the Create methods
 * instantiate the found type through Activator. Setting Head makes a catalog a forwarder: its
 * properties and its Add, Find and Create calls go to Head, while Build does nothing and Clear
 * resets only this instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Melvezo
{
    public class AssemblyCatalog
    {
        /// <summary>
        /// Each table maps a registered key to the matching types keyed by their simple Name; the
        /// inner dictionaries stay empty until Build fills them.
        /// </summary>
        private Dictionary<Type, Dictionary<string, Type>> attributedTypes = new Dictionary<Type, Dictionary<string, Type>>();
        /// <summary>
        /// Non-interface types given to Add land here, and Build fills them with strict subclasses,
        /// so the key type itself is never listed.
        /// </summary>
        private Dictionary<Type, Dictionary<string, Type>> inhertedTypes = new Dictionary<Type, Dictionary<string, Type>>();
        private Dictionary<Type, Dictionary<string, Type>> implementedTypes = new Dictionary<Type, Dictionary<string, Type>>();
        /// <summary>
        /// Keyed by the prefix string, with inner keys that are whole simple names starting with
        /// it, which is why FindPrefixed joins prefix and name; postfixedTypes works the same way
        /// with suffixes.
        /// </summary>
        private Dictionary<string, Dictionary<string, Type>> prefixedTypes = new Dictionary<string, Dictionary<string, Type>>();
        private Dictionary<string, Dictionary<string, Type>> postfixedTypes = new Dictionary<string, Dictionary<string, Type>>();
        private Dictionary<string, Dictionary<string, Type>> namespaceTypes = new Dictionary<string, Dictionary<string, Type>>();
        /// <summary>
        /// Build assigns this even when GetTypes then fails; Clear resets it to null.
        /// </summary>
        private Assembly assembly;

        // Non-empty catalog that all calls are forwarded to
        public AssemblyCatalog Head;

        /// <summary>
        /// Each property follows Head when it is set, and since Head's own property does the same,
        /// a chain of Heads resolves to the last catalog that has none.
        /// </summary>
        public Dictionary<Type, Dictionary<string, Type>> AttributedTypes { get { return Head != null ? Head.AttributedTypes : attributedTypes; } }
        public Dictionary<Type, Dictionary<string, Type>> InhertedTypes { get { return Head != null ? Head.InhertedTypes : inhertedTypes; } }
        public Dictionary<Type, Dictionary<string, Type>> ImplementedTypes { get { return Head != null ? Head.ImplementedTypes : implementedTypes; } }
        public Dictionary<string, Dictionary<string, Type>> PrefixedTypes { get { return Head != null ? Head.PrefixedTypes : prefixedTypes; } }
        public Dictionary<string, Dictionary<string, Type>> PostfixedTypes { get { return Head != null ? Head.PostfixedTypes : postfixedTypes; } }
        public Dictionary<string, Dictionary<string, Type>> NamespaceTypes { get { return Head != null ? Head.NamespaceTypes : namespaceTypes; } }
        public Assembly Assembly { get { return Head != null ? Head.Assembly : assembly; } }

        // Well known. calling given app's compiled assembly as 'Assembly-CSharp'
        public static Assembly FindScriptAssembly()
        {
            return AssemblyEx.FindAssembly("Assembly-CSharp");
        }

        public void AddAttribute<T>() where T : Attribute { AddAttribute(typeof(T)); }

        public void AddAttribute(Type t)
        {
            if (Head != null) { Head.AddAttribute(t); return; }
            // T should attribute
            if (!t.IsSubclassOf(typeof(Attribute)))
            {
                Debug.LogError("AssemblyCatalog.AddAttribute(): Should be attribute type: " + t.FullName);
                return;
            }

            // TryAdd leaves an already registered key and its built results untouched; a key added
            // after Build stays empty until the next Build.
            attributedTypes.TryAdd(t, new Dictionary<string, Type>());
        }

        public void Add<T>() { Add(typeof(T)); }

        public void Add(Type t)
        {
            if (Head != null) { Head.Add(t); return; }
            // Find makes the same interface-or-not choice, so a key registered here is only
            // reachable through a Find with that same type.
            var catalog = t.IsInterface ? implementedTypes : inhertedTypes;
            catalog.TryAdd(t, new Dictionary<string, Type>());
        }

        public void AddPrefixed(string name)
        {
            if (Head != null) { Head.AddPrefixed(name); return; }
            prefixedTypes.TryAdd(name, new Dictionary<string, Type>());
        }

        public void AddPostfixed(string name)
        {
            if (Head != null) { Head.AddPostfixed(name); return; }
            postfixedTypes.TryAdd(name, new Dictionary<string, Type>());
        }

        public void AddNamespace(string ns)
        {
            if (Head != null) { Head.AddNamespace(ns); return; }
            namespaceTypes.TryAdd(ns, new Dictionary<string, Type>());
        }

        public Type FindAttributed<T>(string name) where T : Attribute { return FindAttributed(typeof(T), name); }

        public Type FindAttributed(Type attributeType, string name)
        {
            if (Head != null) return Head.FindAttributed(attributeType, name);
            // An attribute that was never registered has no table and ends the lookup with null,
            // as does a name that Build did not record.
            var typeDict = attributedTypes.GetOrDefault(attributeType);
            if (typeDict == null) return null;
            return typeDict.GetOrDefault(name);
        }

        public T CreateAttributed<T>(Type attributeType, string name) where T : class
        {
            if (Head != null) return Head.CreateAttributed<T>(attributeType, name);
            var type = FindAttributed(attributeType, name);
            if (type == null) return null;
            // Activator.CreateInstance needs a public parameterless constructor and throws
            // otherwise; the as-cast yields null when the instance is not a T.
            return Activator.CreateInstance(type) as T;
        }

        public Type Find<T>(string name) { return Find(typeof(T), name); }

        public Type Find(Type t, string name)
        {
            if (Head != null) return Head.Find(t, name);
            var catalog = t.IsInterface ? implementedTypes : inhertedTypes;
            var typeDict = catalog.GetOrDefault(t);
            if (typeDict == null) return null;
            return typeDict.GetOrDefault(name);
        }

        public T Create<T>(string name) where T : class { return Create(typeof(T), name) as T; }

        public object Create(Type type, string name)
        {
            if (Head != null) return Head.Create(type, name);
            var ret = Find(type, name);
            if (ret == null) return null;
            return Activator.CreateInstance(ret);
        }

        public Type FindPrefixed(string prefix, string name)
        {
            if (Head != null) return Head.FindPrefixed(prefix, name);
            var typeDict = prefixedTypes.GetOrDefault(prefix);
            if (typeDict == null) return null;
            // The table holds whole names, so prefix "Ui" with name "Shop" looks up "UiShop".
            return typeDict.GetOrDefault(prefix + name);
        }

        public T CreatePrefixed<T>(string prefix, string name) where T : class
        {
            if (Head != null) return Head.CreatePrefixed<T>(prefix, name);
            var type = FindPrefixed(prefix, name);
            if (type == null) return null;
            return Activator.CreateInstance(type) as T;
        }

        public Type FindPostfixed(string name, string postfix)
        {
            if (Head != null) return Head.FindPostfixed(name, postfix);
            var typeDict = postfixedTypes.GetOrDefault(postfix);
            if (typeDict == null) return null;
            // Here the name comes first: name "Shop" with postfix "Module" looks up "ShopModule".
            return typeDict.GetOrDefault(name + postfix);
        }

        public T CreatePostfixed<T>(string name, string postfix) where T : class
        {
            if (Head != null) return Head.CreatePostfixed<T>(name, postfix);
            var type = FindPostfixed(name, postfix);
            if (type == null) return null;
            return Activator.CreateInstance(type) as T;
        }

        public Type FindNamespaced(string ns, string name)
        {
            if (Head != null) return Head.FindNamespaced(ns, name);
            var typeDict = namespaceTypes.GetOrDefault(ns);
            if (typeDict == null) return null;
            // Unlike the prefix and postfix lookups, the name is used as given, and it can match a
            // type from any namespace under the registered prefix.
            return typeDict.GetOrDefault(name);
        }

        public T CreateNamespaced<T>(string ns, string name) where T : class
        {
            if (Head != null) return Head.CreateNamespaced<T>(ns, name);
            var type = FindNamespaced(ns, name);
            if (type == null) return null;
            return Activator.CreateInstance(type) as T;
        }

        public void Clear()
        {
            // Only this instance is reset: a Head's tables are left as they are and the link to it
            // is dropped, so forwarding stops until Head is set again.
            namespaceTypes.Clear();
            prefixedTypes.Clear();
            postfixedTypes.Clear();
            implementedTypes.Clear();
            inhertedTypes.Clear();
            attributedTypes.Clear();

            assembly = null;
            Head = null;
        }

        public void Build(Assembly assem)
        {
            // A forwarding catalog builds nothing, so its Head has to be built separately.
            if (Head != null) return;
            assembly = assem;
            Type[] types;
            // GetTypes throws, for example ReflectionTypeLoadException, when some types cannot be
            // loaded; Build then keeps the assembly reference but leaves every table as it was.
            try { types = assem.GetTypes(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                Debug.LogError("AssemblyCatalog.Build(): Remove library/temp folder and restart.");
                return;
            }

            foreach (var pair in attributedTypes)
            {
                Type attrType = pair.Key;
                var attrDict = pair.Value;

                // Clearing before refilling makes a rebuild against a new assembly replace the old
                // entries rather than merge with them.
                attrDict.Clear();
                for (int i = 0; i < types.Length; ++i)
                {
                    var type = types[i];
                    // Keys are simple names, so two matching types with the same Name in different
                    // namespaces make Add throw ArgumentException, which Build does not catch; the
                    // same holds for every table below.
                    if (type.HasAttribute(attrType, false)) attrDict.Add(type.Name, type);
                }
            }

            foreach (var pair in inhertedTypes)
            {
                var targetType = pair.Key;
                var typeDict = pair.Value;

                typeDict.Clear();
                for (int i = 0; i < types.Length; ++i)
                {
                    var type = types[i];
                    // IsSubclassOf is false for the key type itself and for interfaces, hence the
                    // separate table for interface keys.
                    if (type.IsSubclassOf(targetType)) typeDict.Add(type.Name, type);
                }
            }

            foreach (var pair in implementedTypes)
            {
                var ifType = pair.Key;
                var typeDict = pair.Value;

                typeDict.Clear();
                for (int i = 0; i < types.Length; ++i)
                {
                    var type = types[i];
                    if (type.HasInterface(ifType)) typeDict.Add(type.Name, type);
                }
            }

            foreach (var pair in prefixedTypes)
            {
                var typePrefix = pair.Key;
                var typeDict = pair.Value;

                typeDict.Clear();
                for (int i = 0; i < types.Length; ++i)
                {
                    var type = types[i];
                    // StartsWith and EndsWith without a comparison argument are culture-sensitive
                    // and case-sensitive.
                    if (type.Name.StartsWith(typePrefix)) typeDict.Add(type.Name, type);
                }
            }

            foreach (var pair in postfixedTypes)
            {
                var typePostfix = pair.Key;
                var typeDict = pair.Value;

                typeDict.Clear();
                for (int i = 0; i < types.Length; ++i)
                {
                    var type = types[i];
                    if (type.Name.EndsWith(typePostfix)) typeDict.Add(type.Name, type);
                }
            }

            foreach (var pair in namespaceTypes)
            {
                var ns = pair.Key;
                var typeDict = pair.Value;

                typeDict.Clear();
                for (int i = 0; i < types.Length; ++i)
                {
                    var type = types[i];
                    string tns = type.Namespace;
                    // This is a prefix test on the namespace string: registering "Game" also
                    // collects types in "Game.UI" and in "GameTools", while types in the global
                    // namespace are skipped.
                    if (!tns.IsNullOrEmpty() && tns.StartsWith(ns)) typeDict.Add(type.Name, type);
                }
            }
        }
    }
}
