/*
 * Draws the outline of a RectF as four Gizmos lines, corner to corner around its edges, in the
 * plane at depth z.
 */
using UnityEngine;

namespace Melvezo
{
    public class GizmosEx
    {
        public static void DrawRect(RectF rect, float z)
        {
            Vector3 leftTop = new Vector3(rect.left, rect.top, z);
            Vector3 leftBottom = new Vector3(rect.left, rect.bottom, z);
            Vector3 rightTop = new Vector3(rect.right, rect.top, z);
            Vector3 rightBottom = new Vector3(rect.right, rect.bottom, z);

            Gizmos.DrawLine(leftTop, rightTop);
            Gizmos.DrawLine(rightTop, rightBottom);
            Gizmos.DrawLine(rightBottom, leftBottom);
            Gizmos.DrawLine(leftBottom, leftTop);
        }
    }
}
