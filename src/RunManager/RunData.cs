/*
 * Captures a snapshot of the current run and writes it back with Import. The constructor reads
 * values from the RunManager singleton and its Player, the road map, PotionManager, RelicManager,
 * CombatHelper, EventHelper, Battle and GameManager at the moment it runs. Import assigns them
 * back in roughly the same groups: Unity's global random state first, then deck and items, run
 * counters, map and icon state, and event and combat lists. It finishes with the System.Random
 * generators and mode flags, which have fallbacks for null or zero values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    /// <summary>
    /// Marked [Serializable]; all state sits in public fields that the constructor fills and Import
    /// reads.
    /// </summary>
    [Serializable]
    public class RunData
    {
        /// <summary>
        /// Unity's global generator state, kept so that UnityEngine.Random draws after Import
        /// continue from the same point as when the snapshot was taken.
        /// </summary>
        public UnityEngine.Random.State RandomState;
        /// <summary>
        /// Random resolves to System.Random here, since UnityEngine is only imported as
        /// UnityEngine.UI. These fields mirror the like-named generators on RunManager, and each
        /// stores the generator object itself rather than a seed number.
        /// </summary>
        public Random 随机卡牌奖励种子;
        public Random 随机心法种子;
        public Random 商店种子;
        /// <summary>
        /// Holds RunManager's 随机道具种子 rather than a generator of its own name; the constructor and
        /// Import map between the two.
        /// </summary>
        public Random 药水种子;
        public Random 精英奖励种子;
        public Random 盗贼奖励种子;
        public Random 战斗洗牌种子;
        public Random 切换武器种子;
        public Random Buff概率种子;
        public Random 随机伤害种子;
        public Random 随机意图种子;
        public Random 通用项种子;
        public bool 无伤通关;


        public List<CardInfo> Deck;
        public int No;
        public int PotionMax;
        /// <summary>
        /// Items whose Config.Type is "道具" are filtered out of this list; Potions, taken from the
        /// potion buttons, is what Import turns back into Items.
        /// </summary>
        public List<Item> Items;
        /// <summary>
        /// One entry per PotionManager potion button, holding the button GameObject's name.
        /// </summary>
        public List<string> Potions;
        public int SkillCnt;
        public List<int> SkillCDs;
        public List<string> SkillIds;
        /// <summary>
        /// CurHp, MaxHp and Cost are read from RunManager.Player rather than from RunManager
        /// itself.
        /// </summary>
        public int CurHp;
        public int MaxHp;
        public int Crystal;
        public int RewardCnt;
        public int StrStack;
        public int DexStack;
        public int Cost;
        public int Shot;
        public int InitialShot;
        public int Charm;
        public int San;

        public int CostFirstTurn;
        public int CostCap;
        public int StageCnt;

        public int MusicPartCnt;

        public int CombatsToUpgrade;
        public int CTUCnt;

        public int CombatsToDraw;
        public int CTDCnt;

        public int AscensionLevel;
        public int ExtraDrawCnt;
        public int ThrowerDrawCnt;
        public int RelicRefreshCnt;
        public int BattleWinCnt;

        public int NormalEnemyCnt;
        public int UncommonEnemyCnt;
        public int EliteEnemyCnt;
        public int BossEnemyCnt;

        public float RunTime;
        /// <summary>
        /// Mirrors RunManager.score under a different name.
        /// </summary>
        public int ScoreTotal;
        public int ExpInc;
        public bool TempleBanned;
        public bool CanPawn;
        public bool AtkIsUpgraded;
        public bool PotionIsCertain;
        public bool PlaceExtraDraw;
        public bool isAmulet;
        public bool SoulReaping;
        public bool DragonBorn;

        public int ClawSharpenCnt;
        public int ShootCnt;
        public int DieCnt;

        public float ExtraUpdateRate;

        public float ExtraCrystalRate;
        public int ExtraCrystalAmount;

        public float ShopDiscount;
        public bool ShopFree;

        public bool RoguePresent;

        public bool MustGao;

        public PseudoRandomHelper PotionRandom;
        public PseudoRandomHelper PillRandom;

        public string HeroColor;
        public string HeroId;

        /// <summary>
        /// Value from GameManager.GetCanTower, handed back through SetCanTower on import.
        /// </summary>
        public int key;

        //地图信息
        public PseudoRandomHelper LevelRandomEngine;
        public string[,] LevelId;
        public int totalKeys;
        public int assignedKeys;
        public Dictionary<int, string> floorKeyAssignment;
        public int[] RoadCnt;
        public string BossId;
        public int CurrentFloor;

        /// <summary>
        /// The map cursor's local position, split into three floats and rebuilt into a Vector3 by
        /// Import.
        /// </summary>
        public float CursorLocalPosX;
        public float CursorLocalPosY;
        public float CursorLocalPosZ;

        /// <summary>
        /// activeSelf of the six boss and elite icons on the road map; Import re-applies each one
        /// with SetActive.
        /// </summary>
        public bool BossActiveState;
        public bool FourthBossActiveState;
        public bool Elite1ActiveState;
        public bool FourthElite1ActiveState;
        public bool Elite2ActiveState;
        public bool FourthElite2ActiveState;

        //其他
        public List<Hex_> HexConfigs;
        public List<List<Troop_>> CombatIds;
        public List<Tuple<string, int>> FollowedEvents;
        public List<List<string>> EventIds;
        public int CurIdx;
        public int CurStage;

        public string CurLvlId;

        public bool IsElite;


        /// <summary>
        /// CurLvlId, IsElite and IsInitial come from the constructor arguments; Import does not
        /// apply them anywhere.
        /// </summary>
        public bool IsInitial;
        public int exploitCrystalAmount;
        public Bonus_ CurBonusConfig;

        public bool CurKey;

        public int DrawCnt;

        public string seed;

        public List<Effect> Effects;

        public bool 自定义模式;
        public bool 每日挑战模式;
        public List<FloorActivity> FloorActivities;

        /// <summary>
        /// Both properties go through RunManager.Instance on every access, so they reach whichever
        /// singleton is current when the constructor or Import runs.
        /// </summary>
        public RunManager RunManager => RunManager.Instance;
        public RoadMap RoadMap => RunManager.Instance.Map;

        /// <summary>
        /// RunManager (with Player and Map), PotionManager, RelicManager, Battle and GameManager
        /// instances must already exist, and so must the road map's Cursor and icon objects,
        /// because each is dereferenced directly. Only Items and Potions are built as new lists
        /// here; other values are taken as their sources return them.
        /// </summary>
        public RunData(string levelId, bool isElite, bool isInitial)
        {
            RandomState = UnityEngine.Random.state;

            //牌组
            Deck = RunManager.Deck;

            No = RunManager.No;
            // Where(...).ToList() builds a fresh list, so later additions to or removals from
            // RunManager.Items do not change this one.
            Items = RunManager.Items.Where(it => it.Config.Type != "道具").ToList();
            Potions = PotionManager.Instance.PotionBtns.Select(obj => obj.name).ToList();
            SkillCnt = RunManager.SkillCnt;
            SkillCDs = RunManager.SkillCDs;
            SkillIds = RunManager.SkillIds;
            CurHp = RunManager.Player.CurHp;
            MaxHp = RunManager.Player.MaxHp;
            Crystal = RunManager.Crystal;
            RewardCnt = RunManager.RewardCnt;
            StrStack = RunManager.StrStack;
            DexStack = RunManager.DexStack;
            Cost = RunManager.Player.Cost;
            Shot = RunManager.Shot;
            InitialShot = RunManager.InitialShot;
            Charm = RunManager.Charm;
            San = RunManager.San;
            CostFirstTurn = RunManager.CostFirstTurn;
            CostCap = RunManager.CostCap;
            StageCnt = RunManager.StageCnt;
            MusicPartCnt = RunManager.MusicPartCnt;
            CombatsToUpgrade = RunManager.CombatsToUpgrade;
            CTUCnt = RunManager.CTUCnt;
            CombatsToDraw = RunManager.CombatsToDraw;
            CTDCnt = RunManager.CTDCnt;
            AscensionLevel = RunManager.AscensionLevel;
            ExtraDrawCnt = RunManager.ExtraDrawCnt;
            ThrowerDrawCnt = RunManager.ThrowerDrawCnt;
            RelicRefreshCnt = RunManager.RelicRefreshCnt;
            BattleWinCnt = RunManager.BattleWinCnt;
            NormalEnemyCnt = RunManager.NormalEnemyCnt;
            UncommonEnemyCnt = RunManager.UncommonEnemyCnt;
            EliteEnemyCnt = RunManager.EliteEnemyCnt;
            BossEnemyCnt = RunManager.BossEnemyCnt;
            RunTime = RunManager.RunTime;
            ScoreTotal = RunManager.score;
            ExpInc = RunManager.ExpInc;
            TempleBanned = RunManager.TempleBanned;
            CanPawn = RunManager.CanPawn;
            AtkIsUpgraded = RunManager.AtkIsUpgraded;
            PotionIsCertain = RunManager.PotionIsCertain;
            PlaceExtraDraw = RunManager.PlaceExtraDraw;
            SoulReaping = RunManager.SoulReaping;
            DragonBorn = RunManager.DragonBorn;
            ClawSharpenCnt = RunManager.ClawSharpenCnt;
            ShootCnt = RunManager.ShootCnt;
            DieCnt = RunManager.DieCnt;
            ExtraUpdateRate = RunManager.ExtraUpdateRate;
            ExtraCrystalRate = RunManager.ExtraCrystalRate;
            ExtraCrystalAmount = RunManager.ExtraCrystalAmount;
            ShopDiscount = RunManager.ShopDiscount;
            ShopFree = RunManager.ShopFree;
            RoguePresent = RunManager.RoguePresent;
            MustGao = RunManager.MustGao;
            PotionRandom = RunManager.PotionRandom;
            PillRandom = RunManager.PillRandom;
            HeroColor = RunManager.HeroColor;
            HeroId = GameManager.Instance.HeroId;
            key = GameManager.Instance.GetCanTower();
            CurBonusConfig = RunManager.CurBonusConfig;
            CurKey = RunManager.CurKey;
            exploitCrystalAmount = RunManager.exploitCrystalAmount;

            //地图
            LevelRandomEngine = RoadMap.LevelRandomEngine;
            LevelId = RoadMap.LevelId;
            totalKeys = RoadMap.totalKeys;
            assignedKeys = RoadMap.assignedKeys;
            floorKeyAssignment = RoadMap.floorKeyAssignment;
            RoadCnt = RoadMap.RoadCnt;
            BossId = RoadMap.BossId;
            CurrentFloor = RoadMap.CurrentFloor;

            // localPosition is a Vector3 struct, so this holds the coordinates as they are at this
            // moment.
            var localPos = RoadMap.Cursor.transform.localPosition;
            CursorLocalPosX = localPos.x;
            CursorLocalPosY = localPos.y;
            CursorLocalPosZ = localPos.z;

            BossActiveState = RoadMap.BossIcon.activeSelf;
            FourthBossActiveState = RoadMap.FourthBossIcon.activeSelf;
            Elite1ActiveState = RoadMap.Elite1Icon.activeSelf;
            FourthElite1ActiveState = RoadMap.FourthElite1Icon.activeSelf;
            Elite2ActiveState = RoadMap.Elite2Icon.activeSelf;
            FourthElite2ActiveState = RoadMap.FourthElite2Icon.activeSelf;

            //其他
            HexConfigs = RelicManager.Instance.hexConfigs;
            CombatIds = CombatHelper.CombatIds;
            FollowedEvents = EventHelper.FollowedEvents;
            EventIds = EventHelper.EventIds;
            CurIdx = EventHelper.CurIdx;
            CurStage = EventHelper.CurStage;

            CurLvlId = levelId;

            IsElite = isElite;
            IsInitial = isInitial;


            随机卡牌奖励种子 = RunManager.Instance.随机卡牌奖励种子;
            随机心法种子 = RunManager.Instance.随机心法种子;
            商店种子 = RunManager.Instance.商店种子;
            药水种子 = RunManager.Instance.随机道具种子;
            精英奖励种子 = RunManager.Instance.精英奖励种子;
            盗贼奖励种子 = RunManager.Instance.盗贼奖励种子;
            战斗洗牌种子 = RunManager.Instance.战斗洗牌种子;
            切换武器种子 = RunManager.Instance.切换武器种子;
            Buff概率种子 = RunManager.Instance.Buff概率种子;
            随机伤害种子 = RunManager.Instance.随机伤害种子;
            随机意图种子 = RunManager.Instance.随机意图种子;
            通用项种子 = RunManager.Instance.通用项种子;
            Effects = RunManager.Instance.Effects;
            自定义模式 = RunManager.Instance.自定义模式;
            每日挑战模式 = RunManager.Instance.每日挑战模式;
            // DrawCnt and isAmulet come from the Battle singleton, and PotionMax comes from
            // PotionManager.
            DrawCnt = Battle.Instance.DrawCnt;
            PotionMax = PotionManager.Instance.PotionMax;
            无伤通关 = RunManager.Instance.无伤通关;


            seed = GameManager.Instance.显示的随机数种子;
            FloorActivities = RunManager.Instance.FloorActivities;

            isAmulet = Battle.Instance.isAmulet;
        }

        /// <summary>
        /// Applies the snapshot back onto the live singletons and map objects, so the same
        /// instances the constructor needed must be present.
        /// </summary>
        public void Import()
        {
            // Restored first so that any UnityEngine.Random draw after this point continues from
            // the saved state.
            UnityEngine.Random.state = RandomState;

            //牌组
            RunManager.Deck = Deck;

            // Writes each restored card Id to the Unity console; it changes no state.
            foreach (var card in RunManager.Deck)
            {
                UnityEngine.Debug.Log(card.Id);
            }

            RunManager.No = No;
            // The loop below appends one new Item per saved potion name after the restored items.
            // Example: two items and Potions ["A", "B"] give four entries, and the last two are
            // born from "A" and "B".
            RunManager.Items = Items;
            foreach (var potion in Potions)
            {
                var potionItem = new Item();
                potionItem.Born(potion);
                RunManager.Items.Add(potionItem);
            }

            RunManager.SkillCnt = SkillCnt;
            RunManager.SkillCDs = SkillCDs;
            RunManager.SkillIds = SkillIds;
            RunManager.Crystal = Crystal;
            RunManager.RewardCnt = RewardCnt;
            RunManager.StrStack = StrStack;
            RunManager.DexStack = DexStack;
            RunManager.Shot = Shot;
            RunManager.InitialShot = InitialShot;
            RunManager.Charm = Charm;
            RunManager.San = San;
            RunManager.CostFirstTurn = CostFirstTurn;
            RunManager.CostCap = CostCap;
            RunManager.StageCnt = StageCnt;
            RunManager.MusicPartCnt = MusicPartCnt;
            RunManager.CombatsToUpgrade = CombatsToUpgrade;
            RunManager.CTUCnt = CTUCnt;
            RunManager.CombatsToDraw = CombatsToDraw;
            RunManager.CTDCnt = CTDCnt;
            RunManager.AscensionLevel = AscensionLevel;
            RunManager.ExtraDrawCnt = ExtraDrawCnt;
            RunManager.ThrowerDrawCnt = ThrowerDrawCnt;
            RunManager.RelicRefreshCnt = RelicRefreshCnt;
            RunManager.BattleWinCnt = BattleWinCnt;
            RunManager.NormalEnemyCnt = NormalEnemyCnt;
            RunManager.UncommonEnemyCnt = UncommonEnemyCnt;
            RunManager.EliteEnemyCnt = EliteEnemyCnt;
            RunManager.BossEnemyCnt = BossEnemyCnt;
            RunManager.RunTime = RunTime;
            RunManager.score = ScoreTotal;
            RunManager.ExpInc = ExpInc;
            RunManager.TempleBanned = TempleBanned;
            RunManager.CanPawn = CanPawn;
            RunManager.AtkIsUpgraded = AtkIsUpgraded;
            RunManager.PotionIsCertain = PotionIsCertain;
            RunManager.PlaceExtraDraw = PlaceExtraDraw;
            RunManager.SoulReaping = SoulReaping;
            RunManager.DragonBorn = DragonBorn;
            RunManager.ClawSharpenCnt = ClawSharpenCnt;
            RunManager.ShootCnt = ShootCnt;
            RunManager.DieCnt = DieCnt;
            RunManager.ExtraUpdateRate = ExtraUpdateRate;
            RunManager.ExtraCrystalRate = ExtraCrystalRate;
            RunManager.ExtraCrystalAmount = ExtraCrystalAmount;
            RunManager.ShopDiscount = ShopDiscount;
            RunManager.ShopFree = ShopFree;
            RunManager.RoguePresent = RoguePresent;
            RunManager.MustGao = MustGao;
            RunManager.PotionRandom = PotionRandom;
            RunManager.PillRandom = PillRandom;
            RunManager.HeroColor = HeroColor;
            GameManager.Instance.HeroId = HeroId;
            GameManager.Instance.SetCanTower(key);
            RunManager.exploitCrystalAmount = exploitCrystalAmount;
            RunManager.CurBonusConfig = CurBonusConfig;
            RunManager.CurKey = CurKey;

            //地图
            RoadMap.LevelRandomEngine = LevelRandomEngine;
            RoadMap.LevelId = LevelId;
            RoadMap.totalKeys = totalKeys;
            RoadMap.assignedKeys = assignedKeys;
            RoadMap.floorKeyAssignment = floorKeyAssignment;
            RoadMap.RoadCnt = RoadCnt;
            RoadMap.BossId = BossId;
            RoadMap.CurrentFloor = CurrentFloor;

            // Rebuilds the cursor position from the three stored floats.
            RoadMap.Cursor.transform.localPosition = new UnityEngine.Vector3(CursorLocalPosX, CursorLocalPosY, CursorLocalPosZ);

            RoadMap.BossIcon.SetActive(BossActiveState);
            RoadMap.FourthBossIcon.SetActive(FourthBossActiveState);
            RoadMap.Elite1Icon.SetActive(Elite1ActiveState);
            RoadMap.FourthElite1Icon.SetActive(FourthElite1ActiveState);
            RoadMap.Elite2Icon.SetActive(Elite2ActiveState);
            RoadMap.FourthElite2Icon.SetActive(FourthElite2ActiveState);

            // The stage count picks the map layout. Below 4 uses NormalLine and the LevelPos
            // markers; 4 and above uses FourthLine and FourthLevelPos. For example, StageCnt 3
            // shows the normal set and StageCnt 4 shows the fourth set, and only one of the two
            // marker groups is left active.
            RoadMap.LevelLine.GetComponent<UnityEngine.SpriteRenderer>().sprite = StageCnt < 4 ? RoadMap.NormalLine : RoadMap.FourthLine;

            foreach (var i in RoadMap.LevelPos)
                i.SetActive(StageCnt < 4);
            foreach (var i in RoadMap.FourthLevelPos)
                i.SetActive(StageCnt >= 4);

            //其他
            RelicManager.Instance.hexConfigs = HexConfigs;
            CombatHelper.CombatIds = CombatIds;
            EventHelper.FollowedEvents = FollowedEvents;
            EventHelper.EventIds = EventIds;
            EventHelper.CurIdx = CurIdx;
            EventHelper.CurStage = CurStage;

            
            // A null generator is replaced by a new time-seeded System.Random so later draws don't
            // hit null, but that stream then no longer matches the saved one. Effects likewise
            // falls back to an empty list.
            RunManager.Instance.随机卡牌奖励种子 = 随机卡牌奖励种子 ?? new Random();
            RunManager.Instance.随机心法种子 = 随机心法种子 ?? new Random();
            RunManager.Instance.商店种子 = 商店种子 ?? new Random();
            // 药水种子 goes back into 随机道具种子, the generator it was read from.
            RunManager.Instance.随机道具种子 = 药水种子 ?? new Random();
            RunManager.Instance.精英奖励种子 = 精英奖励种子 ?? new Random();
            RunManager.Instance.盗贼奖励种子 = 盗贼奖励种子 ?? new Random();
            RunManager.Instance.战斗洗牌种子 = 战斗洗牌种子 ?? new Random();
            RunManager.Instance.切换武器种子 = 切换武器种子 ?? new Random();
            RunManager.Instance.Buff概率种子 = Buff概率种子 ?? new Random();
            RunManager.Instance.随机伤害种子 = 随机伤害种子 ?? new Random();
            RunManager.Instance.随机意图种子 = 随机意图种子 ?? new Random();
            RunManager.Instance.通用项种子 = 通用项种子 ?? new Random();
            RunManager.Instance.Effects = Effects ?? new List<Effect>();
            RunManager.Instance.自定义模式 = 自定义模式;
            RunManager.Instance.每日挑战模式 = 每日挑战模式;
            // A stored 0 is treated as unset, so DrawCnt falls back to 5 and, below, PotionMax
            // falls back to 4. A saved DrawCnt of 6 is applied as 6, while a saved 0 becomes 5.
            Battle.Instance.DrawCnt = DrawCnt;
            if (DrawCnt == 0) Battle.Instance.DrawCnt = 5;
            PotionManager.Instance.PotionMax = PotionMax;
            if (PotionMax == 0) PotionManager.Instance.PotionMax = 4;
            RunManager.Instance.无伤通关 = 无伤通关;
            RunManager.Instance.FloorActivities = FloorActivities;
            Battle.Instance.isAmulet = isAmulet;

            // Only the displayed seed text is restored here; the generators above carry the actual
            // random state.
            GameManager.Instance.显示的随机数种子 = seed;

        }
    }
}
