/*
 * Hides the living source as a ghost and spawns a new "剑魔" enemy in its place. The source's
 * "剑魔召唤数" count picks the enemy's next skill, whether the gathering effect plays, and which
 * numbered flame effect is added. The source moves from Enemies into Ghosts, and BladeInvisible
 * later brings it back from there. Depending on Config.SonTiming, UseMore runs before or after the
 * swap. Most remaining buffs then move to the first enemy whose Id is "剑魔".
 */
using Spine;
using Spine.Unity;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class BladeShow : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            // "出牌前" runs UseMore before the swap, and "正常" or "五行循环" run it after. Any other value
            // never runs it.
            if (Config.SonTiming == "出牌前")
            {
                await UseMore(source, target);
            }

            // Emptying Ghosts first means this source ends up as the only ghost held.
            Battle.Instance.Ghosts.Clear();

            if (Battle.Instance.Ghosts != null && source.CurHp > 0 && !source.IsDead)
            {
                // A missing buff counts as 0. The value is read before the increment below, so
                // every later use sees the earlier count.
                int summonCount = source.GetBuff("剑魔召唤数") == null ? 0 : source.GetBuff("剑魔召唤数").Stack;

                #region 血月
                if (source is Enemy enemy)
                {
                    // An even count picks "剑魔打坐" plus min(count/2+2, 5): 0 gives "剑魔打坐2", 2 gives
                    // "剑魔打坐3", and 6 or more gives "剑魔打坐5". An odd count gives "剑魔邪视" for 1 and 3,
                    // and "剑魔邪视2" from 5 upward.
                    string skillId = summonCount % 2 == 0 ?
                        "剑魔打坐" + Mathf.Min(summonCount / 2 + 2, 5) :
                        (summonCount > 4 ? "剑魔邪视2" : "剑魔邪视");
                    // The whole skill list is replaced by this single skill before the current
                    // skill is refreshed.
                    enemy.SkillList = new List<string>() { skillId };
                    enemy.RefreshCurSkill();
                }
                #endregion
                if (source.GetBuff("剑魂免伤") != null)
                {
                    await source.RemoveBuff(source.GetBuff("剑魂免伤"));
                }

                if (source.GetBuff("剑魂") != null)
                {
                    // An existing "剑魂" gets its own stack added back negated. Without one, the
                    // buff is added with a stack of 0.
                    await source.AddBuff("剑魂", -source.GetBuff("剑魂").Stack);
                }
                else
                {
                    await source.AddBuff("剑魂", 0);
                }

                await source.AddBuff("剑魔召唤数");

                source.UnitView.transform.Find("HpBase").gameObject.SetActive(false);
                source.UnitView.transform.Find("Shadow").gameObject.SetActive(false);
                source.UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer = LayerMask.NameToLayer("Default");
                source.UnitView.transform.Find("Intent").gameObject.SetActive(false);

                
                string specialAnim = "";

                // The gathering animation is skipped on the first summon, when the count is 0.
                if (summonCount != 0)
                {
                    specialAnim = "剑魔灵魂聚集";
                    source.UnitView.AnimOnPoint(specialAnim, source.UnitView.GetPoint("Hit"), true, true);
                }

                if (source.GetBuff("剑魔核心特效") != null)
                {
                    await source.RemoveBuff(source.GetBuff("剑魔核心特效"));
                }

                await TaskHelper.Wait(0.3f);
                
                var bladeAnim = source.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();

                // "jingyinshen" plays once, then the looping "yinshen" follows.
                bladeAnim.AnimationState.SetAnimation(0, "jingyinshen", false);
                bladeAnim.AnimationState.AddAnimation(0, "yinshen", true, 0f);

                Battle.Instance.Ghosts.Add(source as Enemy);
                Battle.Instance.Enemies.Remove(source as Enemy);

                await TaskHelper.Wait(0.1f);

                // The count passed to AddEnemy is the value from before the increment.
                await Battle.Instance.AddEnemy("剑魔", 1, this, false, false, false, summonCount);

                string cnNum;
                // Counts 0 through 4 select the five suffixes in order. Any other count falls to
                // the default suffix, and the check below uses it to skip the effect.
                switch (summonCount)
                {
                    case 0:
                        cnNum = "一";
                        break;
                    case 1:
                        cnNum = "二";
                        break;
                    case 2:
                        cnNum = "三";
                        break;
                    case 3:
                        cnNum = "四";
                        break;
                    case 4:
                        cnNum = "五";
                        break;
                    default:
                        cnNum = "零";
                        break;
                }

                string effectId = "剑魔骷髅火焰特效" + cnNum;
                if (effectId.Last() != '零')
                {
                    await source.AddBuff(effectId);
                }
            }
            if (Config.SonTiming == "正常" || Config.SonTiming == "五行循环")
            {
                await UseMore(source, target);
            }

            if (Battle.Instance.Ghosts != null && source.CurHp > 0 && !source.IsDead)
            {
                // The buffs are copied to a list first, because RemoveBuff changes source.Buffs
                // during the loop.
                var sourceBuffs = source.Buffs.ToList();
                // Looked up after AddEnemy, this is the first enemy whose Id is "剑魔". If there is
                // none, no buff moves.
                var blade = Battle.Instance.Enemies.FirstOrDefault(e => e.Id == "剑魔");

                // The counter buffs listed here stay on the source, along with any buff whose Id
                // contains "特效".
                foreach (var sourceBuff in sourceBuffs.Where(sourceBuff =>
                    sourceBuff.Id != "剑魂" 
                    && sourceBuff.Id != "剑魔召唤数" 
                    && sourceBuff.Id != "剑魔每回合上剑魂"
                    && sourceBuff.Id != "剑魔回合结束现身" 
                    && !sourceBuff.Id.Contains("特效")))
                {
                    Debug.Log("Ids " + sourceBuff.Id);
                    if (blade != null)
                    {
                        await blade.AddBuff(sourceBuff.Id, sourceBuff.Stack);
                        await source.RemoveBuff(sourceBuff);
                    }
                }
            }
        }
    }
}
