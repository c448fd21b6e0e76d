/*
 * When source.Config.Spine is set, toggles "long_" on the unit view's shape-shift prefix and
 * mirrors the result in Battle.Instance.直接变龙状态. It then sets the "zhanli" animation once any
 * pending Anim finishes, hits each target and registers spawned cards.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class DragonShift : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (source.Config.Spine)
            {
                // Replace strips every "long_", so "long_x" becomes "x"; the else branch appends
                // instead, turning "x" into "xlong_".
                if (source.UnitView.ShapeShiftPrefix.Contains("long_"))
                {
                    source.UnitView.ShapeShiftPrefix = source.UnitView.ShapeShiftPrefix.Replace("long_", "");
                    Battle.Instance.直接变龙状态 = false;
                }
                else
                {
                    source.UnitView.ShapeShiftPrefix += "long_";
                    Battle.Instance.直接变龙状态 = true;
                }

                // Waiting on Anim first keeps "zhanli" from being set while Anim is still running.
                if (Anim != null)
                {
                    await Anim;
                }
                source.UnitView.SetAnim("zhanli");
            }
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
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            AddSpawned(source);
            await TaskHelper.Wait(0.05f);
        }
    }
}
