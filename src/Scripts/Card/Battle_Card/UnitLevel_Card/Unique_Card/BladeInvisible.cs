/*
 * When used while hidden ghosts are waiting, this card hides the source's HP bar, shadow and
 * intent, and brings each ghost back. Each ghost gets its reveal buffs, its HP bar, shadow and
 * "Enemy" render layer back, and plays its appear animation. It then rejoins Enemies, takes over
 * the source's transferable buffs and is stunned. The ghost list is emptied afterwards, so each
 * ghost returns only once.
 */
using Spine;
using Spine.Unity;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class BladeInvisible : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            // With no ghosts, or a null list, the card does nothing at all.
            if (Battle.Instance.Ghosts != null && Battle.Instance.Ghosts.Count > 0)
            {
                source.UnitView.transform.Find("HpBase").gameObject.SetActive(false);
                source.UnitView.transform.Find("Shadow").gameObject.SetActive(false);
                source.UnitView.transform.Find("Intent").gameObject.SetActive(false);

                foreach (var ghost in Battle.Instance.Ghosts)
                {
                    await ghost.AddBuff("剑魔回合结束现身", 0);
                    ghost.UnitView.transform.Find("HpBase").gameObject.SetActive(true);
                    ghost.UnitView.transform.Find("Shadow").gameObject.SetActive(true);
                    ghost.UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer = LayerMask.NameToLayer("Enemy");

                    ghost.UnitView.AnimOnPoint("剑魔灵魂聚集", ghost.UnitView.GetPoint("Hit"), true, true);

                    var ghostAnim = ghost.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();

                    // "chuyinshen" plays once, and the looping "zhanli" is queued straight after
                    // it with no delay.
                    ghostAnim.AnimationState.SetAnimation(0, "chuyinshen", false);
                    ghostAnim.AnimationState.AddAnimation(0, "zhanli", true, 0f);

                    await ghost.AddBuff("剑魔核心特效");
                    await ghost.UnitView.UpdateHp(false);

                    ghost.ShowIntent();
                    ghost.UnitView.SwitchTo("Idle");

                    Battle.Instance.Enemies.Add(ghost);

                    // The buffs are copied to a list first, because RemoveBuff changes
                    // source.Buffs while the loop is running.
                    var sourceBuffs = source.Buffs.ToList();

                    // "魔气化形" and "剑魔核心出现" stay on the source. With two ghosts, the first one takes
                    // every other buff and the second finds none left to take.
                    foreach (var sourceBuff in sourceBuffs.Where(sourceBuff => sourceBuff.Id != "魔气化形" && sourceBuff.Id != "剑魔核心出现"))
                    {
                        await ghost.AddBuff(sourceBuff.Id, sourceBuff.Stack);
                        await source.RemoveBuff(sourceBuff);
                    }

                    await ghost.AddBuff("击晕");
                    ghost.RefreshIntent();
                }

                // The list is cleared only after the loop, because it cannot be changed while
                // foreach is enumerating it.
                Battle.Instance.Ghosts.Clear();
            }
        }
    }
}
