/*
 * Grants items after hitting targets: the card first hits every target, then runs one item attempt
 * per count encoded in Config.Data. Each attempt only proceeds while the potion bar has a free
 * slot. It resolves the item name, either the fixed name from Config.Data or a weighted random
 * pick, then flies a temporary sprite to the next free slot. Only after that does it call
 * RunManager.AddItem. A shot is fired afterwards if the card has one, and the card is then
 * recorded as spawned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    public class SpawnItem : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            var targets = GetTargets(source, target);
            foreach (var hitTarget in targets)
            {
                // A dead target returns from the whole method, so no items are granted, no shot is
                // fired and AddSpawned is not called.
                if (!hitTarget.Alive()) return;
                await Hit(source, hitTarget);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
                }
            }
            for (var i = 0; i < StringHelper.GetCardCnt(Config.Data); ++i)
            {
                // The free-slot check runs on every iteration, so when the bar is full the
                // remaining attempts are skipped one by one.
                if (PotionManager.Instance.PotionCards.Count < PotionManager.Instance.PotionMax)
                {
                    var potionName = StringHelper.GetCardName(Config.Data);
                    // A random item starts its flight at the caster's "Hit" point; a named item
                    // starts at the screen centre converted to world space.
                    var startPos = potionName == "随机"
                        ? source.UnitView.GetPoint("Hit")
                        : Camera.main.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height / 2f));
                    if (potionName == "随机")
                    {
                        // Random candidates are Talent_ entries whose Type contains "道具", that are
                        // not CannotDrop, and whose Color matches the hero or is empty; the
                        // candidates' Weight values feed the seeded pseudo-random pick.
                        var potionAll = DataManager.Instance.GetAll<Talent_>().Where(p =>
                                p.Type.Contains("道具") && !p.CannotDrop &&
                                (p.Color == RunManager.Instance.HeroColor || string.IsNullOrEmpty(p.Color))).ToList();
                        var potionHelper = new PseudoRandomHelper(potionAll.Select(p => p.Weight).ToList());
                        potionName = potionAll[potionHelper.GetRandom(RunManager.Instance.随机道具种子)].id;
                    }
                    
                    var potion = DataManager.Instance.Get<Talent_>(potionName);
                    var potionGo = ResHelper.Instantiate("Prefabs/Potion");
                    potionGo.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Items/" + potion.Pic);
                    startPos.z = -20;
                    potionGo.transform.position = startPos;
                    // The target slot is "PotionPos" plus Count + 1, so with two potions held the
                    // sprite flies to PotionPos3.
                    var endPos = PotionManager.Instance.transform.Find("PotionPos" + (PotionManager.Instance.PotionCards.Count + 1)).position +
                                 new Vector3(0, 0, -5);
                    // The move is relative (end minus start), and the sprite is destroyed after
                    // the same 0.4 s the code then waits, so the item is added only once the
                    // animation has finished.
                    potionGo.transform.DOBlendableMoveBy(endPos - startPos, 0.4f);
                    UnityEngine.Object.Destroy(potionGo, 0.4f);
                    await TaskHelper.Wait(0.4f);
                    RunManager.Instance.AnimOnPoint("获得道具", endPos);
                    await RunManager.Instance.AddItem(potionName);
                }
            }
            
            if (GetShot() > 0)
            {
                await Battle.Instance.FireShot();
            }

            AddSpawned(source);
        }
    }
}
