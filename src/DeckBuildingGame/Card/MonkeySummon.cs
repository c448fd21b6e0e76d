/*
 * Makes the caster vanish, summons two units in its place, then removes the caster. AreaHit first
 * runs Invisible, which hides the caster's HP bar, shadow and intent and plays a Spine animation
 * sequence. It then adds one unit each from Config.Data and Config.Data2 and calls Killed. Finally
 * it records the spawn, unless the battle has ended.
 */
using System.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using System;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class MonkeySummon : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            await Invisible(source, target);

            //AddEnemy
            await Battle.Instance.AddEnemy(Config.Data, 1, this, false, false, true, source.CurHp);
            // source.CurHp is read and passed to both AddEnemy calls before Killed runs, so both
            // summons get the caster's HP from before its removal.
            await Battle.Instance.AddEnemy(Config.Data2, 1, this, false, false, true, source.CurHp);
            await Killed(source);
            if (Battle.Instance.PlayerState == BattleState.End) return;
            AddSpawned(source);
        }

        private async Task Invisible(Unit source, Unit target)
        {
            source.UnitView.transform.Find("HpBase").gameObject.SetActive(false);
            source.UnitView.transform.Find("Shadow").gameObject.SetActive(false);
            // Moving the Spine object to the "Default" layer takes it off the layer it had;
            // PriestRevive sets the "Enemy" layer back when it revives a ghost.
            source.UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer =
                LayerMask.NameToLayer("Default");
            if (source is Enemy enemy) enemy.HideIntent(false);
            await TaskHelper.Wait(0.1f);
            SkeletonAnimation skeletonAnimation =
                source.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();
            // Track 0 plays "jiuminghaomao" once; "yinshen" is queued on the same track to loop
            // after it, with no extra delay.
            skeletonAnimation.AnimationState.SetAnimation(0, "jiuminghaomao", false);
            skeletonAnimation.AnimationState.AddAnimation(0, "yinshen", true, 0f);
            await TaskHelper.Wait(0.1f);
            PlayMetaFireAnim(source, target);
        }

        private async Task Killed(Unit source)
        {
            // A caster that is already dead skips Die and CheckEnd, so it is not killed a second
            // time.
            if (!source.Alive()) return;
            await source.Die();
            await source.CheckEnd();
        }
    }
}
