/*
 * After the normal area hit, discharges the source's 静电 stacks as lightning, one round per stack.
 * Each round deals damage equal to the current stack count, then removes one stack and looks the
 * buff up again. The loop ends when the buff is gone, the source dies, no enemies remain or the
 * battle ends. With 滚雷 a round hits every living enemy whose Id lacks 九头蛇头; otherwise it picks one
 * random enemy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace DeckBuildingGame
{
    // 256,放电

    public class ShockRelease : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            await base.AreaHit(source, target);

            if (source.Alive())
            {
                var shock = source.GetBuff("静电");
                // With a stack of 3, the rounds deal 3, 2 and 1.
                while (shock != null && source.Alive() && Battle.Instance.Enemies.Count > 0)
                {
                    Enemy enemy;
                    if (source.GetBuff("滚雷") != null)
                        foreach (var enemy2 in Battle.Instance.Enemies.Where(e => !e.Id.Contains("九头蛇头")).ToList())
                        {
                            enemy = enemy2;
                            if (enemy.Alive())
                            {
                                enemy.UnitView.ThunderBoltAnim("闪电链",
                                    enemy.UnitView.GetPoint("Hit") +
                                    new Vector3(0, UnityEngine.Random.Range(-0.5f, 0.5f), 0),
                                    source.UnitView.GetPoint("Hit"));
                                await enemy.GetHarm(shock.Stack);
                                // 厚甲 raises remaining armor to at least its own stack count, so an
                                // enemy with 厚甲 5 left at 2 armor goes back to 5.
                                if (enemy.GetBuff("厚甲") is { } shock1 && enemy.CurArmor > 0)
                                {
                                    enemy.CurArmor = enemy.CurArmor < shock1.Stack
                                        ? shock1.Stack
                                        : enemy.CurArmor;
                                    await enemy.UnitView.UpdateHp();
                                }

                                // This only leaves the foreach; the check after the branch then
                                // leaves the while.
                                if (Battle.Instance.PlayerState == BattleState.End) break;
                            }
                        }
                    else
                    {
                        enemy = Battle.Instance.Enemies[Utils.随机数(0, Battle.Instance.Enemies.Count)];
                        enemy.UnitView.ThunderBoltAnim("闪电链",
                            enemy.UnitView.GetPoint("Hit") + new Vector3(0, UnityEngine.Random.Range(-0.5f, 0.5f), 0),
                            source.UnitView.GetPoint("Hit"));
                        await enemy.GetHarm(shock.Stack);
                        if (enemy.GetBuff("厚甲") is { } shock1 && enemy.CurArmor > 0)
                        {
                            enemy.CurArmor = enemy.CurArmor < shock1.Stack ? shock1.Stack : enemy.CurArmor;
                            await enemy.UnitView.UpdateHp();
                        }
                    }

                    if (!source.Alive() || Battle.Instance.PlayerState == BattleState.End) break;
                    await shock.AddStack(-1);
                    shock = source.GetBuff("静电");
                }
            }
        }
    }
}
