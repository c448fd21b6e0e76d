/*
 * Static helpers for random ranges, parsing numbers from tables regardless of locale, removing
 * cards from piles, finding children by name, dragon segment depth, picking a talent and checking
 * the current hero. Both pile removals go through ShuffleIfEmpty, which reads Battle.Instance and
 * RunManager.Instance to decide whether to reshuffle the discard pile. PickTalentFromPool draws
 * twice from the same System.Random: first a rarity, then a talent within that rarity.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public static class Utils
    {
        /// <summary>
        /// [min, max) 的随机整数（UnityEngine.Random，随存档中的 Random.state 一起恢复）
        /// </summary>
        public static int 随机数(int min, int max)
        {
            // When max <= min this returns min without touching Random: (3, 3) gives 3 and (5, 2)
            // gives 5. Otherwise max is excluded.
            return max <= min ? min : Random.Range(min, max);
        }

        /// <summary>
        /// [min, max] 的随机小数
        /// </summary>
        public static float 随机数(float min, float max)
        {
            // Same guard as the int version. Here max is included.
            return max <= min ? min : Random.Range(min, max);
        }

        /// <summary>
        /// 与系统区域无关地解析表里的小数（"0.3"、"30%"）；空串为 0
        /// </summary>
        public static float ParseFloat(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return 0f;
            // The full-width ％ becomes %, so "30％" and "30%" parse alike.
            string text = s.Trim().Replace('％', '%');
            bool percent = text.EndsWith("%");
            if (percent)
                text = text.Substring(0, text.Length - 1);
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                Debug.LogError("不是数字: " + s);
                return 0f;
            }
            // Example: "30%" gives 30 / 100 = 0.3, and "0.3" gives 0.3. A lone "%" leaves empty
            // text, which logs an error and gives 0.
            return percent ? value / 100f : value;
        }

        /// <summary>
        /// 从牌堆中移除第 idx 张；抽牌堆因此空了而有“不知疲倦”时，把弃牌堆洗回抽牌堆
        /// </summary>
        public static async Task RemoveAtAndShuffle(List<CardInfo> pile, int idx)
        {
            // An idx out of range throws here, before any shuffle check.
            pile.RemoveAt(idx);
            await ShuffleIfEmpty(pile);
        }

        public static async Task RemoveAndShuffle(List<CardInfo> pile, CardInfo card)
        {
            // If the card is not in the pile, nothing is removed but the shuffle check still runs.
            pile.Remove(card);
            await ShuffleIfEmpty(pile);
        }

        private static async Task ShuffleIfEmpty(List<CardInfo> pile)
        {
            var battle = Battle.Instance;
            // The pile is compared by reference with battle.DrawPile, so only the live draw pile,
            // once emptied, with cards in the discard pile and the 不知疲倦 effect, triggers a
            // shuffle.
            if (battle != null && pile == battle.DrawPile && pile.Count == 0 && battle.DiscardPile != null && battle.DiscardPile.Count > 0
                && RunManager.Instance != null && RunManager.Instance.HasEffect("不知疲倦"))
            {
                await battle.ShuffleByCard();
            }
        }

        /// <summary>
        /// 按名字在所有子孙中深度优先查找
        /// </summary>
        public static Transform FindInChildren(Transform parent, string name)
        {
            if (parent == null)
                return null;
            // Depth-first: the first child's whole subtree is searched before the second child,
            // and the first match in that order wins. The parent's own name is never compared.
            foreach (Transform child in parent)
            {
                if (child.name == name)
                    return child;
                Transform found = FindInChildren(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// 龙王各节（龙王1 为头）的 z 深度：越往后的节越靠后
        /// </summary>
        public static float DragonKingDepth(int idx)
        {
            // Example: idx 1 gives 43 and idx 3 gives 45, so each segment's z is one more than the
            // one before it.
            return 42f + idx;
        }

        /// <summary>
        /// 先按“丹药等级概率”(RunManager.PillRarities，第 i 项为等级 i+1) 选等级，再在该等级内按 Weight 选
        /// </summary>
        public static Talent_ PickTalentFromPool(List<Talent_> pool)
        {
            if (pool == null || pool.Count == 0)
                return null;
            // Without a RunManager a new System.Random is used, so the pick does not follow the
            // run's seed.
            System.Random random = RunManager.Instance?.随机卡牌奖励种子 ?? new System.Random();
            float[] rarityProb = RunManager.Instance?.PillRarities;
            List<int> rarities = pool.Select(t => t.Rarity).Distinct().OrderBy(r => r).ToList();
            // Each distinct rarity r gets weight rarityProb[r - 1], or 0 outside the array.
            // Without probabilities every rarity weighs 1. Example: rarities {1, 3} with
            // PillRarities [0.6, 0.3, 0.1] give weights [0.6, 0.1].
            List<float> rarityWeights = rarities.Select(r => rarityProb == null || rarityProb.Length == 0 ? 1f
                : r >= 1 && r <= rarityProb.Length ? rarityProb[r - 1] : 0f).ToList();
            int rarityIdx = new PseudoRandomHelper(rarityWeights).GetRandom(random);
            // A negative index from GetRandom falls back to the whole pool.
            List<Talent_> candidates = rarityIdx < 0 ? pool : pool.Where(t => t.Rarity == rarities[rarityIdx]).ToList();
            int idx = new PseudoRandomHelper(candidates.Select(t => t.Weight).ToList()).GetRandom(random);
            // When the Weight draw gives a negative index, a uniform pick among the candidates is
            // used instead.
            return candidates[idx < 0 ? random.Next(0, candidates.Count) : idx];
        }

        /// <summary>
        /// 当前英雄（GameManager.HeroIdx）在 list 中有对应项且等于 value；mod 角色（下标 -1）为 false
        /// </summary>
        public static bool 检查HeroIdx<T>(IList<T> list, T value)
        {
            // GameManager.Instance must exist. A negative HeroIdx, or one past the list, gives
            // false.
            int idx = GameManager.Instance.HeroIdx();
            return list != null && idx >= 0 && idx < list.Count && EqualityComparer<T>.Default.Equals(list[idx], value);
        }
    }
}
