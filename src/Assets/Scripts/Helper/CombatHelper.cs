/*
 * Builds seeded, shuffled queues of combat troops for four chapters of fourteen floors, then hands
 * troops out from them. Born must run first: it fills CombatIds, and floors of a chapter that
 * share an identical troop pool share one queue. It draws everything from CombatSeed, so the same
 * seed gives the same queues. GetCombatId takes the front matching troop and removes one copy,
 * while UpdateChosen strips every copy of a troop. Both later methods read and shrink the shared
 * static CombatIds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public static class CombatHelper
    {
        /// <summary>
        /// Each queue holds every troop of its pool three times, as three shuffled rounds placed
        /// one after another.
        /// </summary>
        public static List<List<Troop_>> CombatIds;
        /// <summary>
        /// Drawn by both the weighted helper and the index pick in Born.
        /// </summary>
        public static System.Random CombatSeed;
        /// <summary>
        /// Replaces both statics, so a second call discards any partly consumed queues.
        /// </summary>
        public static void Born(int 战斗随机数种子)
        {
            CombatSeed = new System.Random(战斗随机数种子);
            CombatIds = new List<List<Troop_>>();
            // i and j are zero-based, while troop data counts chapters and floors from 1, hence
            // every +1.
            for (int i = 0; i < 4; i++)
            {
                List<Troop_> temp = new List<Troop_>();
                for (int j = 0; j < 14; j++)
                {
                    // Normal troops (empty Type) and elite ones whose chapter matches and whose
                    // floor range covers j + 1.
                    List<Troop_> eliteAndNormal = DataManager.Instance.GetAll<Troop_>().Where(t =>
                        t.Chapter == i + 1 &&
                        t.FloorMin <= j + 1 &&
                        j + 1 <= t.FloorMax &&
                        (string.IsNullOrEmpty(t.Type) || t.Type == "精锐")
                    ).ToList();
                    // Compares by count and by ids in order against the previous floor's pool.
                    // temp restarts empty for each chapter, so a chapter's first non-empty pool
                    // always starts a queue. For example, floors 1–3 sharing {A,B,C} give one
                    // queue, and floor 4 with {A,B,C,D} starts another.
                    bool same = true;
                    if (eliteAndNormal.Count != temp.Count)
                    {
                        same = false;
                    }
                    else
                    {
                        for (int k = 0; k < eliteAndNormal.Count; k++)
                        {
                            if (eliteAndNormal[k].id != temp[k].id)
                            {
                                same = false;
                                break;
                            }
                        }
                    }
                    if (!same)
                    {
                        List<Troop_> eventList = new List<Troop_>();
                        // Only the queue that starts on floor 1 applies the elite limit.
                        bool start = j == 0;
                        int eliteConstraint = 1;
                        int eliteChosen = 0;
                        // Each round copies the full pool and empties it, so every troop lands in
                        // eventList once per round.
                        for (int k = 0; k < 3; k++)
                        {
                            List<Troop_> levels = new List<Troop_>();
                            foreach (var level in eliteAndNormal)
                            {
                                levels.Add(level);
                            }
                            // The weights are the elite and normal counts; the helper's draw picks
                            // which kind is tried first.
                            PseudoRandomHelper helper = new PseudoRandomHelper(new List<float> {
                                levels.Count(t => t.Type == "精锐"),
                                levels.Count(t => string.IsNullOrEmpty(t.Type))
                            });
                            while (levels.Count > 0)
                            {
                                int input = helper.GetRandom(CombatSeed);
                                helper.UpdateFrequency(input, 3);
                                List<Troop_> events = new List<Troop_>();
                                List<Troop_> banList = new List<Troop_>();
                                // From round two on, the last two picks are banned while more than
                                // max(2, pool − 2) troops remain. This keeps a round boundary from
                                // repeating them at once. With a pool of 5 the limit is 3, so the
                                // ban covers the first two picks of each later round.
                                if (k > 0 && levels.Count > Mathf.Max(2, eliteAndNormal.Count - 2) && eventList.Count > 2)
                                {
                                    banList.Add(eventList[eventList.Count - 1]);
                                    banList.Add(eventList[eventList.Count - 2]);
                                }
                                // After one elite on the floor-1 queue, normal troops are tried
                                // first, and elites are used only when none remain.
                                if (start && eliteChosen >= eliteConstraint)
                                {
                                    events = levels.Where(t => string.IsNullOrEmpty(t.Type) && !banList.Contains(t)).ToList();
                                    if (events.Count == 0)
                                    {
                                        events = levels.Where(t => t.Type == "精锐" && !banList.Contains(t)).ToList();
                                    }
                                }
                                else if (input == 0)
                                {
                                    // A draw of 0 tries normal troops first.
                                    events = levels.Where(t => string.IsNullOrEmpty(t.Type) && !banList.Contains(t)).ToList();
                                    if (events.Count == 0)
                                    {
                                        events = levels.Where(t => t.Type == "精锐" && !banList.Contains(t)).ToList();
                                    }
                                }
                                else
                                {
                                    // Any other draw tries elites first.
                                    events = levels.Where(t => t.Type == "精锐" && !banList.Contains(t)).ToList();
                                    if (events.Count == 0)
                                    {
                                        events = levels.Where(t => string.IsNullOrEmpty(t.Type) && !banList.Contains(t)).ToList();
                                    }
                                }
                                if (events.Count == 0)
                                {
                                    Debug.LogError("Not enough levels");
                                }
                                int idx = CombatSeed.Next(0, events.Count);
                                Troop_ chosen = events[idx];
                                // eliteChosen spans all three rounds, so the limit covers the
                                // whole floor-1 queue.
                                if (start)
                                {
                                    if (chosen.Type == "精锐")
                                    {
                                        eliteChosen++;
                                    }
                                }
                                Debug.Log($"产生随机数: {idx}chosenEventList count: {events.Count}");
                                eventList.Add(chosen);
                                levels.Remove(chosen);
                            }
                        }
                        // temp then holds this pool, so following floors with the same pool reuse
                        // this queue.
                        CombatIds.Add(eventList);
                        temp.Clear();
                        foreach (var t in eliteAndNormal)
                        {
                            temp.Add(t);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the earliest queue holding any troop whose chapter and floor range match the
        /// zero-based counters.
        /// </summary>
        public static string GetCombatId(int stageCnt, int floorCnt, HashSet<string> usedCombatIds)
        {
            List<Troop_> listChosen = CombatIds.FirstOrDefault(l =>
                l.Any(t => t.Chapter == stageCnt + 1 && t.FloorMin <= floorCnt + 1 && floorCnt + 1 <= t.FloorMax));
            // Returned when no queue holds a match any more.
            if (listChosen == null)
            {
                Debug.Log($"Chapter {stageCnt + 1} Floor {floorCnt + 1} 关卡数量不够");
                return "3201";
            }
            // Unused troops come first; if every match was used, used ones are allowed again.
            List<Troop_> _temp = listChosen.Where(t => t.Chapter == stageCnt + 1 && t.FloorMin <= floorCnt + 1 && floorCnt + 1 <= t.FloorMax && !usedCombatIds.Contains(t.id)).ToList();
            if (_temp.Count == 0)
            {
                _temp = listChosen.Where(t => t.Chapter == stageCnt + 1 && t.FloorMin <= floorCnt + 1 && floorCnt + 1 <= t.FloorMax).ToList();
            }
            // The front match wins, so Born's shuffle sets the order. This list can't be empty,
            // since listChosen holds at least one match.
            Troop_ troopConfig = _temp[0];
            // Remove drops only the first copy, leaving the copies from the other rounds.
            listChosen.Remove(troopConfig);
            // Elites get a trailing "+", so id 12 gives "12+".
            return troopConfig.id + (troopConfig.Type == "精锐" ? "+" : "");
        }

        public static void UpdateChosen(int stageCnt, int floorCnt, Troop_ troopConfig)
        {
            List<Troop_> listChosen = CombatIds.FirstOrDefault(l =>
                l.Any(t => t.Chapter == stageCnt + 1 && t.FloorMin <= floorCnt + 1 && floorCnt + 1 <= t.FloorMax));
            // Removes every copy of the troop from the matching queue; this does nothing when no
            // queue matches.
            listChosen?.RemoveAll(t => t.id == troopConfig.id);
        }
    }
}
