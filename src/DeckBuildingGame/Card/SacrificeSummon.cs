/*
 * Sacrifices the chosen targets and then summons the units named in the card data. Each target is
 * killed and its end check run. If the battle is still going, the player gets summons (an enemy
 * caster gets enemies instead), and the card then records its spawn.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // 380,血祭召唤

    public class SacrificeSummon : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targetList = GetTargets(source, target);

            foreach (var hitTarget in targetList)
            {
                // An already-dead target ends the whole method, so nothing is summoned.
                if (!hitTarget.Alive()) return;

                await hitTarget.Die();
                await hitTarget.CheckEnd();
                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            if (source == Battle.Instance.Player)
                await Battle.Instance.AddSummon(StringHelper.GetSummonName(Config.Data),
                    StringHelper.GetSummonCnt(Config.Data), this, Config.MovePattern == "召唤");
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
