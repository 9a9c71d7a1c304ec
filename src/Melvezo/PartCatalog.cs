/*
 * Fills entity fields marked [Part] with child entities and cleans those children up again.
 * Per-type reflection data is built once by CreateClassInfo and cached: the parameterless
 * constructor, a few type flags, and the part fields found by walking the base-class chain.
 * CreateClassInfo recurses into each part's field type. Inject constructs missing children through
 * their parameterless constructor. Uninject calls Cleanup on each present child and clears the
 * field when the child type has a public Initialize method. Initialize stores a Cord for the
 * registration helpers, which fall back to GameSystem when none is set; Cleanup drops the cache
 * and the Cord.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Marks an entity field as a part. HasOverrideFilter records whether the given filter equals
    /// Filter.Override. With AutoConstruct set to false, a null field is left null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    [JetBrains.Annotations.MeansImplicitUse(JetBrains.Annotations.ImplicitUseKindFlags.Access | JetBrains.Annotations.ImplicitUseKindFlags.Assign)]
    public class PartAttribute : Attribute
    {
        public PartAttribute()
            : this(null)
        {
        }

        public PartAttribute(object filter)
        {
            Filter = filter;
            HasOverrideFilter = filter != null && filter.Equals(Melvezo.Filter.Override);
        }

        public bool AutoConstruct = true;
        public object Filter;

        public bool HasOverrideFilter;
    }

    public class PartCatalog
    {
        /// <summary>
        /// Sets the Cord that later registrations go to until Cleanup clears it.
        /// </summary>
        public void Initialize(Cord cord)
        {
            curCord = cord;
        }

        public void Cleanup()
        {
            classInfoes.Clear();
            curCord = null;
        }

        // Used by EntitySystem.
        public void Inject(object obj)
        {
            // Static part fields are skipped. Each instance field keeps its existing child or gets
            // a newly constructed one; this loop does not call Setup or Initialize on the child.
            Type sourceType = obj.GetType();
            ClassInfo classInfo = classInfoes.GetOrDefault(sourceType)
                ?? CreateClassInfo(sourceType);

            for (int i = 0; i < classInfo.Parts.Count; ++i)
            {
                var part = classInfo.Parts[i];
                if (part.Field.IsStatic)
                {
                    continue;
                }

                GetOrConstruct(obj, part);
            }
        }

        // Used by EntitySystem.
        public void Uninject(object obj)
        {
            // Only Inject builds ClassInfo, so a type that was never injected only logs an error
            // and returns.
            Type sourceType = obj.GetType();
            ClassInfo classInfo = classInfoes.GetOrDefault(sourceType);
            if (classInfo == null)
            {
                Debug.LogError("PartCatalog.Uninject(): Never used before: " + sourceType);
                return;
            }

            for (int i = 0; i < classInfo.Parts.Count; ++i)
            {
                var part = classInfo.Parts[i];
                if (part.Field.IsStatic)
                {
                    continue;
                }

                InvokeCleanup(obj, part);
            }
        }

        /// <summary>
        /// Reflection summary of one type, plus the part fields it owns.
        /// </summary>
        private class ClassInfo
        {
            public Type Type;

            public ConstructorInfo DefaultConstructor;
            public bool IsEntity;
            public bool IsFSMPart;

            public bool HasSetup;
            public bool HasInitialize;

            public List<Part> Parts = new List<Part>();

            public class Part
            {
                public FieldInfo Field;
                public ClassInfo Class;
                public PartAttribute Attribute;
            }
        }

        private ClassInfo CreateClassInfo(Type type)
        {
            ClassInfo classInfo = new ClassInfo();

            {
                classInfo.Type = type;
                // Abstract types get no constructor, so a part field of an abstract type makes
                // GetOrConstruct log an error instead of constructing.
                if (!type.IsAbstract)
                {
                    classInfo.DefaultConstructor = type.GetConstructor(TypeEx.ZERO_TYPE_ARRAY);
                }
                classInfo.IsEntity = type.IsSubclassOf(typeof(EntityBase));
                classInfo.IsFSMPart = type.IsSubclassOf(typeof(FSMPartBase));

                // HasInitialize later decides whether Uninject nulls the field.
                classInfo.HasInitialize = HaveMethod(type, "Initialize");
                classInfo.HasSetup = HaveMethod(type, "Setup");
            }

            // The walk up the chain is needed because GetFields on a type does not return private
            // fields declared in its base classes.
            for (; type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Instance |
                    BindingFlags.Static))
                {
                    PartAttribute partAttribute = field.GetAttribute<PartAttribute>(true);
                    if (partAttribute == null)
                    {
                        continue;
                    }

                    // IsSubclassOf is false for EntityBase itself, so a field typed exactly as
                    // EntityBase is rejected too.
                    if (!field.FieldType.IsSubclassOf(typeof(EntityBase)))
                    {
                        Debug.LogError("PartCatalog.CreateClassInfo(): [Part] field should be entity: " + field.DumpString());
                        continue;
                    }

                    var part = new ClassInfo.Part();
                    part.Field = field;
                    part.Class = classInfoes.GetOrDefault(field.FieldType)
                        ?? CreateClassInfo(field.FieldType);
                    part.Attribute = partAttribute;

                    classInfo.Parts.Add(part);
                }
            }

            classInfoes.Add(classInfo.Type, classInfo);
            return classInfo;
        }

        /// <summary>
        /// Returns the existing child if there is one. A null field is filled only when
        /// AutoConstruct is on and the type has a parameterless constructor; otherwise it stays
        /// null, with an error logged in the constructor case.
        /// </summary>
        private object GetOrConstruct(object obj, ClassInfo.Part part)
        {
            object child = part.Field.GetValue(obj);

            if (child == null)
            {
                if (part.Attribute.AutoConstruct == false)
                {
                    return null;
                }

                if (part.Class.DefaultConstructor != null)
                {
                    child = part.Class.DefaultConstructor.Invoke(null);
                    part.Field.SetValue(obj, child);
                }
                else
                {
                    Debug.LogError("PartCatalog.GetOrConstruct(): Can't construct automatically. No default constructor: " + part.Class.Type);
                }
            }

            return child;
        }

        /// <summary>
        /// Cleans up the child, then nulls the field only when its type has a public Initialize.
        /// For example, a SampleResettableEntity part has Setup but no Initialize, so it keeps its
        /// instance for a later Setup.
        /// </summary>
        private void InvokeCleanup(object obj, ClassInfo.Part part)
        {
            object child = part.Field.GetValue(obj);
            if (child == null)
            {
                return;
            }

            var e = child as EntityBase;
            e.Cleanup();

            if (part.Class.HasInitialize)
            {
                part.Field.SetValue(obj, null);
            }
        }

        /// <summary>
        /// Sends the object to the Cord set by Initialize, or to GameSystem when none is set; the
        /// unregister helper below routes the same way.
        /// </summary>
        private void RegisterObjectToCord(object obj, object overrideFilter)
        {
            if (curCord != null)
            {
                curCord.RegisterObject(obj, overrideFilter);
            }
            else
            {
                GameSystem.RegisterObject(obj, overrideFilter);
            }
        }

        private void UnregisterObjectToCord(object obj, object overrideFilter)
        {
            if (curCord != null)
            {
                curCord.UnregisterObject(obj, overrideFilter);
            }
            else
            {
                GameSystem.UnregisterObject(obj, overrideFilter);
            }
        }

        /// <summary>
        /// GetMethod by name alone throws AmbiguousMatchException when overloads share that name.
        /// That case is logged and treated as absent, so an overloaded Initialize makes
        /// HasInitialize false.
        /// </summary>
        private bool HaveMethod(Type type, string methodName)
        {
            MethodInfo method;
            try
            {
                method = type.GetMethod(methodName);
            }
            catch (AmbiguousMatchException)
            {
                Debug.LogError("PartCatalog.HaveMethod(): AmbiguousMatchException!!!");
                return false;
            }
            catch (Exception)
            {
                return false;
            }

            return method != null;
        }

        private Cord curCord;

        /// <summary>
        /// Cache keyed by runtime type, filled by CreateClassInfo and emptied by Cleanup.
        /// </summary>
        private Dictionary<Type, ClassInfo> classInfoes = new Dictionary<Type, ClassInfo>();
    }
}
