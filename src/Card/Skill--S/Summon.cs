/*
 * Summons allies or enemies, or feeds existing summons when summons are full.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Summon : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            // The loop overwrites point, so the last target with a view decides it; if none has a
            // view it stays Vector3.zero.
            var point = Vector3.zero;
            foreach (var unit in targets)
            {
                if (unit.UnitView != null)
                {
                    point = unit.UnitView.OldPosition;
                }
            }
            
            // When the player has the "喂食" buff and Summons has reached CharmCap, the card waits
            // its preparation time and plays a freshly created "全体召唤物神力2带动作" card instead of
            // summoning. This check does not look at who the caster is.
            if (Battle.Instance.Player.GetBuff("喂食") != null && Battle.Instance.Summons.Count >= Battle.Instance.CharmCap)
            {
                await TaskHelper.Wait(Config.PreparationTime);
                var feeding = Battle.CreateCard("全体召唤物神力2带动作");
                feeding.Born();
                feeding.IsAncestor = true;
                await feeding.Use(source, target);
            }
            else if (source == Battle.Instance.Player)
            {
                // The summon name and count both come from Config.Data, and the spawn animation
                // flag is true only when MovePattern is "召唤".
                await Battle.Instance.AddSummon(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this,
                    Config.MovePattern == "召唤", 0, 0, 1, point);
            }
            else
            {
                // A non-player caster spawns enemies from the same data.
                await Battle.Instance.AddEnemy(StringHelper.GetSummonName(Config.Data), StringHelper.GetSummonCnt(Config.Data), this, true);
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            AddSpawned(source);
        }
    }
}
