/*
 * Calls static methods in the runtime catalog's assembly, named by a "Namespace.Type.Method"
 * string, passing the given arguments. A lookup first tries a per-name cache of MethodInfo, which
 * is dropped whenever the catalog's assembly changes. On a miss, the string is split at its last
 * dot, the type is found in that assembly, and the first static method of that name whose
 * parameters match the argument types exactly is cached. The enumerator and chore helpers build on
 * InvokeWithReturn with IEnumerator as the return type. Lookup failures are logged and reported as
 * false or null; exceptions from the called method are not caught.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
    public class RuntimeScript
    {
        /// <summary>
        /// These flags match static methods only and lack FlattenHierarchy, so static methods
        /// declared on a base type are not found.
        /// </summary>
        const BindingFlags BIND_FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// The cache is keyed by the full method string alone, so a call with other argument types
        /// evicts the entry and resolves again, and alternating overloads keep replacing each
        /// other.
        /// </summary>
        static Dictionary<string, MethodInfo> cachedMethods = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Only AddCached updates this, so FindCached keeps clearing the cache until a method is
        /// cached for the current assembly.
        /// </summary>
        static Assembly lastAssembly;

        // example: Rapi.Hello.Say
        public static bool Invoke(string fullMethodName, params object[] parameters)
        {
            var method = FindCached(fullMethodName, null, parameters);
            if (method == null)
            {
                string typeName, methodName;
                if (!Parse(fullMethodName, out typeName, out methodName)) return false;

                var type = FindType(typeName);
                if (type == null) { Debug.LogError("RuntimeScript.Invoke(): No such class found: " + fullMethodName); return false; }

                method = FindMethod(type, methodName, parameters);
                if (method == null) { Debug.LogError("RuntimeScript.Invoke(): No such method. Check method name, static, parameter type: " + fullMethodName); return false; }

                AddCached(fullMethodName, method);
            }

            // This is a static call with a null target; exceptions thrown inside the method arrive
            // wrapped in TargetInvocationException.
            method.Invoke(null, parameters);
            return true;
        }

        public static bool InvokeWithReturn<T>(string fullMethodName, out T ret, params object[] parameters)
        {
            ret = default(T);

            var method = FindCached(fullMethodName, typeof(T), parameters);
            if (method == null)
            {
                string typeName, methodName;
                if (!Parse(fullMethodName, out typeName, out methodName)) return false;

                var type = FindType(typeName);
                if (type == null) { Debug.LogError("RuntimeScript.InvokeWithReturn(): No such class found: " + fullMethodName); return false; }

                method = FindMethod(type, methodName, parameters);
                if (method == null) { Debug.LogError("RuntimeScript.InvokeWithReturn(): No such method. Check method name, static, parameter type: " + fullMethodName); return false; }
                // The match is exact, so a method returning IEnumerator<int> or any other derived
                // type does not pass for T = IEnumerator.
                if (method.ReturnType != typeof(T)) { Debug.LogError("RuntimeScript.InvokeWithReturn(): Return type invalid. It should be " + typeof(T).Name + " : " + fullMethodName); return false; }

                AddCached(fullMethodName, method);
            }

            var r = method.Invoke(null, parameters);
            ret = (T)r;
            return true;
        }

        public static IEnumerator InvokeEnumerator(string fullMethodName, params object[] parameters)
        {
            IEnumerator ret;
            // Any lookup failure becomes null, which CreateChore and ExecuteChore pass on instead
            // of creating a Chore.
            if (!InvokeWithReturn(fullMethodName, out ret, parameters)) return null;
            return ret;
        }

        public static Chore CreateChore(string fullMethodName, params object[] parameters)
        {
            var iter = InvokeEnumerator(fullMethodName, parameters);
            if (iter == null) return null;
            return Chore.Create(iter);
        }

        public static Chore ExecuteChore(string fullMethodName, params object[] parameters)
        {
            var iter = InvokeEnumerator(fullMethodName, parameters);
            if (iter == null) return null;
            return Chore.Execute(iter);
        }

        static MethodInfo FindCached(string fullMethodName, Type retType, object[] parameters)
        {
            Assembly assembly = GameSystem.RuntimeAssembly.Catalog.Assembly;
            if (lastAssembly != assembly)
            {
                cachedMethods.Clear();
                return null;
            }

            // Every path in this method that returns null leaves fullMethodName out of the cache,
            // so the Add in AddCached never meets a duplicate key.
            var method = cachedMethods.GetOrDefault(fullMethodName);
            if (method == null) return null;
            // A hit is checked again against the current arguments and return type, because the
            // cache key says nothing about either.
            if (!IsParameterTypeValid(method, parameters))
            {
                cachedMethods.Remove(fullMethodName);
                return null;
            }

            if (retType != null && method.ReturnType != retType)
            {
                cachedMethods.Remove(fullMethodName);
                return null;
            }

            return method;
        }

        static void AddCached(string fullMethodName, MethodInfo methodInfo)
        {
            lastAssembly = GameSystem.RuntimeAssembly.Catalog.Assembly;
            cachedMethods.Add(fullMethodName, methodInfo);
        }

        static bool Parse(string methodName, out string classPart, out string methodPart)
        {
            classPart = null;
            methodPart = null;

            // The last dot separates the type from the method, so "Rapi.Hello.Say" keeps
            // "Rapi.Hello" as the type part.
            int slash = methodName.LastIndexOf('.');
            if (slash == -1)
            {
                Debug.LogError("RuntimeScript.Parse(): Method string should contain class part: " + methodName);
                return false;
            }

            methodName.Slice(slash, out classPart, out methodPart);
            return true;
        }

        static Type FindType(string typeName)
        {
            var assembly = GameSystem.RuntimeAssembly.Catalog.Assembly;
            // GetType needs the namespace-qualified name and returns null rather than throwing
            // when the type is missing; a nested type needs '+', so "Outer.Inner.Say" does not
            // find a nested Inner.
            var type = assembly.GetType(typeName, false);
            return type;
        }

        static MethodInfo FindMethod(Type type, string methodName, object[] parameters)
        {
            MethodInfo[] methods = type.GetMethods(BIND_FLAGS);
            for (int i = 0; i < methods.Length; ++i)
            {
                var m = methods[i];
                // Overloads are tried in the order GetMethods returns them, and the first one that
                // fits wins.
                if (m.Name != methodName) continue;
                if (!IsParameterTypeValid(m, parameters)) continue;

                return m;
            }

            return null;
        }

        /// <summary>
        /// The types must match exactly: an int argument fails for a long parameter, and a string
        /// argument fails for an object parameter.
        /// </summary>
        static bool IsParameterTypeValid(MethodInfo method, object[] parameters)
        {
            var paramInfos = method.GetParameters();
            if (paramInfos.Length != parameters.Length) return false;

            for (int i = 0; i < parameters.Length; ++i)
            {
                var param = parameters[i];
                Type paramType = paramInfos[i].ParameterType;
                if (param == null)
                {
                    // A null argument fits any reference parameter but no value type, including
                    // Nullable<int>, whose IsValueType is true.
                    if (paramType.IsValueType) return false;
                    continue;
                }

                if (param.GetType() != paramType) return false;
            }

            return true;
        }
    }
}
