/*
 * Reports whether a card's keyword list contains a keyword, using a substring match. Two keywords
 * are overridden, one by other keywords and one by a battle buff. The CardInfo overload looks up
 * the card's Card_ row by id and passes its keywords to the array overload.
 */
using System.Linq;

namespace DeckBuildingGame
{
    public static class KeywordHelper
    {
        public static bool HasKeyword(string[] keywords, string keyword)
        {
            switch (keyword)
            {
                // For this keyword the answer is false when any keyword contains 点心 and the
                // current battle's player holds the 点心不再消散 buff. Outside a battle the normal check
                // applies.
                case "消散":
                    if (keywords != null && keywords.Any(k => k.Contains("点心")))
                    {
                        if (Battle.Instance != null && Battle.Instance.Player != null)
                        {
                            if (Battle.Instance.Player.GetBuff("点心不再消散") != null)
                            {
                                return false;
                            }
                        }
                    }
                    break;
                // Any keyword containing 滴血 makes this keyword count as absent, even if it is
                // listed.
                case "移除":
                    if (keywords != null && keywords.Any(k => k.Contains("滴血")))
                    {
                        return false;
                    }
                    break;
            }
            // Contains is a substring test, so a listed keyword with extra text around the
            // searched one also matches. Null keywords give false.
            return keywords != null && keywords.Any(k => k.Contains(keyword));
        }

        public static bool HasKeyword(CardInfo cardInfo, string keyword)
        {
            Card_ cardConfig = DataManager.Instance.Get<Card_>(cardInfo.Id);
            return HasKeyword(cardConfig.Keyword, keyword);
        }
    }
}
