/*
 * Hides the living source as a ghost. It leaves Enemies, its HP bar, shadow and intent are hidden,
 * and its Spine object moves to the Default layer. base.Use is not called.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class MonkeyInvisible : Card
    { 
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            // Son cards run before the hide only when SonTiming is 出牌前; no other timing runs them
            // here.
            if(Config.SonTiming == "出牌前")
            {
                Debug.Log("出牌前");
                await UseMore(source, target);
            }
            // Earlier ghosts are dropped from the list without being returned to Enemies.
            Battle.Instance.Ghosts.Clear();
            if (Battle.Instance.Ghosts != null && source.CurHp > 0 && !source.IsDead)
            {
                source.UnitView.transform.Find("HpBase").gameObject.SetActive(false);
                source.UnitView.transform.Find("Shadow").gameObject.SetActive(false);
                source.UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer = LayerMask.NameToLayer("Default");
                (source as Enemy)?.HideIntent();
                // Short waits separate hiding the intent, starting the animation and playing the
                // fire animation.
                await TaskHelper.Wait(0.1f);
                Spine.Unity.SkeletonAnimation skeletonAnimation = source.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<Spine.Unity.SkeletonAnimation>();
                skeletonAnimation.AnimationState.SetAnimation(0, "jiuminghaomao", false);
                skeletonAnimation.AnimationState.AddAnimation(0, "yinshen", true, 0f);
                Battle.Instance.Ghosts.Add(source as Enemy);
                Battle.Instance.Enemies.Remove(source as Enemy);
                await TaskHelper.Wait(0.1f);
                PlayMetaFireAnim(source, target);

            }
            Battle.Instance.IsGhostChanged = true;

        }

    }
}
