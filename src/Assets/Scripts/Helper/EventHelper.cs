/*
 * Pre-rolls the event sequence for a run, then hands out events stage by stage. Born must run
 * before GetEventId. It filters the Event_ table by weight and hero colour, then uses a seeded
 * System.Random to fill one list of event ids for each of five chapters, so the same seed over the
 * same data gives the same lists. GetEventId reads this shared static state: it returns queued
 * follow-up events first, and otherwise walks the current stage's list using CurIdx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeckBuildingGame
{
    public static class EventHelper
    {
        /// <summary>
        /// Queued follow-ups, each a string that GetEventId returns as-is paired with a number.
        /// Only pairs whose number is 0 are handed out; the rest stay in the list.
        /// </summary>
        public static List<Tuple<string, int>> FollowedEvents;
        /// <summary>
        /// Target number of events in each chapter list.
        /// </summary>
        private static readonly int cntPerChapter = 11;
        public static List<List<string>> EventIds;
        public static int CurIdx;
        public static int CurStage;
        public static System.Random EventSeed;
        public static void Born(int 事件随机数种子)
        {
            EventSeed = new System.Random(事件随机数种子);
            Debug.Log($"种子: {事件随机数种子}");
            FollowedEvents = new List<Tuple<string, int>>();
            EventIds = new List<List<string>>();
            // Keeps events with positive weight whose HeroColor is empty or equal to the run's
            // hero colour, and whose AntiHeroColor is empty or different from it. Drawn events are
            // later removed from temp, so no drawn event appears in two chapter lists.
            List<Event_> temp = DataManager.Instance.GetAll<Event_>().Where(e =>
                e.Weight > 0
                && (string.IsNullOrEmpty(e.HeroColor) || e.HeroColor == RunManager.Instance.HeroColor)
                && (string.IsNullOrEmpty(e.AntiHeroColor) || e.AntiHeroColor != RunManager.Instance.HeroColor)
            ).ToList();
            Debug.Log($"{temp.Count}");
            List<Event_> start = temp.Where(e => e.Chapter == 0).ToList();
            int 章一事件数量 = start.Count;
            for (int i = 0; i < 5; i++)
            {
                List<string> eventList = new List<string>();
                int totalCntPerChapter = temp.Where(e => e.Chapter == i + 1).ToList().Count;
                // Splits 11 slots between the chapter's own events and chapter-0 events, with
                // chapter-0 events counted at a third of their number. For example, 20 chapter
                // events and 30 chapter-0 events give 11 * 20 / (20 + 10) = 7 normal slots and 4
                // start slots, using integer division.
                int cntPerChapterNormal = cntPerChapter * totalCntPerChapter / (totalCntPerChapter + 章一事件数量 / 3);
                int cntPerChapterStart = cntPerChapter - cntPerChapterNormal;
                while (cntPerChapterNormal > 0 || cntPerChapterStart > 0)
                {
                    List<Event_> pool = new List<Event_>();
                    // Events with weight above 1 are drawn before anything else, whatever their
                    // chapter, until none are left. Only then does the pool follow the remaining
                    // slot counts. Which counter is decremented depends on the drawn event's
                    // chapter.
                    if (temp.Any(e => e.Weight > 1))
                    {
                        pool = temp.Where(e => e.Weight > 1).ToList();
                    }
                    else if (cntPerChapterNormal == 0)
                    {
                        pool = temp.Where(e => e.Chapter == 0).ToList();
                    }
                    else if (cntPerChapterStart == 0)
                    {
                        pool = temp.Where(e => e.Chapter == i + 1).ToList();
                    }
                    else
                    {
                        pool = temp.Where(e => e.Chapter == 0 || e.Chapter == i + 1).ToList();
                    }
                    // When there is nothing left to draw, the fallback id fills the slot. It uses
                    // up a normal slot unless none are left.
                    if (pool.Count == 0)
                    {
                        eventList.Add("戴斗笠的人1");
                        if (cntPerChapterNormal == 0)
                        {
                            cntPerChapterStart--;
                        }
                        else
                        {
                            cntPerChapterNormal--;
                        }
                    }
                    else
                    {
                        // The pick is uniform over the pool. Weight only decides which events
                        // qualify, not how likely each one is.
                        int idx = EventSeed.Next(0, pool.Count);
                        Event_ config = pool[idx];
                        eventList.Add(config.id);
                        temp.Remove(config);
                        if (config.Chapter == 0)
                        {
                            cntPerChapterStart--;
                        }
                        else
                        {
                            cntPerChapterNormal--;
                        }
                    }
                }
                EventIds.Add(eventList);
                foreach (var item in eventList)
                {
                    Debug.Log($"Chapter {i}'s event is: {item}");
                }
            }
            // Resets the read position to the first event of stage 1.
            CurIdx = 0;
            CurStage = 1;
        }

        /// <summary>
        /// stageCnt is 1-based and indexes EventIds. A floorCnt of 0 turns off the floor range
        /// check.
        /// </summary>
        public static string GetEventId(int stageCnt, int floorCnt = 0)
        {
            // Moving to a higher stage restarts from that stage's first event; an equal or lower
            // stage keeps the current index.
            if (stageCnt > CurStage)
            {
                CurStage = stageCnt;
                CurIdx = 0;
            }
            int idx = -1;
            // Queued follow-ups whose number is 0 take priority over the pre-rolled list and are
            // removed once returned.
            foreach (var item in FollowedEvents)
            {
                if (item.Item2 == 0)
                {
                    idx = FollowedEvents.IndexOf(item);
                    break;
                }
            }
            if (idx != -1)
            {
                string res = FollowedEvents[idx].Item1;
                FollowedEvents.RemoveAt(idx);
                return res;
            }
            // Once the stage's list is used up, the fallback id is returned on every call.
            if (CurIdx >= EventIds[stageCnt - 1].Count)
            {
                return "戴斗笠的人1";
            }

            Event_ config = DataManager.Instance.Get<Event_>(EventIds[stageCnt - 1][CurIdx++]);
            // Events whose FloorMin to FloorMax range excludes floorCnt are skipped and consumed.
            // For example, on floor 3 an event with FloorMin 5 is passed over. The loop stops at
            // the list's last event even if that one does not fit.
            while(CurIdx < EventIds[stageCnt - 1].Count && floorCnt > 0 && (config.FloorMin > floorCnt || config.FloorMax < floorCnt)){
                config = DataManager.Instance.Get<Event_>(EventIds[stageCnt - 1][CurIdx++]);
            }
            // Returns the event's InEvent field rather than its id. If the last candidate is also
            // out of range, the fallback id is returned.
            if(floorCnt == 0 || (floorCnt >= config.FloorMin && floorCnt <= config.FloorMax)){
                return config.InEvent;
            }
            else{
                return "戴斗笠的人1";
            }
        }
    }
}
