/*
 * Locks drawing while the card is used. Its effect puts a copy of the card back into the draw pile
 * unless the card has "消散" or "移除", and then shuffles.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    // 418,洗牌

    public class Shuffle : Card
    {
        public override async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            Battle.Instance.DrawLocked = true;
            await base.Use(source, target, conduct);
            // The lock is lifted only after base.Use has finished.
            Battle.Instance.DrawLocked = false;
        }

        public override async Task AreaHit(Unit source, Unit target)
        {
            if (!KeywordHelper.HasKeyword(Config.Keyword, "消散") && !KeywordHelper.HasKeyword(Config.Keyword, "移除"))
                Battle.Instance.DrawPile.Add(new CardInfo(this));

            await Battle.Instance.ShuffleByCard();
            
            // Nothing more happens if the shuffle ended the battle.
            if (Battle.Instance.PlayerState == BattleState.End) return;
            
            AddSpawned(source);
            
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
        }
    }
}
