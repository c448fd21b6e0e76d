/*
 * Builds a date-seeded daily challenge screen and pages through its leaderboard. OnEnable converts
 * the current time to the China Standard Time zone and seeds a System.Random from that date. It
 * uses that generator to pick a hero and three compatible effects through PickthreeEffects, lays
 * out their text, then loads page 0 of that date's leaderboard. 更新计分板 rebuilds the visible rows,
 * and the four check*Page methods fetch other pages and hand them to it, which keeps page current.
 * Update routes gamepad or mouse input to those methods, to closing the screen, and to 开始游戏, which
 * starts the run with the stored effect ids and the same generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using Steamworks;
using Steamworks.Data;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using Managers;

namespace DeckBuildingGame
{
    public class DailyChallengeController : MonoBehaviour
    {
        
        /// <summary>
        /// Vertical gap between leaderboard rows: row i is placed at y = -0.25 - 上下间距参数 * i, so
        /// with the default 0.553 the third row (i = 2) sits at -1.356.
        /// </summary>
        public float 上下间距参数 = 0.553f;
        /// <summary>
        /// The challenge date, set in OnEnable and formatted as MM/dd/yyyy to choose which day's
        /// leaderboard every page request reads.
        /// </summary>
        private DateTime date;
        private bool isLongPressing = false;
        public GameObject 排行榜项;

        public GameObject FirstPageBtn, PreviousPageBtn, NextPageBtn, LastPageBtn;

        public GameObject 左左箭头glow, 左箭头glow, 右右箭头glow, 右箭头glow, 开始菜单glow;

        /// <summary>
        /// Shared between OnEnable and 开始游戏, so 开始游戏 relies on OnEnable having run first; both draw
        /// from one sequence, so the values it yields depend on how many draws came before.
        /// </summary>
        public System.Random seed = null;
        public Sprite[] sprites;
        public TextMeshPro remainingTime;
        public async void OnEnable()
        {

            // 获取 UTC 时间

            DateTime utcNow = DateTime.UtcNow;

            // 获取时区信息对象
            TimeZoneInfo targetTimeZone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");

            // 转换为目标时区时间
            DateTime targetTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, targetTimeZone);

            date = targetTime.Date;

            // The same calendar date always gives the same seed and therefore the same hero and
            // effects from the same table; for example, day 1 of 2024 gives 1 + 2024 * 365 =
            // 738761.
            seed = new System.Random(targetTime.DayOfYear + targetTime.Year * 365);
            日期标题.text = targetTime.Date.ToShortDateString();

            //update header and body

            int i = seed.Next(3);

            // The order here must match sprites, because the same index i selects both the hero id
            // and its icon.
            List<string> characterId = new List<string>() { "侍卫", "道士", "巫女" };
            string v = characterId[i];

            GameManager.Instance.HeroId = v;
            TextMeshPro name = TextRoot.transform.Find("角色名字").GetComponent<TextMeshPro>();
            // The default arm cannot be reached while the list above holds only these three ids.
            name.text = v switch
            {
                "侍卫" => DataManager.GetTextForCurLangById("莫三"),
                "道士" => DataManager.GetTextForCurLangById("小川"),
                "巫女" => DataManager.GetTextForCurLangById("阿紫"),
                _ => throw new InvalidOperationException()
            };

            var pic = TextRoot.transform.Find("角色图标").GetComponent<SpriteRenderer>();
            pic.sprite = sprites[i];

            Challange_[] challenges = DataManager.Instance.GetAll<Challange_>();
            List<Challange_> picked = PickthreeEffects(seed, challenges);
            // Retries draw further from the same seeded sequence, so even a retried pick stays
            // identical for a given date.
            for (int j = 0; j < 5; j++)
            {
                if (picked.Count == 3)
                {
                    break;
                }
                picked = PickthreeEffects(seed, challenges);
            }
            if (picked.Count < 3)
            {
                // Fallback when PickthreeEffects keeps returning fewer than three: each pass
                // appends every unbanned challenge not already picked, so picked can grow past
                // three, and only the first three are read below.
                for (int j = 0; j < 3 - picked.Count; j++)
                {
                    foreach (var challange in challenges)
                    {
                        // 确保挑选的特效不重复
                        if (!picked.Any(i => i.id == challange.id))
                        {
                            // 确保挑选的特效不在禁用列表中
                            if (challange.banlist == null || !challange.banlist.Split('，').Contains("挑战"))
                                picked.Add(challange);
                        }
                    }
                }
            }

            var t0 = TextRoot.transform.Find("特效1名字").GetComponent<TextMeshPro>();
            var t1 = TextRoot.transform.Find("特效2名字").GetComponent<TextMeshPro>();
            var t2 = TextRoot.transform.Find("特效3名字").GetComponent<TextMeshPro>();
            t0.text = picked[0].Name;
            t1.text = picked[1].Name;
            t2.text = picked[2].Name;


            // Names are re-measured here because the layout below works only from the size of the
            // description blocks.
            var y0 = TextRoot.transform.Find("特效1名字").GetComponent<TextMeshPro>();
            var y1 = TextRoot.transform.Find("特效2名字").GetComponent<TextMeshPro>();
            var y2 = TextRoot.transform.Find("特效3名字").GetComponent<TextMeshPro>();

            y0.ForceMeshUpdate(false, false);
            y1.ForceMeshUpdate(false, false);
            y2.ForceMeshUpdate(false, false);

            var x0 = TextRoot.transform.Find("特效1描述").GetComponent<TextMeshPro>();
            var x1 = TextRoot.transform.Find("特效2描述").GetComponent<TextMeshPro>();
            var x2 = TextRoot.transform.Find("特效3描述").GetComponent<TextMeshPro>();

            x0.ForceMeshUpdate(false, false);
            x1.ForceMeshUpdate(false, false);


            // ORIGINAL SIZE
            Vector3 size0 = x0.textBounds.size;
            // Bounds of the first two descriptions are captured before their new text is set, so
            // the later difference gives how much each block grew or shrank.
            Vector3 size1 = x1.textBounds.size;

            x0.text = picked[0].Description;
            x1.text = picked[1].Description;
            x2.text = picked[2].Description;

            x0.ForceMeshUpdate(false, false);
            x1.ForceMeshUpdate(false, false);
            x2.ForceMeshUpdate(false, false);

            // Example: if description 1 grows by 0.4 and description 2 by 0.3, entries 2 are
            // lowered by 0.4 and entries 3 by 0.7; a shrinking block gives a negative difference
            // and raises them instead.
            Vector3 different0 = x0.textBounds.size - size0;
            Vector3 different1 = x1.textBounds.size - size1;

            TextRoot.transform.Find("特效2描述").transform.localPosition -= new Vector3(0, different0.y, 0);
            TextRoot.transform.Find("特效3描述").transform.localPosition -= new Vector3(0, different0.y + different1.y, 0);

            TextRoot.transform.Find("特效2名字").transform.localPosition -= new Vector3(0, different0.y, 0);
            TextRoot.transform.Find("特效3名字").transform.localPosition -= new Vector3(0, different0.y + different1.y, 0);

            TextRoot.transform.Find("特效2图标").transform.localPosition -= new Vector3(0, different0.y, 0);
            TextRoot.transform.Find("特效3图标").transform.localPosition -= new Vector3(0, different0.y + different1.y, 0);


            x1.ForceMeshUpdate(false, false);

            var icon0 = TextRoot.transform.Find("特效1图标").GetComponent<SpriteRenderer>();
            var icon1 = TextRoot.transform.Find("特效2图标").GetComponent<SpriteRenderer>();
            var icon2 = TextRoot.transform.Find("特效3图标").GetComponent<SpriteRenderer>();

            icon0.sprite = ResHelper.GetSkillSprite("Challenge/" + picked[0].Pic);
            icon1.sprite = ResHelper.GetSkillSprite("Challenge/" + picked[1].Pic);
            icon2.sprite = ResHelper.GetSkillSprite("Challenge/" + picked[2].Pic);

            // These three ids are what 开始游戏 later passes to the run and scans for the fog value.
            自定义特效 = new List<string>
            {
                picked[0].id,
                picked[1].id,
                picked[2].id,
            };

            //update leaderboard
            var scores = await LeaderBoardManager.GetLeaderBoardScore(date.ToString("MM/dd/yyyy"), 0);
            // Showing page 0 here resets page from its initial 1, so the next/previous buttons
            // count from the first page.
            更新计分板(scores, 0);

        }

        /// <summary>
        /// Zero-based index of the leaderboard page currently shown; only 更新计分板 writes it.
        /// </summary>
        private int page = 1;
        private List<string> 自定义特效 = new List<string>();
        /// <summary>
        /// Draws up to three challenges in order. Banned entries are dropped first. After each
        /// draw, the pick's comma-separated keywords join keywordSet and any remaining candidate
        /// sharing a keyword is removed. Once two are picked, candidates are also removed if adding
        /// their Score to the running total leaves the range -35 to 35. Returns fewer than three
        /// when candidates run out.
        /// </summary>
        public List<Challange_> PickthreeEffects(System.Random randomSeed, Challange_[] arr)
        {
            List<Challange_> list = new();
            HashSet<string> keywordSet = new();
            // Running sum of the picked Scores, used only by the range check for the third pick.
            int height = 0;
            foreach (Challange_ item in arr)
            {
                // 确保挑选的特效不在禁用列表中
                if (item.banlist == null || !item.banlist.Split('，').Contains("挑战"))
                    list.Add(item);
            }

            List<Challange_> picked = new();
            for (int i = 0; i < 3; i++)
            {
                if (list.Count == 0) break;
                int index = randomSeed.Next(list.Count);
                Debug.Log("抽了一个：" + list[index].id);
                picked.Add(list[index]);
                if (list[index].Keyword != null)
                {
                    foreach (var keyword in list[index].Keyword.Split('，'))
                    {
                        keywordSet.Add(keyword);
                    }
                }
                height += list[index].Score;
                list.RemoveAt(index);
                // Removals go to a copy because the list being iterated cannot be modified inside
                // its foreach.
                List<Challange_> mylist = new(list);
                foreach (var item in list)
                {
                    if (item.Keyword != null)
                    {
                        foreach (var keyword in item.Keyword.Split('，'))
                        {
                            // 去掉本次挑选过的特效一样的特效
                            if (keywordSet.Contains(keyword))
                            {
                                mylist.Remove(item);
                                break;
                            }
                        }
                    }
                }
                list = new(mylist);
                foreach (var challange in list)
                {
                    // Example: first two scores 20 and 10 give height 30, so a candidate scoring 6
                    // (total 36) is removed while one scoring 5 (total 35) stays.
                    if (picked.Count == 2 && (challange.Score + height > 35 || challange.Score + height < -35))
                    {
                        mylist.Remove(challange);
                    }
                }
                list = new(mylist);
            }

            return picked;
        }
        public void getLeaderBoardInfo()
        {

        }
        public string getHeroId()
        {
            return null;
        }

        public void updateRemainingTime()
        {
            var utcNow = System.DateTime.UtcNow;
            TimeZoneInfo targetTimeZone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
            DateTime targetNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, targetTimeZone);
            // Midnight of the next day in the same zone is the reset point; at 22:15:30 the label
            // reads 01:44:30.
            var resetTimePoint = targetNow.AddDays(1).Date;
            var remainingTime = resetTimePoint - targetNow;
            // Only the Hours, Minutes and Seconds components are shown, each zero-padded to two
            // digits.
            this.remainingTime.text = "" + DataManager.GetTextForCurLangById("剩余时间") + ": " + remainingTime.Hours.ToString().PadLeft(2, '0') + ":" + remainingTime.Minutes.ToString().PadLeft(2, '0') + ":" + remainingTime.Seconds.ToString().PadLeft(2, '0');
        }

        public void 开始游戏()
        {
            var all = DataManager.Instance.GetAll<Challange_>();
            // Fog level defaults to 5 unless a picked effect carries the 妖气浓郁 marker; with several
            // such effects the last one found wins, and unparsable LalalaData yields 0 because
            // TryParse writes 0 on failure.
            int foggy = 5;
            foreach (var challangeName in 自定义特效)
            {
                var result = all.FirstOrDefault(i => i.id == challangeName && i.Lalala == "妖气浓郁");
                if (result != null)
                {
                    int.TryParse(result.LalalaData, out foggy);
                }
            }

            // Each seed.Next() call consumes a further value from the date-seeded sequence set up
            // in OnEnable.
            GameManager.Instance.StartRun(false, 自定义特效, GameType.DailyChallenge, foggy, !string.IsNullOrEmpty(seed.Next().ToString()), seed.Next().ToString());
        }

        public void Update()
        {
            // Gamepad handling applies only while the daily panel holds selection; all glows are
            // cleared every frame, and at most one button acts per frame because of the else-if
            // chain.
            if (GameManager.Instance.ControllerInputMode && MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.DailySelected)
            {
                左左箭头glow.SetActive(false);
                左箭头glow.SetActive(false);
                右箭头glow.SetActive(false);
                右右箭头glow.SetActive(false);
                开始菜单glow.SetActive(false);

                if (Gamepad.current.buttonNorth.wasPressedThisFrame)
                {
                    开始菜单glow.SetActive(true);
                    开始游戏();
                }
                else if (Gamepad.current.buttonEast.wasPressedThisFrame)// 退出每日挑战
                {
                    MainMenuManager.Instance.关闭每日挑战();
                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                }

                else if (Gamepad.current.dpad.right.wasPressedThisFrame)
                {
                    右箭头glow.SetActive(true);
                    checkNextPage();                   
                }
                else if (Gamepad.current.dpad.left.wasPressedThisFrame)
                {
                    左箭头glow.SetActive(true);
                    checkPreviousPage();
                }
                else if (Gamepad.current.leftShoulder.wasPressedThisFrame)
                {
                    左左箭头glow.SetActive(true);
                    checkFirstPage();
                }
                else if (Gamepad.current.rightShoulder.wasPressedThisFrame)
                {
                    右右箭头glow.SetActive(true);
                    checkLastPage();
                }
            }
            else
            {

                // Mouse path: glows are cleared only when the ray hits some collider, hovering a
                // button lights its glow, and a left click on that same frame triggers its action.
                if (Camera.main != null)
                {
                    // 创建从摄像机到鼠标指针的射线
                    Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                    // 声明一个用于存储射线碰撞信息的变量
                    RaycastHit hit;
                    // 射线能够与某物体产生碰撞
                    if (Physics.Raycast(ray, out hit))
                    {
                        左左箭头glow.SetActive(false);
                        左箭头glow.SetActive(false);
                        右箭头glow.SetActive(false);
                        右右箭头glow.SetActive(false);
                        开始菜单glow.SetActive(false);
                        GameObject hitObject = hit.collider.gameObject;
                        if (hitObject == StartGameBtn)
                        {
                            开始菜单glow.SetActive(true);
                            if (Input.GetKeyDown(KeyCode.Mouse0))
                            {
                                开始游戏();
                            }
                        }
                        else if (hitObject == CloseBtn)
                        {
                            if (Input.GetKeyDown(KeyCode.Mouse0))
                            {
                                MainMenuManager.Instance.关闭每日挑战();
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                            }
                        }
                        else if (hitObject == NextPageBtn)
                        {
                            右箭头glow.SetActive(true);
                            if (Input.GetKeyDown(KeyCode.Mouse0))
                            {
                                checkNextPage();
                            }
                        }
                        else if (hitObject == FirstPageBtn)
                        {
                            左左箭头glow.SetActive(true);
                            if (Input.GetKeyDown(KeyCode.Mouse0))
                            {
                                checkFirstPage();
                            }
                        }
                        else if (hitObject == PreviousPageBtn)
                        {
                            左箭头glow.SetActive(true);
                            if (Input.GetKeyDown(KeyCode.Mouse0))
                            {
                                checkPreviousPage();
                            }
                        }
                        else if (hitObject == LastPageBtn)
                        {
                            右右箭头glow.SetActive(true);
                            if (Input.GetKeyDown(KeyCode.Mouse0))
                            {
                                checkLastPage();
                            }
                        }
                    }
                }

                // Escape closes the panel from the mouse path too, but unlike the close button it
                // leaves selectedState unchanged.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    MainMenuManager.Instance.关闭每日挑战();
                }
            }
        }

        /// <summary>
        /// Runs every physics step, so the countdown refreshes at the fixed timestep rather than
        /// once per rendered frame.
        /// </summary>
        public void FixedUpdate()
        {
            updateRemainingTime();
        }

        public GameObject StartGameBtn;
        public GameObject CloseBtn;

        public GameObject TextRoot;
        public TMPro.TextMeshPro 日期标题;
        public List<GameObject> 榜项列表 = new List<GameObject>();
        //更新计分板

        public void 更新计分板(LeaderboardEntry[] scores, int pageCount)
        {
            if (scores == null) return;
            // clear first
            if (scores.Length > 0)
            {
                for (int i = 0; i < 榜项列表.Count; i++)
                {
                    Destroy(榜项列表[i]);
                }
                榜项列表.Clear();
            }
            // update
            int count = Mathf.Min(scores.Length, LeaderBoardManager.每页显示数量);

            for (int i = 0; i < count; ++i)
            {
                // worldPositionStays is true, and the anchored position set below then places the
                // row relative to TextRoot.
                GameObject item = Instantiate(排行榜项, TextRoot.transform, true);
                item.name = "榜项" + i;
                // Each Score holds two values: the last four digits give 时间 as 9999 minus them,
                // and the rest is 得分. For 1230500, 时间 = 9999 - 500 = 9499 seconds, shown as
                // 02:38:19, and 得分 = 123.
                int 时间 = 9999 - scores[i].Score % 10000;
                int 得分 = scores[i].Score / 10000;
                TimeSpan time = TimeSpan.FromSeconds(时间);
                var time_text = item.transform.Find("时间").GetComponent<TextMeshPro>();
                time_text.text = time.ToString(@"hh\:mm\:ss");

                item.transform.Find("得分").GetComponent<TextMeshPro>().text = "" + 得分;
                // Rank continues across pages: with 10 rows per page, the first row of page 2
                // shows 21.
                item.transform.Find("排名").GetComponent<TextMeshPro>().text = "" + (pageCount * LeaderBoardManager.每页显示数量 + i + 1);

                item.transform.Find("id").GetComponent<TextMeshPro>().text = scores[i].User.Name;

                item.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(15.0f, -0.25f - 上下间距参数 * i, 0);
                榜项列表.Add(item);
            }
            page = pageCount;
        }

        //下一页
        public async void checkNextPage()
        {
            // No upper bound is checked here; past the last page the query result decides what
            // 更新计分板 does, and an empty one still advances page.
            int pageCount = page + 1;
            var query = await LeaderBoardManager.GetLeaderBoardScore(date.ToString("MM/dd/yyyy"), pageCount);
            更新计分板(query, pageCount);
            
        }

        //上一页
        public async void checkPreviousPage()
        {
            // Blocks moving before page 0; only this method guards the lower bound.
            if (page <= 0)
            {
                return;
            }
            int pageCount = page - 1;
            var query = await LeaderBoardManager.GetLeaderBoardScore(date.ToString("MM/dd/yyyy"), page - 1);
            更新计分板(query, pageCount);
        }

        //末尾页
        public async void checkLastPage()
        {
            // GetLastPage supplies both the entries and the page index, so rank numbers on the
            // last page line up with the other pages.
            var (lastEntries, pageNum) = await LeaderBoardManager.GetLastPage(date.ToString("MM/dd/yyyy"));
            更新计分板(lastEntries, pageNum);
        }

        //回到第一页
        public async void checkFirstPage()
        {
            var query = await LeaderBoardManager.GetLeaderBoardScore(date.ToString("MM/dd/yyyy"), 0);
            更新计分板(query, 0);
        }
    }
}
