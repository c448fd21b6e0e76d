/*
 * Drives the main-menu history page, which has three views: totals for every hero with an
 * achievement grid, a paged list of past runs, and the detail of one run with its deck, pills,
 * relics and skills. Init must run before the totals view is shown, because it creates the history
 * if there is none and sizes the per-hero card and talent denominators. Update reads input only
 * while one of the view flags is set. It sends gamepad buttons or mouse clicks to paging, to
 * opening a run's detail, or to Hide, which steps back one view at a time. The view flags, the
 * page index, the highlight index and the spawned item lists are shared by these methods, and each
 * rebuild destroys the previous items first. LateUpdate pulls the scrolled totals panel back into
 * its allowed height range.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Steamworks;
using UnityEngine.InputSystem;
using Cysharp.Threading.Tasks;
using UnityEngine.EventSystems;

namespace DeckBuildingGame
{
    // 主菜单上的记录页
    public class HistoryPageManager : MonoBehaviour
    {
        /// <summary>
        /// Position of the gamepad highlight within itemsInfo, the current page. It wraps around at
        /// both ends and is reset to 0 whenever a page is rebuilt.
        /// </summary>
        private int historyIndex = 0;
        /// <summary>
        /// Time.time before which left-stick input is ignored, so a held stick moves the highlight
        /// once every 0.3 seconds.
        /// </summary>
        private float coolDown = 0;

        /// <summary>
        /// Singleton reference, assigned in Awake.
        /// </summary>
        public static HistoryPageManager Instance { get; private set; }
        /// <summary>
        /// Reads through GameManager on every access, so the empty history that Init may create is
        /// picked up without caching.
        /// </summary>
        private static PlayHistory History { get => GameManager.Instance.PlayHistory; }

        [SerializeField] GameObject rootGameState, rootAllStat, rootDeckList, rootInfoList, rootRelicList, rootPillList, rootMonsterList, rootAchievementList, rootCardRoot;
        [SerializeField] GameObject prefabRunInfoItem, prefabCardItem, prefabRelicItem, prefabPillItem,prefabAchievementItem;
        [SerializeField] GameObject rootRun, rootInfo, rootNoRecord;
        [SerializeField] GameObject btnReturn;
        [SerializeField] GameObject btnLeft, btnRight;
        [SerializeField] GameObject background;
        [SerializeField] TextMeshPro textRunHero, textRunAscension, textRunResult, textRunScore, textRunSeed, textRunDuration, textRunDate, textRunPageCnt;
        [SerializeField] TextMeshPro[] textAllTime, textAllRuns, textAllSlay, textAllSlayElite, textAllVictories, textAllSeenCards, textAllSeenTalents, textAllHighScore, textAllFastTimer;
        [SerializeField] TextMeshPro textAllTimeTotal, textAllRunsTotal, textAllSlayTotal, textAllSlayEliteTotal, textAllVictoriesTotal, textAllSeenCardsTotal, textAllSeenTalentsTotal, textAllSeenPills, textAllHighScoreTotal, textAllFastTimerTotal;
        [SerializeField] List<GameObject> itemsInfo, itemsCard, itemsRelic, pillItems, itemsAchievement;
        [SerializeField] Vector3 startingPos;
        /// <summary>
        /// Card grid cells sit 2.8 apart across and 0.4 down per row. Info rows and talent icons
        /// reuse spacingRowInfo and spacingColumnTalent.
        /// </summary>
        const float spacingRowCard = -.4f, spacingColumnCard = 2.8f;
        const float spacingRowInfo = -.6f, spacingColumnTalent = .8f;
        const float spacingAchievementCol = 2.2f, spacingAchievementRow = -2.2f;
        /// <summary>
        /// Panel units moved per unit of mouse wheel delta in the totals view.
        /// </summary>
        const float scrollSpeed = 1f;
        /// <summary>
        /// Multiplier for the spring-back in LateUpdate. The pull each frame is proportional to how
        /// far the panel has overshot.
        /// </summary>
        const float rewindSpeed = 20f;
        /// <summary>
        /// Highest y the totals panel may rest at before LateUpdate pulls it back down.
        /// </summary>
        const float scrollLimitAchievement = 12f;
        const int statCardColumnCount = 5;
        const int achievementListColCount = 6;

        /// <summary>
        /// Runs shown per page of the list. Also used to turn a row on a page back into an index
        /// into RunRecords.
        /// </summary>
        const int itemsPerPage = 10;

        /// <summary>
        /// Set while the paged run list is visible.
        /// </summary>
        [SerializeField] public bool isShowingRun;
        /// <summary>
        /// Set while the totals and achievements view is visible.
        /// </summary>
        [SerializeField] public bool isShowingAll;
        /// <summary>
        /// Set while a single run's detail is visible.
        /// </summary>
        [SerializeField] public bool isShowingInfo;
        /// <summary>
        /// Marks a detail view opened for the summary panel. When set, Hide restores that panel
        /// instead of returning to the run list.
        /// </summary>
        [SerializeField] public bool isForSummary;

        /// <summary>
        /// Init overwrites this with rootCardRoot's position. Hide and SetUpRunMetricAndShow
        /// restore it, so the pill-row shift never builds up across openings.
        /// </summary>
        Vector3 deckOriginPos = new Vector3(-7, -.6f, 0);
        /// <summary>
        /// Zero-based page of the run list.
        /// </summary>
        [SerializeField] int curRecIndex;

        /// <summary>
        /// Number of Hex_ entries per hero colour, indexed like GameManager.HeroIdByIdx. Filled in
        /// Init and used as the denominator in ShowAllMetric.
        /// </summary>
        [SerializeField] private int[] cntHex;
        /// <summary>
        /// Number of Card_ entries per hero colour, indexed the same way as cntHex.
        /// </summary>
        [SerializeField] private int[] cntCard;
        [SerializeField] private int cntHexTotal;
        [SerializeField] private int cntPills;
        [SerializeField] private int cntCardTotal;
        /// <summary>
        /// Keeps one instance and destroys any duplicate's GameObject. The totals panel starts
        /// hidden.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
            }
            else
            {
                Instance = this;
            }
            rootAllStat.SetActive(false);
        }

        /// <summary>
        /// Resets the view state, records where the deck root sits, and computes the totals behind
        /// the seen/total labels. Because cntCard and cntHex are sized to HeroNum here,
        /// ShowAllMetric must not run before this.
        /// </summary>
        public void Init()
        {
            isShowingRun = false;
            isShowingAll = false;
            curRecIndex = 0;
            deckOriginPos = rootCardRoot.transform.localPosition;
            Debug.Log(deckOriginPos + " DECKORIGINPOS 1");

            if (History == null)
                GameManager.Instance.PlayHistory = new PlayHistory();

            cntCard = new int[GameManager.Instance.HeroNum];
            cntHex = new int[GameManager.Instance.HeroNum];
            // Counts talents whose Type contains the pill marker. This count is the denominator
            // for seen pills.
            cntPills = DataManager.Instance.GetAll<Talent_>().Count(x => x.Type.Contains("丹药"));
            var allHex = DataManager.Instance.GetAll<Hex_>().ToList();
            cntHexTotal = allHex.Count;
            var heroColors = DataManager.Instance.GetAll<Hero_>().Select(x => x.Color).ToList();
            // Only cards whose colour belongs to some hero count toward the total. Cards of any
            // other colour are left out of every denominator.
            var allCards = DataManager.Instance.GetAll<Card_>().Where(x => heroColors.Contains(x.CardColor)).ToList();
            cntCardTotal = allCards.Count;
            // Splits the totals per hero by matching each entry's colour against the colour of
            // hero index i.
            for (int i = 0; i < GameManager.Instance.HeroNum; i++)
            {
                var heroColor = GameManager.HeroIdByIdx(i);
                cntCard[i] = allCards.Count(x => x.CardColor == heroColor);
                cntHex[i] = allHex.Count(x => x.Color == heroColor);
            }
        }
        /// <summary>
        /// Does nothing unless a view is open. Scrolling applies only to the totals view, while
        /// selection, paging and closing apply to the list and detail views.
        /// </summary>
        private async void Update()
        {
            if (!isShowingRun && !isShowingAll && !isShowingInfo)
                return;

            if (isShowingAll)
            {
                // A right-stick tilt past 0.3 scrolls 0.05 units per frame, scaled by the tilt.
                // The mouse wheel is inverted, so a wheel delta of +1 moves the panel down by 1
                // unit.
                var rightStickY = Gamepad.current == null ? 0 : Gamepad.current.rightStick.ReadValue().y;
                if (Mathf.Abs(rightStickY) > 0.3f)
                    rootAllStat.transform.position += new Vector3(0, rightStickY * 0.05f, 0);
                rootAllStat.transform.position += new Vector3(0, -Input.mouseScrollDelta.y * scrollSpeed, 0);
            }

            // The gamepad path is taken only in controller mode with the history entry selected on
            // the main menu. Otherwise clicks are resolved by a raycast from the cursor.
            if (GameManager.Instance.ControllerInputMode && MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.HistorySelected)
            {
                ControllerUpOrDownPressed();

                // Null when the page is empty, which stops indexing into an empty list and skips
                // the confirm press.
                var curSelectedRunRecord = itemsInfo.Count > 0 ? itemsInfo[historyIndex] : null;
                foreach (var item in itemsInfo)
                    item.transform.Find("Glow").gameObject.SetActive(item == curSelectedRunRecord);

                if (curSelectedRunRecord != null && Gamepad.current.buttonSouth.wasPressedThisFrame)
                {
                    var itemIndex = itemsInfo.IndexOf(curSelectedRunRecord);
                    // The list shows newest runs first. With 25 records, page 1 and row 3, this
                    // gives 25 - 1 - 3 - 10 = 11.
                    SetUpRunMetricAndShow(History.RunRecords.Count - 1 - itemIndex - curRecIndex * itemsPerPage);
                }

                // Paging applies only with more than one page. The last page index is (Count - 1)
                // / 10, so 25 records give pages 0 to 2.
                if (History.RunRecords.Count > itemsPerPage)
                {
                    if (Gamepad.current.leftShoulder.wasPressedThisFrame && curRecIndex > 0)
                    {
                        curRecIndex--;
                        SetUpRunInfoAndShow(curRecIndex);
                    }
                    else if (Gamepad.current.rightShoulder.wasPressedThisFrame
                        && curRecIndex < (History.RunRecords.Count - 1) / itemsPerPage)
                    {
                        curRecIndex++;
                        SetUpRunInfoAndShow(curRecIndex);
                    }
                }
            }
            else
            {
                // The raycast needs a main camera and a collider under the cursor. A click on
                // anything that is not a row, the return button or a page button does nothing.
                if (Camera.main != null && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                    out RaycastHit hit))
                {
                    if (Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        var go = hit.collider.gameObject;
                        // Checked before the return and page buttons, so a click on a run row
                        // always opens that run's detail.
                        if (itemsInfo.Contains(go))
                        {
                            var itemIndex = itemsInfo.IndexOf(go);
                            SetUpRunMetricAndShow(History.RunRecords.Count - 1 - itemIndex - curRecIndex * itemsPerPage);
                        }
                        else if (go == btnReturn)
                        {
                            Hide();
                        }
                        else if (History.RunRecords.Count > itemsPerPage)
                        {
                            if (go == btnLeft && curRecIndex > 0)
                            {
                                curRecIndex--;
                                SetUpRunInfoAndShow(curRecIndex);
                            }
                            else if (go == btnRight && curRecIndex < (History.RunRecords.Count - 1) / itemsPerPage)
                            {
                                curRecIndex++;
                                SetUpRunInfoAndShow(curRecIndex);
                            }
                        }
                    }
                }
            }

            // Escape, or the gamepad East button in the history or summary controller state,
            // closes the current layer through Hide.
            if (Input.GetKeyDown(KeyCode.Escape) || 
                (GameManager.Instance.ControllerInputMode && 
                (MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.HistorySelected ||
                GameManager.Instance.controllerState == GameManager.ControllerState.summaryState) && 
                Gamepad.current.buttonEast.wasPressedThisFrame))
            {
                Hide();
            }
        }

        /// <summary>
        /// Spring-back toward the range 0 to scrollLimitAchievement. For example, at y = -2 with
        /// deltaTime 0.02, the panel moves up by 0.02 * 20 * 2 = 0.8, to -1.2. This runs every
        /// frame, even while the panel is hidden.
        /// </summary>
        private void LateUpdate()
        {
            if (rootAllStat.transform.position.y < 0)
            {
                var delta = rootAllStat.transform.position;
                delta += new Vector3(0, Time.deltaTime * rewindSpeed * -delta.y, 0);
                rootAllStat.transform.position = delta;
            }
            else if (rootAllStat.transform.position.y > scrollLimitAchievement)
            {
                var delta = rootAllStat.transform.position;
                delta -= new Vector3(0, Time.deltaTime * rewindSpeed * (delta.y - scrollLimitAchievement), 0);
                rootAllStat.transform.position = delta;
            }
        }

        /// <summary>
        /// Steps back one layer. From the detail view it returns to the run list, or to the summary
        /// panel when isForSummary is set. From any other view it closes the whole page and hands
        /// selection back to the main menu.
        /// </summary>
        private void Hide()
        {
            Debug.Log(deckOriginPos + " DECKORIGINPOS 2");
            // Undoes any downward shift of the deck from a multi-row pill list before the detail
            // is closed.
            rootCardRoot.transform.localPosition = deckOriginPos;
            if (isShowingInfo)
            {
                isShowingInfo = false;
                rootInfo.SetActive(false);

                if (isForSummary)
                {
                    isForSummary = false;
                    // The summary panel is found by name, and its Root is moved 10 units along z.
                    // The dark overlay is restored, and the history background and return button
                    // are hidden.
                    var root = GameObject.Find("SummaryPanel").transform.Find("Root").transform;
                    var pos = root.transform.position;
                    pos.z = pos.z + 10;
                    root.transform.position = pos;

                    DarkManager.Instance.SetToBlack(true);
                    background.SetActive(false);
                    btnReturn.SetActive(false);
                    return;
                }

                isShowingRun = true;
                rootRun.SetActive(true);
                return;
            }

            rootAllStat.SetActive(false);
            rootRun.SetActive(false);
            btnReturn.SetActive(false);
            background.SetActive(false);
            isShowingRun = false;
            isShowingAll = false;
            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
        }

        /// <summary>
        /// Moves the highlight with the d-pad once per press, or with the left stick at a
        /// 0.3-second repeat. The two checks are separate, so both can move it in the same frame.
        /// Wrapping with 10 rows: up from 0 gives -1 + 10 = 9, and down from 9 gives 10 - 10 = 0.
        /// </summary>
        private void ControllerUpOrDownPressed()
        {
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                historyIndex--;
                historyIndex = historyIndex < 0 ? historyIndex + itemsInfo.Count : historyIndex;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                historyIndex++;
                historyIndex = historyIndex >= itemsInfo.Count ? historyIndex - itemsInfo.Count : historyIndex;
            }

            if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
            {
                historyIndex--;
                historyIndex = historyIndex < 0 ? historyIndex + itemsInfo.Count : historyIndex;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                historyIndex++;
                historyIndex = historyIndex >= itemsInfo.Count ? historyIndex - itemsInfo.Count : historyIndex;
                coolDown = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Fills each hero's row and the totals row, then rebuilds the achievement grid and shows
        /// the panel.
        /// </summary>
        public void ShowAllMetric()
        {
            // Clear prefabs in advance;
            foreach (var item in itemsAchievement)
                Destroy(item);

            isShowingAll = true;
            isShowingRun = false;

            btnReturn.SetActive(true);
            background.SetActive(true);

            // Both best-of labels keep the no-record text until some hero has a positive value.
            var maxScore = DataManager.GetTextForCurLangById("无记录");
            var maxScoreInt = 0;
            var minTimerStr = DataManager.GetTextForCurLangById("无记录");
            var minTimerInt = 0.0f;
            for (int i = 0; i < GameManager.Instance.HeroNum; i++)
            {
                var heroColor = GameManager.HeroIdByIdx(i);
                if (History.fastTime[i] > 0)
                {
                    // A minTimerInt of 0 means no time has been taken yet, so the first positive
                    // time is accepted. Hero times 0, 900 and 600 give 600.
                    if (History.fastTime[i] < minTimerInt || minTimerInt == 0.0f)
                    {
                        minTimerInt = History.fastTime[i];
                        minTimerStr = StringHelper.TimeInFormat(minTimerInt)
                            + "(" + DataManager.Instance.Get<Hero_>(heroColor).Name + ")";
                    }
                }

                if (History.highScore[i] > 0)
                {
                    // Strict greater-than, so when two heroes tie the earlier hero keeps the
                    // label.
                    if (History.highScore[i] > maxScoreInt)
                    {
                        maxScoreInt = History.highScore[i];
                        maxScore = maxScoreInt.ToString() + "(" + DataManager.Instance.Get<Hero_>(heroColor).Name + ")";
                    }
                }

                textAllTime[i].text = StringHelper.TimeInFormat(History.playTime[i]);
                textAllRuns[i].text = History.runs[i].ToString();
                textAllVictories[i].text = History.victories[i].ToString();
                textAllFastTimer[i].text = StringHelper.TimeInFormat(History.fastTime[i]);

                Debug.Log(History.fastTime[i] + ", " + StringHelper.TimeInFormat(History.fastTime[i]));
                textAllHighScore[i].text = History.highScore[i].ToString();
                textAllRuns[i].text = History.runs[i].ToString();
                textAllSlay[i].text = History.slayMonster[i].ToString();
                textAllSlayElite[i].text = History.slayElite[i].ToString();

                Debug.Log("first length is: " + textAllSeenCards.Length + " second length is: " + cntCard.Length);
                // A seen card counts for a hero when its looked-up colour matches. Ids with no
                // Card_ entry give null and count for no hero.
                textAllSeenCards[i].text = string.Format("{0}/{1}", History.seenCards.Count(x =>
                    DataManager.Instance.Get<Card_>(x)?.CardColor == heroColor), cntCard[i]);
                textAllSeenTalents[i].text = string.Format("{0}/{1}", History.seenHex.Count(x =>
                    DataManager.Instance.Get<Talent_>(x)?.Color == heroColor), cntHex[i]);
            }
            textAllTimeTotal.text = StringHelper.TimeInFormat(History.playTimeTotal);
            textAllRunsTotal.text = History.runTotal.ToString();
            textAllVictoriesTotal.text = History.victoriesTotal.ToString();
            textAllSlayTotal.text = History.slayMonsterTotal.ToString();
            textAllSlayEliteTotal.text = History.slayEliteTotal.ToString();
            textAllHighScoreTotal.text = maxScore;
            textAllFastTimerTotal.text = minTimerStr;

            // These totals use the raw lengths of the seen lists, not the sum of the per-hero
            // counts.
            textAllSeenPills.text = string.Format("{0}/{1}", History.seenPills.Count, cntPills);
            textAllSeenCardsTotal.text = string.Format("{0}/{1}", History.seenCards.Count, cntCardTotal);
            textAllSeenTalentsTotal.text = string.Format("{0}/{1}", History.seenHex.Count, cntHexTotal);

            var index = 0; // Display achievement according to index;

            foreach (var achievement in DataManager.Instance.GetAll<Achievement_>())
            {
                // An achievement shows as earned only when the 接入Steam flag is on and its Steam
                // stat is above zero.
                var achieved = GameManager.Instance.接入Steam 
                    && SteamUserStats.GetStatInt("Stat_" + achievement.id) > 0;

                var cur = Instantiate(prefabAchievementItem, rootAchievementList.transform);
                // Six columns. Index 7 lands in column 1, row 1, at (2.2, -2.2). The last argument
                // to Init is true for columns 4 and 5.
                var pos = new Vector3(index % achievementListColCount * spacingAchievementCol,
                            index / achievementListColCount * spacingAchievementRow, 0);
                cur.transform.localPosition = pos;
                cur.GetComponent<StatUIAchievementManager>().Init(achievement, achieved, (index % achievementListColCount > 3));
                itemsAchievement.Add(cur);
                index++;
            }

            rootAllStat.SetActive(true);
        }

        /// <summary>
        /// Opens the run list. With forSummary, the page is not rebuilt and curRecIndex is kept,
        /// and isForSummary decides where Hide returns from the detail view.
        /// </summary>
        public void ShowRunStat(bool forSummary = false)
        {
            btnReturn.SetActive(true);
            background.SetActive(true);

            rootRun.SetActive(true);

            isShowingRun = true;
            isShowingAll = false;
            isForSummary = forSummary;

            if (!forSummary)
            {
                curRecIndex = 0;
                SetUpRunInfoAndShow(0);
            }
        }

        /// <summary>
        /// Rebuilds one page, newest first. With 25 records, page 2 shows i = 4 down to 0, which is
        /// 5 rows, and the counter reads "3 / 3". With no records, integer division gives "1 / 1"
        /// and the loop adds nothing.
        /// </summary>
        private void SetUpRunInfoAndShow(int pageIdx)
        {
            foreach (var item in itemsInfo)
                Destroy(item);
            itemsInfo.Clear();

            textRunPageCnt.text = (pageIdx + 1).ToString() + " / " + ((History.RunRecords.Count - 1) / itemsPerPage + 1).ToString();
            for (int i = History.RunRecords.Count - pageIdx * itemsPerPage - 1; i >= Mathf.Max(0, History.RunRecords.Count - (pageIdx + 1) * itemsPerPage); i--)
            {
                // j is the row on the page, with 0 at the top, so rows step down by
                // spacingRowInfo.
                var j = History.RunRecords.Count - pageIdx * itemsPerPage - 1 - i;
                var item = Instantiate(prefabRunInfoItem, rootInfoList.transform);
                item.transform.localPosition = new Vector3(0, spacingRowInfo * j, 0);
                item.GetComponent<StatUIHistoryItem>().Init(History.RunRecords[i]);
                itemsInfo.Add(item);
            }
            historyIndex = 0;
        }

        /// <summary>
        /// The index is into RunRecords directly, not relative to the page. Switches from the list
        /// to the detail view and rebuilds the card, pill, relic and skill items.
        /// </summary>
        public void SetUpRunMetricAndShow(int index)
        {
            Debug.Log("Cur page idx is: " + index);
            foreach (var btn in itemsCard)
                Destroy(btn);
            foreach (var bgd in itemsRelic)
                Destroy(bgd);
            foreach (var bar in pillItems)
                Destroy(bar);

            var rec = GameManager.Instance.PlayHistory.RunRecords[index];
            rootInfo.SetActive(true);
            rootRun.SetActive(false);
            isShowingRun = false;
            isShowingInfo = true;

            textRunHero.text = DataManager.Instance.Get<Hero_>(rec.heroColor).Name;
            textRunAscension.text = string.Format(DataManager.GetTextForCurLangById("妖气值：{0}"), rec.ascension);
            textRunScore.text = string.Format(DataManager.GetTextForCurLangById("分数：{0}"), rec.score);
            // An empty or null seed leaves the label blank instead of showing the label with no
            // value.
            textRunSeed.text = string.IsNullOrEmpty(rec.seed) ? "" : string.Format(DataManager.GetTextForCurLangById("种子：{0}"), rec.seed);
            textRunDate.text = rec.Time.ToString(CultureInfo.CurrentCulture);
            textRunDuration.text = GetFormattedTimeFromFloat(rec.duration);

            Debug.Log(rec.result);
            // Any result other than the three named ones falls to the last branch. That branch,
            // like a battle defeat, names the troop from lastEncounterId.
            textRunResult.text = rec.result switch
            {
                RunResult.Abandon => DataManager.GetTextForCurLangById("放弃"),
                RunResult.DefeatInBattle => string.Format(DataManager.GetTextForCurLangById("被{0}击败"),
                    DataManager.Instance.Get<Troop_>(rec.lastEncounterId).Name),
                RunResult.DieInEvent => DataManager.GetTextForCurLangById("在事件中罹难"),
                _ => string.Format(DataManager.GetTextForCurLangById("击败了{0}"),
                    DataManager.Instance.Get<Troop_>(rec.lastEncounterId).Name),
            };

            // Collapses the deck into one entry per card id with its copy count.
            Dictionary<string, int> dict = new Dictionary<string, int>();
            foreach (var card in rec.deck)
            {
                if (dict.Keys.Contains(card))
                    dict[card]++;
                else
                    dict.Add(card, 1);
            }

            // Unique ids are ordered by rarity before layout.
            Dictionary<string, int> sortedDeck = dict.Keys.ToList().OrderBy(x => DataManager.Instance.Get<Card_>(x).Rarity)
                .ToDictionary(key => key, key => dict[key]);

            var itemIndex = 0;
            foreach (var (cardId, cnt) in sortedDeck)
            {
                var card = DataManager.Instance.Get<Card_>(cardId);
                // Five columns. Item 7 is in column 2, row 1, offset (5.6, -0.4) from startingPos.
                var pos = startingPos + new Vector3(itemIndex % statCardColumnCount * spacingColumnCard,
                        itemIndex / statCardColumnCount * spacingRowCard, 0);
                var cur = Instantiate(prefabCardItem, rootDeckList.transform);
                cur.transform.localPosition = pos;
                cur.GetComponent<StatUICardItem>().Init(card, cnt);
                // Sets the global HeroId to the run's hero before each preview refresh. The value
                // stays set after this view closes.
                GameManager.Instance.HeroId = rec.heroColor;
                cur.GetComponent<CellarDrunkController>().RefreshCard(card.id, cur.transform.position 
                    + new Vector3(1.1f, -1.7f, -2), 0);
                itemsCard.Add(cur);
                itemIndex++;
            }

            Debug.Log(deckOriginPos + " DECKORIGINPOS 3");
            // Restored before the pill offset below, so each opening shifts the deck from the same
            // base.
            rootCardRoot.transform.localPosition = deckOriginPos;

            if (rec.pill != null)
            {
                itemIndex = 0;
                foreach (var pillId in rec.pill)
                {
                    // Seventeen icons per line. Here row holds the position along the line and col
                    // holds the line number, so item 20 has row 3 and col 1.
                    var row = itemIndex % 17;
                    var col = itemIndex / 17;
                    var pos = new Vector3(row * spacingColumnTalent, col * spacingRowInfo, 0);
                    var cur = Instantiate(prefabPillItem, rootPillList.transform);
                    cur.transform.localPosition = pos;
                    var data = DataManager.Instance.Get<Talent_>(pillId);
                    cur.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("丹图标/商店版/" + data.Pic);
                    cur.GetComponent<ItemTextController>().RefreshText(pillId, default);
                    pillItems.Add(cur);
                    itemIndex++;
                }
                {
                    // Ceiling division. 18 pills make 2 lines, so the deck moves down by 0.6.
                    var pillRows = (rec.pill.Count + 17 - 1) / 17;
                    if (pillRows > 1)
                    {
                        var offset = (pillRows - 1) * Mathf.Abs(spacingRowInfo);
                        rootCardRoot.transform.localPosition += new Vector3(0, -offset, 0);
                    }
                }
            }

            if (rec.relic != null)
            {
                itemIndex = 0;
                foreach (var relicId in rec.relic)
                {
                    // Relics form a single row. The sprite folder depends on whether the talent
                    // has a SkillID.
                    var pos = new Vector3(itemIndex * spacingColumnTalent, 0, 0);
                    var cur = Instantiate(prefabRelicItem, rootRelicList.transform);
                    cur.transform.localPosition = pos;
                    var data = DataManager.Instance.Get<Talent_>(relicId);
                    cur.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite(
                        string.IsNullOrEmpty(data.SkillID) ? "TalentPics/" + data.Pic : "Skills/" + data.Pic);
                    cur.GetComponent<ItemTextController>().RefreshText(relicId, default);
                    itemsRelic.Add(cur);
                    itemIndex++;
                }
            }

            // Skills continue itemIndex, so they follow on the same row as the relics. Ids with no
            // Talent_ entry are skipped.
            if (rec.skills != null)
            {
                foreach (var skillId in rec.skills)
                {
                    var pet = DataManager.Instance.Get<Talent_>(skillId);
                    if (pet != null)
                    {
                        var pos = new Vector3(itemIndex * spacingColumnTalent, 0, 0);
                        var cur = Instantiate(prefabRelicItem, rootRelicList.transform);
                        cur.transform.localPosition = pos;
                        cur.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("SkillHistory/" + pet.Pic);
                        cur.GetComponent<ItemTextController>().RefreshText(skillId, default);
                        itemsRelic.Add(cur);
                        itemIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Thin wrapper over StringHelper.TimeInFormat, used for the run duration label.
        /// </summary>
        private static string GetFormattedTimeFromFloat(float time)
        {
            return StringHelper.TimeInFormat(time);
        }

    }
}
