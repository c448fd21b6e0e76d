/*
 * Adds the target's shown attack intent to this card's damage. When the enemy's current skill has
 * an EnemyIntent containing 攻击, the intent text is split on '×' and its numbers are multiplied
 * together.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public class MindBlast : Card
    {
        public override int AltDamage(int baseDamage, Unit target,int ammoOrder=1)
        {
            var sum=0;
            // The target is treated as an Enemy. A null target, no current skill, a non-attack
            // intent or empty text all give a bonus of 0.
            if(target != null && (target as Enemy).GetCurSkill() != null)
            {
                var tempCard = DataManager.Instance.Get<Card_>((target as Enemy).GetCurSkill());
                
                if (tempCard != null && tempCard.EnemyIntent!=null&&tempCard.EnemyIntent.Contains("攻击"))
                {
                    string intent = (target as Enemy).Intent.transform.Find("Text").GetComponent<TMPro.TextMeshPro>().text;
                    if(intent != "")
                    {
                        // For example, the text "5×3" gives 15 and "8" gives 8; any part that is
                        // not an integer makes int.Parse throw.
                        List<int> numbers = intent.Split('×').Select(str => int.Parse(str)).ToList();
                        sum = 1;
                        foreach (var number in numbers)
                        {
                            sum *= number;
                        }
                    }
                    
                }
            }
            // The bonus is added to the incoming base damage before the base adjustment is
            // applied.
            return base.AltDamage(baseDamage + sum, target,ammoOrder);
        }
        public override int BaseDamage(Unit source,Unit target)
        {
            var sum=0;
            if (target != null && (target as Enemy).GetCurSkill() != null)
            {
                var tempCard = DataManager.Instance.Get<Card_>((target as Enemy).GetCurSkill());

                if (tempCard != null && tempCard.EnemyIntent != null && tempCard.EnemyIntent.Contains("攻击"))
                {
                    string intent = (target as Enemy).Intent.transform.Find("Text").GetComponent<TMPro.TextMeshPro>().text;
                    if (intent != "")
                    {
                        List<int> numbers = intent.Split('×').Select(str => int.Parse(str)).ToList();
                        sum = 1;
                        foreach (var number in numbers)
                        {
                            sum *= number;
                        }
                    }
                    
                }
            }
            // The bonus is added before Mul scales the total; for example, Mul 1.5, Atk 4 and a
            // bonus of 6 give floor(15) = 15.
            return Mathf.FloorToInt(Mul * (sum + (Config.Atk >= 0 ? Config.Atk : Config.HPDec)));
        }
    }
   
}
