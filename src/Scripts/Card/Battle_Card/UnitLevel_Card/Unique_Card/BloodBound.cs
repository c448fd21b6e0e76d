/*
 * Adds a bonus to one value, scaled by Battle.HpLostSum. The first field of Config.Data, split at
 * the full-width comma, names the kind: damage, HP-loss damage, armour or heal. The second field
 * is the divisor. Each Alt method adds the bonus before calling the base method. Each Base method
 * adds it to the matching Config value and then scales by Mul.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class BloodBound : Card
    {
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            var conditions = Config.Data.Split('，');
            // Worked example: Data "伤害，3" with HpLostSum 10 gives floor(1/3 × 10) = 3. Any other
            // key adds 0.
            return base.AltDamage(baseDamage + (conditions[0] == "伤害" ? 
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostSum) : 0), target, ammoOrder);
        }

        public override int BaseDamage(Unit source, Unit target)
        {
            var conditions = Config.Data.Split('，');

            // When Atk is 0 or more, the bonus keyed "伤害" is added to Atk. Otherwise HPDec is
            // used, and only the key "掉血" adds a bonus. For example, Atk 6 with a bonus of 3 and
            // Mul 1 gives 9.
            return Config.Atk >= 0 ?
                Mathf.FloorToInt(Mul * (Config.Atk + (conditions[0] == "伤害" ? 
                    Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostSum) : 0))) :
                Mathf.FloorToInt(Mul * (Config.HPDec + (conditions[0] == "掉血" ? 
                    Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostSum) : 0)));
        }
        public override int AltArmor(int baseArmor)
        {
            var conditions = Config.Data.Split('，');
            // The bonus is added only when the key is "护甲", using the same divisor rule before the
            // base armour changes apply.
            return base.AltArmor(baseArmor + (conditions[0] == "护甲" ? 
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostSum) : 0));
        }
        public override int BaseArmor()
        {
            var conditions = Config.Data.Split('，');

            return Mathf.FloorToInt(Mul * (Config.Armor + (conditions[0] == "护甲" ? 
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostSum) : 0)));
        }
        public override int AltHeal(int baseHeal)
        {
            var conditions = Config.Data.Split('，');
            // The bonus is added only when the key is "治疗", before the base heal changes apply.
            return base.AltHeal(baseHeal + (conditions[0] == "治疗" ? 
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostSum) : 0));
        }
        public override int BaseHeal()
        {
            var conditions = Config.Data.Split('，');

            return Mathf.FloorToInt(Mul * (Config.Heal + (conditions[0] == "治疗" ? 
                Mathf.FloorToInt(1f / Utils.ParseFloat(conditions[1]) * Battle.Instance.HpLostSum) : 0)));
        }
    }
}
