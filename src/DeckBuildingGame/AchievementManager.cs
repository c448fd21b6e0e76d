/*
 * Turns game events into Steam achievement unlocks. Battle and run code call the handlers, which
 * test a condition such as a counter reaching a threshold or a defeated id appearing in a lookup
 * table. On success they pass an achievement id to ChangeAchievementStatus. That method applies
 * the mode gates, marks the id in the local maps and, unless Steam already reports it unlocked,
 * writes a "Stat_" stat of 1 and stores stats. Init builds the id maps from game data and Steam's
 * list, and runs at the end of RefreshAchievementStatusOnSteam.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Steamworks;
using Steamworks.Data;
using Debug = UnityEngine.Debug;




namespace DeckBuildingGame
{
    public class AchievementManager : MonoBehaviour
    {
        /// <summary>
        /// The static constructor creates this on first use of the class, on a GameObject kept
        /// across scene loads, so no scene placement is needed.
        /// </summary>
        public static readonly AchievementManager Instance;

        /// <summary>
        /// Keys are monster ids passed to OnBattleWin. Values are achievement ids and must be among
        /// the ids Init loads, or ChangeAchievementStatus logs an error and does nothing.
        /// </summary>
        private readonly Dictionary<string, string> _battleWinAchievement = new()
        {
            {"1_R_贼寇首领", "打败铁球哥"},
            {"1_R_神之子", "打败大猪"},
            {"1_R_妖道", "打败道士兄弟"},
            {"2_R_鱼人守卫", "打败盾哥"},
            {"2_R_小龙女", "打败龙女"},
            {"2_B_九头蛇", "打败九头蛇"},
            {"3_R_羊力大仙", "打败羊"},
            {"3_R_熊", "打败熊"},
            {"1_B_将军", "打败韩金"},
            {"1_B_黑风老祖", "打败祖师爷"},
            {"1_B_山神", "打败山神"},
            {"2_B_河神", "打败河神"},
            {"3_B_狼王", "打败大狼"},
            {"2_B_女祭司姐妹", "打败女祭司姐妹"},
            {"1_R_怨灵集合体", "打败怨灵集合体"},
            {"2_R_复仇鱼人", "打败老渔翁"},
            {"3_R_狐狸三姐妹", "打败狐狸三姐妹"},
            {"3_B_国王", "打败国王"},
            {"2_B_龙王", "打败龙王"},
            {"4_R_两个鬼魂", "打败怨恨双鬼"},
            {"4_R_蝎王", "打败蝎子大王"},
            {"4_R_猴王", "打败老妖猴"},
            { "4_R_犀牛精", "打败犀牛精" },
            { "4_B_剑魔", "打败剑魔" },
        };

        /// <summary>
        /// Keyed by the unit id given to OnUnitSlain; values follow the same rule as the battle-win
        /// table.
        /// </summary>
        private readonly Dictionary<string, string> _unitSlayAchievement = new()
        {
            {
                "宝箱怪", "打死蚌精"
            }
        };

        /// <summary>
        /// Init first fills this from game data with default entries, then overwrites or extends
        /// them from Steam's own achievement list.
        /// </summary>
        private Dictionary<string, Achievement> _achievements = new();

        /// <summary>
        /// Holds the local unlocked flag per id. Its key set decides which ids
        /// ChangeAchievementStatus accepts.
        /// </summary>
        private Dictionary<string, bool> _progress = new();

        /// <summary>
        /// Records ids unlocked through ChangeAchievementStatus. Init never replaces this map, so
        /// it can copy these flags back into the rebuilt _progress and push them to Steam.
        /// </summary>
        private readonly Dictionary<string, bool> _achievementProgresses = new();

        static AchievementManager()
        {
            var go = new GameObject("AchievementManager");
            Instance = go.AddComponent<AchievementManager>();
            DontDestroyOnLoad(go);
        }

        public void OnBattleWin(string monsterId)
        {
            if (!GameManager.Instance.接入Steam) return;
            if (_battleWinAchievement.Keys.Contains(monsterId))
            {
                ChangeAchievementStatus(_battleWinAchievement[monsterId]);
            }
        }

        public void OnUnitSlain(string unitId)
        {
            if (!GameManager.Instance.接入Steam) return;
            if (_unitSlayAchievement.Keys.Contains(unitId))
            {
                ChangeAchievementStatus(_unitSlayAchievement[unitId]);
            }
        }

        public void OnThreeWin()
        {
            if (!GameManager.Instance.接入Steam) return;
            ChangeAchievementStatus("解锁妖气1");
            // A HeroIdx() of -1 selects the mod-hero table keyed by HeroId; otherwise the built-in
            // array is indexed. The thresholds add up: level 20 unlocks 解锁妖气1, 通关妖气10 and 通关妖气20,
            // while level 12 unlocks only the first two.
            var level = GameManager.Instance.HeroIdx() == -1
                ? GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId]
                : GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()];
            if (level >= 10) ChangeAchievementStatus("通关妖气10");
            if (level >= 20) ChangeAchievementStatus("通关妖气20");
            switch (RunManager.Instance.HeroColor)
            {
                case "侍卫":
                    ChangeAchievementStatus("侍卫通关");
                    break;
                case "道士":
                    ChangeAchievementStatus("道士通关");
                    break;
                case "巫女":
                    ChangeAchievementStatus("巫女通关");
                    break;
                case "龙妹":
                    ChangeAchievementStatus("龙妹通关");
                    break;
                case "盗贼":
                    ChangeAchievementStatus("盗贼通关");
                    break;
            }
        }

        /// <summary>
        /// Has no Steam check of its own; ChangeAchievementStatus applies it.
        /// </summary>
        public void OnRunWin()
        {
            if (RunManager.Instance.Deck.Count <= 10)
                ChangeAchievementStatus("牌组很少");

            // 都升级 needs every card id to contain "+" or "重整". An empty deck also meets this test
            // and the size test above.
            if (!RunManager.Instance.Deck.Any(i => !i.Id.Contains("+") && !i.Id.Contains("重整")))
                ChangeAchievementStatus("都升级");

            if (RunManager.Instance.无伤通关)
                ChangeAchievementStatus("没掉血");
        }

        public void OnPlayerMaxHpChanged()
        {
            if (!GameManager.Instance.接入Steam) return;
            if (RunManager.Instance.Player.MaxHp >= 120)
            {
                ChangeAchievementStatus("血量很高");
            }
        }

        public void OnTurnStartPlayer()
        {
            if (!GameManager.Instance.接入Steam) return;
            if (RunManager.Instance.Player.CurArmor >= 60)
            {
                ChangeAchievementStatus("护甲很多");
            }
        }

        public void OnCost()
        {
            if (!GameManager.Instance.接入Steam) return;
            if (Battle.Instance.CurCost >= 12)
            {
                ChangeAchievementStatus("拥有12点行动力");
            }
        }

        public void OnDamagedEnemy(int damage)
        {
            if (!GameManager.Instance.接入Steam) return;
            if (damage >= 300)
            {
                ChangeAchievementStatus("单发伤害很高");
            }
        }

        public void OnHealSelf(int heal)
        {
            if (!GameManager.Instance.接入Steam) return;
            if (heal >= 100)
            {
                ChangeAchievementStatus("浴火重生");
            }
        }

        public void OnExploitGain()
        {
            if (!GameManager.Instance.接入Steam) return;
            if (RunManager.Instance.exploitCrystalAmount >= 400)
            {
                ChangeAchievementStatus("榨取很多");
            }
        }

        public void OnChapterFourUnlock()
        {
            if (!GameManager.Instance.接入Steam) return;
            // Each index i is read as hero slot 0 to 4, and only the value 2 counts. Entries past
            // index 4 are ignored.
            int[] towers = GameManager.Instance.GetCanTowers();

            for (int i = 0; i < towers.Length; i++)
            {
                if (towers[i] == 2)
                {
                    switch (i)
                    {
                        case 0:
                            ChangeAchievementStatus("侍卫锁妖塔");
                            break;
                        case 1:
                            ChangeAchievementStatus("道士锁妖塔");
                            break;
                        case 2:
                            ChangeAchievementStatus("巫女锁妖塔");
                            break;
                        case 3:
                            ChangeAchievementStatus("龙妹锁妖塔");
                            break;
                        case 4:
                            ChangeAchievementStatus("盗贼锁妖塔");
                            break;
                    }
                }
            }
        }

        public void OnWeaponChanged()
        {
            if (!GameManager.Instance.接入Steam) return;
            if (Battle.Instance.切武器计数 >= 8)
            {
                ChangeAchievementStatus("很多切武器");
            }
        }

        /// <summary>
        /// Each check below is independent and reads a counter kept on Battle, so one card can
        /// unlock several achievements at once.
        /// </summary>
        public void OnUseCard(Card card)
        {
            if (!GameManager.Instance.接入Steam) return;
            // Contains also matches longer ids such as upgraded copies. The 夜观天象 and 落井下石 checks
            // below accept only the exact id or that id plus "+".
            if (card.Config.id.Contains("铁砂喷射"))

            {
                if (Battle.Instance.CurShot >= 9)
                {
                    ChangeAchievementStatus("铁砂喷射");
                }
            }

            if (card.Config.Keyword.HasKeyword("终结"))

            {
                if (Battle.Instance.终结技计数 >= 3)
                {
                    ChangeAchievementStatus("三个终结技");
                }
            }

            if (StringHelper.IsValidTag("正中彩头", card.Config.Tag))
            {
                if (Battle.Instance.箭计数 >= 6)
                {
                    ChangeAchievementStatus("很多箭");
                }
            }

            if (card.Config.Keyword.HasKeyword("无损"))
            {
                if (Battle.Instance.连击计数 >= 3)
                {
                    ChangeAchievementStatus("很多连击");
                }
            }

            if (card.Config.id.Contains("爪击"))
            {
                if (Battle.Instance.爪击计数 >= 10)
                {
                    ChangeAchievementStatus("很多爪击");
                }
            }

            if (card.Config.id.Contains("做个好梦"))
            {
                if (Battle.Instance.做梦计数 >= 5)
                {
                    ChangeAchievementStatus("做很多梦");
                }
            }

            if (card.Config.id == "夜观天象" || card.Config.id == "夜观天象+")
            {
                if (Battle.Instance.夜观天象计数 >= 3)
                {
                    ChangeAchievementStatus("观星");
                }
            }

            if (card.Config.id == "落井下石" || card.Config.id == "落井下石+")
            {
                if (Battle.Instance.落井下石计数 >= 3)
                {
                    ChangeAchievementStatus("三个石头");
                }
            }

            if (StringHelper.IsValidTag("打架", card.Config.Tag))
            {
                var buf = Battle.Instance.Player.GetBuff("臭");
                // The property pattern fails when GetBuff returns null, so a player without the
                // buff unlocks nothing.
                if (buf is { Stack: >= 20 })
                {
                    ChangeAchievementStatus("粑粑近战");
                }
            }
        }

        public void OnUseCardDone(Card card)
        {
            // Spider summons are counted only after a card whose type name is one of these five.
            // Ten summons whose id contains "蜘蛛" are enough.
            var cardType = card.Config.Type.CardName();
            if (cardType == "Card" || cardType == "Summon" || cardType == "SacrificeSummon" ||
                cardType == "SacrificeSummonPlus" || cardType == "InstantSummon")
            {
                if (Battle.Instance.Summons.Count(i => i.Id.Contains("蜘蛛")) >= 10)
                {
                    ChangeAchievementStatus("蜘蛛很多");
                }
            }


            switch (RunManager.Instance.HeroColor)
            {
                case "道士":
                {
                    if (Battle.Instance.ShotCap == 1)
                    {
                        ChangeAchievementStatus("没弹匣");
                    }

                    break;
                }
                case "盗贼":
                {
                    // A card whose id contains "+18", found in hand or in the draw, exhaust or
                    // discard pile, unlocks 满级古董. A null Hand skips the whole search.
                    var allCards = new[]
                        { Battle.Instance.DrawPile, Battle.Instance.ExhaustPile, Battle.Instance.DiscardPile, };
                    if (Battle.Instance.Hand != null)
                    {
                        if (Battle.Instance.Hand.Any(handCard => handCard.Id.Contains("+18")) ||
                            allCards.Any(pile => pile.Any(cardInfo => cardInfo.Id.Contains("+18"))))
                        {
                            ChangeAchievementStatus("满级古董");
                        }
                    }

                    break;
                }
            }
        }

        public void OnAddBuff(string buffId, int stack)
        {
            // Compares the stack value passed in, not a stored total. The Steam check is left to
            // ChangeAchievementStatus.
            if (buffId == "伤口" && stack >= 100)
            {
                Instance.ChangeAchievementStatus("百层伤口");
            }
        }

        public void OnUnitDeath(Unit unit)
        {
            if (!GameManager.Instance.接入Steam) return;
            // The death of any non-player unit counts once calamityCounter on Battle has reached
            // 3.
            if (unit != RunManager.Instance.Player && Battle.Instance.calamityCounter >= 3)
            {
                ChangeAchievementStatus("咒死很多");
            }
        }

        /// <summary>
        /// Rebuilds both id maps from the Achievement_ game data. A null table throws
        /// ArgumentNullException, and a duplicate id makes Add throw.
        /// </summary>
        private void Init()
        {
            if (!GameManager.Instance.接入Steam) return;
            _achievements = new Dictionary<string, Achievement>();
            _progress = new Dictionary<string, bool>();
            foreach (var i in DataManager.Instance.GetAll<Achievement_>()
                              ?? throw new System.ArgumentNullException("DataManager.Instance.GetAll<Achievement_>()"))
            {
                _achievements.Add(i.id, default);
                _progress.Add(i.id, false);
            }

            // Steam entries replace the default placeholders by identifier. An identifier missing
            // from game data is added here without a _progress entry, which
            // RefreshAchievementStatusOnSteam checks for.
            foreach (var ach in SteamUserStats.Achievements)
            {
                _achievements[ach.Identifier] = ach;
            }

            // Restores unlocks recorded this session into the new _progress map and writes stat 1
            // for each true flag.
            foreach (var id in _achievementProgresses.Keys)
            {
                _progress[id] = _achievementProgresses[id];
                if (_progress[id])
                {
                    SteamUserStats.SetStat("Stat_" + id, _progress[id] ? 1 : 0);
                    SteamUserStats.StoreStats();
                }
            }

            SteamUserStats.OnAchievementProgress += AchievementChanged;

            SteamUserStats.StoreStats();
        }

        /// <summary>
        /// 在游戏启动时，以本地的记录为准，刷新Steam的成就统计
        /// </summary>
        public void RefreshAchievementStatusOnSteam()
        {
            if (!GameManager.Instance.接入Steam) return;

            // For each achievement Steam has not marked unlocked, the stat is overwritten with the
            // local flag, 1 or 0. The first key with no _progress entry ends the method, so later
            // keys are skipped and Init does not run.
            foreach (var key in _achievements.Keys)
            {
                if (!_progress.ContainsKey(key))
                {
                    Debug.Log("本地不存在steam端的成就： " + key);
                    return;
                }

                if (!_achievements[key].State)
                {
                    SteamUserStats.SetStat("Stat_" + key, _progress[key] ? 1 : 0);
                    SteamUserStats.StoreStats();
                }
            }

            // Init runs last, so the loop above uses the maps from the previous Init. On the first
            // call both maps are empty and only Init has any effect.
            Init();
        }


        /// <summary>
        /// 解锁成就，会在SteamStat的bstatus为false时本地和steam都改变（如果已经成就了，进入则不会做任何修改）
        /// </summary>
        public void ChangeAchievementStatus(string achievementId)
        {
            // Returns without recording anything when Steam is off, when a mod hero is in use
            // without the mod permission flag, or in daily-challenge or custom mode. A null
            // RunManager skips only the mode test.
            if (!GameManager.Instance.接入Steam ||
                (GameManager.Instance.使用mod角色 && !GameManager.Instance.mod可以做成就)
                || (RunManager.Instance != null && (RunManager.Instance.每日挑战模式 || RunManager.Instance.自定义模式)))
                return;
            // The body runs once, because the flag is set to true before the loop condition is
            // read.
            do
            {
                if (!_progress.ContainsKey(achievementId))
                {
                    Debug.LogErrorFormat("成就不存在 : {0}", achievementId);
                    return;
                }

                _progress[achievementId] = true;
                if (!_achievementProgresses.ContainsKey(achievementId))
                {
                    _achievementProgresses.Add(achievementId, _progress[achievementId]);
                }
                else
                {
                    _achievementProgresses[achievementId] = _progress[achievementId];
                }

                // An achievement Steam already reports as unlocked is still recorded locally, but
                // no stat is written.
                if (_achievements[achievementId].State) return;
            } while (!_progress[achievementId]);

            Debug.LogWarning($"达成成就： {achievementId}");

            // The value written is 1 here, because the flag was just set to true.
            bool setResult = SteamUserStats.SetStat("Stat_" + achievementId, _progress[achievementId] ? 1 : 0);
            bool storeResult = SteamUserStats.StoreStats();

            Debug.LogWarning($"SetStat 返回值: {setResult}");
            Debug.LogWarning($"StoreStats 返回值: {storeResult}");
            int check = SteamUserStats.GetStatInt($"Stat_{achievementId}");
            Debug.LogWarning($"Stat_{achievementId} 读取成功. 值: {check}");
        }

        /// <summary>
        /// Static handler subscribed by Init; it only logs achievements whose state is unlocked.
        /// </summary>
        private static void AchievementChanged(Achievement ach, int currentProgress, int progress)
        {
            if (!GameManager.Instance.接入Steam) return;
            if (ach.State)
            {
                Debug.Log(ach.Name + " WAS UNLOCKED!");
            }
        }

    }
}
