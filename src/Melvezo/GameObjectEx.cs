using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// 유니티 게임 객체 관리의 편의성을 위해서 Transform에 대한 계층적 인터페이스를 제공하는 static 메서드 컨테이너
    /// </summary>
    public static class GameObjectEx
    {
        /// <summary>
        /// 빈 게임오브젝트를 생성하겠습니다.
        /// 주어진 path로 상위 객체를 찾아 할당되며, 만약 해당 객체가 존재하지 않을 시 경고를 출력합니다.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static GameObject Create(string name, string path = null, bool reserveWorldPos = false)
        {
            Transform parentTr = null;
            if (!path.IsNullOrEmpty())
            {
                GameObject parentObj = GameObjectEx.Find(path);
                if (parentObj == null)
                {
                    // A missing parent only triggers a warning; the object is still created at the
                    // scene root.
                    Debug.LogWarning("GameObjectEx.Create(): Can't find parent: " + path);
                }
                else
                {
                    parentTr = parentObj.transform;
                }
            }

            return Create(name, parentTr, reserveWorldPos);
        }

        /// <summary>
        /// 빈 게임 오브젝트를 생성합니다.
        /// parentObj 파라메터로 전달된 오브젝트가 null일 시 최상위 계층에 생성됩니다.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parentObj"></param>
        /// <returns></returns>
        public static GameObject Create(string name, GameObject parentObj, bool reserveWorldPos = false)
        {
            return Create(name, parentObj == null ? null : parentObj.transform, reserveWorldPos);
        }

        public static GameObject Create(string name, Transform parentTr, bool reserveWorldPos = false)
        {
            GameObject gameObj = new GameObject(name);

            if (parentTr != null)
            {
                // reserveWorldPos matters only when a parent is given.
                gameObj.transform.SetParent(parentTr, reserveWorldPos);
            }

            return gameObj;
        }

        /// <summary>
        /// 주어진 경로에 따라 게임 객체를 탐색합니다.
        /// 찾을 수 없는 경우 null을 반환합니다.
        /// 오브젝트 경로 중 하나라도 찾지 못하면 검색을 중단합니다.
        /// 계층화된 실제 경로를 '/'로 구분하여 표현하면 되지만, '/'가 없이 주어진 경우 검색의 편의성을 위해서 Unique 경로 표현으로 간주합니다.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static GameObject Find(string path)
        {
            // Unique name
            if (path.IndexOf('/') == -1)
            {
                // A name without '/' is looked up scene-wide by GameObject.Find, which returns
                // active objects only.
                return GameObject.Find(path);
            }

            // Empty segments are dropped, and when no segments are left the result is null.
            string[] paths = path.Split(Separator.SLASH_SEPARATOR, System.StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length == 0)
            {
                return null;
            }

            // The first segment is looked up scene-wide, and each later one as a child of the
            // previous match.
            GameObject go = GameObject.Find(paths[0]);
            if (go == null)
            {
                return null;
            }

            for (int i = 1; i < paths.Length; ++i)
            {
                go = go.FindChild(paths[i]);
                if (go == null)
                {
                    // go is already null here, so the method returns null.
                    break;
                }
            }

            return go;
        }

        /// <summary>
        /// Find() 메서드의 조회 배열 버전.
        /// 조회 경로 중 하나라도 찾지 못하면 검색을 중단합니다.
        /// </summary>
        /// <param name="pathTokens"></param>
        /// <returns></returns>
        public static GameObject Find(string[] pathTokens)
        {
            if (pathTokens.IsNullOrEmpty())
            {
                return null;
            }

            // A single token is a scene-wide name lookup, as in the no-'/' case of Find(string).
            if (pathTokens.Length == 1)
            {
                return GameObject.Find(pathTokens[0]);
            }
            else
            {
                GameObject go = GameObject.Find(pathTokens[0]);
                if (go == null)
                {
                    return null;
                }

                for (int i = 1; i < pathTokens.Length; ++i)
                {
                    go = go.FindChild(pathTokens[i]);
                    if (go == null)
                    {
                        break;
                    }
                }

                return go;
            }
        }

        public static T Find<T>(string path) where T : Component
        {
            var go = GameObjectEx.Find(path);
            if (go == null)
            {
                return null;
            }

            return go.GetComponent<T>();
        }

        public static GameObject AttachChild(string parentPath, GameObject child)
        {
            return AttachChild(parentPath, child.transform);
        }

        public static GameObject AttachChild(string parentPath, Transform child)
        {
            GameObject parentObj = GameObjectEx.Find(parentPath);
            if (parentObj == null)
            {
                Debug.LogError("GameObjectEx.AttachChild(): Can't fine the parent: " + parentPath);
                // When the parent is missing, the child is left where it was.
                return null;
            }

            // false keeps the child's local position, rotation and scale under the new parent.
            child.SetParent(parentObj.transform, false);

            return parentObj;
        }

        /// <summary>
        /// 에디터/런타임 상태에 상관없이 오브젝트를 파괴합니다.
        /// Destroy()와 다르게 파괴 후 즉시 Hierarchy 뷰에서 오브젝트가 사라지는 것을 확인할 수 있습니다.
        /// </summary>
        /// <param name="gameObj"></param>
        public static void Destroy(GameObject gameObj)
        {
            // Workaround to prevent "DestroyObjectImmediate can not destroy object which is attached to a hierarchy." error message.
            gameObj.transform.parent = null;

            // isEditor is also true in play mode inside the editor, so destruction there is
            // immediate; Destroy is not allowed in edit mode. Detaching above removes the object
            // from its parent's children at once, even when Destroy is deferred.
            if (Application.isEditor)
            {
                UnityEngine.Object.DestroyImmediate(gameObj);
            }
            else
            {
                UnityEngine.Object.Destroy(gameObj, 0);
            }
        }
    }
}
