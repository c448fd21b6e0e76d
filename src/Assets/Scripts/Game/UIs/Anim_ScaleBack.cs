/*
 * Makes the object grow or shrink from Scale back to its own size on each enable, and OnDisable
 * kills the tween and restores the size recorded in Awake.
 */
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Anim_ScaleBack : MonoBehaviour
    {
        public float Scale;
        public float Delay;

        public Ease Curve = Ease.Linear;

        private float oldScale;
        private Tweener curTweener;

        void Awake()
        {
            // Only x is read, and the size is treated as uniform in x and y.
            oldScale = transform.localScale.x;
        }
        void OnEnable()
        {
            // From() swaps the ends, so the object jumps to Scale and tweens back to its current
            // scale over Delay seconds.
            curTweener = transform.DOScale(new Vector3(Scale, Scale, 1), Delay)
                                .SetEase(Curve)
                                .From();
        }
        void OnDisable()
        {
            if (curTweener != null)
            {
                curTweener.Kill();
            }

            transform.localScale = new Vector3(oldScale, oldScale, 1);
        }
    }
}
