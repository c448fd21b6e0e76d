/*
 * Helpers that parse and format table strings. Trigger and tag checks compare split or single
 * table values. Every name and count getter goes through ParseEntry, which splits strings such as
 * "name*3" into a name and a count, using a data-table lookup to keep whole ids intact. The unlock
 * lists compare HeroLevel_ rows with the hero's level. The display helpers color keywords and
 * format numbers and times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DeckBuildingGame
{
    /// <summary>
    /// 表格字符串的解析：触发器、标签、"名字+数量" 条目、数字与时间的显示
    /// </summary>
    public static class StringHelper
    {
        public const string KeywordColorCode = "#FFE886";
        /// <summary>
        /// Both the full-width comma and the ASCII comma separate triggers.
        /// </summary>
        private static readonly char[] TriggerSeparators = { '，', ',' };
        private const string ChineseDigits = "零一二三四五六七八九";

        #region 触发器与标签
        /// <summary>
        /// Buff 的触发器（Trigger，以 '，' 分隔）中有 trigger；fuzzy 时只要某一项包含 trigger
        /// </summary>
        public static bool IsValidTrigger(this Buff_ config, string trigger, bool fuzzy = false)
        {
            if (config == null || string.IsNullOrEmpty(config.Trigger) || string.IsNullOrEmpty(trigger))
                return false;
            // Each item is trimmed first. For example, Trigger "A，B" matches "B" exactly; with
            // fuzzy, "B" would also match an item such as "BC".
            return config.Trigger.Split(TriggerSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Any(t => fuzzy ? t.Trim().Contains(trigger) : t.Trim() == trigger);
        }

        public static bool IsValidTrigger(this Buff buff, string trigger, bool fuzzy = false)
        {
            return buff != null && IsValidTrigger(buff.Config, trigger, fuzzy);
        }

        /// <summary>
        /// tags 中有 tag；"非X" 表示 tags 中没有 X
        /// </summary>
        public static bool IsValidTag(this string tag, string[] tags)
        {
            if (string.IsNullOrEmpty(tag))
                return false;
            // A null list counts as empty. Example with tags {A}: A and 非B are valid, 非A is not. A
            // lone 非 is valid only if it is itself in the list.
            tags ??= Array.Empty<string>();
            if (tags.Contains(tag))
                return true;
            return tag.Length > 1 && tag[0] == '非' && !tags.Contains(tag.Substring(1));
        }

        /// <summary>
        /// 与单个标签（如卡的 Weapon）比较
        /// </summary>
        public static bool IsValidTag(this string tag, string otherTag)
        {
            return IsValidTag(tag, string.IsNullOrEmpty(otherTag) ? null : new[] { otherTag });
        }

        public static bool HasKeyword(this string[] keywords, string keyword)
        {
            return KeywordHelper.HasKeyword(keywords, keyword);
        }

        /// <summary>
        /// 卡牌 Type（中文）对应的效果类名
        /// </summary>
        public static string CardName(this string type)
        {
            return TypeHelper.CardName(type);
        }
        #endregion

        #region "名字+数量" 条目（"力量2"、"力量-1"、"打击*3"、"随机丹药（10，50）"）
        public static string GetBuffName(this string entry) => ParseEntry(entry, Has<Buff_>).name;
        public static int GetBuffCnt(this string entry) => ParseEntry(entry, Has<Buff_>).cnt;
        public static string GetSummonName(this string entry) => ParseEntry(entry, Has<Unit_>).name;
        public static int GetSummonCnt(this string entry) => ParseEntry(entry, Has<Unit_>).cnt;
        public static string GetCardName(this string entry) => ParseEntry(entry, IsCardOrTalent).name;
        public static int GetCardCnt(this string entry) => ParseEntry(entry, IsCardOrTalent).cnt;
        public static string GetInsertionName(string entry) => ParseEntry(entry, Has<Card_>).name;
        public static int GetInsertionCnt(string entry) => ParseEntry(entry, Has<Card_>).cnt;

        /// <summary>
        /// 数值数据（"-1"、"+2"，或以数字结尾的条目）
        /// </summary>
        public static int DataCnt(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return 0;
            // "+2" and "-1" parse directly. Otherwise no string counts as an id, and the trailing
            // number is used, so "Block 5" gives 5. Blank input gives 0.
            return int.TryParse(data.Trim(), out int value) ? value : ParseEntry(data, _ => false).cnt;
        }

        /// <summary>
        /// 拆出名字与数量：整条是表里的 id 时数量为 1；否则认 "名*数"、"名×数"、"名 数"、"名，数"、末尾的整数；
        /// 名字后的（参数）不属于名字；没有数量时为 1
        /// </summary>
        private static (string name, int cnt) ParseEntry(string entry, Func<string, bool> exists)
        {
            if (string.IsNullOrWhiteSpace(entry))
                return ("", 0);
            string s = entry.Trim();
            // A string that is itself an id is never split, so an id that ends in digits keeps its
            // whole name with a count of 1.
            if (exists(s))
                return (s, 1);
            // Three patterns are tried in order: a star or times sign, then a comma or whitespace,
            // then a trailing integer after a non-digit. Examples: "Strike*3" gives (Strike, 3),
            // "Str-1" gives (Str, -1) and "Str2" gives (Str, 2).
            Match m = Regex.Match(s, @"^(.+?)\s*[*×＊]\s*(-?\d+)$");
            if (!m.Success)
                m = Regex.Match(s, @"^(.+?)\s*[,，\s]\s*(-?\d+)$");
            if (!m.Success)
                m = Regex.Match(s, @"^(.*?\D)(-?\d+)$");
            string name = m.Success ? m.Groups[1].Value.Trim() : s;
            int cnt = m.Success ? int.Parse(m.Groups[2].Value) : 1;
            if (!exists(name))
            {
                // When the name is not an id, parameters in half- or full-width parentheses are
                // cut off, so "Pill（10，50）" gives (Pill, 1). A parenthesis at position 0 is kept.
                int paren = name.IndexOfAny(new[] { '（', '(' });
                if (paren > 0)
                    name = name.Substring(0, paren).Trim();
            }
            return (name, cnt);
        }

        private static bool IsCardOrTalent(string id) => Has<Card_>(id) || Has<Talent_>(id);

        private static bool Has<T>(string id) where T : class
        {
            try
            {
                return DataManager.Instance.Get<T>(id, false) != null;
            }
            catch (Exception)
            {
                return false; // 表还没有读入
            }
        }
        #endregion

        #region 解锁
        /// <summary>
        /// 英雄等级还没解锁的卡（HeroLevel_ 中等级高于当前等级的 Card1/Card2，含其升级版）；heroIdx 为空时为当前英雄
        /// </summary>
        public static List<string> GetInvalidCardList(int? heroIdx = null)
        {
            var locked = LockedLevels(heroIdx).SelectMany(l => new[] { l.Card1, l.Card2 }).Where(id => !string.IsNullOrEmpty(id)).ToList();
            var all = DataManager.Instance.GetAll<Card_>() ?? Array.Empty<Card_>();
            // Every card id equal to a locked id, or starting with it plus '+', counts as locked,
            // so locked C also locks C+ and C+1. Union adds the locked ids themselves and removes
            // duplicates.
            return all.Select(c => c.id).Where(id => locked.Any(b => id == b || id.StartsWith(b + "+"))).Union(locked).ToList();
        }

        /// <summary>
        /// 英雄等级还没解锁的心法（HeroLevel_ 中等级高于当前等级的 Talent）
        /// </summary>
        public static List<string> GetInvalidTalentList(int? heroIdx = null)
        {
            return LockedLevels(heroIdx).Select(l => l.Talent).Where(id => !string.IsNullOrEmpty(id)).ToList();
        }

        private static IEnumerable<HeroLevel_> LockedLevels(int? heroIdx)
        {
            GameManager gm = GameManager.Instance;
            string color;
            int level;
            // An explicit index uses that hero's stored level, or 1 when the level array is
            // missing or too short.
            if (heroIdx is int idx && idx >= 0)
            {
                color = GameManager.HeroIdByIdx(idx);
                int[] levels = gm.GetLevels();
                level = levels != null && idx < levels.Length ? levels[idx] : 1;
            }
            else
            {
                // The color comes from the running hero if there is one. Otherwise it is the Hero_
                // row's Color for GameManager's HeroId, or the HeroId itself if no row is found,
                // or empty when there is no HeroId.
                color = RunManager.Instance != null && !string.IsNullOrEmpty(RunManager.Instance.HeroColor)
                    ? RunManager.Instance.HeroColor
                    : string.IsNullOrEmpty(gm.HeroId) ? "" : DataManager.Instance.Get<Hero_>(gm.HeroId, false)?.Color ?? gm.HeroId;
                level = string.IsNullOrEmpty(gm.HeroId) ? 1 : gm.GetLevel(gm.HeroId);
            }
            // Levels below 1 are raised to 1.
            level = Math.Max(level, 1);
            var rows = DataManager.Instance.GetAll<HeroLevel_>() ?? Array.Empty<HeroLevel_>();
            // A row id is the color followed by a level number. With color Red at level 2, Red3 is
            // locked and Red2 is not. With an empty color, every row whose whole id is a number is
            // compared.
            return rows.Where(l => l.id != null && l.id.StartsWith(color)
                                   && int.TryParse(l.id.Substring(color.Length), out int lv) && lv > level);
        }
        #endregion

        #region 显示
        /// <summary>
        /// 给文字中（不在已有颜色标签里的）buff 名字上关键字颜色
        /// </summary>
        public static string KeywordColor(this string text, Buff_ buff)
        {
            if (string.IsNullOrEmpty(text) || buff == null || string.IsNullOrEmpty(buff.Name))
                return text;
            // The capturing group keeps the tags in the result at odd indexes, so only the even
            // parts are colored: plain text outside any color span or other tag. In "X
            // <color=#fff>X</color>", only the first X changes.
            string[] parts = Regex.Split(text, "(<color=[^>]*>.*?</color>|<[^>]*>)", RegexOptions.Singleline);
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = parts[i].Replace(buff.Name, "<color=" + KeywordColorCode + ">" + buff.Name + "</color>");
            return string.Concat(parts);
        }

        public static bool IsEqual(float a, float b)
        {
            // Two floats count as equal when they differ by less than 0.001.
            return Math.Abs(a - b) < 0.001f;
        }

        /// <summary>
        /// 中文数字：1 → 一，10 → 十，21 → 二十一，105 → 一百零五
        /// </summary>
        public static string ChineseNumber(int n)
        {
            if (n == 0)
                return "零";
            if (n < 0)
                return "负" + ChineseNumber(-n);
            if (n >= 10000)
            {
                int low = n % 10000;
                string high = ChineseNumber(n / 10000) + "万";
                // Numbers from 10000 up split at 万. A low part under 1000 gets a 零, as in 10005 →
                // 一万零五, and the low part keeps the 一 before 十, as in 10010 → 一万零一十.
                return low == 0 ? high : high + (low < 1000 ? "零" : "") + ChineseUnder10000(low, false);
            }
            return ChineseUnder10000(n, true);
        }

        private static string ChineseUnder10000(int n, bool leading)
        {
            int[] pows = { 1000, 100, 10, 1 };
            string[] units = { "千", "百", "十", "" };
            var sb = new StringBuilder();
            bool zero = false;
            for (int k = 0; k < 4; k++)
            {
                int d = n / pows[k] % 10;
                if (d == 0)
                {
                    // A zero marks a gap only once something has been written. A run of zeros adds
                    // a single 零 before the next nonzero digit, and trailing zeros add nothing:
                    // 1001 → 一千零一, 1100 → 一千一百.
                    zero = sb.Length > 0;
                    continue;
                }
                if (zero)
                    sb.Append('零');
                zero = false;
                // The 一 before 十 is dropped only when the tens digit comes first, so 15 → 十五 but
                // 115 → 一百一十五.
                if (!(k == 2 && d == 1 && sb.Length == 0 && leading))
                    sb.Append(ChineseDigits[d]);
                sb.Append(units[k]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 其他语言用的阿拉伯数字
        /// </summary>
        public static string EnglishNumber(int n)
        {
            return n.ToString();
        }

        /// <summary>
        /// 秒数 → "mm:ss"，满一小时为 "h:mm:ss"
        /// </summary>
        public static string TimeInFormat(float seconds)
        {
            // Negative input counts as 0, and fractions of a second are cut off: 125.9 → "02:05",
            // 3725 → "1:02:05".
            int total = (int)Math.Max(0f, seconds);
            int h = total / 3600, m = total % 3600 / 60, s = total % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
        }
        #endregion
    }
}
