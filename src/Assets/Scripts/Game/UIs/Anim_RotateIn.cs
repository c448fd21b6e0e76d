/*
 * Swings the object along a circular arc around Pivot into its starting local position each time
 * it is enabled, and tilts it as it goes so it arrives upright. Awake records that rest position,
 * OnEnable builds the arc tween from it, and OnDisable kills the tween and snaps the object back
 * to the rest position.
 */
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Anim_RotateIn : MonoBehaviour
    {
        public Transform Pivot;
        public float Angle;
        public Ease Curve = Ease.Linear;
        public float delay;

        private Vector3 oldPosition;
        private Tweener curTweener;

        void Awake()
        {
            // Captured once, so every later enable animates toward this same position even if the
            // object was moved in between.
            oldPosition = transform.localPosition;
        }
        void OnEnable()
        {
            var radius = Vector3.Distance(Pivot.localPosition, oldPosition);
            // Polar angle of the rest position around Pivot: SignedAngle gives degrees in [-180,
            // 180], and /360*2π turns them into radians, so a rest point straight above Pivot
            // gives π/2.
            var endAngle = Vector3.SignedAngle(Vector3.right, oldPosition - Pivot.localPosition, Vector3.forward) / 360 * Mathf.PI * 2;
            var angle = Angle * (float)(Mathf.PI / 180);
            
            // Theta runs from Angle radians before the rest angle up to the rest angle, over
            // `delay` seconds, placing the object on a circle of the same radius each step.
            curTweener = DOTween.To(() => endAngle-angle,
                                    theta =>
                                    {
                                        var diff = new Vector3(Mathf.Cos(theta), Mathf.Sin(theta), 0) * radius;
                                        var pos = Pivot.localPosition + diff;
                                        pos.z = oldPosition.z;
                                        transform.localPosition = pos;

                                        // The tilt is -(remaining angle) in degrees, so with Angle
                                        // 30 the object starts at -30° about z and ends at 0°.
                                        transform.rotation = Quaternion.Euler(0, 0, -(endAngle - theta) * Mathf.Rad2Deg);
                                    },
                                    endAngle,
                                    delay);

        }
        void OnDisable()
        {
            
            if (curTweener != null)
            {
                curTweener.Kill();
            }

            transform.localPosition = oldPosition;
        }
    }
}
