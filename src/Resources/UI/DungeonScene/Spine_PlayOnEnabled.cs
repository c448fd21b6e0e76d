/*
 * Restarts a Spine animation on track 0 whenever the object is enabled, if the skeleton has
 * AnimName.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    //在此组件的物体显示时，自动播放该spine挂点上的动画，且可以设置循环
    public class Spine_PlayOnEnabled : MonoBehaviour
    {
        public string AnimName = "1";
        public bool Loop;

        private Spine.Unity.SkeletonAnimation skAnim;
        private void Awake()
        {
            // Cached in Awake, which runs before the first OnEnable.
            skAnim = GetComponent<Spine.Unity.SkeletonAnimation>();
        }

        private void OnEnable()
        {
            if (skAnim != null && skAnim.HaveAnimation(AnimName))
            {
                skAnim.AnimationState.SetAnimation(0, AnimName, Loop);
            }
        }
    }
}
