/*
 * Hits each target, then strips buffs from it. When Config.Buff is set, each entry gives a buff
 * name and a count: a count of 999 removes the buff, and any other count lowers its stacks. When
 * Config.Buff is empty, every buff whose config is marked Debuff is removed. In both paths, a
 * "陵墓诅咒" on the player is passed to a random enemy at five times its stacks. AddBuff is overridden
 * with an empty body, so the card adds no buffs of its own.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Purify : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            List<Unit> hitTargets = GetTargets(source, target);
            foreach (var hitTarget in hitTargets)
            {
                // A dead target ends the whole AreaHit, so AddSpawned and the shot are skipped
                // too.
                if (!hitTarget.Alive()) return;
                await Hit(source, hitTarget);
                
                if (Config.Buff != null && Config.Buff.Length > 0)
                {
                    foreach (var removeBuff in Config.Buff)
                    {
                        var buffName = StringHelper.GetBuffName(removeBuff);
                        var buffCnt = StringHelper.GetBuffCnt(removeBuff);
                        Debug.Log(buffName+", "+buffCnt);
                        var targetBuff = hitTarget.GetBuff(buffName);
                        if (targetBuff != null)
                        {
                            Debug.Log(targetBuff.Id+", "+targetBuff.Stack);
                            if (targetBuff.Id == "陵墓诅咒" && hitTarget == RunManager.Instance.Player)
                            {
                                // Example: 3 stacks on the player add 15 to the chosen enemy; this
                                // uses the stack count from before the removal or reduction below.
                                var enemy = Battle.Instance.Enemies[Random.Range(0, Battle.Instance.Enemies.Count)];
                                while (enemy == null)
                                    enemy = Battle.Instance.Enemies[Random.Range(0, Battle.Instance.Enemies.Count)];

                                await enemy.AddBuff("陵墓诅咒", targetBuff.Stack * 5);
                            }
                            if (buffCnt == 999)
                                await hitTarget.RemoveBuff(targetBuff);
                            else
                            {
                                // The clamp keeps the reduction within the existing stacks: asking
                                // for 5 off a 3-stack buff removes exactly 3.
                                buffCnt = Mathf.Clamp(buffCnt, 0, targetBuff.Stack);
                                await targetBuff.AddStack(-buffCnt);
                            }
                        }

                        if (Battle.Instance.PlayerState == BattleState.End) return;
                    }
                }
                else
                {
                    for (int i = 0; i < hitTarget.Buffs.Count; i++)
                    {
                        var targetBuff = hitTarget.Buffs[i];

                        if (targetBuff.Config.Debuff)
                        {
                            if (targetBuff.Id == "陵墓诅咒" && hitTarget == RunManager.Instance.Player)
                            {
                                var enemy = Battle.Instance.Enemies[Random.Range(0, Battle.Instance.Enemies.Count)];
                                while (enemy == null)
                                    enemy = Battle.Instance.Enemies[Random.Range(0, Battle.Instance.Enemies.Count)];

                                await enemy.AddBuff("陵墓诅咒", targetBuff.Stack * 5);
                            }
                            await hitTarget.RemoveBuff(targetBuff);
                            // Stepping i back keeps the loop from skipping the next buff when the
                            // removed one leaves the Buffs list.
                            i--;
                        }

                        if (Battle.Instance.PlayerState == BattleState.End) return;
                    }
                }

                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            AddSpawned(source);
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
        
        public override async Task AddBuff(Unit source, Unit target)
        {
            
        }
    }
}
