/*
 * Hits each target in turn, then grants crystals from Utils.随机数 over the range given by
 * Config.Data and Config.Data2, shown at the source's "Hit" point. It finishes with AddSpawned and
 * a shot when GetShot is positive.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class Donate : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var v in targets)
            {
                if (!v.Alive())
                {
                    return;
                }
                await Hit(source, v);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            
            // Reached only if no target was dead and the battle did not end mid-loop; both config
            // fields must parse as integers.
            RunManager.Instance.SetCrystal(Utils.随机数(int.Parse(Config.Data), int.Parse(Config.Data2)), source.UnitView.GetPoint("Hit"));
            AddSpawned(source);
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }
        }
    }
}
