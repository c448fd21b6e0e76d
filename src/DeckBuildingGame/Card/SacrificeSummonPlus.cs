/*
 * Works like the plain sacrifice summon, but the summoned units inherit attack and current HP from
 * the sacrificed target. These values are passed on only when the player casts the card; an enemy
 * caster summons without them.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // 385,献祭皮卡丘

    public class SacrificeSummonPlus : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targetList = GetTargets(source, target);

            // Both values are overwritten on every pass, so with several targets only the last
            // sacrificed one's numbers reach AddSummon.
            var atk = 0;
            var hp = 0;

            // 献祭
            foreach (var hitTarget in targetList)
            {
                if (!hitTarget.Alive()) return;

                atk = (hitTarget as Enemy).SummonAtk();
                hp = (hitTarget as Enemy).CurHp;
                // Read before Die is awaited, while the target still holds its values.
                if (hitTarget.MaxHp >= 0) hp = 0; // 血量上限大于0时表示有实体,这种情况下不应该继承
                
                await hitTarget.Die();
                await hitTarget.CheckEnd();
                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            if (source == Battle.Instance.Player)
                await Battle.Instance.AddSummon(StringHelper.GetSummonName(Config.Data),
                    StringHelper.GetSummonCnt(Config.Data), this, Config.MovePattern == "召唤", hp: hp, atk: atk);
            else
            {
                Debug.Log("Enemy should not use this skill.");
                await Battle.Instance.AddEnemy(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this);
            }

            if (Battle.Instance.PlayerState == BattleState.End) return;

            AddSpawned(source);
        }
    }
}
