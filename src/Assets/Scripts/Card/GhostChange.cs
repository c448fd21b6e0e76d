/*
 * Swaps which enemies are hidden as ghosts. Use first turns every unit in Battle.Instance.Ghosts
 * back into a visible enemy, then makes the living source the new ghost, then runs the normal card
 * effect and any son cards. A unit is moved between the shared Ghosts and Enemies lists. Restoring
 * comes before hiding because Ghosts.Clear would otherwise also drop the source that was just
 * added. UseMore plays each son card named in Config.Son for the same source.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class GhostChange : Card
    { 
        public override async Task Use(Unit source, Unit target = null,bool conduct=false)
        {
            if (Battle.Instance.Ghosts != null && Battle.Instance.Ghosts.Count > 0)
            {
                foreach (Enemy ghost in Battle.Instance.Ghosts)
                {
                    // Undoes the ghost look: the HP bar and shadow reappear and the Spine object
                    // goes back to the Enemy layer.
                    ghost.UnitView.transform.Find("HpBase").gameObject.SetActive(true);
                    ghost.UnitView.transform.Find("Shadow").gameObject.SetActive(true);
                    ghost.UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer = LayerMask.NameToLayer("Enemy");
                    Spine.Unity.SkeletonAnimation skeletonAnimation = ghost.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<Spine.Unity.SkeletonAnimation>();
                    skeletonAnimation.AnimationState.SetAnimation(0, "bianliang", false);
                    skeletonAnimation.AnimationState.AddAnimation(0, "zhanli", true, 0f);
                    // HP is refreshed and the intent is set to fade in at full alpha before the
                    // unit rejoins Enemies.
                    await ghost.UnitView.UpdateHp();
                    ghost.Intent.GetComponent<Anim_FadeIn>().InitAlpha = 1f;
                    ghost.ShowIntent();
                    ghost.UnitView.SwitchTo("Idle");
                    Battle.Instance.Enemies.Add(ghost);
                }
                Battle.Instance.Ghosts.Clear();
            }
            if (Battle.Instance.Ghosts != null && source.CurHp > 0 && !source.IsDead)
            {
                source.UnitView.transform.Find("HpBase").gameObject.SetActive(false);
                source.UnitView.transform.Find("Shadow").gameObject.SetActive(false);
                source.UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer = LayerMask.NameToLayer("Default");
                Spine.Unity.SkeletonAnimation skeletonAnimation = source.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<Spine.Unity.SkeletonAnimation>();
                skeletonAnimation.AnimationState.SetAnimation(0, "bianan", false);
                skeletonAnimation.AnimationState.AddAnimation(0, "bianan_zhanli", true, 0f);
                Battle.Instance.Ghosts.Add(source as Enemy);
                Battle.Instance.Enemies.Remove(source as Enemy);
                (source as Enemy).Intent.GetComponent<Anim_FadeIn>().InitAlpha =0.5f;
                if ((source as Enemy).Intent.gameObject.activeSelf) {
                    (source as Enemy).ShowIntent();
                }
                if(source.GetBuff("标记")!= null)
                {
                    await source.RemoveBuff(source.GetBuff("标记"));
                }

            }
            // This flag is set on every call, even when no ghost was restored and the source was
            // dead.
            Battle.Instance.IsGhostChanged = true;
            await base.Use(source, target,conduct);
            Task task = null;
            if (!string.IsNullOrEmpty(Config.Son))
            {
                // An isCombo of -1 leaves the son cards' HitDelay unchanged.
                task = UseMore(source, target, -1);
            }
            if (task != null)
            {
             await task;

            }

        }
        public virtual async Task UseMore(Unit source, Unit target, int isCombo = -1, bool isConduct = false)
        {
            // Son names are split on the full-width comma '，', so "A，B" yields two son cards, used
            // in that order.
            string[] enumerable = Config.Son.Split('，');
            foreach (var near in enumerable)
            {
                var sonCard = Battle.CreateCard(near);
                sonCard.Born(null);
                await Educate(sonCard);
                if (isCombo > 0)
                {
                    sonCard.EfxConfig.HitDelay = 0;
                }
                var targetList = GetTargets(source, target);
                if (CanUseMore(Config.Condition, source, target))
                {
                    // When IsAncestor is false the son gets the original target; otherwise it gets
                    // the first entry of GetTargets, or null when that list is empty.
                    await sonCard.Use(source, !IsAncestor ? target : targetList.Count > 0 ? targetList[0] : null, isConduct);
                }
            }
        }
    }
}
