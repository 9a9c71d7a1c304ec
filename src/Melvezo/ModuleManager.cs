/*
 * Keeps two priority-ordered module lists, one for every registered module and one for those that
 * also implement ILateUpdate, and runs them through Update, FixedUpdate, LastUpdate and LateUpdate
 * passes. Removal is deferred. Remove calls OnUnregistering and sets WaitToRemove on the entries,
 * lookups and passes skip flagged entries, and the lists are purged only at the end of a pass that
 * saw a flag, or in Cleanup. Modules may add or remove others while being called, so each pass
 * watches the shared moduleListModified flag and finds its current entry again after any change.
 * Profiler samples wrap each module call when UseProfiler is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

namespace Melvezo
{
    public class ModuleManager
    {
        /// <summary>
        /// 모듈 업데이트 주기를 계측하고 Profiler에 보고할지 여부.
        /// 게임 내에서 성능 이슈가 확인될 경우에만 사용할 것. (모듈 갯수만큼 API call이 추가되므로 상시 계측 권장하지 않음)
        /// </summary>
        public bool UseProfiler { get; set; }

        // 모듈 리스트를 변경하는지 확인
        private bool moduleListModified;

        // 사용하는 모듈 목록
        public List<ModuleInfo> Modules = new List<ModuleInfo>();
        /// <summary>
        /// Holds only modules that implement ILateUpdate. Their order comes from each module's
        /// LateUpdatePriority, not from the priority passed to Add.
        /// </summary>
        public List<LateUpdateModuleInfo> LateUpdateModules = new List<LateUpdateModuleInfo>();


        /// <summary>
        /// One entry per registered module. ModuleName keeps the type name used as the profiler
        /// sample label, and WaitToRemove marks an entry that is already unregistered but still in
        /// the list.
        /// </summary>
        public class ModuleInfo
        {
            public IModule Module;
            public string ModuleName;
            public int Priority;
            public bool WaitToRemove;
        }

        public class LateUpdateModuleInfo
        {
            public ILateUpdate Module;
            public string ModuleName;
            public int Priority;
            public bool WaitToRemove;
        }


        #region Inner Method

        /// <summary>
        /// Linear search by reference that returns -1 when the module is absent. Flagged entries
        /// are still found, which lets a pass locate a module that removed itself during its own
        /// call.
        /// </summary>
        private int FindIndex(IModule module)
        {
            for (int i = 0; i < Modules.Count; ++i)
            {
                ModuleInfo info = Modules[i];
                if (info.Module == module)
                    return i;
            }
            return -1;
        }

        private int FindIndex(ILateUpdate module)
        {
            for (int i = 0; i < LateUpdateModules.Count; ++i)
            {
                LateUpdateModuleInfo info = LateUpdateModules[i];
                if (info.Module == module)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Drops flagged entries from both lists. It is called only after a loop has finished, so
        /// no pass's index changes mid-iteration.
        /// </summary>
        private void RemoveUnregisteredModules()
        {
            Modules.RemoveAll(m => m.WaitToRemove);
            LateUpdateModules.RemoveAll(m => m.WaitToRemove);
        }

        private void AddModule(IModule module, int priority)
        {
            var info = new ModuleInfo();
            info.Module = module;
            info.ModuleName = module.GetType().Name;
            info.Priority = priority;
            // InsertOrAdd gets a predicate that picks entries with a greater Priority than the new
            // entry. No duplicate check is made, so adding the same module twice creates two
            // entries.
            Modules.InsertOrAdd(info, m => (m.Priority > priority));
            moduleListModified = true;
        }

        private void AddLateUpdateModule(object module)
        {
            // Modules without ILateUpdate are skipped silently and never appear in
            // LateUpdateModules.
            ILateUpdate lateUpdate_module = module as ILateUpdate;
            if (lateUpdate_module == null)
                return;

            var info = new LateUpdateModuleInfo();
            info.Module = lateUpdate_module;
            info.ModuleName = module.GetType().Name;
            info.Priority = lateUpdate_module.LateUpdatePriority;
            LateUpdateModules.InsertOrAdd(info, m => (m.Priority > info.Priority));
            moduleListModified = true;
        }

        /// <summary>
        /// Flags only the first matching entry and leaves it in the list; the entry is actually
        /// removed later by RemoveUnregisteredModules.
        /// </summary>
        private void RemoveModule(IModule module)
        {
            for (int i = 0; i < Modules.Count; ++i)
            {
                ModuleInfo info = Modules[i];
                if (info.Module == module)
                {
                    info.WaitToRemove = true;
                    moduleListModified = true;
                    break;
                }
            }
        }

        private void RemoveLateUpdateModule(object module)
        {
            ILateUpdate lateUpdate_module = module as ILateUpdate;
            if (lateUpdate_module == null)
                return;

            for (int i = 0; i < LateUpdateModules.Count; ++i)
            {
                LateUpdateModuleInfo info = LateUpdateModules[i];
                if (info.Module == module)
                {
                    info.WaitToRemove = true;
                    moduleListModified = true;
                    break;
                }
            }
        }

        #region Profile

        /// <summary>
        /// BeginProfile and EndProfile must be called in pairs so that every Profiler sample that
        /// is opened is also closed.
        /// </summary>
        private void BeginProfile(string sectionName)
        {
            if (UseProfiler)
                Profiler.BeginSample(sectionName);
        }

        private void EndProfile()
        {
            if (UseProfiler)
                Profiler.EndSample();
        }

        #endregion
        #endregion


        #region Interface

        #region Manage Modules

        /// <summary>
        /// Registers in the main list, and in the late-update list if the module implements
        /// ILateUpdate, before calling OnRegistered, so the module can already be found from inside
        /// its own OnRegistered. An exception from OnRegistered is logged and does not undo the
        /// registration.
        /// </summary>
        public void Add(IModule module, int priority)
        {
            AddModule(module, priority);
            AddLateUpdateModule(module);
            moduleListModified = true;

            try { module.OnRegistered(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }


        /// <summary>
        /// Returns false for a module that is not registered or is already flagged, so a second
        /// Remove does not call OnUnregistering again. OnUnregistering runs while the module can
        /// still be found; its entries are flagged afterwards and stay in the lists until the next
        /// purge.
        /// </summary>
        public bool Remove(IModule module)
        {
            int index = FindIndex(module);
            if (index == -1 || Modules[index].WaitToRemove)
                return false;

            try { module.OnUnregistering(); }
            catch (Exception ex) { Debug.LogException(ex); }

            RemoveLateUpdateModule(module);
            RemoveModule(module);
            moduleListModified = true;

            return true;
        }


        #endregion


        #region Find

        /// <summary>
        /// Returns the first unflagged entry in list order whose module casts to TModule, so
        /// subclasses and interface implementers also match.
        /// </summary>
        public TModule Find<TModule>() where TModule : class, IModule
        {
            for (int i = 0; i < Modules.Count; ++i)
            {
                ModuleInfo info = Modules[i];
                TModule module = info.Module as TModule;
                if (module != null && info.WaitToRemove == false)
                    return module;
            }
            return null;
        }

        /// <summary>
        /// Needs the exact runtime type, so a subclass instance does not match here, unlike the
        /// generic overload.
        /// </summary>
        public IModule Find(Type type)
        {
            for (int i = 0; i < Modules.Count; ++i)
            {
                ModuleInfo info = Modules[i];
                if (info.Module.GetType() == type && info.WaitToRemove == false)
                    return info.Module;
            }
            return null;
        }

        /// <summary>
        /// Compares only the short type name without its namespace, so same-named types from
        /// different namespaces cannot be told apart here.
        /// </summary>
        public IModule Find(string typeName)
        {
            for (int i = 0; i < Modules.Count; ++i)
            {
                ModuleInfo info = Modules[i];
                if (info.Module.GetType().Name == typeName && info.WaitToRemove == false)
                    return info.Module;
            }
            return null;
        }

        #endregion


        #region Call Modules

        /// <summary>
        /// Calls Update on each unflagged module in list order. An entry inserted after the current
        /// position during a call is also updated in this same pass.
        /// </summary>
        public void Update()
        {
            moduleListModified = false;     // 등록된 모듈 목록 수정 여부

            bool unregisteredModuleFound = false;
            try
            {
                for (int i = 0; i < Modules.Count; ++i)
                {
                    ModuleInfo info = Modules[i];
                    if (info.WaitToRemove)
                    {
                        unregisteredModuleFound = true;
                        continue;
                    }

                    BeginProfile(info.ModuleName);      // 모듈 업데이트 시간 계각 시작
                    info.Module.Update();
                    EndProfile();                       // 모듈 업데이트 시간 계각 끝

                    // 모듈 관리 목록에 변화가 있으면 갱신
                    if (moduleListModified)
                    {
                        // The call may have added or removed modules. Finding the current module
                        // again makes the loop continue just after it, even if an insertion
                        // shifted its index. The purge flag is set because a removal may have
                        // flagged an entry that was already passed.
                        i = FindIndex(info.Module);
                        moduleListModified = false;
                        unregisteredModuleFound = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any module ends the whole pass for this frame. EndProfile
                // closes the sample that the throwing call left open.
                Debug.LogException(ex);
                EndProfile();
            }

            if (unregisteredModuleFound)
                RemoveUnregisteredModules();
        }


        /// <summary>
        /// Same scheme as Update but with no exception handling, so an exception from a module
        /// leaves this method and the purge below does not run.
        /// </summary>
        public void FixedUpdate()
        {
            moduleListModified = false;     // 등록된 모듈 목록 수정 여부

            bool unregisteredModuleFound = false;
            for (int i = 0; i < Modules.Count; ++i)
            {
                ModuleInfo info = Modules[i];
                if (info.WaitToRemove)
                {
                    unregisteredModuleFound = true;
                    continue;
                }

                BeginProfile(info.ModuleName);
                info.Module.FixedUpdate();
                EndProfile();

                if (moduleListModified)
                {
                    i = FindIndex(info.Module);
                    moduleListModified = false;
                    unregisteredModuleFound = true;
                }
            }

            if (unregisteredModuleFound)
                RemoveUnregisteredModules();
        }


        /// <summary>
        /// Walks from last to first, so higher-indexed modules run first. After a list change, the
        /// loop resumes at the entry just before the current module.
        /// </summary>
        public void LastUpdate()
        {
            moduleListModified = false;     // 등록된 모듈 목록 수정 여부

            bool unregisteredModuleFound = false;
            // 상속 관계 문제 때문에, LastUpdate는 Reverse 순서로 호출
            for (int i = Modules.Count - 1; 0 <= i; --i)
            {
                ModuleInfo info = Modules[i];
                if (info.WaitToRemove)
                {
                    unregisteredModuleFound = true;
                    continue;
                }

                BeginProfile(info.ModuleName);
                info.Module.LastUpdate();
                EndProfile();

                if (moduleListModified)
                {
                    i = FindIndex(info.Module);
                    moduleListModified = false;
                    unregisteredModuleFound = true;
                }
            }

            if (unregisteredModuleFound)
                RemoveUnregisteredModules();
        }


        /// <summary>
        /// Walks LateUpdateModules in LateUpdatePriority order with the same re-find logic. The
        /// purge at the end also cleans the main list.
        /// </summary>
        public void LateUpdate()
        {
            moduleListModified = false;     // 등록된 모듈 목록 수정 여부

            bool unregisteredModuleFound = false;
            for (int i = 0; i < LateUpdateModules.Count; ++i)
            {
                LateUpdateModuleInfo info = LateUpdateModules[i];
                if (info.WaitToRemove)
                {
                    unregisteredModuleFound = true;
                    continue;
                }

                BeginProfile(info.ModuleName);
                info.Module.LateUpdate();
                EndProfile();

                if (moduleListModified)
                {
                    i = FindIndex(info.Module);
                    moduleListModified = false;
                    unregisteredModuleFound = true;
                }
            }

            if (unregisteredModuleFound)
                RemoveUnregisteredModules();
        }

        #endregion


        #region Cleanup

        /// <summary>
        /// 현재 등록된 모듈 목록 비우기
        /// </summary>
        public void Cleanup(bool force = false)
        {
            // 강제 clear하면, 다른 곳에서 사용중인 모듈이 있을 시, 해당 모듈에서 Unregister 함수가 호출 안될 수 있음
            if (force)
            {
                // Empties both lists without calling OnUnregistering on any module.
                Modules.Clear();
                LateUpdateModules.Clear();
                return;
            }

            // 명시적 등록 해제
            for (int i = 0; i < Modules.Count; ++i)
            {
                // Remove only flags entries, so the list does not shrink during this loop and its
                // indexes stay valid. The purge after the loop drops all the entries.
                ModuleInfo info = Modules[i];
                if (info.WaitToRemove == false)
                    Remove(info.Module);
            }
            RemoveUnregisteredModules();
        }

        #endregion

        #endregion

    }
}
