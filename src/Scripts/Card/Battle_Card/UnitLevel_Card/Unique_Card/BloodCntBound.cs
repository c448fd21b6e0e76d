/*
 * Adds a bonus to one value, scaled by Battle.HpLostCnt. The first field of Config.Data, split at
 * the full-width comma, names the kind: damage, HP-loss damage, armour or heal. The second field
 * is the divisor. Each Alt method adds the bonus before calling the base method. Each Base method
 * adds it to the matching Config value and then scales by Mul. With no Battle.Instance, every
 * method returns the base result unchanged.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class BloodCntBound : Card
    {
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            // The null check lets the card's numbers be worked out when no battle exists. In that
            // case the count bonus is simply left out.
            if (Battle.Instance == null)
            {
                return base.AltDamage(baseDamage, target, ammoOrder);
            }
            var conditions = Config.Data.Split('，');
            // Worked example: Data "伤害，2" with HpLostCnt 5 gives floor(0.5 × 5) = 2. Any other key
            // adds 0.
            return base.AltDamage(baseDamage + (conditions[0] == "伤害" ?
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostCnt) : 0), target, ammoOrder);
        }

        public override int BaseDamage(Unit source, Unit target)
        {
            if (Battle.Instance == null)
            {
                return base.BaseDamage(source, target);
            }
            var conditions = Config.Data.Split('，');

            // When Atk is 0 or more, the "伤害" bonus is added to Atk. Otherwise HPDec takes the
            // bonus keyed "掉血". The whole sum is floored after multiplying by Mul.
            return Config.Atk >= 0 ?
                Mathf.FloorToInt(Mul * (Config.Atk + (conditions[0] == "伤害" ?
                    Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostCnt) : 0))) :
                Mathf.FloorToInt(Mul * (Config.HPDec + (conditions[0] == "掉血" ?
                    Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostCnt) : 0)));
        }
        public override int AltArmor(int baseArmor)
        {
            if (Battle.Instance == null)
            {
                return base.AltArmor(baseArmor);
            }
            var conditions = Config.Data.Split('，');
            return base.AltArmor(baseArmor + (conditions[0] == "护甲" ?
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostCnt) : 0));
        }
        public override int BaseArmor()
        {
            if (Battle.Instance == null)
            {
                return base.BaseArmor();
            }

            var conditions = Config.Data.Split('，');

            // The armour bonus applies only under the key "护甲". For example, Armor 4, a bonus of 2
            // and Mul 1.5 give floor(1.5 × 6) = 9.
            return Mathf.FloorToInt(Mul * (Config.Armor + (conditions[0] == "护甲" ?
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostCnt) : 0)));
        }
        public override int AltHeal(int baseHeal)
        {
            if (Battle.Instance == null)
            {
                return base.AltHeal(baseHeal);
            }
            var conditions = Config.Data.Split('，');
            return base.AltHeal(baseHeal + (conditions[0] == "治疗" ?
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostCnt) : 0));
        }
        public override int BaseHeal()
        {
            if (Battle.Instance == null)
            {
                return base.BaseHeal();
            }

            var conditions = Config.Data.Split('，');

            // The heal bonus applies only under the key "治疗". For example, Heal 3, "治疗，3" with
            // HpLostCnt 7 (bonus floor(7/3) = 2) and Mul 1 give 5.
            return Mathf.FloorToInt(Mul * (Config.Heal + (conditions[0] == "治疗" ?
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostCnt) : 0)));
        }
    }
}
