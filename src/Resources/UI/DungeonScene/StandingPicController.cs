/*
 * Keeps a looping idle clip on track 0 and every six seconds swaps in the 'zhayan' clip, queuing
 * the idle clip back after it; IsInMain selects the '_daiyingzi' variant of both.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    //对志恩、小艾等关联玩家角色状态的立绘统一管理主要时间维护眨眼动画
    public class StandingPicController : MonoBehaviour
    {
        public Spine.Unity.SkeletonAnimation SklAnim;
        public float WinkCoolDown;
        public bool IsInMain;//主页面中的立绘需要额外播放一个戴眼镜动画

        private void Awake()
        {
            // Awake overwrites any SklAnim assigned in the Inspector with this object's own
            // component.
            SklAnim = transform.GetComponent<Spine.Unity.SkeletonAnimation>();
            WinkCoolDown = 0;
        }
        // Start is called before the first frame update
        void Start()
        {
            SklAnim.AnimationState.SetAnimation(0, "zhanli" + (IsInMain ? "_daiyingzi" : ""), true);
        }

        void OnEnable()
        {
            // Re-enabling restarts the idle clip and the six-second count.
            WinkCoolDown = 0;
            transform.GetComponent<Spine.Unity.SkeletonAnimation>().AnimationState.SetAnimation(0, "zhanli" + (IsInMain ? "_daiyingzi" : ""), true);
        }

        private void Update()
        {
            WinkCoolDown += Time.deltaTime;
            if (WinkCoolDown > 6f)
            {
                SklAnim.AnimationState.SetAnimation(0, "zhayan" + (IsInMain ? "_daiyingzi" : ""), true);
                SklAnim.AnimationState.AddAnimation(0, "zhanli" + (IsInMain ? "_daiyingzi" : ""), true, 0f);
                WinkCoolDown = 0;
            }
        }
    }
}
