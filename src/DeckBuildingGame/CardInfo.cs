/*
 * A serializable snapshot of a card: its id plus modifiers, counters and flags. It is built from
 * raw values, from a live Card, or from another CardInfo by creating a Card through
 * Battle.CreateCard and reading that card back. IsTheSame compares a subset of the fields, and
 * Print logs a few of them.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    [System.Serializable]
    public class CardInfo
    {
        public string Id;
        public int No;
        public int CostModifier;
        public int CostModifierOutOfHand;
        public int ShotModifier;
        public int Kills;
        public int Offers;
        public int UseCnt;
        public bool IsLocked;
        public bool IsInitial;
        public bool IsFleeting;
        public bool IsBig;
        public bool IsSmall;
        public string Weapon;

        /// <summary>
        /// Defaults to -1. The value-based constructor never sets it, so it stays -1 there; only
        /// the Card-based constructor copies a real value. CostModifierOutOfHand and UseCnt
        /// likewise stay 0 in the value-based constructor.
        /// </summary>
        public int Stacks = -1;

        public CardInfo(string id, int no = 0, int costModifier = 0, int shotModifier = 0,
            int kills = 0, int offers = 0, bool isLocked = false,
            bool isInitial = false, bool isFleeting = false, bool isBig = false, bool isSmall = false,
            string weapon = "")
        {
            Id = id;
            No = no;
            CostModifier = costModifier;
            ShotModifier = shotModifier;
            Kills = kills;
            Offers = offers;
            IsLocked = isLocked;
            IsInitial = isInitial;
            IsFleeting = isFleeting;
            IsBig = isBig;
            IsSmall = isSmall;
            Weapon = weapon;

            // Each flag passed as true stays true. Otherwise it is switched on when the card's
            // config keywords contain the matching keyword, so passing false cannot clear a
            // keyword flag. The config is looked up again for each of the four checks.
            if (!IsInitial
             && KeywordHelper.HasKeyword(DataManager.Instance.Get<Card_>(id, true).Keyword, "固有"))
            {
                IsInitial = true;
            }
            if (!IsFleeting
             && KeywordHelper.HasKeyword(DataManager.Instance.Get<Card_>(id, true).Keyword, "自动消散"))
            {
                IsFleeting = true;
            }
            if (!IsBig
             && KeywordHelper.HasKeyword(DataManager.Instance.Get<Card_>(id, true).Keyword, "变大"))
            {
                IsBig = true;
            }
            if (!IsSmall
             && KeywordHelper.HasKeyword(DataManager.Instance.Get<Card_>(id, true).Keyword, "变小"))
            {
                IsSmall = true;
            }
        }

        public CardInfo(Card refCard, bool isForOneMoreTime = false)
        {
            Card card = refCard;
            // A pending one-more-time id takes priority unless this info is being built for that
            // follow-up. Because card still refers to refCard here, clearing OneMoreTimeId changes
            // the source card, so the redirect happens only once. All fields other than Id are
            // still copied from refCard.
            if (!string.IsNullOrEmpty(refCard.OneMoreTimeId)
                && refCard.OneMoreTimeId.Contains("再来一次")
                && !isForOneMoreTime) //触发再来一次
            {
                Id = card.OneMoreTimeId;
                card.OneMoreTimeId = "";
            }
            else if (refCard.OldCard != null) //存在旧卡牌
            {
                card = refCard.OldCard;
                Id = refCard.OldCard.Id;
            }
            else //一般情况
            {
                Id = card.Id;
            }

            No = card.No;
            CostModifier = card.CostModifier;
            CostModifierOutOfHand = card.CostModifierOutOfHand;
            ShotModifier = card.ShotModifier;
            Kills = card.Kills;
            Offers = card.Offers;
            Stacks = card.Stacks;
            UseCnt = card.UseCnt;
            IsLocked = card.IsLocked;
            IsInitial = card.IsInitial;
            IsFleeting = card.IsFleeting;
            IsBig = card.IsBig;
            IsSmall = card.IsSmall;
            // If the card has no config, Weapon is set to an empty string.
            Weapon = card.Config == null ? "" : card.Config.Weapon;
        }

        public CardInfo(CardInfo cardInfo) : this(Battle.CreateCard(cardInfo, false), false)
        {
        }

        public bool IsTheSame(CardInfo obj)
        {
            // Only these eleven fields decide equality. CostModifierOutOfHand, Stacks, UseCnt and
            // Weapon are not compared.
            if (Id != obj.Id)
                return false;
            if (No != obj.No)
                return false;
            if (CostModifier != obj.CostModifier)
                return false;
            if (ShotModifier != obj.ShotModifier)
                return false;
            if (Kills != obj.Kills)
                return false;
            if (Offers != obj.Offers)
                return false;
            if (IsLocked != obj.IsLocked)
                return false;
            if (IsInitial != obj.IsInitial)
                return false;
            if (IsFleeting != obj.IsFleeting)
                return false;
            if (IsBig != obj.IsBig)
                return false;
            if (IsSmall != obj.IsSmall)
                return false;
            return true;
        }

        public void Print()
        {
            // Writes only Id, No, the two modifiers and Kills.
            Debug.Log("Id is: " + Id + ", No is: " + No + ", CostMod is: " + CostModifier + ", ShotMod is: " + ShotModifier + ", Kill is: " + Kills);
        }
    }
}
