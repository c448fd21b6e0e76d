/*
 * Offers a choice of ancestor cards, puts the chosen one into the draw pile, then hits the
 * targets. It collects int.Parse(Config.Data) names from RunManager.ObtainCard, passing the list
 * built so far into each call. It shows the names through DisplayManager with the top UI locked
 * and awaits the pick. The picked card is created and spawned at screen centre, then changed by
 * Config.Data2 (cost) and Config.Data3 ("+" suffix or "虚无"). It goes to a random place in the draw
 * pile and is shown flying there. After that each target is hit and a shot may be fired.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class Pray : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            List<string> allCardNames = new List<string>();
            while (allCardNames.Count < int.Parse(Config.Data))
            {
                string cardInfo = RunManager.Instance.ObtainCard("掉落", allCardNames,"先祖牌",isBonus:false, forceNotUpdated:true, forceAncestor:true);
                if (Config.Data3 == "+")
                {
                    // When Config.Data3 is "+", every offered name gets a "+" appended before it
                    // is stored.
                    cardInfo += "+";
                }
                allCardNames .Add(cardInfo);
            }

            string showText = DataManager.GetTextForCurLangById("选择1张牌加入抽牌堆");
            // A Data2 of 0 adds a second text to the title; the same value later brings the card's
            // cost to zero.
            if (!string.IsNullOrEmpty(Config.Data2) && int.Parse(Config.Data2) == 0)
                showText += DataManager.GetTextForCurLangById("并降低到0费");
            Debug.Log(Config.Data2+", "+showText);
            DisplayManager.Instance.TitleText.text = showText;
            RunManager.Instance.IsTopUILocked = true;
            DisplayManager.Instance.CreateAndShow(allCardNames.Select(cardName=>new CardInfo(cardName)).ToList(),1, false, int.Parse(Config.Data), false, false, true);
            List<Card> pickResult = await DisplayManager.Instance.PickComplete();
            RunManager.Instance.IsTopUILocked = false;
            Card pickCard = Battle.CreateCard(pickResult[0].Id);
            pickCard.Born();
            Vector3 cardPos = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
            cardPos.z = 10f;
            pickCard.Spawn(cardPos);
            // A card whose BaseCost() is -1 keeps its cost, whatever Data2 holds.
            if (!string.IsNullOrEmpty(Config.Data2) && pickCard.BaseCost() != -1)
            {
                int multiplier = int.Parse(Config.Data2);
                // Example: base cost 2 with a turn modifier of 0 gives a modifier of -2, for a
                // total of 0. Any other Data2 value, such as 1, is added to the current turn
                // modifier.
                if (multiplier == 0)
                    pickCard.CostModifierCurTurn = 0 - pickCard.BaseCost() - pickCard.CostModifierCurTurn;
                else
                    pickCard.CostModifierCurTurn += multiplier;

            }
            if (!string.IsNullOrEmpty(Config.Data3))
            {
                if (Config.Data3 == "虚无")
                    pickCard.IsFleeting = true;
            }
            pickCard.CardView.Refresh();
            Battle.Instance.RandomAdd(Battle.Instance.DrawPile, new CardInfo(pickCard));
            RunManager.Instance.CardFly(pickCard.CardView.transform.position,
                Battle.Instance.DrawCntText.transform.parent.position, pickCard);
            // The spawned view is destroyed once CardFly has been started; the draw pile keeps
            // only the CardInfo made from pickCard.
            Object.Destroy(pickCard.CardView.gameObject);
            Debug.Log(source.Id+" is using a card "+Id+" on "+target?.Id);

            List<Unit> hitTargets = GetTargets(source, target);
            foreach (var hitTarget in hitTargets)
            {
                // A dead target ends AreaHit at once, skipping later targets, the shot and
                // AddSpawned.
                if (!hitTarget.Alive()) return;
                await Hit(source, hitTarget);
                if (Battle.Instance.PlayerState == BattleState.End) return;
            }

            if (GetShot() > 0)
                await Battle.Instance.FireShot();
            AddSpawned(source);
        }
    }
}
