/*
 * Each frame stretches the object from StartPos toward EndPos, scaling z by their distance and x
 * and y by a width; DisablePrepare stops child particles and tweens that width to zero.
 */
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 激光特效（对象池中复用）：光束从StartPos伸到EndPos，光束沿物体的z轴，长度为1；
    /// DisablePrepare后光束收细、粒子停止，等对象池回收
    /// </summary>
    public class LaserController : MonoBehaviour
    {
        public Vector3 StartPos;
        public Vector3 EndPos;
        public float Width = 1f;
        private float curWidth;
        private bool disabling;

        private void OnEnable()
        {
            curWidth = Width;
            disabling = false;
        }

        private void LateUpdate()
        {
            transform.position = StartPos;
            transform.LookAt(EndPos);
            // The z scale equals the distance, so StartPos (0,0,0) and EndPos (0,0,4) give a beam
            // 4 long.
            transform.localScale = new Vector3(curWidth, curWidth, Vector3.Distance(StartPos, EndPos));
        }

        public void DisablePrepare()
        {
            if (disabling) return;
            disabling = true;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                ps.Stop();
            DOTween.To(() => curWidth, x => curWidth = x, 0f, 0.2f);
        }
    }
}
