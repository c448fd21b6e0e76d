/*
 * Tracks lifetime play statistics and per-run summaries. PlayHistory keeps per-hero arrays indexed
 * by hero index next to cross-hero totals, seen-lists for cards, pills and hexes, and a list of
 * RunRecord entries. A RunRecord is built from the live RunManager by GetDataForCurRun, or from
 * saved run data by GetDataFromRunData. SaveCurrRunRec and OnAbandonMainMenu append the record and
 * pass it to OnRunEnds, which updates victories, best times, high scores, play time and the daily
 * leaderboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    [Serializable]
    public class PlayHistory
    {
        /// <summary>
        /// readonly fixes only the list reference; records are appended through SaveCurrRunRec and
        /// OnAbandonMainMenu.
        /// </summary>
        public readonly List<RunRecord> RunRecords;
        public Dictionary<string,MonsterMetricData> MonsterMetrics;
        public List<string> seenCards;
        public List<string> seenPills;
        public List<string> seenHex;
        public float[] playTime;
        public float[] fastTime;
        public float playTimeTotal;
        public int[] runs;
        public int[] victories;
        public int[] slayMonster;
        public int[] slayElite;
        public int[] highScore;
        public int runTotal;
        public int victoriesTotal;
        public int slayMonsterTotal;
        public int slayEliteTotal;

        /// <summary>
        /// Sizes every per-hero array to GameManager.Instance.HeroNum, or to 3 when no GameManager
        /// instance exists.
        /// </summary>
        public PlayHistory()
        {
            int heroNum = 3;
            if (GameManager.Instance != null)
            {
                heroNum = GameManager.Instance.HeroNum;
            }
            RunRecords = new List<RunRecord>();
            playTime = new float[heroNum];
            runs = new int[heroNum];
            victories = new int[heroNum];
            slayMonster = new int[heroNum];
            slayElite = new int[heroNum];
            highScore = new int[heroNum];
            fastTime = new float[heroNum];
            seenCards = new List<string>();
            seenPills = new List<string>();
            seenHex = new List<string>();
        }

        /// <summary>
        /// Repairs loaded data. CheckArray recreates null arrays and pads short ones to HeroNum,
        /// and null seen-lists become empty lists.
        /// </summary>
        public void ValidateData()
        {
            playTime = CheckArray(playTime);
            fastTime = CheckArray(fastTime);
            runs = CheckArray(runs);
            victories = CheckArray(victories);
            slayMonster = CheckArray(slayMonster);
            slayElite = CheckArray(slayElite);
            highScore = CheckArray(highScore);
            fastTime = CheckArray(fastTime);
            if (seenCards == null)
            {
                seenCards = new List<string>();
            }
            if (seenPills == null)
            {
                seenPills = new List<string>();
            }
            if (seenHex == null)
            {
                seenHex = new List<string>();
            }
        }

        /// <summary>
        /// A null array gives a new array of HeroNum default values. A shorter array is copied into
        /// a HeroNum-length array padded with defaults, so with HeroNum 4, [3, 5] becomes [3, 5, 0,
        /// 0]. An array that is already HeroNum long or longer is returned unchanged.
        /// </summary>
        private static T[] CheckArray<T>(T[] array)
        {
            if (array == null)
            {
                return new T[GameManager.Instance.HeroNum];
            }

            if (array.Length < GameManager.Instance.HeroNum)
            {
                var newData = new T[GameManager.Instance.HeroNum];
                for (int i = 0; i < array.Length; i++)
                {
                    newData[i] = array[i];
                }

                return newData;
            }

            return array;
        }

        /// <summary>
        /// Records each card id once, after cutting everything from the first '+' onward, so "A+1"
        /// is stored as "A".
        /// </summary>
        public void AddSeenCard(string cardId)
        {
            string id = cardId;
            if (cardId.Contains("+"))
            {
                id = id.Split('+')[0];
            }

            if (seenCards.Contains(id)) return;
            var card = DataManager.Instance.Get<Card_>(id);
            // Only cards whose CardColor is one of the two fixed colors, or equals the id of some
            // hero, are recorded; cards of any other color are ignored.
            bool validCard = card.CardColor == "状态" || card.CardColor == "诅咒";
            if (!validCard)
            {
                for(int i = 0; i < GameManager.Instance.HeroNum; i++)
                {
                    if (card.CardColor == GameManager.HeroIdByIdx(i))
                    {
                        validCard = true;
                        break;
                    }
                }
            }

            if (validCard)
            {
                seenCards.Add(id);
            }
        }
        
        /// <summary>
        /// Both seen-lists ignore ids that are already present.
        /// </summary>
        public void AddSeenHex(string hexId)
        {
            if (!seenHex.Contains(hexId))
            {
                seenHex.Add(hexId);
            }
        }

        public void AddSeenPill(string itemId)
        {
            if (!seenPills.Contains(itemId))
            {
                seenPills.Add(itemId);
            }
        }

        /// <summary>
        /// Nothing is counted while 使用mod角色 is set. Otherwise the current hero's monster tally and
        /// the total go up, and the elite tallies go up as well when the active battle config's
        /// Type matches the fixed string.
        /// </summary>
        public void OnSlay(string monsterId)
        {
            if (GameManager.Instance.使用mod角色) return;
            slayMonster[GameManager.Instance.HeroIdx()]++;
            slayMonsterTotal++;
            if (Battle.Instance.Config.Type != "精锐") return;
            slayElite[GameManager.Instance.HeroIdx()]++;
            slayEliteTotal++;
        }

        /// <summary>
        /// Folds a finished run into the per-hero stats. If HeroIdxById maps heroColor to -1, every
        /// statistic, totals included, stays unchanged.
        /// </summary>
        public void OnRunEnds(RunRecord runRec)
        {
            int heroIdx = GameManager.Instance.HeroIdxById(runRec.heroColor);
            if (heroIdx == -1) return;
            if (runRec.result == RunResult.Victory)
            {
                victoriesTotal++;
                victories[heroIdx]++;
                // A fastTime of 0 or less means no victory has been recorded yet. With fastTime 0,
                // a 1200-second win stores 1200; a later 900 replaces it, and a 1500 does not.
                if (fastTime[heroIdx] <= 0 || fastTime[heroIdx] > runRec.duration)
                {
                    fastTime[heroIdx] = runRec.duration;
                }
            }
            Debug.Log(heroIdx);
            // The high score and play time are updated for every result, not only for victories.
            if (highScore[heroIdx] < runRec.score)
            {
                highScore[heroIdx] = runRec.score;
            }
            playTimeTotal += runRec.duration;
            playTime[heroIdx] += runRec.duration;
            if (runRec.gameType == GameType.DailyChallenge)
            {
                // Daily-challenge scores are keyed by the run's time converted to the "China
                // Standard Time" zone and formatted as MM/dd/yyyy. FindSystemTimeZoneById throws
                // if the system does not know that zone id.
                LeaderBoardManager.UpdateLeaderBoardScore(TimeZoneInfo.ConvertTime(runRec.Time, TimeZoneInfo.FindSystemTimeZoneById("China Standard Time")).Date.ToString("MM/dd/yyyy"), runRec.score, runRec.duration);
            }
        }

        /// <summary>
        /// Counts a started run for the current hero and in the overall total, but does nothing
        /// while 使用mod角色 is set.
        /// </summary>
        public void OnRunStart()
        {
            if (GameManager.Instance.使用mod角色) return;
            
            runTotal++;
            runs[GameManager.Instance.HeroIdx()]++;
            
        }

        /// <summary>
        /// Appends a record of the live run, then applies it to the statistics.
        /// </summary>
        public void SaveCurrRunRec()
        {
            var rec = RunRecord.GetDataForCurRun();
            RunRecords.Add(rec);
            OnRunEnds(rec);
        }

        /// <summary>
        /// Builds the record from saved run data instead of RunManager. When that data is missing
        /// or cannot be converted, nothing is stored or counted.
        /// </summary>
        public void OnAbandonMainMenu()
        {
            var res = RunRecord.GetDataFromRunData(out var rec);
            if (!res) return;
            
            RunRecords.Add(rec);
            OnRunEnds(rec);
        }
    }

    /// <summary>
    /// Serializable summary of one run, as stored in PlayHistory.RunRecords.
    /// </summary>
    [Serializable]
    public struct RunRecord
    {
        public List<string> deck;
        public List<string> pill;
        public List<string> relic;
        public List<string> skills;
        public string heroColor;
        public string lastEncounterId;
        
        public string seed;
        public int ascension;
        public int score;
        public DateTime Time;
        public float duration;

        public RunResult result;
        public GameType gameType;
        public bool modded;

        //activity stats:
        public List<FloorActivity> FloorActivities;
        public int finalHp;
        public int finalMaxHp;
        public int finalCoin;
        public int numOfCombat;
        public int numOfEvent;
        public int numOfBoss;
        public int numOfElite;
        public int numOfBonus;
        
        /// <summary>
        /// Reads the live run from RunManager. relic keeps items whose Config.Type contains the
        /// fixed marker, and pill keeps items whose Talent_ Type equals a fixed string exactly.
        /// gameType is picked in priority order: multiplayer, custom, daily challenge, then Normal.
        /// Time is the local clock at the moment of the call.
        /// </summary>
        public static RunRecord GetDataForCurRun()
        {
            return new RunRecord()
            {
                deck = RunManager.Instance.Deck.Select(x => x.Id).ToList(),
                relic = RunManager.Instance.Items
                    .Where(x => !string.IsNullOrEmpty(x.Config.Type) && x.Config.Type.Contains("心法")).Select(x => x.Id).ToList(),
                pill = RunManager.Instance.Items.Where(x =>DataManager.Instance.Get<Talent_>(x.Id).Type == "丹药可见").Select(x =>x.Id).ToList(),
                skills = RunManager.Instance.SkillIds?.ToList() ?? new List<string>(),
                heroColor = RunManager.Instance.HeroColor,
                ascension = RunManager.Instance.AscensionLevel,
                score = RunManager.Instance.score,
                lastEncounterId = RunManager.Instance.lastEncounter,
                Time = DateTime.Now,
                result = RunManager.Instance.result,
                duration = RunManager.Instance.RunTime,
                gameType = GameManager.Instance.联机模式 ? GameType.Multiplayer :  RunManager.Instance.自定义模式 ? GameType.CustomMode : RunManager.Instance.每日挑战模式 ? GameType.DailyChallenge : GameType.Normal,
                FloorActivities = RunManager.Instance.FloorActivities,
                seed = GameManager.Instance.显示的随机数种子,
            };
        }

        /// <summary>
        /// Returns true only when saved run data exists with a deck, items and a hero color, and
        /// converts without throwing; the record itself is discarded.
        /// </summary>
        public static bool CheckRunDataValidity()
        {
            return GetDataFromRunData(out _, false);
        }

        /// <summary>
        /// Converts the saved run from SaveHelper.GetRunData into a record. Unlike
        /// GetDataForCurRun, pill matches Talent_ Types that merely contain the fixed string, and
        /// gameType has no multiplayer branch.
        /// </summary>
        public static bool GetDataFromRunData(out RunRecord runRecord, bool abandoned = true)
        {
            try
            {
                var data = SaveHelper.GetRunData();
                // Missing data, deck, items or hero color gives a default record and false.
                if (data == null || data.Deck == null || data.Items == null || string.IsNullOrEmpty(data.HeroColor))
                {
                    runRecord = new RunRecord();
                    return false;
                }
                var rec = new RunRecord()
                {
                    deck = data.Deck.Select(x => x.Id).ToList(),
                    relic = data.Items.Where(x => !string.IsNullOrEmpty(x.Config.Type) && 
                                                     x.Config.Type.Contains("心法")).Select(x => x.Id).ToList(),
                    pill = data.Items.Where(x =>DataManager.Instance.Get<Talent_>(x.Id).Type.Contains("丹药")).Select(x =>x.Id).ToList(),
                    skills = data.SkillIds?.ToList() ?? new List<string>(),
                    ascension = data.AscensionLevel,
                    heroColor = data.HeroColor,
                    score = data.ScoreTotal,
                    Time = DateTime.Now,
                    result = RunResult.Abandon,
                    duration = data.RunTime,
                    gameType = data.自定义模式 ? GameType.CustomMode : data.每日挑战模式 ? GameType.DailyChallenge : GameType.Normal,
                    FloorActivities = data.FloorActivities,
                    seed = data.seed
                };
                if (abandoned)
                {
                    rec.result = RunResult.Abandon;
                }
                runRecord = rec;
            }
            catch (Exception e)
            {
                // Any exception during conversion, such as a failed config lookup, is logged, and
                // the method returns false with a default record.
                Debug.LogException(e);
                runRecord = new RunRecord();
                return false;
            }

            return true;
        }
    }
}
