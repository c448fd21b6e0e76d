/*
 * Toggles a Spine unit between two animation stances. It adds or removes the "gaidongzuohou_"
 * marker in ShapeShiftPrefix, waits for the card's Anim task if there is one, and then sets the
 * "zhanli" animation. For the unit "鲤鱼精" it also swaps two child objects to match the new stance.
 * Units without Spine skip straight to the end-of-battle check, and AddSpawned runs only while the
 * battle is still going.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class StanceShift : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (source.Config.Spine)
            {
                
                if (source.UnitView.ShapeShiftPrefix.Contains("gaidongzuohou_"))
                {
                    // Replace strips every occurrence of the marker, so the prefix returns to its
                    // un-marked form.
                    source.UnitView.ShapeShiftPrefix = source.UnitView.ShapeShiftPrefix.Replace("gaidongzuohou_", "");
                }
                else
                {
                    source.UnitView.ShapeShiftPrefix += "gaidongzuohou_"; 
                }
                if (Anim != null)
                {
                    await Anim;
                }
                // The idle animation is set after the prefix changes, so it is picked up in the
                // new stance.
                source.UnitView.SetAnim("zhanli");  
                if (source.Id == "鲤鱼精")
                {
                    // isOn is re-read after the toggle, so exactly one of the two child objects
                    // stays active.
                    bool isOn = source.UnitView.ShapeShiftPrefix.Contains("gaidongzuohou_");
                    source.UnitView.transform.Find("Avatar").Find("Spine").Find("没改动作").gameObject.SetActive(!isOn);    
                    source.UnitView.transform.Find("Avatar").Find("Spine").Find("改动作").gameObject.SetActive(isOn);                      
                }
            }
            if (Battle.Instance.PlayerState == BattleState.End)
            {
                return;
            }
            AddSpawned(source);
        }
    }
}
