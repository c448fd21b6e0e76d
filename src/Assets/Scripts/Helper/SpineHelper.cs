/*
 * Extension that reports whether a SkeletonAnimation's skeleton data has an animation of the given
 * name. It returns false for a null component, an empty name or missing skeleton data.
 */
using Spine.Unity;

namespace DeckBuildingGame
{
    public static class SpineHelper
    {
        /// <summary>
        /// 骨骼数据里有没有名为 animationName 的动画
        /// </summary>
        public static bool HaveAnimation(this SkeletonAnimation skAnim, string animationName)
        {
            if (skAnim == null || string.IsNullOrEmpty(animationName))
                return false;
            return skAnim.Skeleton?.Data?.FindAnimation(animationName) != null;
        }
    }
}
