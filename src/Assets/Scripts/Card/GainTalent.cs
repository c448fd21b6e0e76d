/*
 * Gives the run the talent whose id is Config.Data. When the talent's SkillID is empty, that id is
 * added as an item through RunManager.AddItem. Otherwise the skill named by SkillID is added.
 * AddSpawned runs in both cases.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    // Token: 0x020001B9 RID: 441
    public class GainTalent : Card
    {
        // Token: 0x06000AE5 RID: 2789 RVA: 0x0003DD30 File Offset: 0x0003BF30
        public override async Task AreaHit(Unit source, Unit target)
        {
            // Logs the user id, this card's id and the target id, with nothing after "on" when
            // target is null.
            Debug.Log(source.Id + " is using a card " + Id + " on " + ((target != null) ? target.Id : null));
            Talent_ talent = DataManager.Instance.Get<Talent_>(Config.Data);
            // An empty SkillID sends the talent id to AddItem.
            if (string.IsNullOrEmpty(talent.SkillID))
            {
                await RunManager.Instance.AddItem(Config.Data);
            }
            else
            {
                RunManager.Instance.AddSkill(talent.SkillID);
            }
            AddSpawned(source);
        }
    }
}
