using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// GameObject 클래스에 대한 확장 static 메서드 컨테이너로, 다음 목록과 같은 기능을 가집니다.
    /// - 계층화된 경로 인터페이스 제공
    /// - 에디터-런타임 상관 없이 안전한 파괴 기능
    /// </summary>
    public static class GameObjectExtMethod
    {
        /// <summary>
        /// null 검사없이 active 성분을 뒤집습니다.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool ToggleActive(this GameObject obj)
        {
            // obj must not be null or destroyed; the returned value is the new state.
            bool active = !obj.activeSelf;
            obj.SetActive(active);
            return active;
        }

        /// <summary>
        /// 정의되지 않은 원본이름은 지정한 복제 이름으로 할당됩니다.
        /// </summary>
        public static GameObject Clone(this GameObject target, string name)
        {
            // Instantiate copies the whole hierarchy, and setting name replaces the "(Clone)"
            // suffix that Unity adds.
            GameObject clone = UnityEngine.Object.Instantiate(target) as GameObject;
            clone.name = name;
            return clone;
        }

        public static GameObject AddChild(this GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            Transform childTr = child.transform;
            // false keeps the new child's zero local position, so it sits at the parent's origin.
            childTr.SetParent(parent.transform, false);
            return child;
        }

        public static void AttachChild(this GameObject parent, GameObject child, bool reserveWorldPos = false)
        {
            // reserveWorldPos true keeps the child's world position; false keeps its local values
            // under the new parent.
            child.transform.SetParent(parent.transform, reserveWorldPos);
        }

        public static bool RemoveChild(this GameObject obj, string path)
        {
            GameObject destObj = FindChild(obj, path);
            if (destObj == null)
            {
                return false;
            }

            // In the editor this destroys the object at once, so the child is gone before this
            // returns.
            GameObjectEx.Destroy(destObj);
            return true;
        }

        public static GameObject FindChildByName(this GameObject parent, string name)
        {
            var tr = parent.transform.FindChildByName(name);
            return tr == null ? null : tr.gameObject;
        }

        public static GameObject FindChild(this GameObject parent, string path)
        {
            Transform tr = parent.transform.FindChildByPath(path);
            return tr == null ? null : tr.gameObject;
        }

        public static T FindChildByName<T>(this GameObject parent, string name) where T : Component
        {
            // The as-cast yields null when the found component is not a T.
            return parent.FindChildByName(typeof(T), name) as T;
        }

        public static object FindChildByName(this GameObject parent, Type type, string name)
        {
            GameObject childObj = parent.FindChildByName(name);
            if (childObj == null)
            {
                return null;
            }
            else
            {
                // Null when the child exists but lacks the component.
                return childObj.GetComponent(type);
            }
        }

        public static T FindChild<T>(this GameObject parent, string path) where T : Component
        {
            return parent.FindChild(typeof(T), path) as T;
        }

        public static object FindChild(this GameObject parent, Type type, string path)
        {
            GameObject childObj = parent.FindChild(path);
            if (childObj == null)
            {
                return null;
            }
            else
            {
                return childObj.GetComponent(type);
            }
        }

        /// <summary>
        /// Hierarchy상 가장 위쪽(루트)에 존재할 때까지 모든 자식에 대해서 재귀적으로 typeof(T) 형식의 컴포넌트를 검색합니다.
        /// </summary>
        /// <param name="gameObj"></param>
        /// <returns></returns>
        public static T FindDownward<T>(this GameObject gameObj) where T : Component
        {
            return gameObj.transform.FindDownward<T>();
        }

        /// <summary>
        /// Hierarchy상 가장 위쪽(루트)을 반환합니다.
        /// </summary>
        /// <param name="gameObj"></param>
        /// <returns></returns>
        public static GameObject FindRoot(this GameObject gameObj)
        {
            Transform tr = gameObj.transform.FindRoot();
            return tr == null ? null : tr.gameObject;
        }

        /// <summary>
        /// 주려진 유형의 컴포넌트를 우선 검색하고 없으면 추가합니다.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="gameObj"></param>
        /// <returns></returns>
        public static T GetOrAddComponent<T>(this GameObject gameObj) where T : Component
        {
            T comp = gameObj.GetComponent<T>();
            if (comp == null)
            {
                comp = gameObj.gameObject.AddComponent<T>();
            }
            return comp;
        }

        /// <summary>
        /// 주어진 이름과 일치하는 이름을 가지는 컴포넌트를 우선 검색하여 반환합니다.
        /// </summary>
        /// <param name="gameObj"></param>
        /// <param name="componentTypeName"></param>
        /// <returns></returns>
        public static Component GetComponent(this GameObject gameObj, string componentTypeName)
        {
            // Matches the short type name only, ignoring the namespace. The first match in
            // component order wins, and null is returned when none matches.
            foreach (Component c in gameObj.GetComponents(typeof(Component)))
            {
                if (c.GetType().Name == componentTypeName)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// gameObj의 레이어를 layer 레이어로 변경합니다.
        /// recursive가 true인 경우 Hierarchy 하위(자식, 손자 등) 객체들도 일괄적으로 layer로 변경합니다.
        /// </summary>
        /// <param name="gameObj"></param>
        /// <param name="layer"></param>
        /// <param name="recursive"></param>
        public static void SetLayer(this GameObject gameObj, string layer, bool recursive = true)
        {
            // NameToLayer returns -1 for an unknown layer name, and that value is passed on
            // unchanged.
            gameObj.SetLayer(LayerMask.NameToLayer(layer), recursive);
        }

        /// <summary>
        /// 'SetLayer(string layer, bool recursive)'의 정수 버전입니다.
        /// </summary>
        /// <param name="gameObj"></param>
        /// <param name="layer"></param>
        /// <param name="recursive"></param>
        public static void SetLayer(this GameObject gameObj, int layer, bool recursive = true)
        {
            gameObj.transform.SetLayer(layer, recursive);
        }

        /// <summary>
        /// 리스트에 대한 일괄적 파괴 메서드입니다.
        /// 모든 항목을 파괴하고 리스트는 비웁니다.
        /// </summary>
        public static void DestroyAll(this List<GameObject> list)
        {
            for (int i = 0; i < list.Count; ++i)
            {
                GameObject obj = list[i];
                if (obj != null)
                {
                    // Destroy is deferred to the end of the frame, but the list is cleared at once
                    // regardless. Null or already destroyed entries are skipped.
                    UnityEngine.Object.Destroy(obj);
                }
            }
            list.Clear();
        }

        /// <summary>
        /// 리스트에 대한 일괄적 파괴 메서드입니다.
        /// 모든 항목을 파괴하고 리스트는 비웁니다.
        /// </summary>
        public static void DestroyAll<T>(this List<T> list) where T : Component
        {
            for (int i = 0; i < list.Count; ++i)
            {
                T comp = list[i];
                if (comp != null)
                {
                    // Destroys the whole GameObject that carries each component, not just the
                    // component.
                    UnityEngine.Object.Destroy(comp.gameObject);
                }
            }
            list.Clear();
        }
    }
}
