/*
 * Builds and runs the floor-by-floor route map for a run. Awake lays out the floor markers and
 * icons once. Init rolls a grid of location ids from a seed, sets CurrentFloor to -1 and calls
 * Reload to place the boss, elite and shop icons. Each NextFloor call advances CurrentFloor, turns
 * the placeholder ids into concrete combats or events, and passes them to RefreshRoads, which
 * dresses the reused road objects. Update then turns a mouse or gamepad press on one of those
 * roads into a level load. Chapters 1 to 3 share a 14-floor grid of up to three roads per floor,
 * while StageCnt 4 uses six fixed floors of one road each.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Sirenix.Utilities;
using Spine.Unity;
using TMPro;
using Steamworks;
using Steamworks.Data;
using Debug = UnityEngine.Debug;
using System;
using System.Threading.Tasks;
using UnityEngine.InputSystem;
using DG.Tweening;

namespace DeckBuildingGame
{
    public class RoadMap : MonoBehaviour
    {
        /// <summary>
        /// Road objects of the current RoadPattern child, refilled by RefreshRoads in child order.
        /// Update hit-tests presses against these and indexes LevelId[CurrentFloor, i] with the
        /// same i.
        /// </summary>
        public List<GameObject> Roads;
        /// <summary>
        /// Markers for chapters 1 to 3: DefaultPos at entry 0 plus floorNum clones, 16 in all,
        /// placed by Awake.
        /// </summary>
        public List<GameObject> LevelPos;
        /// <summary>
        /// DefaultFourthPos plus floorForthNum clones, 8 in all; the clones start hidden.
        /// </summary>
        public List<GameObject> FourthLevelPos;           //第四章位置
        /// <summary>
        /// When not empty, Init draws each road of a regular floor from these troop ids by their
        /// Weight instead of by place type. Each drawn id is removed, and 精锐 troops get a trailing
        /// plus.
        /// </summary>
        public List<string> WeightList;
        public GameObject DefaultPos;
        public GameObject DefaultFourthPos;                //第四章位置

        public GameObject Cursor;
        public GameObject Cursor2;
        public GameObject Cursor3;
        public GameObject Cursor4;

        public GameObject DefaultShopPos;
        public GameObject BossIcon;
        public GameObject FourthBossIcon;                  //第四章头目
        public GameObject Elite1Icon;
        public GameObject Elite2Icon;
        public GameObject FourthElite1Icon;                //第四章两个精英
        public GameObject FourthElite2Icon;
        public GameObject LocationIcon;
        /// <summary>
        /// Pool of shop markers; Reload pairs icon n with the n-th entry of ShopFloorIdxList and
        /// parks any spare icon at DefaultShopPos.
        /// </summary>
        public GameObject[] ShopIcons;
        public GameObject FourthShopIcon;                      //第四章商店
        /// <summary>
        /// 0-based floor indices that hold a Shop, appended by Reload in ascending scan order and
        /// removed by CursorAnim once the cursor reaches that floor.
        /// </summary>
        public List<int> ShopFloorIdxList;

        /// <summary>
        /// Number of place types the weighted draw picks from; indices 0 to 6 follow the order of
        /// NameViaIndex and of the branches in Init.
        /// </summary>
        public readonly int PlaceCnt = 7;

        public TextMeshPro LevelCnt;

        /// <summary>
        /// Spacing between neighbouring floor markers; with 15 steps the clone offsets run from
        /// -3.75 to +3.75.
        /// </summary>
        private readonly float posWidth = 0.5f;            //战斗区位置
        /// <summary>
        /// Seven steps of this width add up to 4.5, so the fourth-chapter offsets run from -2.25 to
        /// +2.25.
        /// </summary>
        private readonly float forthPosWidth = 0.64285713f;            //第四章战斗位置
        /// <summary>
        /// Width of the LevelId grid: at most three roads per floor.
        /// </summary>
        private readonly int floorCntMax = 3;              //战斗区横向路径数
        /// <summary>
        /// Regular chapters generate floorNum - 1 = 14 floors (indices 0 to 13); the boss sits at
        /// index 14 and never enters LevelId.
        /// </summary>
        private readonly int floorNum = 15;
        /// <summary>
        /// Fourth chapter: six generated floors (indices 0 to 5) and the boss at index 6.
        /// </summary>
        private readonly int floorForthNum = 7;                   //第四章战斗区楼层数

        /// <summary>
        /// 1-based floors of the two single-road floors drawn from the chapter's BOSS-type troops.
        /// As indices they are 4 and 9, and Reload shows them through Elite1Icon and Elite2Icon.
        /// </summary>
        private readonly int boss1Floor = 5;
        private readonly int boss2Floor = 10;

        /// <summary>
        /// When not empty, NextFloor writes this id over the first road it keeps on the next floor
        /// and then clears it, so it replaces only one road.
        /// </summary>
        public string 选关id = "";

        /// <summary>
        /// Weighted place-type picker sized to PlaceCnt. Init reseeds its frequencies for each
        /// chapter and edits ModifiedWeight floor by floor.
        /// </summary>
        public PseudoRandomHelper LevelRandomEngine;

        public GameObject LevelLine;
        public Sprite NormalLine;
        public Sprite FourthLine;

        /// <summary>
        /// Grid of [floor index, road index] location ids. It holds troop ids (elites carry a
        /// trailing plus), event ids, the place ids Shop, Temple, Fall, Cave, Cellar and Buddhist,
        /// or the placeholders 战斗 and 事件战斗 that NextFloor resolves when the floor is reached.
        /// </summary>
        public string[,] LevelId;

        /// <summary>
        /// Number of used columns in each LevelId row.
        /// </summary>
        public int[] RoadCnt;

        public string BossId;

        /// <summary>
        /// Index of the floor being chosen; Init sets it to -1 so that the first NextFloor lands on
        /// 0.
        /// </summary>
        public int CurrentFloor;

        /// <summary>
        /// Gate for choosing a road. NextFloor opens it, and Update closes it as soon as a choice
        /// is made, so one press loads at most one level.
        /// </summary>
        public bool CanClick;
        /// <summary>
        /// Together with controller input mode and endState, sends Update into the gamepad branch.
        /// </summary>
        public bool RoadPicking;
        /// <summary>
        /// While true, the next floor past floor 0 that ends up with two roads loses combat and
        /// event from its draw, and the flag is then cleared.
        /// </summary>
        public bool NoCombat;

        /// <summary>
        /// Seconds before a press counts; Update lowers it by the frame time while it is not
        /// negative.
        /// </summary>
        public float ClickDelay;

        // Controller adapt
        public int roadIndex;
        /// <summary>
        /// Time.time before which the held stick can move the selection again.
        /// </summary>
        private float coolDown;
        /// <summary>
        /// Screen position of the selected road, refreshed each frame in gamepad mode.
        /// </summary>
        public Vector3 roadPosition { get; private set; }

        /// <summary>
        /// Key budget: 4 in chapter 3, 3 in chapters 1 and 2, 0 in chapter 4. assignedKeys counts
        /// how many have been given out.
        /// </summary>
        public int totalKeys;
        public int assignedKeys;
        /// <summary>
        /// Keys are 0-based floor indices. An elite id stored as the value marks the road whose Key
        /// icon RefreshRoads shows.
        /// </summary>
        public Dictionary<int, string> floorKeyAssignment; // floor, location

        public static RoadMap Instance { get; private set; }

        private void Awake()
        {
            // A second instance destroys its own object and stops, so Instance keeps pointing at
            // the first.
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
                return;
            }
            Instance = this;
            // Sized for the regular chapters; Init reallocates both arrays for the chapter
            // actually played.
            LevelId = new string[floorNum - 1, floorCntMax];
            RoadCnt = new int[floorNum - 1];
            LevelRandomEngine = new PseudoRandomHelper(PlaceCnt);
            CanClick = false;
            ClickDelay = 0f;

            Roads = new List<GameObject>();
            // The template objects are entry 0 of each list, so the loops below shift the
            // templates as well as placing the clones.
            LevelPos = new List<GameObject>() { DefaultPos };
            FourthLevelPos = new List<GameObject>() { DefaultFourthPos };
            WeightList = new List<string>();
            ShopFloorIdxList = new List<int>();

            // Runs for i = 0 to 15, giving 16 markers. Example: clone 3 starts at x 0 and gets 0.5
            // * (3 - 7.5) = -2.25, while DefaultPos itself is moved by -3.75 from wherever it
            // stood.
            for (int i = 0; i <= floorNum; i++)
            {
                if (i > 0)
                {
                    GameObject posTemp = Instantiate(DefaultPos, DefaultPos.transform.parent);
                    // Clones start at x 0 with the template's y and z, so the offset added below
                    // becomes their final local x.
                    posTemp.transform.localPosition = new Vector3(0f, DefaultPos.transform.localPosition.y, DefaultPos.transform.localPosition.z);
                    LevelPos.Add(posTemp);
                }
                LevelPos[i].transform.localPosition += new Vector3(posWidth * (i - floorNum / 2f), 0f, 0f);
            }
            for (int i = 0; i <= floorForthNum; i++)                 // 第四章位置
            {
                if (i > 0)
                {
                    GameObject posTemp = Instantiate(DefaultFourthPos, DefaultFourthPos.transform.parent);
                    posTemp.transform.localPosition = new Vector3(0f, DefaultFourthPos.transform.localPosition.y, DefaultFourthPos.transform.localPosition.z);
                    // Fourth-chapter clones start hidden; NextStage shows the whole set when
                    // StageCnt reaches 4.
                    posTemp.SetActive(false);
                    FourthLevelPos.Add(posTemp);
                }
                // Runs for i = 0 to 7; 0.642857 * (i - 3.5) gives -2.25 for i = 0 and +2.25 for i
                // = 7.
                FourthLevelPos[i].transform.localPosition += new Vector3(forthPosWidth * (i - floorForthNum / 2f), 0f, 0f);
            }
            // The cursor starts half a step left of marker 0, before floor 0. Every icon below is
            // shifted by marker f + 1 minus half a step, which is where floor index f is drawn,
            // added on top of the icon's own position.
            Cursor.transform.localPosition += new Vector3(DefaultPos.transform.localPosition.x - (posWidth / 2f), 0f, 0f);
            // Boss at floor index 14 uses marker 15. Elite1 at index 4 uses marker 5, Elite2 at
            // index 9 uses marker 10, and the fourth-chapter boss and elites at indices 6, 0 and 2
            // use markers 7, 1 and 3.
            BossIcon.transform.localPosition += new Vector3(LevelPos[floorNum].transform.localPosition.x - (posWidth / 2f), 0f, 0f);
            FourthBossIcon.transform.localPosition += new Vector3(FourthLevelPos[floorForthNum].transform.localPosition.x - (forthPosWidth / 2f), 0f, 0f);
            Elite1Icon.transform.localPosition += new Vector3(LevelPos[5].transform.localPosition.x - (posWidth / 2f), 0f, 0f);
            Elite2Icon.transform.localPosition += new Vector3(LevelPos[10].transform.localPosition.x - (posWidth / 2f), 0f, 0f);
            FourthElite1Icon.transform.localPosition += new Vector3(FourthLevelPos[1].transform.localPosition.x - (forthPosWidth / 2f), 0f, 0f);  
            FourthElite2Icon.transform.localPosition += new Vector3(FourthLevelPos[3].transform.localPosition.x - (forthPosWidth / 2f), 0f, 0f);

            // Counter starts as 0/15.
            LevelCnt.text = "0/" + floorNum;
            NoCombat = false;
        }

        /// <summary>
        /// Indices 0 to 3 map to Cursor through Cursor4; any other index does nothing.
        /// </summary>
        public void HideCursor(int index)
        {
            GameObject obj = null;
            switch (index)
            {
                case 0: obj = Cursor; break;
                case 1: obj = Cursor2; break;
                case 2: obj = Cursor3; break;
                case 3: obj = Cursor4; break;
            }
            if (obj != null)
            {
                obj.SetActive(false);
            }
        }

        public void InitCursors()
        {
            Cursor2.SetActive(false);
            Cursor3.SetActive(false);
            Cursor4.SetActive(false);
            // Shows one extra cursor per player beyond the first, each 0.05 further right than the
            // one before so they don't overlap. With three players, Cursor2 sits at +0.05 and
            // Cursor3 at +0.1 from Cursor.
            for (int i = 1; i < GameManager.Instance.players.Count; i++)
            {
                if (i == 1)
                {
                    Cursor2.SetActive(true);
                    Cursor2.transform.localPosition = Cursor.transform.localPosition + new Vector3(0.05f, 0f, 0f);
                }
                if (i == 2)
                {
                    Cursor3.SetActive(true);
                    Cursor3.transform.localPosition = Cursor.transform.localPosition + new Vector3(0.1f, 0f, 0f);
                }
                if (i == 3)
                {
                    Cursor4.SetActive(true);
                    Cursor4.transform.localPosition = Cursor.transform.localPosition + new Vector3(0.15f, 0f, 0f);
                }
            }
        }

        /*
         * 设置头部头目图标
         */
        public void Reload()
        {
            // Chapters 1 to 3 read the elites from the single road of floors 4 and 9, and chapter
            // 4 reads them from floors 0 and 2, so LevelId must already be filled by Init.
            if (RunManager.Instance.StageCnt < 4)                  //战斗区头目部分
            {
                Troop_ troopTemp = DataManager.Instance.Get<Troop_>(BossId);
                BossIcon.GetComponent<SpriteRenderer>().sprite = ResHelper.GetAsset<Sprite>("MapIcon/" + troopTemp.MapIcon);
                BossIcon.GetComponent<UITextController>().RefreshIntro(troopTemp, false);
                troopTemp = DataManager.Instance.Get<Troop_>(LevelId[boss1Floor - 1, 0]);
                Elite1Icon.GetComponent<SpriteRenderer>().sprite = ResHelper.GetAsset<Sprite>("MapIcon/" + troopTemp.MapIcon);
                Elite1Icon.GetComponent<UITextController>().RefreshIntro(troopTemp, false);
                troopTemp = DataManager.Instance.Get<Troop_>(LevelId[boss2Floor - 1, 0]);
                Elite2Icon.GetComponent<SpriteRenderer>().sprite = ResHelper.GetAsset<Sprite>("MapIcon/" + troopTemp.MapIcon);
                Elite2Icon.GetComponent<UITextController>().RefreshIntro(troopTemp, false);
                // Place label text is 地名 plus ChapterName, and its sprite is loaded from UI by the
                // chapter name plus 地名图标.
                LocationIcon.GetComponent<UITextController>().RefreshText("地名" + RunManager.Instance.ChapterName);
                LocationIcon.GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/" + RunManager.Instance.ChapterName + "地名图标");
            }                                                       //设置头目图片和地名图片
            else
            {
                Troop_ troopTemp = DataManager.Instance.Get<Troop_>(BossId);
                FourthBossIcon.GetComponent<SpriteRenderer>().sprite = ResHelper.GetAsset<Sprite>("MapIcon/" + troopTemp.MapIcon);
                FourthBossIcon.GetComponent<UITextController>().RefreshIntro(troopTemp, false);
                troopTemp = DataManager.Instance.Get<Troop_>(LevelId[0, 0]);             //第四章精英
                FourthElite1Icon.GetComponent<SpriteRenderer>().sprite = ResHelper.GetAsset<Sprite>("MapIcon/" + troopTemp.MapIcon);
                FourthElite1Icon.GetComponent<UITextController>().RefreshIntro(troopTemp, false);
                troopTemp = DataManager.Instance.Get<Troop_>(LevelId[2, 0]);
                FourthElite2Icon.GetComponent<SpriteRenderer>().sprite = ResHelper.GetAsset<Sprite>("MapIcon/" + troopTemp.MapIcon);
                FourthElite2Icon.GetComponent<UITextController>().RefreshIntro(troopTemp, false);
                LocationIcon.GetComponent<UITextController>().RefreshText("地名" + RunManager.Instance.ChapterName);
                LocationIcon.GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/" + RunManager.Instance.ChapterName + "地名图标");            //第四章头目地名
            }
            // Every shop marker is hidden first; the branch below shows only those still ahead of
            // CurrentFloor.
            foreach (GameObject shopIcon in ShopIcons)               //战斗区商店
            {
                shopIcon.gameObject.SetActive(false);
            }
            FourthShopIcon.gameObject.SetActive(false);


            if (RunManager.Instance.StageCnt < 4)
            {
                // Scans floors 0 to 13 in order and records a floor once even if two of its roads
                // are shops. Entries are appended to whatever the list already holds.
                for (int i = 0; i < floorNum - 1; i++)
                {
                    for (int j = 0; j < RoadCnt[i]; j++)
                    {
                        if (LevelId[i, j] == "Shop")
                        {
                            ShopFloorIdxList.Add(i);
                            break;
                        }
                    }
                }
                // Icon n goes with the n-th shop floor. Example: shops on floors 3 and 8 put icon
                // 0 at marker 4 and icon 1 at marker 9, and with CurrentFloor 5 only icon 1 is
                // shown.
                for (int i = 0; i < ShopIcons.Length; ++i)
                {
                    if (i >= ShopFloorIdxList.Count)
                    {
                        ShopIcons[i].gameObject.SetActive(false);
                        ShopIcons[i].transform.localPosition = DefaultShopPos.transform.localPosition;
                        continue;
                    }
                    GameObject shopIcon = ShopIcons[i];
                    shopIcon.gameObject.SetActive(CurrentFloor < ShopFloorIdxList[i]);
                    Debug.Log($"第{i}个商店：{ShopFloorIdxList[i]}");
                    shopIcon.GetComponent<UITextController>().RefreshText("游商");
                    // The offset is added to where the icon stands now; spare icons here and
                    // passed icons in CursorAnim are put back at DefaultShopPos.
                    shopIcon.transform.localPosition += new Vector3(LevelPos[ShopFloorIdxList[i] + 1].transform.localPosition.x - (posWidth / 2f), 0f, 0f);
                }
            }
            else            //第四章商店
            {
                // The fourth-chapter shop is fixed at floor index 4 (marker 5) and stays visible
                // up to and including that floor.
                FourthShopIcon.gameObject.SetActive(CurrentFloor <= 4); //倒数第二层不显示！
                FourthShopIcon.GetComponent<UITextController>().RefreshText("游商");
                FourthShopIcon.transform.localPosition += new Vector3(FourthLevelPos[5].transform.localPosition.x - (forthPosWidth / 2f), 0f, 0f);
            }
        }

        public void Init(int seed, bool 一意孤行=false)
        {
            // Chapters 1 to 3: 14 generated floors of one to three roads each.
            if (RunManager.Instance.StageCnt < 4)
            {
                totalKeys = RunManager.Instance.StageCnt == 3 ? 4 : 3;
                assignedKeys = 0;
                // Key floors are 0-based: chapter 3 starts with 0, 3, 7 and 10, other chapters
                // with 1, 5 and 10. NextFloor may push an entry later when its floor has no elite.
                floorKeyAssignment = totalKeys == 4 ? new() { { 0, "" }, { 3, "" }, { 7, "" }, { 10, "" } } : new Dictionary<int, string>() { { 1, "" }, { 5, "" }, { 10, "" } };
                LevelId = new string[floorNum - 1, floorCntMax];
                RoadCnt = new int[floorNum - 1];
                // This pool feeds the two single-road floors and shrinks as they are drawn, so
                // floors 4 and 9 get different troops when the chapter has at least two.
                var bossChooseList = DataManager.Instance.GetAll<Troop_>().Where(l => l.Chapter == RunManager.Instance.StageCnt && l.Type == "BOSS").Select(l => l.id).ToList(); //头目的随机，从原2中开始
                var bigBossChooseList = DataManager.Instance.GetAll<Troop_>().Where(l => l.Chapter == RunManager.Instance.StageCnt && l.Type == "大BOSS").Select(l => l.id).ToList(); //最终首领的随机
                // Every draw below comes from this one seeded stream, so the same seed, config and
                // call order rebuild the same map. Adding or removing any draw, even one whose
                // result is unused, shifts every later result.
                System.Random roomMapRandomEngine = new System.Random(seed); // 会基于seed确定所有随机事件
                LevelRandomEngine.InitFrequency(roomMapRandomEngine);
                // Next(0, n) returns 0 to n - 1, so the 大BOSS pool for the chapter must not be
                // empty.
                BossId = bigBossChooseList[roomMapRandomEngine.Next(0, bigBossChooseList.Count)];
                Debug.Log($"index = {bigBossChooseList.IndexOf(BossId)}, name = {BossId}");               //设置最终首领

                for (int i = 0; i < floorNum - 1; i++)
                {
                    // Consumes one draw per floor whether or not it logs.
                    if (!NoCombat && roomMapRandomEngine.NextDouble() < 0.1667f)
                    {
                        Debug.Log("NoCombat begins at floor " + i);
                    }
                    // When the run starts with an event, floor 0 offers three event ids (one with
                    // 一意孤行) and skips the weighted draw.
                    if (i == 0 && GameManager.Instance.FirstCombat == GameManager.CombatType.事件)
                    {
                        RoadCnt[i] = 3;
                        if (一意孤行)
                        {
                            RoadCnt[i] = 1;
                        }
                        for (int j = 0; j < RoadCnt[i]; j++)
                        {

                            LevelId[i, j] = EventHelper.GetEventId(RunManager.Instance.StageCnt, 0);
                        }
                    }
                    else if (i == boss1Floor - 1 || i == boss2Floor - 1)
                    {
                        RoadCnt[i] = 1;
                        string temp = bossChooseList[roomMapRandomEngine.Next(0, bossChooseList.Count)];
                        Debug.Log($"index = {bossChooseList.IndexOf(temp)}, name = {temp}");
                        bossChooseList.Remove(temp);
                        LevelId[i, 0] = temp;
                        DataManager.Instance.Get<Troop_>(temp);
                    }
                    else
                    {
                        // Three roads when the draw falls below the configured 路径为3的权重, else two;
                        // a weight of 0.4 gives three roads about 40% of the time.
                        if (roomMapRandomEngine.NextDouble() < Utils.ParseFloat(GameManager.GetSystemData("路径为3的权重")))
                        {
                            RoadCnt[i] = 3;
                        }
                        else
                        {
                            RoadCnt[i] = 2;
                        }
                        // Counts the place types allowed on this 1-based floor; with fewer than
                        // three allowed, the floor is capped at two roads. 一意孤行 then overrides
                        // both cases with one road.
                        int canAppearCnt = 0;
                        for (int j = 0; j < PlaceCnt; j++)
                        {
                            canAppearCnt += CanAppearViaName(NameViaIndex(j), i + 1) ? 1 : 0;
                        }
                        if (canAppearCnt < 3)
                        {
                            RoadCnt[i] = 2;
                        }
                        if (一意孤行)
                        {
                            RoadCnt[i] = 1;
                        }
                        // Snapshot of the weights, restored after this floor so the per-floor
                        // zeroing below doesn't carry into later floors.
                        List<float> weight = new List<float>();
                        foreach (float value in LevelRandomEngine.ModifiedWeight)
                        {
                            weight.Add(value);
                        }
                        // Types not allowed on this floor get weight 0 and cannot be drawn.
                        for (int j = 0; j < PlaceCnt; j++)
                        {
                            if (!CanAppearViaName(NameViaIndex(j), i + 1))
                            {
                                LevelRandomEngine.ModifiedWeight[j] = 0f;
                            }
                        }
                        // Zeroes indices 0 and 1 (战斗 and 事件) for this floor only and then clears
                        // NoCombat.
                        if (NoCombat && RoadCnt[i] == 2 && i > 0)
                        {
                            LevelRandomEngine.ModifiedWeight[0] = 0f;
                            LevelRandomEngine.ModifiedWeight[1] = 0f;
                            Debug.Log("NoCombat triggers at floor " + i);
                            NoCombat = false;
                        }
                        List<int> indices = new List<int>();
                        Debug.Log(i + " road Cnt : " + RoadCnt[i]);
                        for (int j = 0; j < RoadCnt[i]; j++)
                        {
                            // A non-empty WeightList takes over the draw for this road.
                            if (WeightList.Count > 0)
                            {
                                var chooseList = WeightList.Select(id => DataManager.Instance.Get<Troop_>(id)).ToList();// 精锐的随机
                                Troop_ chosenTroop = chooseList[RandomIndex(chooseList, roomMapRandomEngine)];
                                LevelId[i, j] = chosenTroop.id + (chosenTroop.Type == "精锐" ? "+" : "");
                                WeightList.Remove(chosenTroop.id);
                            }
                            else
                            {
                                // Any type except combat (index 0) is zeroed once drawn, so each
                                // non-combat type appears at most once per floor while combat may
                                // fill several roads.
                                int randomIndex = LevelRandomEngine.GetRandom(roomMapRandomEngine);
                                if (randomIndex > 0)
                                {
                                    LevelRandomEngine.ModifiedWeight[randomIndex] = 0f;
                                }
                                indices.Add(randomIndex);
                                if (randomIndex == 0)
                                {
                                    LevelId[i, j] = "战斗";
                                }
                                else if (randomIndex == 1)
                                {
                                    // The chance draw is made before the ascension level is
                                    // tested, so it consumes a value even below level 3. At level
                                    // 3 or higher the road becomes 事件战斗 with the chance read from
                                    // GetAscensionData(3).
                                    if (roomMapRandomEngine.NextDouble() < Utils.ParseFloat(RunManager.Instance.GetAscensionData(3)) && RunManager.Instance.AscensionLevel >= 3)
                                    {
                                        LevelId[i, j] = "事件战斗";
                                    }
                                    else
                                    {
                                        // Event ids are drawn for the 1-based floor.
                                        LevelId[i, j] = EventHelper.GetEventId(RunManager.Instance.StageCnt, i + 1);
                                    }
                                }
                                else if (randomIndex == 2)
                                {
                                    LevelId[i, j] = "Shop";
                                }
                                else if (randomIndex == 3)
                                {
                                    LevelId[i, j] = "Temple";
                                }
                                else if (randomIndex == 4)
                                {
                                    LevelId[i, j] = "Fall";
                                }
                                else if (randomIndex == 5)
                                {
                                    LevelId[i, j] = "Cave";
                                }
                                else if (randomIndex == 6)
                                {
                                    LevelId[i, j] = "Cellar";
                                }
                                else
                                {
                                    Debug.Log("idx should not be out of [0-6]");
                                }
                                if (LevelId[i, j] == null)
                                {
                                    Debug.LogError("levelId[" + i + ", " + j + "] is: " + LevelId[i, j]);
                                }
                            }
                        }
                        // Restores the snapshot, undoing the zeroing for allowed types, drawn
                        // types and NoCombat.
                        for (int j = 0; j < PlaceCnt; j++)
                        {
                            LevelRandomEngine.ModifiedWeight[j] = weight[j];
                        }
                        // Frequencies are fed only after the restore, once per drawn index,
                        // including repeated combats.
                        foreach (int index in indices)
                        {
                            LevelRandomEngine.UpdateFrequency(index, 0.3f);
                        }
                    }
                }
                // Runs last, on the finished grid, and draws from the same stream.
                FixShopCount(roomMapRandomEngine);
            }      //战斗区
            else                //第四章战斗
            {
                // Chapter 4: six floors of one road each and no keys.
                totalKeys = 0;
                assignedKeys = 0;
                floorKeyAssignment = new Dictionary<int, string> { };
                LevelId = new string[floorForthNum - 1, 1];
                RoadCnt = new int[floorForthNum - 1];
                var bossChooseList = DataManager.Instance.GetAll<Troop_>().Where(l => l.Chapter == RunManager.Instance.StageCnt && l.Type == "BOSS").ToList(); //头目随机，但目前为第四章只有一名
                var bigBossChooseList = DataManager.Instance.GetAll<Troop_>().Where(l => l.Chapter == RunManager.Instance.StageCnt && l.Type == "大BOSS").Select(l => l.id).ToList(); //最终首领的随机
                System.Random roomMapRandomEngine = new System.Random(seed);          //会基于seed确定所有随机事件
                LevelRandomEngine.InitFrequency(roomMapRandomEngine);
                BossId = bigBossChooseList[roomMapRandomEngine.Next(0, bigBossChooseList.Count)];         //头目随机
                for (int i = 0; i < floorForthNum - 1; i++)
                {
                    if (!NoCombat && roomMapRandomEngine.NextDouble() < 0.1667f)
                    {
                        Debug.Log("NoCombat begins at floor " + i);
                    }

                    // Fixed layout: floors 1 and 3 are Buddhist, 4 is Shop and 5 is 守卫的遗物1. Floors
                    // 0 and 2 draw a BOSS-type troop whose FloorMin to FloorMax range includes the
                    // 1-based floor.
                    RoadCnt[i] = 1;
                    switch (i)
                    {
                        case 1 or 3:
                            LevelId[i, 0] = "Buddhist";
                            break;
                        case 4:
                            LevelId[i, 0] = "Shop";
                            break;
                        case 5:
                            LevelId[i, 0] = "守卫的遗物1";
                            break;
                        default:
                            var chooseList = bossChooseList.Where(l => l.FloorMin <= i + 1 && l.FloorMax >= i + 1).Select(l => l.id).ToList();
                            string temp = chooseList[roomMapRandomEngine.Next(0, chooseList.Count)];
                            LevelId[i, 0] = temp;                           //随机出的头目
                            // The drawn troop leaves the pool, so floor 2 cannot repeat floor 0's
                            // troop.
                            bossChooseList.Remove(DataManager.Instance.Get<Troop_>(temp));   //头目池中去掉已随机到的头目
                            break;
                    }
                }
            }    
            // CurrentFloor must be -1 before Reload, which shows only the shop icons on floors
            // above it.
            CurrentFloor = -1;
            Reload();
        }
        /// <summary>
        /// Leaves a regular chapter with one or two shops on floors 1 to 13 (floor 0 is not
        /// scanned), drawing from the map's seeded stream so the result is reproducible.
        /// </summary>
        private void FixShopCount(System.Random random)
        {
            int shopCount = 0;
            // shopCandidateList holds non-shop cells on floors where a shop may appear.
            // combatCandidateList holds the existing shops plus 事件 and 战斗 cells on such floors,
            // and is the pool the trimming loop picks from.
            List<(int, int)> shopCandidateList = new List<(int, int)>();
            List<(int, int)> combatCandidateList = new List<(int, int)>();
            for (int i = 1; i < floorNum - 1; i++)
            {
                for (int j = 0; j < RoadCnt[i]; j++)
                {
                    string levelId = LevelId[i, j];
                    if (levelId == "Shop")
                    {
                        shopCount++;
                        combatCandidateList.Add((i, j));
                    }
                    else if (CanAppearViaName("商店", i + 1))
                    {
                        shopCandidateList.Add((i, j));
                        if (levelId == "事件" || levelId == "战斗")
                        {
                            combatCandidateList.Add((i, j));
                        }
                    }
                }
            }
            // Picks cells at random and turns each shop it hits into 战斗 until two shops remain.
            // Every shop is in the pool, so the count always gets down to two; for example, four
            // shops among nine cells end once both extra shops are drawn.
            while (shopCount > 2 && combatCandidateList.Count > 0)
            {
                var index = combatCandidateList[random.Next(combatCandidateList.Count)];
                combatCandidateList.Remove(index);
                var (i, j) = index;
                if (LevelId[i, j] == "Shop")
                {
                    LevelId[i, j] = "战斗";
                    shopCount--;
                }
            }
            // With no shop at all, one random eligible cell becomes Shop; the count is then 1 and
            // the loop ends.
            while (shopCount < 1 && shopCandidateList.Count > 0)
            {
                var index = shopCandidateList[random.Next(shopCandidateList.Count)];
                var (i, j) = index;
                if (LevelId[i, j] == "Shop")
                {
                    continue;
                }
                LevelId[i, j] = "Shop";
                shopCount++;
            }
        }

        public Vector3 getCursorNextPos(int index)
        {
            var cursor = Cursor;
            if (index == 1) cursor = Cursor2;
            if (index == 2) cursor = Cursor3;
            if (index == 3) cursor = Cursor4;
            // With isAmulet set the cursor stays where it is.
            if (Battle.Instance.isAmulet)
            {
                Debug.Log("pos:" + cursor.transform.localPosition.x);
                return cursor.transform.localPosition;
            }
            Vector3 nextpos;
            if (RunManager.Instance.StageCnt == 4)             //第四章
            {
                nextpos = cursor.transform.localPosition + new Vector3(forthPosWidth, 0f, 0f);
            }
            else
            {
                nextpos = cursor.transform.localPosition + new Vector3(posWidth, 0f, 0f);
            }
            // Online play wraps the track: a next x between 4 and 4.15 moves back by 16 * 0.5 = 8
            // units, so 4.05 becomes -3.95.
            if (GameManager.Instance.联机模式)
            {
                if (nextpos.x >= 4f && nextpos.x <= 4.15f)
                {
                    nextpos.x -= 16f * posWidth;
                }
            }
            Debug.Log("pos:" + nextpos.x);
            return nextpos;
        }

        public async Task CursorAnim(int index, Vector3 endPos)
        {
            var cursor = Cursor;
            if (index == 1) cursor = Cursor2;
            if (index == 2) cursor = Cursor3;
            if (index == 3) cursor = Cursor4;

            // The 0.5 s slide is not awaited and runs alongside the hops below; DOBlendable moves
            // add up rather than overwrite each other.
            cursor.transform.DOBlendableLocalMoveBy(endPos - cursor.transform.localPosition, 0.5f);

            // Three hops of 0.09 up and down at 0.06 s each, plus two 0.015 s pauses, last 0.39 s
            // in all.
            await TaskHelper.Wait(cursor.transform.DOBlendableLocalMoveBy(new Vector3(0, 0.09f, 0), 0.06f));
            await TaskHelper.Wait(cursor.transform.DOBlendableLocalMoveBy(new Vector3(0, -0.09f, 0), 0.06f));
            await TaskHelper.Wait(0.015f);
            await TaskHelper.Wait(cursor.transform.DOBlendableLocalMoveBy(new Vector3(0, 0.09f, 0), 0.06f));
            await TaskHelper.Wait(cursor.transform.DOBlendableLocalMoveBy(new Vector3(0, -0.09f, 0), 0.06f));
            await TaskHelper.Wait(0.015f);
            await TaskHelper.Wait(cursor.transform.DOBlendableLocalMoveBy(new Vector3(0, 0.09f, 0), 0.06f));
            await TaskHelper.Wait(cursor.transform.DOBlendableLocalMoveBy(new Vector3(0, -0.09f, 0), 0.06f));

            // Once the hops end, icons for the floor in CurrentFloor are hidden.
            if (CurrentFloor == boss1Floor - 1)      //到达精英层时隐藏掉精英图标
            {
                Elite1Icon.SetActive(false);
            }
            if (CurrentFloor == boss2Floor - 1)
            {
                Elite2Icon.SetActive(false);
            }
            if (CurrentFloor == 0)
            {
                FourthElite1Icon.SetActive(false);
            }
            if (CurrentFloor == 2)
            {
                FourthElite2Icon.SetActive(false);
            }
            if (CurrentFloor == floorNum - 1)
            {
                BossIcon.SetActive(false);
            }
            if (CurrentFloor == floorForthNum - 1)
            {
                FourthBossIcon.SetActive(false);
            }                                                   //到达头目层时隐藏掉头目图标
            // The passed shop's icon is parked back at DefaultShopPos and its floor leaves the
            // list.
            if (ShopFloorIdxList.Contains(CurrentFloor))
            {
                var index2 = ShopFloorIdxList.IndexOf(CurrentFloor);
                ShopIcons[index2].SetActive(false);
                ShopIcons[index2].transform.localPosition = DefaultShopPos.transform.localPosition;
                ShopFloorIdxList.RemoveAt(index2);
            }
            if (CurrentFloor == 4)
            {
                FourthShopIcon.SetActive(false);
            }
            // Kills the slide, which is still running (0.5 s against 0.39 s of hops), and snaps to
            // endPos so the final spot is exact.
            cursor.transform.DOKill();
            cursor.transform.localPosition = endPos;
 
        }

        public void NextStage()
        {
            RunManager.Instance.IsNextStage = false;
            RunManager.Instance.StageCnt++;
            // Online, the cursor steps ahead with getCursorNextPos (which can wrap) and the
            // position is sent with 广播移动. CursorAnim is started without waiting for it.
            if(GameManager.Instance.联机模式)
            {
                var pos = getCursorNextPos(GameManager.Instance.联机index);
                CursorAnim(GameManager.Instance.联机index,pos);
                SteamManager.Instance.广播移动(pos);
            }
            else
            {
                // Offline, the cursor moves back 0.5 * 15 = 7.5 units to the start of the track.
                // Entering chapter 4, it is then moved from DefaultPos's x to DefaultFourthPos's x
                // and a further 0.07 left.
                Cursor.transform.localPosition += new Vector3(-posWidth * floorNum, 0f, 0f);
                if (RunManager.Instance.StageCnt == 4)               //第四章光标移动
                {
                    Cursor.transform.localPosition = Cursor.transform.localPosition - new Vector3(DefaultPos.transform.localPosition.x, 0, 0) + new Vector3(DefaultFourthPos.transform.localPosition.x, 0, 0) - new Vector3(0.07f, 0, 0);
                }
            }
            

            // Swaps which line sprite, icon set and marker set is visible for the new chapter.
            if (RunManager.Instance.StageCnt < 4)               //战斗区
            {
                LevelLine.GetComponent<SpriteRenderer>().sprite = NormalLine;        //路径恢复原色
                BossIcon.SetActive(true);
                Elite1Icon.SetActive(true);
                Elite2Icon.SetActive(true);
                foreach (GameObject obj in LevelPos)
                {
                    obj.SetActive(true);
                }
                FourthBossIcon.SetActive(false);
                FourthElite1Icon.SetActive(false);
                FourthElite2Icon.SetActive(false);
                foreach (GameObject obj in FourthLevelPos)
                {
                    obj.SetActive(false);
                }
            }
            else          //第四章战斗区
            {
                LevelLine.GetComponent<SpriteRenderer>().sprite = FourthLine;          //第四章路径换图片
                FourthBossIcon.SetActive(true);
                FourthElite1Icon.SetActive(true);
                FourthElite2Icon.SetActive(true);
                foreach (GameObject obj in FourthLevelPos)
                {
                    obj.SetActive(true);
                }
                BossIcon.SetActive(false);
                Elite1Icon.SetActive(false);
                Elite2Icon.SetActive(false);
                foreach (GameObject obj in LevelPos)
                {
                    obj.SetActive(false);
                }
            }
            // Init runs only after StageCnt has been raised, because it branches on it. The new
            // chapter then opens with the hero's DefaultEvent at index StageCnt - 1.
            Init(GameManager.Instance.战斗随机数种子, RunManager.Instance.一意孤行);
            RunManager.Instance.LoadLevel(RunManager.Instance.Player.HeroConfig.DefaultEvent[RunManager.Instance.StageCnt-1], false, false, false, true);
            RunManager.Instance.MusicPartCnt = 0;
            // Music is looked up by 音乐_ plus the chapter name plus 1, after MusicPartCnt is reset
            // to 0.
            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_" + RunManager.Instance.ChapterName + (1).ToString()));
        }

        public void NextFloor()
        {
            CurrentFloor++;
            Battle.Instance.isAmulet = false;
            List<string> eliteIds = new List<string>();
            //refresh followed events
            for (int i = 0; i < EventHelper.FollowedEvents.Count; i++)
            {
                if (EventHelper.FollowedEvents[i].Item2 > 0)
                {
                    EventHelper.FollowedEvents[i] = new Tuple<string, int>(EventHelper.FollowedEvents[i].Item1, EventHelper.FollowedEvents[i].Item2 - 1);
                }
            }

            int eventCombatIdx = -1;
            List<string> roads = new List<string>();
            // && binds before ||, so this matches floor 14 in any chapter or floor 6 in chapter 4,
            // and BossId is then the only road.
            if (CurrentFloor == floorNum - 1 || RunManager.Instance.StageCnt == 4 && CurrentFloor == floorForthNum - 1)
            {
                roads.Add(BossId);
            }
            else
            {
                // Troop ids picked on this floor are passed to CombatHelper, so it sees the
                // earlier picks for the same floor.
                HashSet<string> chosenTroops = new();
                for (int i = 0; i < RoadCnt[CurrentFloor]; i++)
                {
                    string levelId = LevelId[CurrentFloor, i];
                    bool isElite = false;
                    if (levelId == "战斗" || levelId == "事件战斗")          //生成普通战斗时才进入
                    {
                        if (levelId == "事件战斗")
                        {
                            // Remembers the slot that RefreshRoads dresses as 泥沼1; clicking it
                            // still loads the troop stored here.
                            eventCombatIdx = i;
                        }
                        levelId = CombatHelper.GetCombatId(RunManager.Instance.StageCnt - 1, CurrentFloor, chosenTroops);
                        if (!string.IsNullOrEmpty(levelId))
                        {
                            chosenTroops.Add(levelId);
                        }

                        // A trailing plus marks an elite. It is stripped for lookups and put back
                        // when the id is stored, and elites in the event-combat slot don't count
                        // for keys.
                        if (levelId.Contains("+"))          //在精英战中被发现++
                        {
                            if (eventCombatIdx != i)
                            {
                                eliteIds.Add(levelId);
                            }
                            isElite = true;
                            levelId = levelId.Substring(0, levelId.Length - 1);
                        }
                    }
                    // A road whose id is the literal Null is left out of roads, so fewer entries
                    // reach RefreshRoads.
                    if (levelId == "Null")           //最末战斗没有随机走战斗的路，居然会为空！
                    {
                        Debug.Log("On " + (CurrentFloor + 1) + "'th floor a level id is null.");
                        continue;
                    }
                    Debug.Log(levelId);

                    // Re-draws the event for this floor until its premise is met, the id no longer
                    // resolves to an InEvent_, or the premise is empty. UseEventPlus decides which
                    // premise field counts.
                    var data = DataManager.Instance.Get<InEvent_>(levelId, false);
                    while (data != null && !string.IsNullOrEmpty(RunManager.Instance.UseEventPlus ? data.Premiseplus : data.Premise))
                    {
                        // Conditions are split on the full-width comma; each one is a keyword
                        // followed by a number.
                        string[] cond = (RunManager.Instance.UseEventPlus ? data.Premiseplus : data.Premise).Split('，');
                        // Events whose Event_ entry (the id minus its last character) has a Weight
                        // above 1 are kept without checking.
                        if (DataManager.Instance.Get<Event_>(data.id.Substring(0, data.id.Length - 1)).Weight > 1) break;
                        // multi event combat
                        bool flag = true;
                        if (cond.Any(p => p.Contains('血')))
                        {
                            // For example, 血30 gives p = 30 and needs CurHp of at least 31, while
                            // 钱50 needs Crystal of 50 or more.
                            int p = int.Parse(cond.First(p => p.Contains('血')).Substring(1));
                            if (RunManager.Instance.Player.CurHp <= p)
                            {
                                flag = false;
                            }
                        }
                        if (cond.Any(p => p.Contains('钱')))
                        {
                            int p = int.Parse(cond.First(p => p.Contains('钱')).Substring(1));
                            if (RunManager.Instance.Crystal < p)
                            {
                                flag = false;
                            }
                        }
                        if (cond.Any(p => p.Contains('酒')))
                        {
                            // Counts held potions that carry one of the four listed names; at
                            // least p are needed.
                            int p = int.Parse(cond.First(p => p.Contains('酒')).Substring(1));
                            int d = 0;
                            foreach (var btn in PotionManager.Instance.PotionBtns)
                            {
                                if (btn.name == "女儿红" || btn.name == "老白干" || btn.name == "杜康酒" || btn.name == "药酒")
                                {
                                    d++;
                                }
                            }
                            if (d < p)
                            {
                                flag = false;
                            }
                        }
                        if (cond.Any(p => p.Contains("食物")))
                        {
                            // 食物 is two characters, hence Substring(2); counts potions whose names
                            // are in FoodNameList.
                            int p = int.Parse(cond.First(p => p.Contains("食物")).Substring(2));
                            int d = 0;
                            foreach (var btn in PotionManager.Instance.PotionBtns)
                            {
                                if (PotionManager.Instance.FoodNameList.Contains(btn.name))
                                {
                                    d++;
                                }
                            }
                            if (d < p)
                            {
                                flag = false;
                            }
                        }
                        if (cond.Any(p => p.Contains("道具")))
                        {
                            // 道具小于N needs fewer than N potions (a four-character prefix), and 道具N
                            // needs at least N.
                            if (cond.First(p => p.Contains("道具")).Contains("小于"))
                            {
                                int p = int.Parse(cond.First(p => p.Contains("小于")).Substring(4));
                                if (PotionManager.Instance.PotionBtns.Count >= p)
                                {
                                    flag = false;
                                }
                            }
                            else
                            {
                                int p = int.Parse(cond.First(p => p.Contains("道具")).Substring(2));
                                if (PotionManager.Instance.PotionBtns.Count < p)
                                {
                                    flag = false;
                                }
                            }
                        }
                        if (flag) break;
                        levelId = EventHelper.GetEventId(RunManager.Instance.StageCnt, CurrentFloor + 1);
                        data = DataManager.Instance.Get<InEvent_>(levelId, false);
                    }
                    // An empty id leaves the old LevelId entry in place and only logs.
                    if (!string.IsNullOrEmpty(levelId))
                    {
                        LevelId[CurrentFloor, i] = levelId + (isElite ? "+" : "");
                    }
                    else
                    {
                        Debug.Log("On the " + CurrentFloor + "th floor the " + i + "th road is null");
                    }
                    if (选关id != "")
                    {
                        LevelId[CurrentFloor, i] = 选关id;
                        选关id = "";
                    }
                    // roads keeps the trailing plus, which both RefreshRoads and the key check
                    // compare against.
                    roads.Add(LevelId[CurrentFloor, i]);
                }
            }

            // Example: with keys on floors 1, 5 and 10 and no elite on floor 1, the entry moves to
            // floor 2 and floor 1 is dropped. If the next floor already holds a key, the search
            // keeps going.
            if (assignedKeys < totalKeys && floorKeyAssignment.ContainsKey(CurrentFloor))
            {
                if (eliteIds.Count > 0)
                {
                    // The first elite id outside the event-combat slot, plus included, becomes the
                    // key road that RefreshRoads compares against.
                    floorKeyAssignment[CurrentFloor] = eliteIds[0];
                    assignedKeys++;
                    Debug.Log($"Keys: {assignedKeys} {CurrentFloor + 1} {floorKeyAssignment[CurrentFloor]}");
                }
                else
                {
                    int nextFloor = CurrentFloor + 1;
                    while (floorKeyAssignment.ContainsKey(nextFloor))
                    {
                        nextFloor++;
                    }
                    floorKeyAssignment[nextFloor] = "";
                    floorKeyAssignment.Remove(CurrentFloor);
                }
            }

            // RefreshRoads fills Roads before the controller selection starts at its last entry
            // and clicks are allowed.
            RefreshRoads(roads, eventCombatIdx);
            // Controller adapt
            roadIndex = Roads.Count - 1;

            CanClick = true;
        }

        public void RefreshRoads(List<string> roads, int eventCombatIdx)
        {
            // Finds the child named RoadPattern plus the count, for example RoadPattern3. Child i
            // shows roads[i], so the pattern needs one child per entry.
            var roadPattern = transform.Find("RoadPattern" + roads.Count).gameObject;
            Roads.Clear();
            for (int i = 0; i < roadPattern.transform.childCount; i++)
            {
                GameObject roadObj = roadPattern.transform.GetChild(i).gameObject;
                
                string levelId = roads[i];
                // Only the display uses 泥沼1; LevelId still holds the combat troop that a click
                // loads.
                if (eventCombatIdx == i)
                {
                    levelId = "泥沼1";
                }

                // Change icon
                roadObj.GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("MapNodeBgds/" + BgdNameViaId(levelId));
                roadObj.transform.Find("LevelIcon").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("MapNodeSprites/" + IconNameViaId(levelId));
                // IntroBgd is hidden only for a troop with an empty Type (plain combat); elites,
                // bosses, events and places keep it.
                Troop_ troop = DataManager.Instance.Get<Troop_>(levelId, false);
                if (troop != null&&string.IsNullOrEmpty(troop.Type))
                {
                    roadObj.transform.Find("IntroBgd").gameObject.SetActive(false);
                }
                else
                {
                    roadObj.transform.Find("IntroBgd").gameObject.SetActive(true);
                }

                // Show figures
                string figureName = PreviewNameViaId(levelId);
                if (!string.IsNullOrEmpty(figureName))
                {
                    // The setting chooses between the real outline sprite and the dark sprite
                    // named with a _黑 suffix.
                    if (GameManager.Instance.显示关卡预告敌人轮廓)
                    {
                        roadObj.transform.Find("FigureShowed").gameObject.SetActive(true);
                        roadObj.transform.Find("FigureHidden").gameObject.SetActive(false);
                        roadObj.transform.Find("FigureShowed").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("MapNodeTroops/" + figureName);
                    }
                    else 
                    {
                        roadObj.transform.Find("FigureHidden").gameObject.SetActive(true);
                        roadObj.transform.Find("FigureShowed").gameObject.SetActive(false);
                        roadObj.transform.Find("FigureHidden").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("MapNodeTroops/" + figureName+"_黑");
                    }
                }
                else
                {
                    roadObj.transform.Find("FigureHidden").gameObject.SetActive(false);
                    roadObj.transform.Find("FigureShowed").gameObject.SetActive(false);
                }

                roadObj.transform.Find("Name").GetComponent<TextMeshPro>().text = DataManager.GetTextForCurLangById(NameViaId(levelId));
                roadObj.GetComponent<UITextController>().RefreshText(TypeViaId(levelId), true, 0.5f);
                // Setting the object active first makes Unity run the new component's Awake and
                // OnEnable at once; the road is then left inactive.
                if (levelId == "Cellar") // Hide drunk text in first place
                {
                    roadObj.SetActive(true);
                    roadObj.AddComponent<CellarDrunkController>();
                    roadObj.SetActive(false);
                }
                else if (roadObj.GetComponent<CellarDrunkController>() != null)
                {
                    Destroy(roadObj.GetComponent<CellarDrunkController>());
                }

                if (RunManager.Instance.ObtainBonus(levelId) == null)
                {
                    roadObj.transform.Find("Intro").gameObject.SetActive(true);
                    roadObj.transform.Find("Bonus").gameObject.SetActive(false);
                    roadObj.transform.Find("BonusIcon").gameObject.SetActive(false);

                    string introString = IntroViaId(levelId);
                    roadObj.transform.Find("Intro").GetComponent<TextMeshPro>().text = introString;
                    roadObj.transform.Find("Bonus").GetComponent<TextMeshPro>().text = "";
                    // The Bonus child's name carries the bonus id to Update, which looks up Bonus_
                    // by it; resetting the name drops the previous floor's id.
                    roadObj.transform.Find("Bonus").GetChild(0).name = "GameObject";
                    roadObj.transform.Find("Key").gameObject.SetActive(false);
                }
                else
                {
                    roadObj.transform.Find("Intro").gameObject.SetActive(false);
                    roadObj.transform.Find("Bonus").gameObject.SetActive(true);
                    roadObj.transform.Find("BonusIcon").gameObject.SetActive(true);
                    var bonus = RunManager.Instance.ObtainBonus(levelId);
                    roadObj.transform.Find("Bonus").GetComponent<TextMeshPro>().text = "<color=#ffffcc><size=3.3>" + DataManager.GetTextForCurLangById("精锐奖励：") + "</size></color>\n<color=#cccccc>" + bonus.Name;
                    roadObj.transform.Find("Bonus").GetChild(0).name = bonus.id;
                    // The key shows when GetCanTower() is at least 2 and this floor's key entry
                    // equals this road's id, including any plus.
                    roadObj.transform.Find("Key").gameObject.SetActive(GameManager.Instance.GetCanTower() >= 2 && floorKeyAssignment.ContainsKey(CurrentFloor) && levelId == floorKeyAssignment[CurrentFloor]);

                    float textWidth = roadObj.transform.Find("Bonus").GetComponent<TextMeshPro>().preferredWidth;
                    var pos = roadObj.transform.Find("Key").localPosition;
                    // The key's x follows the text width, 0.58 * width - 2.483, so a width of 5
                    // gives 0.417.
                    pos.x = (float)(0.58 * textWidth - 2.483);
                    roadObj.transform.Find("Key").transform.localPosition = pos;
                }

                // The 黑灯瞎火 effect overrides everything set above with a plain event background and
                // ??? as the name, hiding the icons, figures, texts and key.
                if (RunManager.Instance.HasEffect("黑灯瞎火"))
                {
                    /*图片改黑中*/
                    roadObj.GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("MapNodeBgds/" + "选路底片事件");
                    roadObj.transform.Find("LevelIcon").gameObject.SetActive(false);
                    roadObj.transform.Find("BonusIcon").gameObject.SetActive(false);
                    roadObj.transform.Find("Bonus").gameObject.SetActive(false);
                    roadObj.transform.Find("Intro").gameObject.SetActive(false);
                    roadObj.transform.Find("FigureHidden").gameObject.SetActive(false);
                    roadObj.transform.Find("FigureShowed").gameObject.SetActive(false);
                    roadObj.transform.Find("IntroBgd").gameObject.SetActive(false);
                    roadObj.transform.Find("Name").GetComponent<TextMeshPro>().text = "???";
                    roadObj.transform.Find("Key").gameObject.SetActive(false);
                }

                Roads.Add(roadObj);
            }
        }

        private void UpdateTextBounds(GameObject roadObj)
        {
        }

        /// <summary>
        /// Only chapter 3 has costs: 客栈 needs 10 Crystal, 集市 needs 50 and 花街 needs 150. These are
        /// the names NameViaId gives Temple, Cave and Cellar in chapter 3.
        /// </summary>
        public bool CanAffordViaId(string id)
        {
            if (RunManager.Instance.StageCnt != 3) return true;
            if (NameViaId(id) == "客栈" && RunManager.Instance.Crystal < 10) return false;
            if (NameViaId(id) == "集市" && RunManager.Instance.Crystal < 50) return false;
            if (NameViaId(id) == "花街" && RunManager.Instance.Crystal < 150) return false;
            return true;
        }

        /// <summary>
        /// Strips a trailing plus and returns the troop's Preview, or empty for non-troops, which
        /// makes RefreshRoads hide both figures.
        /// </summary>
        public string PreviewNameViaId(string id)
        {
            if (id.Contains("+"))
            {
                id = id.Substring(0, id.Length - 1);
            }
            var data2 = DataManager.Instance.Get<Troop_>(id, false);
            if (data2 == null)
            {
                return "";
            }
            return data2.Preview;
        }

        /// <summary>
        /// Resolves the id as a troop first, then as an InEvent_, then as a literal place id.
        /// Places join the chapter variant and HeroColor, so Cave in chapter 2 gives 选路底片小岛
        /// followed by the color; unknown ids fall back to themselves.
        /// </summary>
        public string BgdNameViaId(string id)
        {
            if (id.Contains("+"))
            {
                id = id.Substring(0, id.Length - 1);
            }

            Troop_ troop = DataManager.Instance.Get<Troop_>(id, false);
            if (troop == null)
            {
                var inEvent = DataManager.Instance.Get<InEvent_>(id, false);
                if (inEvent == null)
                {
                    if (id == "Shop")
                    {
                        return "选路底片商店" + RunManager.Instance.ChapterName;
                    }
                    else if (id == "Cave")
                    {
                        return "选路底片" + PlaceNameViaChapter("洞窟") + RunManager.Instance.HeroColor;
                    }
                    else if (id == "Cellar")
                    {
                        return "选路底片" + PlaceNameViaChapter("酒窖") + RunManager.Instance.HeroColor;
                    }
                    else if (id == "Fall")
                    {
                        return "选路底片" + PlaceNameViaChapter("瀑布") + RunManager.Instance.HeroColor;
                    }
                    else if (id == "Temple")
                    {
                        return "选路底片" + PlaceNameViaChapter("破庙") + RunManager.Instance.HeroColor;
                    }
                    else if (id == "Buddhist")
                    {
                        return "选路底片" + PlaceNameViaChapter("佛堂") + RunManager.Instance.HeroColor;
                    }
                    else
                    {
                        return id;
                    }
                }
                else
                {
                    return "选路底片事件";
                }
            }
            else
            {
                return troop.MapNodeBgds;
            }
        }

        /// <summary>
        /// Picks an icon sprite name: a troop with a plus is Elite, BOSS and 大BOSS types get their
        /// own names, other troops are Combat, events are Event and anything else is Special.
        /// </summary>
        public string IconNameViaId(string id)
        {
            bool isElite = id.Contains("+");
            if (isElite)
            {
                id = id.Substring(0, id.Length - 1);
            }

            Troop_ troop = DataManager.Instance.Get<Troop_>(id, false);
            if (troop == null)
            {
                if (DataManager.Instance.Get<InEvent_>(id, false) == null)
                {
                    return "Special";
                }
                else
                {
                    return "Event";
                }
            }
            else if (isElite)
            {
                return "Elite";
            }
            else if (troop.Type == "BOSS")
            {
                return "Boss";
            }
            else if (troop.Type == "大BOSS")
            {
                return "大Boss";
            }
            else
            {
                return "Combat";
            }
        }

        /// <summary>
        /// Returns the text key used by UITextController. Non-troop, non-event ids other than Shop
        /// all map to 休息点, and a BOSS-type troop gets a separate key in chapter 4.
        /// </summary>
        public string TypeViaId(string id)
        {
            bool isElite = id.Contains("+");
            if (isElite)
            {
                id = id.Substring(0, id.Length - 1);
            }

            Troop_ troop = DataManager.Instance.Get<Troop_>(id, false);
            if (troop == null)
            {
                if (DataManager.Instance.Get<InEvent_>(id, false) == null)
                {
                    if (id == "Shop")
                    {
                        return "游商";
                    }
                    else
                    {
                        return "休息点";
                    }
                }
                else
                {
                    return "特殊事件";
                }
            }
            else if (isElite)
            {
                return "精锐";
            }
            else if (troop.Type == "BOSS")
            {
                if (RunManager.Instance.StageCnt != 4)
                {
                    return "头目";
                }
                else
                {
                    return "第四章头目";
                }
            }
            else if (troop.Type == "大BOSS")
            {
                return "首领";
            }
            else
            {
                return "喽啰";
            }
        }

        /// <summary>
        /// Buddhist and Shop keep fixed names, while the other places go through
        /// PlaceNameViaChapter, so Temple reads 客栈 in chapter 3. Events read 小路 and troops their
        /// Name.
        /// </summary>
        public string NameViaId(string id)
        {
            if (id.Contains("+"))
            {
                id = id.Substring(0, id.Length - 1);
            }

            Troop_ troop = DataManager.Instance.Get<Troop_>(id, false);
            if (troop == null)
            {
                if (DataManager.Instance.Get<InEvent_>(id, false) == null)
                {
                    if (id == "Shop")
                    {
                        return "商店";
                    }
                    else if (id == "Buddhist")
                    {
                        return "佛堂";
                    }
                    else if (id == "Cave")
                    {
                        return PlaceNameViaChapter("洞窟");
                    }
                    else if (id == "Cellar")
                    {
                        return PlaceNameViaChapter("酒窖");
                    }
                    else if (id == "Fall")
                    {
                        return PlaceNameViaChapter("瀑布");
                    }
                    else if (id == "Temple")
                    {
                        return PlaceNameViaChapter("破庙");
                    }
                    else
                    {
                        return id;
                    }
                }
                else
                {
                    return "小路";
                }
            }
            else
            {
                return troop.Name;
            }
        }

        /// <summary>
        /// Place intros come from system data keyed by the chapter name plus 按钮上说明, and Shop has a
        /// fixed text. Troops have no intro and return empty.
        /// </summary>
        public string IntroViaId(string id)
        {
            if (id.Contains("+"))
            {
                id = id.Substring(0, id.Length - 1);
            }

            if (DataManager.Instance.Get<Troop_>(id, false) == null)
            {
                if (DataManager.Instance.Get<InEvent_>(id, false) == null)
                {
                    if (id == "Shop")
                    {
                        return DataManager.GetTextForCurLangById("偶然路过的游商");
                    }
                    return GameManager.GetSystemData(PlaceNameViaChapter(NameViaId(id)) + "按钮上说明");
                }
                else
                {
                    return DataManager.GetTextForCurLangById("特殊事件");
                }
            }
            Debug.Log("Combats have no introduction texts.");
            return "";
        }

        /// <summary>
        /// Maps a chapter-1 place name to its chapter 2 or 3 counterpart; any other stage or name
        /// returns the input unchanged.
        /// </summary>
        public string PlaceNameViaChapter(string firstChapName)
        {
            if (firstChapName == "破庙")
            {
                if (RunManager.Instance.StageCnt == 2)
                {
                    return "茅屋";
                }
                if (RunManager.Instance.StageCnt == 3)
                {
                    return "客栈";
                }
            }
            if (firstChapName == "瀑布")
            {
                if (RunManager.Instance.StageCnt == 2)
                {
                    return "渡口";
                }
                if (RunManager.Instance.StageCnt == 3)
                {
                    return "演武场";
                }
            }
            if (firstChapName == "洞窟")
            {
                if (RunManager.Instance.StageCnt == 2)
                {
                    return "小岛";
                }
                if (RunManager.Instance.StageCnt == 3)
                {
                    return "集市";
                }
            }
            if (firstChapName == "酒窖")
            {
                if (RunManager.Instance.StageCnt == 2)
                {
                    return "漩涡";
                }
                if (RunManager.Instance.StageCnt == 3)
                {
                    return "花街";
                }
            }
            return firstChapName;
        }

        /// <summary>
        /// Index order matches the draw branches in Init; an index outside 0 to 6 throws from the
        /// list indexer.
        /// </summary>
        public string NameViaIndex(int idx)
        {
            return new List<string> { "战斗", "事件", "商店", "破庙", "瀑布", "洞窟", "酒窖" }[idx];
        }

        /// <summary>
        /// floor is 1-based, while Places_.Floor is indexed from 0.
        /// </summary>
        public bool CanAppearViaName(string name, int floor)
        {
            return DataManager.Instance.Get<Places_>(name).Floor[floor - 1];
        }

        private void Update()
        {
            // The gamepad branch runs only in controller mode, in endState and while RoadPicking;
            // otherwise the mouse branch runs.
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.endState && RoadPicking)
            {
                
                if (Gamepad.current != null)
                {
                    // The D-pad moves one step and wraps, so down from 0 goes to the last road.
                    if (Gamepad.current.dpad.down.wasPressedThisFrame)
                    {
                        roadIndex--;
                        roadIndex = roadIndex < 0 ? roadIndex + Roads.Count : roadIndex;
                    }
                    if (Gamepad.current.dpad.up.wasPressedThisFrame)
                    {
                        roadIndex++;
                        roadIndex = roadIndex >= Roads.Count ? roadIndex - Roads.Count : roadIndex;
                    }
                    // Holding the stick moves the selection at most once per second.
                    if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
                    {
                        roadIndex--;
                        roadIndex = roadIndex < 0 ? roadIndex + Roads.Count : roadIndex;
                        coolDown = Time.time + 1f; //if holding longer, the selection will zoom...
                    }
                    if (Gamepad.current.leftStick.ReadValue().y > 0.3f && coolDown <= Time.time)
                    {
                        roadIndex++;
                        roadIndex = roadIndex >= Roads.Count ? roadIndex - Roads.Count : roadIndex;
                        coolDown = Time.time + 1f;
                    }
                }
                roadPosition = Camera.main.WorldToScreenPoint(Roads[roadIndex].transform.position);
               
                if (ClickDelay >= 0) ClickDelay -= Time.deltaTime;
                // The press is tested with a ray through the selected road's screen point, so the
                // same collider checks as the mouse branch apply.
                if (ClickDelay <= 0 && CanClick && Gamepad.current.buttonSouth.wasPressedThisFrame && Physics.Raycast(Camera.main.ScreenPointToRay(Camera.main.WorldToScreenPoint(Roads[roadIndex].transform.position)), out var hit))
                {
                    // On the boss floor only Roads[0] counts, and setting CanClick false also
                    // keeps the loop below from running.
                    if ((RunManager.Instance.StageCnt < 4 && CurrentFloor == floorNum - 1) || (RunManager.Instance.StageCnt == 4 && CurrentFloor == floorForthNum - 1))
                    {
                        if (hit.collider.gameObject == Roads[0])
                        {
                            CanClick = false;
                            RunManager.Instance.AnimOnPoint("选路框点击", hit.collider.transform.position + new Vector3(0, 0, -0.5f));
                            RunManager.Instance.CurBonusConfig = DataManager.Instance.Get<Bonus_>(hit.collider.transform.Find("Bonus").GetChild(0).name);
                            RunManager.Instance.CurKey = hit.collider.transform.Find("Key").gameObject.activeSelf;
                            RunManager.Instance.LoadLevel(BossId);
                        }
                    }
                    for (int i = 0; CanClick && i < Roads.Count; i++)
                    {
                        if (hit.collider.gameObject == Roads[i])
                        {
                            // A banned Temple ignores the press and leaves CanClick open.
                            if (LevelId[CurrentFloor, i] == "Temple" && RunManager.Instance.TempleBanned)
                            {
                                break;
                            }
                            RunManager.Instance.AnimOnPoint("选路框点击", hit.collider.transform.position + new Vector3(0, 0, -0.5f));
                            CanClick = false;
                            string levelId = LevelId[CurrentFloor, i];
                            bool isElite = levelId.Contains("+");
                            if (isElite)
                            {
                                levelId = levelId.Substring(0, levelId.Length - 1);
                            }
                            var data = DataManager.Instance.Get<Troop_>(levelId, false);
                            // Plain and 精锐 troops are reported to CombatHelper before the level
                            // loads.
                            if (data != null && (string.IsNullOrEmpty(data.Type) || data.Type == "精锐"))
                            {
                                CombatHelper.UpdateChosen(RunManager.Instance.StageCnt - 1, CurrentFloor, data);
                            }

                            // Reads the bonus id that RefreshRoads stored as the Bonus child's
                            // name.
                            RunManager.Instance.CurBonusConfig = DataManager.Instance.Get<Bonus_>(hit.collider.transform.Find("Bonus").GetChild(0).name, false);
                            RunManager.Instance.CurKey = hit.collider.transform.Find("Key").gameObject.activeSelf;
                            if (RunManager.Instance.CurBonusConfig != null)
                            {
                                Debug.Log(RunManager.Instance.CurBonusConfig.id);
                            }
                            RunManager.Instance.LoadLevel(levelId, isElite);

                            break;
                        }
                    }
                }
                
                // Glow is cleared each frame and set again on the road under the selection.
                for (int i = 0; i < Roads.Count; i++)
                {

                    Roads[i].transform.Find("Glow").gameObject.SetActive(false);
                }
                if (ClickDelay <= 0 && CanClick && Physics.Raycast(Camera.main.ScreenPointToRay(Camera.main.WorldToScreenPoint(Roads[roadIndex].transform.position)), out var hit4))
                {
                    for (int i = 0; i < Roads.Count; i++)
                    {
                        if (hit4.collider.gameObject == Roads[i])
                        {
                            // On the boss floor the road glows without the Temple test.
                            if ((RunManager.Instance.StageCnt < 4 && CurrentFloor >= floorNum - 1) || (RunManager.Instance.StageCnt == 4 && CurrentFloor >= floorForthNum - 1))
                            {
                                {
                                    Roads[i].transform.Find("Glow").gameObject.SetActive(true);
                                }
                            }
                            else if (LevelId[CurrentFloor, i] == "Temple" && RunManager.Instance.TempleBanned)
                            {
                                //do not show glow
                            }
                            else
                            {
                                Roads[i].transform.Find("Glow").gameObject.SetActive(true);
                            }
                        }
                    }
                    return; //META!
                }    
            
            }
            else
            {
                if (ClickDelay >= 0) ClickDelay -= Time.deltaTime;
                // A click counts on mouse release, and only when the ray hits the same collider as
                // GameManager.Instance.LastHit.
                if (ClickDelay <= 0 && CanClick && Input.GetKeyUp(KeyCode.Mouse0) && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit) && hit.collider == GameManager.Instance.LastHit)
                {
                    if ((RunManager.Instance.StageCnt < 4 && CurrentFloor == floorNum - 1) || (RunManager.Instance.StageCnt == 4 && CurrentFloor == floorForthNum - 1))
                    {
                        if (hit.collider.gameObject == Roads[0])
                        {
                            CanClick = false;
                            RunManager.Instance.AnimOnPoint("选路框点击", hit.collider.transform.position + new Vector3(0, 0, -0.5f));
                            RunManager.Instance.CurBonusConfig = DataManager.Instance.Get<Bonus_>(hit.collider.transform.Find("Bonus").GetChild(0).name);
                            RunManager.Instance.CurKey = hit.collider.transform.Find("Key").gameObject.activeSelf;
                            RunManager.Instance.LoadLevel(BossId);
                        }
                    }
                    for (int i = 0; CanClick && i < Roads.Count; i++)
                    {
                        if (hit.collider.gameObject == Roads[i])
                        {
                            if (LevelId[CurrentFloor, i] == "Temple" && RunManager.Instance.TempleBanned)
                            {
                                break;
                            }
                            RunManager.Instance.AnimOnPoint("选路框点击", hit.collider.transform.position + new Vector3(0, 0, -0.5f));
                            CanClick = false;
                            string levelId = LevelId[CurrentFloor, i];
                            bool isElite = levelId.Contains("+");
                            if (isElite)
                            {
                                levelId = levelId.Substring(0, levelId.Length - 1);
                            }
                            var data = DataManager.Instance.Get<Troop_>(levelId, false);
                            if (data != null && (string.IsNullOrEmpty(data.Type) || data.Type == "精锐"))
                            {
                                CombatHelper.UpdateChosen(RunManager.Instance.StageCnt - 1, CurrentFloor, data);
                            }

                            RunManager.Instance.CurBonusConfig = DataManager.Instance.Get<Bonus_>(hit.collider.transform.Find("Bonus").GetChild(0).name, false);
                            RunManager.Instance.CurKey = hit.collider.transform.Find("Key").gameObject.activeSelf;
                            if (RunManager.Instance.CurBonusConfig != null)
                            {
                                Debug.Log(RunManager.Instance.CurBonusConfig.id);
                            }
                            RunManager.Instance.LoadLevel(levelId, isElite);

                            break;
                        }
                    }
                }

                for (int i = 0; i < Roads.Count; i++)
                {

                    Roads[i].transform.Find("Glow").gameObject.SetActive(false);
                }
                // Hover glow follows the mouse ray, with the same boss-floor and Temple rules as
                // above.
                if (ClickDelay <= 0 && CanClick && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit4))
                {
                    for (int i = 0; i < Roads.Count; i++)
                    {
                        if (hit4.collider.gameObject == Roads[i])
                        {
                            if ((RunManager.Instance.StageCnt < 4 && CurrentFloor >= floorNum - 1) || (RunManager.Instance.StageCnt == 4 && CurrentFloor >= floorForthNum - 1))
                            {

                                {
                                    Roads[i].transform.Find("Glow").gameObject.SetActive(true);
                                }
                            }
                            else if (LevelId[CurrentFloor, i] == "Temple" && RunManager.Instance.TempleBanned)
                            {
                                //do not show glow
                            }
                            else
                            {
                                Roads[i].transform.Find("Glow").gameObject.SetActive(true);
                            }
                        }
                    }
                }    
            }
        }

        /// <summary>
        /// Makes a weighted pick by each troop's Weight through a fresh PseudoRandomHelper, drawing
        /// from the given stream.
        /// </summary>
        public int RandomIndex(List<Troop_> chooseList, System.Random seed)
        {
            var t = new PseudoRandomHelper(chooseList.Select(t => t.Weight).ToList());
            return t.GetRandom(seed);
        }

        /// <summary>
        /// Fades the floor counter, the route line and the top bar background to full, passing 5 as
        /// the second argument of each FadeTo.
        /// </summary>
        public void ShowLine()
        {
            LevelCnt.transform.parent.GetComponent<AlphaController>().FadeTo(1, 5);
            transform.Find("LevelLine").GetComponent<AlphaController>().FadeTo(1, 5);
            var topBar = GameObject.Find("TopBar").transform;
            topBar.Find("Bgd").GetComponent<AlphaController>().FadeTo(1, 5f);
        }

        /// <summary>
        /// async void, so callers cannot await it. It waits 0.8 s when CurrentFloor is above 0 and
        /// 0.3 s otherwise, then dims the counter and line to 0.2 and the top bar to 0.3 in chapter
        /// 1 or 0.65 later.
        /// </summary>
        public async void HideLine()
        {
            if(CurrentFloor>0) await TaskHelper.Wait(0.5f);
            await TaskHelper.Wait(0.3f);
            LevelCnt.transform.parent.GetComponent<AlphaController>().FadeTo(0.2f, 5);
            transform.Find("LevelLine").GetComponent<AlphaController>().FadeTo(0.2f, 5);
            var topBar = GameObject.Find("TopBar").transform;
            topBar.Find("Bgd").GetComponent<AlphaController>().FadeTo(RunManager.Instance.StageCnt == 1 ? 0.3f : 0.65f, 5f);
        }
    }
}
