/*
 * Pulses the icon's alpha: timer ping-pongs between 0 and 0.4 seconds, giving alpha (0.65 +
 * timer/0.4) * 0.3, from 0.195 up to 0.495.
 */
using UnityEngine;
using UnityEngine.UI;
namespace DeckBuildingGame
{
    public class SanGlowController : MonoBehaviour
    {
        public SpriteRenderer 图标;
        public float timer;
        Color color;
        int sign;
        public void Awake()
        {
            sign = 1;
        }
        // Update is called once per frame
        public void Update()
        {
            // sign flips at either end, reversing the timer.
            timer += Time.deltaTime * sign;
            if (timer >= 0.4f) {
                sign = -1;
            }else if(timer <= 0){
                sign = 1;
            }
            图标.color = new Color(图标.color.r, 图标.color.g, 图标.color.b, (0.65f + timer / 0.4f) * 0.3f);
        }
    }
}
