/*
 * Card whose cost rises with the draw pile's size during battle, capped at 9.
 */
using Spine;
using Spine.Unity;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public class BladeAmbush : Card
    {
        public override int BaseCost()
        {
            // With cost 2 and 4 cards in the draw pile this gives 6; with 10 cards the cap gives
            // 9.
            return Mathf.Min((Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End) ?
                 (Config.Cost + (IsBig ? 1 : 0)) : (Config.Cost + Battle.Instance.DrawPile.Count), 9);
        }
    }
}
