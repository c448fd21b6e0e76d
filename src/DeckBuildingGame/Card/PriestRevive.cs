/*
 * Brings back the first unit in Battle.Ghosts. It restores the unit's HP bar, shadow and "Enemy"
 * layer, then runs Born again with Config.Data times its MaxHp. It then scales the unit up and
 * shows its intent, moves it from Ghosts to Enemies, and hits it with this card.
 */
using System.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class PriestRevive : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            List<Unit> hitTargets = GetTargets(source, target);
            // This loop hits nothing; it only ends AreaHit early when a target is dead or the
            // battle has ended.
            foreach (var hitTarget in hitTargets)
            {
                if (!hitTarget.Alive()) return;

                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            if (Battle.Instance.Ghosts.Count > 0)
            {
                Debug.Log("begin reviving");
                var aliveEnemy = Battle.Instance.Ghosts[0];
                aliveEnemy.UnitView.transform.Find("HpBase").gameObject.SetActive(true);
                aliveEnemy.UnitView.transform.Find("Shadow").gameObject.SetActive(true);
                aliveEnemy.UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer =
                    LayerMask.NameToLayer("Enemy");
                // Example: Data "0.5" with MaxHp 41 revives the unit at floor(20.5) = 20 HP.
                aliveEnemy.Born(aliveEnemy.Id, Mathf.FloorToInt(Utils.ParseFloat(Config.Data)*aliveEnemy.MaxHp), true);

                await aliveEnemy.UnitView.UpdateHp();
                aliveEnemy.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<OrbController>()
                    .ScaleUp();
                aliveEnemy.ShowIntent();
                aliveEnemy.UnitView.SwitchTo("Idle");
                Battle.Instance.Ghosts.Remove(aliveEnemy);
                Battle.Instance.Enemies.Add(aliveEnemy);
                // Sorting by UnitView.OldPosition.x puts the Enemies list back into left-to-right
                // screen order, with the revived unit in its slot.
                Battle.Instance.Enemies.Sort((em1, em2) =>
                    em1.UnitView.OldPosition.x.CompareTo(em2.UnitView.OldPosition.x));

                await Hit(source, aliveEnemy);
            }

            AddSpawned(source);
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
    }
}
