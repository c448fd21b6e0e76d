/*
 * Offers a choice of generated cards, puts the picked one into the hand, then hits this card's
 * targets. Candidate ids come from RunManager.ObtainCard, which receives the growing list as its
 * exclusion list. Config.Data chooses the pools, Data2 adjusts the new card's cost and Data3 marks
 * the card as upgraded or fleeting. The top UI stays locked while the display waits for a pick.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DeckBuildingGame
{
    public class Discover : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            List<string> excludeCards = new List<string>();
            // With a comma list in Data, each pass draws one card per entry, so the total can pass
            // 3: two entries give 2, then 4, and the loop ends with 4 choices.
            while(excludeCards.Count < 3)
            {
                if (!string.IsNullOrEmpty(Config.Data) && Config.Data.Contains(","))
                {
                    string[] type = Config.Data.Split(',');
                    for (int i = 0; i < type.Length; i++)
                    {
                        string selectType = type[i]; // 掉落牌池，取枚举对象中的名称
                        string tempId = RunManager.Instance.ObtainCard("掉落", excludeCards, !string.IsNullOrEmpty(selectType) ? selectType : "", false, true, selectType == "先祖牌");
                        // The 古董 tag is checked on the drawn id before any suffix is added, and
                        // such cards get "+1" while others get "+"; only the comma branch makes
                        // this check.
                        if (Config.Data3 == "+")
                        {
                            if (StringHelper.IsValidTag("古董", DataManager.Instance.Get<Card_>(tempId, true).Tag))
                            {
                                tempId += "+1";
                            }
                            else
                            {
                                tempId += "+";
                            }
                        }
                        excludeCards.Add(tempId);
                    }
                }
                else
                {
                    var tempId = RunManager.Instance.ObtainCard("掉落", excludeCards, !string.IsNullOrEmpty(Config.Data) ? Config.Data : "", false, true, Config.Data == "先祖牌");
                    if (Config.Data3 == "+")
                    {
                        tempId += "+";
                    }
                    excludeCards.Add(tempId);
                }
            }

            string title = DataManager.GetTextForCurLangById("选择1张牌加入手牌");

            // A Data2 of 0 also adds a cost note to the title, while other Data2 values change the
            // cost without a note.
            if (!string.IsNullOrEmpty(Config.Data2) && int.Parse(Config.Data2) == 0)
            {
                title = title + DataManager.GetTextForCurLangById("并降低到0费");
            }
            
            DisplayManager.Instance.TitleText.text = title;
            RunManager.Instance.IsTopUILocked = true;
            DisplayManager.Instance.CreateAndShow(
                excludeCards.Select(cardName => new CardInfo(cardName)).ToList(), 1, false, 3, false, false, true);
            List<Card> displayResult = await DisplayManager.Instance.PickComplete();
            RunManager.Instance.IsTopUILocked = false;
            // 卡牌生成
            Card card = Battle.CreateCard(displayResult[0].Id, true);
            card.Born();
            // Takes the run-wide counter's current value and then increments it, so each created
            // card gets the next No.
            card.No = RunManager.Instance.No++;
            Vector3 viewportPosition = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
            viewportPosition.z = 10f;
            card.Spawn(viewportPosition);
            // Cards with BaseCost −1 keep their cost. With Data2 0 the modifier becomes −BaseCost
            // minus the old modifier, so a starting modifier of 0 and BaseCost 3 give −3 and a
            // total of zero. Other Data2 values are added to the modifier.
            if (!string.IsNullOrEmpty(Config.Data2) && card.BaseCost() != -1)
            {
                var cost = int.Parse(Config.Data2);
                if (cost == 0)
                {
                    card.CostModifierCurTurn = 0 - card.BaseCost() - card.CostModifierCurTurn;
                }
                else
                {
                    card.CostModifierCurTurn += cost;
                }
            }

            // Data3 holds a single value, so one card can be upgraded or fleeting but not both.
            if (!string.IsNullOrEmpty(Config.Data3) && Config.Data3 == "虚无")
            {
                card.IsFleeting = true;
            }
            
            card.CardView.Refresh();
            Battle.Instance.AddHand(card);
            await Battle.Instance.RefreshHand(0.15f, true);
            Debug.Log(source.Id + " is using a card " + Id + " on " + target?.Id);
            List<Unit> targets = GetTargets(source, target);
            foreach (Unit item in targets)
            {
                // A dead target ends the whole method at once, so later targets, shots and
                // AddSpawned are skipped, and a battle ending after a hit does the same.
                if (!item.Alive())
                {
                    return;
                }
                await Hit(source, item);
                if (Battle.Instance.PlayerState == BattleState.End)
                {
                    return;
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
