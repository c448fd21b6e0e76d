/*
 * After the normal area hit, discharges the source's 静电 stacks at enemies in order, up to the card
 * data's count per enemy. Targets are a snapshot of enemies whose Id lacks 九头蛇头. A target is left
 * behind when it dies or its share is used up. The loop stops when the list runs out, the buff is
 * gone, the source dies or the battle ends. Each discharge deals the current stack count and then
 * removes one stack.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // 257,放电到…

    public class ShockReleaseTo : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            await base.AreaHit(source, target);
            if (!source.Alive()) return;
            var shock = source.GetBuff("静电");
            if (shock == null)return;
            
            // With data 2, a stack of 5 and two enemies that survive, the first takes 5 and 4, the
            // second 3 and 2, and one stack is left over.
            var everyCount = int.Parse(Config.Data);
            var targetList = Battle.Instance.Enemies.Where(e => !e.Id.Contains("九头蛇头")).ToList();
            var targetIndex = 0;
            while (shock != null && source.Alive() && targetIndex < targetList.Count)
            {
                // 依次放电到目标直至目标死亡/Data次数/散放电没了,每段前查一次人死没
                var shockTarget = targetList[targetIndex];
                // Dead targets are skipped without spending a stack.
                if (!shockTarget.Alive()) ++targetIndex;
                else
                {
                    for (var j = 0; j < everyCount; j++)
                    {
                        // 卡住无限循环
                        if (!source.Alive() || shock == null || Battle.Instance.PlayerState == BattleState.End) return;
                        // A target that dies mid-burst gives up its remaining share to the next
                        // target.
                        if (!shockTarget.Alive()) break;
                        
                        // With 滚雷 each discharge hits every living enemy but still counts against
                        // the current target's share, and that share ends early only if the
                        // current target dies.
                        if (source.GetBuff("滚雷") != null)
                            foreach (var enemy in Battle.Instance.Enemies.Where(e => !e.Id.Contains("九头蛇头")).ToList()
                                .Where(enemy => enemy.Alive()))
                            {
                                enemy.UnitView.ThunderBoltAnim("闪电链",
                                    enemy.UnitView.GetPoint("Hit") +
                                    new Vector3(0, UnityEngine.Random.Range(-0.5f, 0.5f), 0),
                                    source.UnitView.GetPoint("Hit"));
                                await enemy.GetHarm(shock.Stack);
                                if (enemy.GetBuff("厚甲") is { } shock1 && enemy.CurArmor > 0)
                                {
                                    // Armor is raised to at least the 厚甲 stack, as in the plain
                                    // release.
                                    enemy.CurArmor = Mathf.Max(enemy.CurArmor, shock1.Stack);
                                    await enemy.UnitView.UpdateHp();
                                }

                                if (Battle.Instance.PlayerState == BattleState.End) return;
                            }
                        else
                        {
                            shockTarget.UnitView.ThunderBoltAnim("闪电链",
                                shockTarget.UnitView.GetPoint("Hit") +
                                new Vector3(0, UnityEngine.Random.Range(-0.5f, 0.5f), 0),
                                source.UnitView.GetPoint("Hit"));
                            await shockTarget.GetHarm(shock.Stack);
                            if (shockTarget.GetBuff("厚甲") is { } shock1 && shockTarget.CurArmor > 0)
                            {
                                shockTarget.CurArmor = Mathf.Max(shockTarget.CurArmor, shock1.Stack);
                                await shockTarget.UnitView.UpdateHp();
                            }
                        }

                        await shock.AddStack(-1);
                        shock = source.GetBuff("静电");
                    }

                    ++targetIndex;
                }
            }
            
        }
    }
}
