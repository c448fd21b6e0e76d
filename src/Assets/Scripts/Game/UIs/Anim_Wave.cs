/*
 * Bobs the object up and down along a sine wave of height PosY, adding only the change in offset
 * each step so other movement of the object is kept. OnEnable starts at a random phase and runs
 * the rest of the first cycle; Update starts a full 0-to-2π cycle whenever no tween is active, and
 * OnDisable kills the tween and removes the last offset kept in Delta.
 */
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Anim_Wave : MonoBehaviour
    {
        public float PosY;
        public float Duration;
        public Ease Curve = Ease.Linear;

        public float Delta;

        private Tweener curTweener;

        void OnEnable()
        {
            // A random start phase keeps several waving objects out of step.
            var oldTheta = Random.Range(0, Mathf.PI);
            // Applies the offset for the start phase at once, since the tween setter only adds
            // differences from oldTheta.
            transform.localPosition += new Vector3(0, Mathf.Sin(oldTheta) * PosY, 0);
            // The duration is scaled to the part of the cycle left: a start phase of π/2 gives
            // 0.75 × Duration, keeping the speed equal to a full cycle's.
            curTweener = DOTween.To(() => oldTheta,
                                    theta =>
                                    {
                                        transform.localPosition += new Vector3(0, Mathf.Sin(theta) * PosY - Mathf.Sin(oldTheta) * PosY, 0);
                                        // Delta holds the current total offset so OnDisable can
                                        // subtract it and return the object to its base height.
                                        Delta = Mathf.Sin(theta) * PosY; 
                                        oldTheta = theta;

                                    },
                                    Mathf.PI * 2, 
                                    Duration * (Mathf.PI*2 - oldTheta) / (Mathf.PI*2))
                         .SetEase(Ease.Linear);
        }

        void Update()
        {
            // Once the previous cycle is no longer active, a new full cycle from phase 0 begins,
            // and sin(0) adds no jump.
            if (!curTweener.IsActive())
            {
                var oldTheta = 0f;
                curTweener = DOTween.To(() => 0,
                                    theta =>
                                    {
                                        transform.localPosition += new Vector3(0, Mathf.Sin(theta) * PosY - Mathf.Sin(oldTheta) * PosY, 0);
                                        Delta = Mathf.Sin(theta) * PosY;
                                        oldTheta = theta;

                                    },
                                    Mathf.PI * 2,
                                    Duration)
                         .SetEase(Ease.Linear);
            }
        }

        void OnDisable()
        {
            if (curTweener != null)
            {
                curTweener.Kill();
            }

            transform.localPosition -= new Vector3(0, Delta, 0);
        }
    }
}
