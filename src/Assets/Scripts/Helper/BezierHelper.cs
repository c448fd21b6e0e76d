/*
 * Draws an aiming line as a row of prefab instances spaced along either a quadratic Bezier curve
 * or a straight segment, and removes it again. The control points in refPts and the spawned
 * objects in lineParts are static and shared, so only one line exists at a time. DrawLine sets the
 * points, erases the previous line, then spawns the new parts. GetPoint and GetFirstDerivative
 * read refPts, so they need SetRefs to have run first; the potion variants need SetPotionRefs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    public static class BezierHelper
    {
        // 記錄用
        static List<GameObject> lineParts = null;
        // 3個參考點
        static Vector3[] refPts = null;
        // 對線切分的數量
        static readonly int steps = 10;

        /// <summary>
        /// Spawns numPts = floor((10 + distance) * 0.8) parts; a distance of 5 gives 12. Because
        /// steps is 10, the count is always at least 8, so numPts - 1 is never zero. Part i sits at
        /// t = i / (numPts - 1), which runs from 0 at the start to 1 at the end.
        /// </summary>
        public static void DrawLine(
            Vector3 startPoint,
            Vector3 endPoint,
            bool IsPotion = false)
        {
            // 設定參考點
            if (IsPotion)
            {
                SetPotionRefs(startPoint, endPoint);
            }
            else
            {
                SetRefs(startPoint, endPoint);
            }
            // 清除目前的線
            EraseLine();
            // 開始建立新的
            lineParts = new List<GameObject>();
            // 數量
            int numPts = Mathf.FloorToInt((steps + Vector3.Distance(startPoint, endPoint)) * 0.8f);

            // 迴圈排序
            for (int i = 0; i < numPts; i++)
            {
                // 掛經上面的預製物
                GameObject entity = ResHelper.Instantiate("AimingLine/箭头1") ;
                // The last part is replaced with the second prefab, so the line ends in a
                // different piece.
                if (i == numPts - 1)
                {
                    GameObject.Destroy(entity);
                    entity = ResHelper.Instantiate("AimingLine/箭头2");
                }
                // 給位置
                Vector3 point = IsPotion ? GetPotionPoint(1f / (numPts - 1) * i) : GetPoint(1f / (numPts - 1) * i);
                if(i > 0)
                {
                    // Every part after the first takes the previous part's z minus 0.1, overriding
                    // the curve's z. This gives each part along the line its own depth.
                    point.z = lineParts[lineParts.Count - 1].transform.position.z - 0.1f;
                }
                entity.transform.position = point;
                // 面向運動方向
                entity.transform.rotation = Quaternion.FromToRotation(
                    Vector3.up,
                    IsPotion ? GetPotionDerivative() : GetFirstDerivative(1f / (numPts - 1) * i));
                // 加入陣列儲存
                lineParts.Add(entity);
            }
        }

        /// <summary>
        /// Destroys every part and empties the list but keeps the list object. It returns at once
        /// if no line has been drawn yet, since lineParts starts as null.
        /// </summary>
        public static void EraseLine()
        {
            // 沒有線
            if (lineParts == null)
                return;
            // 刪除每條線
            foreach (var obj in lineParts)
            {
                GameObject.Destroy(obj);
            }
            // 清空紀錄陣列
            lineParts.Clear();
        }
        // 拿到位置，t值等於時間
        public static Vector3 GetPoint(float t)
        {
            // Quadratic Bezier: (1-t)^2 P0 + 2(1-t)t P1 + t^2 P2. t = 0 gives the start and t = 1
            // the end, and the curve bends toward P1 without passing through it.
            return (1f - t) * (1f - t) * refPts[0]
                    + (1f - t) * 2f * t * refPts[1]
                    + t * t * refPts[2];
        }

        public static Vector3 GetPotionPoint(float t)
        {
            // Linear interpolation between the two potion points; refPts[2] is not read.
            return refPts[0] * (1f - t) + refPts[1] * t;
        }
        // 微分，表示"貝茲曲線"在t點的速度、方向
        public static Vector3 GetFirstDerivative(float t)
        {
            // Derivative of GetPoint. At t = 0 it is 2(P1 - P0), which is purely vertical with the
            // control point SetRefs sets, so the first part points straight up or down.
            return (1f - t) * 2f * (refPts[1] - refPts[0])
                            + 2f * t * (refPts[2] - refPts[1]); 
        }

        public static Vector3 GetPotionDerivative()
        {
            // The direction is constant, so every part on a straight line gets the same rotation.
            return refPts[1] - refPts[0];
        }

        public static void SetRefs(Vector3 startPoint, Vector3 endPoint)
        {
            // 第一次執行
            if (refPts == null)
            {
                // The array is allocated once and reused by every later call.
                refPts = new Vector3[3];
            }

            // 設定 3 個參考點
            refPts[0] = startPoint;
            // The control point shares the start's x and z and sits 1.4 above the end's height. So
            // the curve leaves the start vertically and comes down into the end from above.
            refPts[1] = new Vector3(startPoint.x, endPoint.y + 1.4f, startPoint.z);
            refPts[2] = endPoint;
        }

        public static void SetPotionRefs(Vector3 startPoint, Vector3 endPoint)
        {
            // 第一次執行
            if (refPts == null)
            {
                refPts = new Vector3[3];
            }

            // 设置两个参考点，形成直线
            refPts[0] = startPoint;
            // Only two points are set; refPts[2] keeps whatever an earlier SetRefs left there.
            refPts[1] = endPoint;
        }
    }
}
