/*
 * Pulses the alpha of every active SpriteRenderer and TextMeshPro under this object until Stop
 * fixes it at full opacity.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class GlowController : MonoBehaviour
    {
        /// <summary>
        /// Phase of the sine pulse in radians, advancing 4 per second.
        /// </summary>
        public float Rad;
        public bool IsStopped;
        private void Awake()
        {
            Rad = 0f;
        }
        private void Update()
        {
            if (IsStopped)
            {
                return;
            }
            Rad += Time.deltaTime * 4;
            // Maps sin from -1..1 onto 0.3..1.0: sin -1 gives 0.3, 0 gives 0.65, 1 gives 1.0, and
            // one full cycle takes about 1.57 s.
            SetAlpha((Mathf.Sin(Rad) + 1) / 2 * 0.7f + 0.3f);
        }

        public void SetAlpha(float alpha)
        {
            // Children are gathered on every call, so renderers added later are included.
            var spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer spriteRenderer in spriteRenderers)
            {
                Color color = spriteRenderer.color;
                color.a = alpha;
                spriteRenderer.color = color;
            }

            var textMeshPros = GetComponentsInChildren<TextMeshPro>();
            foreach (TextMeshPro textMeshPro in textMeshPros)
            {
                Color color = textMeshPro.color;
                color.a = alpha;
                textMeshPro.color = color;
            }
        }

        public void Stop()
        {
            // After Stop, Update never changes alpha again; nothing here clears IsStopped.
            IsStopped = true;
            SetAlpha(1.0f);
        }
    }
}
