/*
 * Pulses the object's scale around the size it has when enabled, and restores that size when
 * disabled.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class NodeFlicker : MonoBehaviour
    {
        public string LevelId;
        private readonly float flickerSpeed = 4f;
        private readonly float largeScale = 1.7f;
        private Vector3 initialScale;
        private float t;

        private void OnEnable()
        {
            initialScale = transform.localScale;
            transform.localScale = largeScale * initialScale;
            t = 0;
        }

        private void Update()
        {
            // At t = 0 the factor is 1.7 and at t = π it peaks at 2.7. At speed 4, one pulse lasts
            // about 1.57 seconds.
            transform.localScale = initialScale * (largeScale + 0.5f * (1 - Mathf.Cos(t)));
            t += Time.deltaTime * flickerSpeed;
        }

        private void OnDisable()
        {
            transform.localScale = initialScale;
        }
    }
}
