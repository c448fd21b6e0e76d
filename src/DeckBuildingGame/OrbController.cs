/*
 * Finds up to OrbCnt numbered children and spaces them evenly round an ellipse about Center,
 * turning speed degrees per second; SpeedUp jumps to five times BaseSpeed and eases back over 2
 * seconds, and ScaleDown and ScaleUp shrink orbs to zero and restore their Awake scales.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 鱼怪女祭司身边环绕的水珠（子物体"水珠1"~"水珠5"）
    /// </summary>
    public class OrbController : MonoBehaviour
    {
        public int OrbCnt = 5;
        public Vector3 Center = new Vector3(0f, 2f, 0f);
        public float Radius = 1.5f;
        /// <summary>
        /// 每秒转过的角度
        /// </summary>
        public float BaseSpeed = 60f;
        /// <summary>
        /// 当前转角（度）
        /// </summary>
        public float OrbTheta;
        private float speed;
        private readonly List<Transform> orbs = new List<Transform>();
        private readonly List<Vector3> orbScales = new List<Vector3>();

        private void Awake()
        {
            speed = BaseSpeed;
            for (int i = 0; i < OrbCnt; i++)
            {
                var orb = transform.Find("水珠" + (i + 1));
                // Missing children are skipped, so orbs and orbScales stay the same length with
                // matching indices for ScaleUp.
                if (orb == null) continue;
                orbs.Add(orb);
                orbScales.Add(orb.localScale);
            }
        }

        private void Update()
        {
            // The modulo keeps the angle in [0,360): 350 plus 60 × 0.2 = 362 wraps to 2.
            OrbTheta = (OrbTheta + speed * Time.deltaTime) % 360f;
            for (int i = 0; i < orbs.Count; i++)
            {
                // With 5 orbs, each sits 72 degrees after the previous one.
                float angle = (OrbTheta + 360f * i / orbs.Count) * Mathf.Deg2Rad;
                // The y radius is only 0.3 of Radius and z adds a 0.1 wobble, flattening the
                // circle into a tilted ellipse.
                orbs[i].localPosition = Center + new Vector3(Mathf.Cos(angle) * Radius, Mathf.Sin(angle) * Radius * 0.3f, Mathf.Sin(angle) * 0.1f);
            }
        }

        /// <summary>
        /// 施法时水珠加速旋转，再慢慢恢复
        /// </summary>
        public void SpeedUp()
        {
            speed = BaseSpeed * 5f;
            DOTween.To(() => speed, x => speed = x, BaseSpeed, 2f);
        }

        /// <summary>
        /// 女祭司倒下时水珠缩没
        /// </summary>
        public void ScaleDown()
        {
            foreach (var orb in orbs)
                orb.DOScale(0f, 0.5f);
        }

        /// <summary>
        /// 女祭司复活时水珠恢复
        /// </summary>
        public void ScaleUp()
        {
            for (int i = 0; i < orbs.Count; i++)
                orbs[i].DOScale(orbScales[i], 0.5f);
        }
    }
}
