/*
 * Drives one run of the card game as a scene singleton. RunStart (new run) or RunReload (restored
 * run) set up the hero, deck, items, ascension modifiers and a set of seeded random generators.
 * LoadLevel then moves the player between map nodes: it swaps backgrounds, plays hero enter and
 * exit animations, and hands control to the battle, event, shop or bonfire code. After a fight,
 * LevelReward pays crystals and may upgrade a card, and InitCardRewards, ObtainCard and
 * ShowCardRewards build the pick-one screen whose clicks Update consumes. Update also polls mouse,
 * keyboard and gamepad for the deck view, settings and relic pickup.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Newtonsoft.Json;
using Cysharp.Threading.Tasks;
using UnityEngine.Audio;
using UnityEngine.UI;
using TMPro;
using UnityEngine.VFX;
using UnityEngine.InputSystem;
namespace DeckBuildingGame
{
    /// <summary>
    /// Keeps almost all run state in public fields so battle, camp, map and item managers can read
    /// and change it through Instance. Awake resets the flags that survive between runs. RunStart
    /// or RunReload must run before LoadLevel, because they create Player, Deck, the random
    /// generators and the per-floor logs that later calls use.
    /// </summary>
    public class RunManager : MonoBehaviour
    {

        /// <summary>
        /// Set by the first instance to run Awake. A later duplicate destroys its own GameObject
        /// and returns early, so Instance always points at the surviving component.
        /// </summary>
        public static RunManager Instance { get; private set; }
        /// <summary>
        /// Static expression-bodied shortcut, so it reads Battle.Instance again on every use
        /// instead of keeping a reference that could go stale.
        /// </summary>
        private static Battle Battle => Battle.Instance;
        /// <summary>
        /// Builds the chapter label from StageCnt. The values 1, 2 and 3 pick 一, 二 and 三; any other
        /// value, including 0 or anything above 4, falls to 四. So StageCnt 2 yields 第二章. Music keys
        /// and ObtainCard's upgrade-rate key concatenate this label, so changing the mapping
        /// changes which system data entries are read.
        /// </summary>
        public string ChapterName
        {
            get
            {
                string number;
                switch (StageCnt)
                {
                    case 1: number = "一"; break;
                    case 2: number = "二"; break;
                    case 3: number = "三"; break;
                    default: number = "四"; break;
                }
                return "第" + number + "章";
            }
        }
        private void Awake()
        {
            // Singleton guard: a second RunManager in the scene removes itself before touching any
            // state, so the surviving instance's flags are never reset twice.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            else
            {
                Instance = this;
            }
            // Restores run flags to their defaults. DieCnt and RunTime start at -1. Update only
            // advances RunTime while it is zero or more, so -1 keeps the run clock stopped until
            // other code sets it.
            无伤通关 = true;
            CardPicking=false;
            IsTopUILocked=false;
            IsNextStage=false;
            TempleBanned=false;
            CanPawn=false;
            AtkIsUpgraded=false;
            PotionIsCertain=false;
            SoulReaping=false;
            ClawSharpenCnt=0;
            ShootCnt=0;
            DieCnt=-1;
            isBottomUIOpened=true;
            // The two multipliers start at 1 and the flat bonus at 0, so LevelReward's crystal
            // formula and ObtainCard's upgrade chance are unmodified until ascension or items
            // change them.
            ExtraUpdateRate=1;
            ExtraCrystalRate=1;
            ExtraCrystalAmount=0;
            ShopDiscount=0;
            RoguePresent=false;
            MustGao=false;
            ShopFree=false;
            InitialShot=3;
            ClickDelay=0;
            // Restores the default per-weapon shot table and gives Battle its own array through
            // ToArray, so later edits to WeaponShot do not reach Battle's caps. This line
            // dereferences Battle.Instance, so the battle singleton must already exist when this
            // Awake runs.
            WeaponShot=new int[]{1,2,1,-1};
            Battle.Instance.WeaponShotCaps=WeaponShot.ToArray();
            RunTime=-1;
            // nowState remembers the controller state to restore when the settings panel closes.
            // It starts in cardState and is reset to that after every close.
            nowState=GameManager.ControllerState.cardState;
        }
        public Vector3 PlayerPosition;
        public Vector3 EnemyPosition;
        [HideInInspector]
        public Unit Player;
        public RoadMap Map;
        public TalentManager Talent;
        public StartSceneController StartSceneCtrl;
        [HideInInspector]
        public List<CardInfo> Deck;
        public TextMeshPro DeckCntText;
        [HideInInspector]
        public int No; // 卡牌的序列号
        /// <summary>
        /// Counts card animations in progress. Each animation raises it on entry and lowers it on
        /// exit, and uses it to give its cards a distinct depth of -80 minus twice the count. For
        /// example, a second overlapping animation places its cards at z -84 while the first uses
        /// -82.
        /// </summary>
        public int CardAnimCnt;
        [HideInInspector]
        public List<string> CardRewards;
        [HideInInspector]
        public List<Item> Items;
        public List<Effect> Effects;
        public TextMeshPro 种子文本;
        public int SkillCnt;
        public List<string> SkillIds;
        public List<int> SkillCDs;
        public List<GameObject> SkillBtns;
        [HideInInspector]
        public bool CardPicking;
        /// <summary>
        /// Marks the reward screen as part of a post-combat reward. When the last pick or skip
        /// closes that screen, the flag is cleared and the camp screen is shown again.
        /// </summary>
        public bool IsLevelReward;
        /// <summary>
        /// While true, Update ignores every top-bar click, shortcut and Escape handler. Reward-card
        /// picking and relic pickup above that block still work.
        /// </summary>
        public bool IsTopUILocked;
        [HideInInspector]
        public int Crystal;
        [HideInInspector]
        public int RewardCnt;
        public int StrStack;
        public int DexStack;
        public int Shot;
        public int InitialShot;
        public int Charm;
        public int San;
        public int CostFirstTurn;
        public int CostCap;
        public int StageCnt;
        public int MusicPartCnt;
        /// <summary>
        /// CombatsToUpgrade and CombatsToDraw are the targets, and CTUCnt and CTDCnt are the
        /// counters. LevelReward increments both counters after each win. An upgrade fires when
        /// CTUCnt equals its target, and an extra reward set fires when CTDCnt is positive and
        /// equals its target. Both counters reset to 0 when they fire.
        /// </summary>
        public int CombatsToUpgrade;
        public int CTUCnt;
        public int CombatsToDraw;
        public int CTDCnt;
        public int AscensionLevel;
        /// <summary>
        /// Each of these counts reward screens still to show, including the one currently open.
        /// Picking or skipping decrements the counter while it is above 1, and a value of 1 closes
        /// the chain. For example, a value of 3 gives three screens in a row.
        /// </summary>
        public int ExtraDrawCnt;
        public int ThrowerDrawCnt;
        public int OldThingsDrawCnt;
        /// <summary>
        /// When set, the final pick or skip of a reward chain completes it with true, so code
        /// awaiting its Task resumes only after the whole chain has closed. TrySetResult keeps a
        /// second completion from throwing.
        /// </summary>
        public TaskCompletionSource<bool> DrawTcs;
        public int RelicRefreshCnt;
        public int BattleWinCnt;
        public int NormalEnemyCnt;
        public int UncommonEnemyCnt;
        public int EliteEnemyCnt;
        public int BossEnemyCnt;
        public float RunTime;
        public int score;
        public string lastEncounter;
        /// <summary>
        /// Built in RunStart from the configured drop chances as a two-entry weight list [chance, 1
        /// - chance]. Its draws are left to PseudoRandomHelper.
        /// </summary>
        public PseudoRandomHelper PotionRandom;
        public PseudoRandomHelper PillRandom;
        public Bonus_ CurBonusConfig;
        public bool CurKey;
        public GameObject SkipBtn;
        public GameObject DeckIcon;
        public GameObject TalentIcon;
        public GameObject SettingIcon;
        public GameObject CodexIcon;
        public GameObject ReturnIcon;
        public AudioMixer MainMixer;
        public TextMeshPro AscensionText;
        public TextMeshPro KeyText;
        public GameObject ClickBlock;
        
        /// <summary>
        /// Starts a fresh run from an event seed and a combat seed. It is async void, so callers
        /// cannot await it: the awaited HP changes, item grants and challenge effects finish on
        /// later frames. The save at the end happens only after all of them. CreateMap, called
        /// partway through, already triggers loading of the first level.
        /// </summary>
        public async void RunStart(int 事件随机数种子, int 战斗随机数种子, List<string> 自定义特效Para=null, GameType 游戏模式=GameType.Standard, int 自定义进阶数=0)
        {
            // A run not entered from the main menu clears StartSpineLoadingCompleted and shows the
            // codex icon. A main-menu run keeps the completion source for LoadLevel to complete,
            // and hides the icon.
            if (!GameManager.Instance.EnterByMain)
            {
                GameManager.Instance.StartSpineLoadingCompleted=null;
                CodexIcon.SetActive(true);
            }
            else
            {
                CodexIcon.SetActive(false);
            }
            var preTime = Time.time;
            Debug.Log(preTime.ToString("F4"));
            // In online mode, UnityEngine.Random is seeded with the event seed, so its later draws
            // in this run follow from that seed.
            if(GameManager.Instance.联机模式) UnityEngine.Random.InitState(事件随机数种子);
            if (GameManager.Instance.开局音乐静音) SettingManager.Instance.SetVolumn("Music", 0, false);
            GameManager.Instance.PlayHistory.OnRunStart();
            // Clears the per-run lists and counters. Awake only runs once per scene, so these
            // values would otherwise carry over from a previous run.
            exploitCrystalAmount=0;
            CardAnimCnt = 0;
            No = 0;
            score=0;
            SkillCnt=0;
            SkillIds = new List<string>();
            SkillCDs=new List<int>();
            CardRewards=new List<string>();
            Items = new List<Item>();
            Relic=null;
            StageCnt = GameManager.Instance.进章节序号;
            HeroColor=DataManager.Instance.Get<Hero_>(GameManager.Instance.HeroId).Color;
            // From the main menu, a HeroIdx of -1 selects the ModAscensionLevel entry keyed by
            // HeroId; otherwise it uses the AscensionLevels slot at that index. Any other entry
            // path uses 手动调进阶. Custom and daily challenge modes then replace it with the passed
            // level, and online mode replaces everything with 5.
            AscensionLevel=GameManager.Instance.EnterByMain?(GameManager.Instance.HeroIdx()==-1?GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId]:GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()]):GameManager.Instance.手动调进阶;
            自定义模式=游戏模式==GameType.Custom;
            每日挑战模式=游戏模式==GameType.DailyChallenge;
            if(自定义模式||每日挑战模式)AscensionLevel=自定义进阶数;
            if(GameManager.Instance.联机模式)AscensionLevel=5;
            // Thresholds use >=, so each ascension level keeps every lower level's modifiers.
            // Level 11 and up sets NerfBonFire, 12 and up sets UseEventPlus, and 2 and up leaves
            // one relic refresh instead of two.
            UseEventPlus=AscensionLevel>=12;
            NerfBonFire=AscensionLevel>=11;
            RelicRefreshCnt=AscensionLevel>=2?1:2;
            // Levels 15 and 19 read a fraction from the Ascension_ table. ShopDiscount starts at 0
            // from Awake and goes negative. ExtraUpdateRate is multiplied by one minus the
            // fraction, so a fraction of 0.2 turns 1 into 0.8 and lowers ObtainCard's chance of
            // handing out an already upgraded card.
            if (AscensionLevel>=15)ShopDiscount-=Utils.ParseFloat(GetAscensionData(15));
            if (AscensionLevel>=19)ExtraUpdateRate*=1-Utils.ParseFloat(GetAscensionData(19));
            preTime = Time.time;
            Debug.Log(preTime.ToString("F4"));
            preTime = Time.time;
            Debug.Log(preTime.ToString("F4"));
            MusicPartCnt = 0;
            // The music key is built from the chapter label plus the digit 1, e.g. 音乐_第一章1 when
            // StageCnt is 1. MusicPartCnt starts at 0 and is only raised later, on floors 3 and 8.
            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_" + ChapterName + 1));
            // 初始化角色
            Player = new PlayerUnit();
            // The hero is created from GameManager's HeroId without a view. GeneratePlayer spawns
            // the visual unit later, when the first level that needs it loads.
            Player.Born(GameManager.Instance.HeroId, -1, false);
            // 初始化UI和牌组
            BottomUI.GetComponent<ClassSpriteController>().SetClass("UI(Class)", this.HeroColor);
            // Stores where the draw, discard and exhaust counters sit before any UI motion, so
            // Battle can move them and later return them to these spots.
            Battle.Instance.DrawOldPosition = Battle.Instance.DrawCntText.transform.parent.position;
            Battle.Instance.DiscardOldPosition = Battle.Instance.DiscardCntText.transform.parent.position;
            Battle.Instance.ExhaustOldPosition = Battle.Instance.ExhaustCntText.transform.parent.position;
            // Top-bar texts marked NotAutod are skipped here. Every bottom-bar text is refreshed
            // unconditionally.
            var scripts=GameObject.Find("TopBar").GetComponentsInChildren<UITextController>();
            for (int i = 0; i < scripts.Length; i++)
            {
                var script = scripts[i];
                if(!script.NotAutod)script.RefreshText();
            }
            scripts=BottomUI.GetComponentsInChildren<UITextController>();
            for (int i = 0; i < scripts.Length; i++)
            {
                var script = scripts[i];
                script.RefreshText();
            }
            // Slides the bottom bar off screen. It is not awaited, so the slide runs while setup
            // continues.
            HideBottomUI();
            // A zero delta changes no HP. The call only clamps CurHp into the range from 0 to
            // MaxHp and pushes the values to the HP text and, in online mode, to other players.
            await SetCurHp(0);
            // Level 18 and up lowers max HP by a rounded fraction. For example, MaxHp 80 with a
            // fraction of 0.1 gives SetMaxHp(-8): MaxHp becomes 72 and CurHp is clamped to 72. A
            // negative delta never raises CurHp.
            if (AscensionLevel>=18)await SetMaxHp(-Mathf.RoundToInt(Player.MaxHp*Utils.ParseFloat(GetAscensionData(18))));
            // Builds the starting deck from the hero config. Each card takes the next serial
            // number, so the first card gets 0 and No ends equal to the deck size.
            Deck = Player.HeroConfig.InitialDeck.Select(id => new CardInfo(id, No++, 0, 0, 0, 0, false, false, false,false,false, "")).ToList();
            #region 随机数种子
            float mostProb;
            mostProb=Utils.ParseFloat(GameManager.GetSystemData("道具掉落率"));
            // Level 17 and up scales the item drop chance by one minus its fraction. For example,
            // 0.4 with a fraction of 0.25 becomes 0.3, and the second weight becomes 0.7 so the
            // pair still sums to 1.
            if(AscensionLevel>=17)mostProb*=1-Utils.ParseFloat(GetAscensionData(17));
            PotionRandom = new PseudoRandomHelper(new List<float> { mostProb,1-mostProb});
            mostProb=Utils.ParseFloat(GameManager.GetSystemData("丹药掉落率"));
            PillRandom = new PseudoRandomHelper(new List<float> { mostProb,1-mostProb});
            // Rarity chances for pills are parsed from a JSON array in system data. Their meaning
            // per index is left to the code that reads PillRarities.
            PillRarities=JsonHelper.FromJson<float>(GameManager.GetSystemData("丹药等级概率"));
            #endregion
            // The reward-chain counters start at zero, so no extra draw screens or automatic
            // upgrades are pending at the start of a run.
            CombatsToUpgrade = 0;
            CombatsToDraw = 0;
            ExtraDrawCnt = 0;
            ThrowerDrawCnt = 0;
            OldThingsDrawCnt = 0;
            DrawTcs = null;
            // 初始化Player的状态参数
            Crystal = 0;RewardCnt=3;
            StrStack = 0;DexStack = 0;Shot=0;CostFirstTurn=5;CostCap=5;
            if(AscensionLevel>=20)CostFirstTurn-=1;
            // Each starting entry is looked up as a Talent_. An entry with a SkillID becomes a
            // skill button through AddSkill; otherwise it is granted as an item, silently because
            // isInitial is true.
            if(Player.HeroConfig.Item!=null)foreach (var itemId in Player.HeroConfig.Item)
            {
                var config=DataManager.Instance.Get<Talent_>(itemId);
                if(string.IsNullOrEmpty(config.SkillID))await AddItem(itemId,true);else AddSkill(config.SkillID);
            }
            // Below ascension 6 the run also starts with 伤药. From 13 up, the deck gains one 胆怯
            // card, using the 和尚 variant for that hero.
            if(AscensionLevel<6)await AddItem("伤药",true);
            if(AscensionLevel>=13)Deck.Add(new CardInfo((HeroColor=="和尚"?"和尚胆怯":"胆怯"), No++, 0, 0, 0, 0, false, false, false,false,false, ""));
            // Unless the 不知疲倦 effect is already present, each hero gets its own 重整 card. Unknown
            // heroes get the 侍卫 version. At ascension 1 and up the id gains a trailing "-", e.g.
            // 重整行囊-, which names a different card config.
            if(!Instance.HasEffect("不知疲倦"))switch (HeroColor) {
                case "道士":Deck.Add(new CardInfo("重整行囊"+(AscensionLevel>=1?"-":""), No++, 0, 0, 0, 0, false, false, false,false,false, ""));break;
                case "侍卫":Deck.Add(new CardInfo("重整架势"+(AscensionLevel>=1?"-":""), No++, 0, 0, 0, 0, false, false, false,false,false, ""));break;
                case "巫女":Deck.Add(new CardInfo("重整仪式"+(AscensionLevel>=1?"-":""), No++, 0, 0, 0, 0, false, false, false,false,false, ""));break;
                case "龙妹":Deck.Add(new CardInfo("重整心情"+(AscensionLevel>=1?"-":""), No++, 0, 0, 0, 0, false, false, false,false,false, ""));break;
                case "盗贼":Deck.Add(new CardInfo("重整工具"+(AscensionLevel>=1?"-":""), No++, 0, 0, 0, 0, false, false, false,false,false, ""));break;
                case "和尚":Deck.Add(new CardInfo("重整真言"+(AscensionLevel>=1?"-":""), No++, 0, 0, 0, 0, false, false, false,false,false, ""));break;
                default:Deck.Add(new CardInfo("重整架势"+(AscensionLevel>=1?"-":""), No++, 0, 0, 0, 0, false, false, false,false,false, ""));break;
            }
            // Starting crystals come from system data, scaled at level 16 and up by one minus the
            // fraction, then rounded. A zero start position plus isInitial makes SetCrystal skip
            // both the sound and the flying-piece animation.
            float inc=int.Parse(GameManager.GetSystemData("初始灵石"));
            if(AscensionLevel>=16)inc*=1-Utils.ParseFloat(GetAscensionData(16));
            SetCrystal(Mathf.RoundToInt(inc),Vector3.zero,true);

            AscensionText.text=AscensionLevel.ToString();
            // 初始化地图
            UnknownMapNode = null;
            RelicManager.Instance.Init(HeroColor);
            一意孤行=false;
            if(自定义特效Para!=null&&自定义特效Para.Contains("一意孤行")){
                一意孤行=true;
            }
            // CreateMap seeds the combat and event helpers, builds the map and fires LoadLevel for
            // the chapter's default event. That LoadLevel starts before the seeds below exist, so
            // its first synchronous steps cannot use them.
            CreateMap(事件随机数种子,战斗随机数种子,一意孤行);
            // Two generators cross-feed each other. The combat-seeded one draws a count from 0 to
            // 9, and the event-seeded one is advanced that many times, keeping the last value as
            // futureSeed (0 if the count is 0). The roles then swap to get randSeed. Identical
            // seeds therefore always reproduce identical derived seeds.
            var 战斗随机数种子1 = new System.Random(战斗随机数种子);
            var random2 = new System.Random(事件随机数种子);

            int futureSeed = 0;
            int randSeed = 0;
            int cnt = 战斗随机数种子1.Next(10);
            for (int i = 0; i < cnt; i++) futureSeed = random2.Next();
            cnt = random2.Next(10);
            for (int i = 0; i < cnt; i++) randSeed = 战斗随机数种子1.Next();

            // The remaining generators take successive draws from the event-seeded generator in
            // this fixed order. Inserting, removing or reordering a line changes the seed of every
            // generator created after it, which breaks reproducibility for saved or shared seeds.
            随机卡牌奖励种子 = new System.Random(futureSeed);
            商店种子 = new System.Random(random2.Next());
            随机道具种子 = new System.Random(random2.Next());
            精英奖励种子 = new System.Random(random2.Next());
            盗贼奖励种子 = new System.Random(random2.Next());
            战斗洗牌种子 = new System.Random(random2.Next());
            切换武器种子 = new System.Random(random2.Next());
            Buff概率种子 = new System.Random(random2.Next());
            随机伤害种子 = new System.Random(random2.Next());
            随机心法种子 = new System.Random(randSeed);
            随机意图种子 = new System.Random(random2.Next());
            通用项种子 = new System.Random(random2.Next());


            // Up to three challenge buttons are shown, one per configured effect id, each with its
            // framed sprite and name plus description as the intro. Slots beyond the list length
            // are hidden. Ids past the third still become effects, but get no button.
            if (自定义特效Para != null)
            {
                自定义特效 = new(自定义特效Para);

                for (int i = 0; i < 3; ++i)
                {
                    if (i >= 自定义特效Para.Count) // 如果特效列表中没有对应的特效，不显示按钮
                    {
                        自定义特效按钮[i].SetActive(false);
                    }
                    else // 显示按钮
                    {
                        var itemConfig = DataManager.Instance.Get<Challange_>(自定义特效Para[i]);
                        自定义特效按钮[i].GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Challenge/有边框/" + 自定义特效Para[i]);
                        自定义特效按钮[i].transform.GetComponent<UITextController>().RefreshIntro(itemConfig.Name + "\n" + itemConfig.Description);
                        自定义特效按钮[i].transform.Find("Name").gameObject.SetActive(false);
                        自定义特效按钮[i].SetActive(true);
                    }
                }
            }
            else // 自定义特效Para==null，说明为主菜单中普通游戏方式
            {
                自定义特效 = new();
                for (int i = 0; i < 3; ++i)
                {
                    自定义特效按钮[i].SetActive(false);
                }
            }
            preTime = Time.time;
            Debug.Log(preTime.ToString("F4"));
            // In online mode the lobby is told this player finished setup, then HP and score are
            // broadcast with 更新所有人 set to true.
            if(GameManager.Instance.联机模式)
            {
                SteamManager.Instance.currentLobby.Value.SendChatString(",RunStartFinished");
                SteamManager.Instance.广播血量(Player.CurHp,GameManager.Instance.联机index,更新所有人:true);
                SteamManager.Instance.广播分数(Instance.score,GameManager.Instance.联机index,更新所有人:true);
            }
            种子文本.text = GameManager.Instance.显示的随机数种子;
            // Challenge effects are registered here, after the deck, items and map already exist.
            // Any earlier HasEffect check in this method only sees effects added before this loop.
            foreach(var item in 自定义特效){
                await AddChallengeEffect(item);
            }
            // With 黑灯瞎火 active, the tower value becomes 9 unless it is 0, in which case it stays
            // 0.
            if(Effects.Any(effect=>effect.Id=="黑灯瞎火"))GameManager.Instance.SetCanTower(GameManager.Instance.GetCanTower()==0?0:9);
            // Offline runs are saved with the hero's first default event as the level id, after
            // all awaited setup above has finished.
            if(!GameManager.Instance.联机模式)SaveHelper.SaveRun(Player.HeroConfig.DefaultEvent[0], false, true);
        }
        /// <summary>
        /// Linear scan by id over Instance.Effects rather than this instance's list. An empty list
        /// returns false, and duplicate ids still return true on the first match.
        /// </summary>
        public bool HasEffect(string EffectId)
        {
            bool hasSpecificEffect = false;
            foreach (var effect in Instance.Effects)
            {
                if (effect.Id == EffectId) { hasSpecificEffect = true; break; }
            }
            return hasSpecificEffect;
        }
        /// <summary>
        /// Rebuilds a saved run. It assumes Deck, Items, Effects, Crystal, StageCnt and
        /// AscensionLevel were already filled from the save. It recreates the hero, re-registers
        /// items with their managers, restores HP and reloads the map. It does not reroll seeds or
        /// rebuild the deck.
        /// </summary>
        public async Task RunReload(int curHp, int maxHp, int cost)
        {
            // 初始化角色
            Player = new Unit();
            Debug.Log(GameManager.Instance.HeroId);
            Player.Born(GameManager.Instance.HeroId, -1, false);

            // Cost is restored right after Born, so any cost set by Born is replaced by the saved
            // value.
            Player.Cost = cost;
            if (!GameManager.Instance.EnterByMain)
            {
                CodexIcon.SetActive(true);
                StartCoroutine(CodexManager.Instance.Create());
            }
            else
            {
                CodexIcon.SetActive(false);
            }

            // 重新获得道具
            foreach (var item in Items)
            {
                // Items are handed straight to their managers by type, without calling AddItem. So
                // no pickup sound, no 红颜薄命 cards and no Obtained effects run a second time on
                // reload. Pills and unknown types are only logged.
                if (item.Config.Type== "通用心法" || item.Config.Type== "心法" || item.Config.Type== "丹药可见") ItemManager.Instance.AddItem(item,true);
                else if (item.Config.Type== "道具") PotionManager.Instance.AddPotion(item);
                else if (item.Config.Type== "丹药治疗"|| item.Config.Type== "丹药") Debug.Log("Pill named " + item.Id + " added.");
                else Debug.Log("Unknown type of talent / item.");
            }

            // Rebuilds the challenge-effect id list from the restored Effects, so the buttons
            // below match the saved run.
            自定义特效 = Effects.Select(i => i.Id).ToList();

            Relic=null;

            CrystalText.SetMoney(Crystal);
            CardRewards = new List<string>();
            Relic = null;

            // Lets the player end a turn immediately after reload.
            Battle.Instance.CanEndTurn = true;

            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_" + ChapterName + 1));

            BottomUI.GetComponent<ClassSpriteController>().SetClass("UI(Class)",this.HeroColor);
            Battle.Instance.DrawOldPosition = Battle.Instance.DrawCntText.transform.parent.position;
            Battle.Instance.DiscardOldPosition = Battle.Instance.DiscardCntText.transform.parent.position;
            Battle.Instance.ExhaustOldPosition = Battle.Instance.ExhaustCntText.transform.parent.position;
            foreach (var script in GameObject.Find("TopBar").GetComponentsInChildren<UITextController>())
            {
                if(!script.NotAutod)script.RefreshText();
            }
            foreach (var script in BottomUI.GetComponentsInChildren<UITextController>())
            {
                script.RefreshText();
            }
            HideBottomUI();
            // Max HP is restored before current HP so the current value is not clamped by the
            // newly born hero's max. For example, born at 70/70 and saved at 80/50: SetMaxHp(10)
            // gives 80/80, and SetCurHp(-30) gives 80/50. For saved 60/40: SetMaxHp(-10) gives
            // 60/60, and SetCurHp(-20) gives 60/40.
            await SetMaxHp(maxHp - Player.MaxHp);
            await SetCurHp(curHp - Player.CurHp);
            

            AscensionText.text=AscensionLevel.ToString();
            // Only these two ascension flags are recomputed. The economy modifiers set in RunStart
            // keep whatever values the loaded state holds.
            UseEventPlus=AscensionLevel>=12;
            NerfBonFire=AscensionLevel>=11;

            UnknownMapNode = null;
            // Map.Reload rebuilds the map from its own stored state instead of the seeded
            // CreateMap path.
            Map.Reload();
            种子文本.text = GameManager.Instance.显示的随机数种子;

            if (自定义特效 != null)
            {
                自定义特效 = new(自定义特效);

                for (int i = 0; i < 3; ++i)
                {
                    if (i >= 自定义特效.Count) // 如果特效列表中没有对应的特效，不显示按钮
                    {
                        自定义特效按钮[i].SetActive(false);
                    }
                    else // 显示按钮
                    {
                        var itemConfig = DataManager.Instance.Get<Challange_>(自定义特效[i]);
                        自定义特效按钮[i].GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("Challenge/有边框/" + 自定义特效[i]);
                        自定义特效按钮[i].transform.GetComponent<UITextController>().RefreshIntro(itemConfig.Name + "\n" + itemConfig.Description);
                        自定义特效按钮[i].transform.Find("Name").gameObject.SetActive(false);
                        自定义特效按钮[i].SetActive(true);
                    }
                }
            }


        }
        /// <summary>
        /// RunResult.NA means the run is still in progress. Any other result counts as ended.
        /// </summary>
        public bool IsRunEnded => result != RunResult.NA;
        private bool isBottomUIOpened;
        /// <summary>
        /// Each generator feeds one kind of random decision, so the draws of one system do not
        /// shift another's. RunStart creates all of them; RunReload does not.
        /// </summary>
        public System.Random 随机卡牌奖励种子;
        public System.Random 随机心法种子;
        public System.Random 商店种子;
        public System.Random 随机道具种子;
        public System.Random 精英奖励种子;
        public System.Random 盗贼奖励种子;
        public System.Random 战斗洗牌种子;
        public System.Random 切换武器种子;
        public System.Random Buff概率种子;
        public System.Random 随机伤害种子;
        public System.Random 随机意图种子;
        public System.Random 通用项种子;
        public float[] PillRarities;
        /// <summary>
        /// Per-floor logs of deck and item changes. LoadLevel copies them into a FloorActivity and
        /// clears them, so each activity holds what happened since the previous LoadLevel call.
        /// </summary>
        public List<string> CardPick=new();
        public List<string> CardPassed=new();
        public List<string> CardAdded=new();
        public List<string> CardRemoved=new();
        public List<string> ItemObtained=new();
        public List<string> ItemLost=new();
        public List<string> CardUpgraded=new();
        /// <summary>
        /// Running HP and crystal deltas for the current floor. SetCrystal and positive SetMaxHp
        /// calls add to them, and LoadLevel stores and zeroes them.
        /// </summary>
        public int moneyChangeCurrFloor;
        public int hpChangeCurrFloor;
        public RoomType roomType;
        public string encounterID;
        public string bonusId;
        private float coolDown=0;
        public GameManager.ControllerState nowState;
        /// <summary>
        /// Holds exactly three button objects. RunStart and RunReload index slots 0 to 2
        /// unconditionally.
        /// </summary>
        public List<GameObject> 自定义特效按钮;
        public List<string> 自定义特效;
        public bool 自定义模式;
        public bool 每日挑战模式;
        public bool 一意孤行;
        /// <summary>
        /// When set, the extra-draw chain hides the skip button. The flag clears itself once
        /// ExtraDrawCnt falls to 1 or below.
        /// </summary>
        public bool 不能放弃选项;
        /// <summary>
        /// Turned on by LoadLevel for battles when 唯快不破 is active; timer accumulates scaled seconds
        /// toward the penalty in 处理唯快不破.
        /// </summary>
        public bool 唯快不破计时;
        public float timer;
        public bool 多才多艺特效处理中;
        /// <summary>
        /// Runs every frame as async void. Each await lets the rest of this frame's Update finish
        /// later, while the next Update can already start. The checks run in order: relic pickup,
        /// then reward picking, then top-bar UI, and several early returns skip the later sections
        /// for that frame.
        /// </summary>
        private async void  Update()
        {
            // Shows 7/7 when the fourth chapter is unlocked, otherwise the tower value minus 2 out
            // of 7, e.g. a tower value of 5 shows 3/7.
            if(KeyText.transform.parent.gameObject.activeSelf)KeyText.GetComponent<TextMeshPro>().text =GameManager.Instance.允许进入第四章? "7/7":(GameManager.Instance.GetCanTower()-2)+"/7";

            // 如果蓄力状态没了就停掉效果
            if(Player!=null&&Player.GetBuff("蓄力") == null&&Player.UnitView!=null&&Player.UnitView.ChargeEfx!=null)
            {
                // Once the hero no longer has the 蓄力 buff, the charge animation stops and its
                // pooled effect goes back to the pool, so it cannot outlive the buff.
                Player.UnitView.StopChargeAnim();
                ObjectPoolManager.Instance.ReleaseObject(Player.UnitView.ChargeEfx);
                Player.UnitView.ChargeEfx = null;
            }

            处理唯快不破();

            // RunTime uses unscaled time, so slow motion or a zero time scale does not slow the
            // run clock. ClickDelay uses scaled time and stops counting once it is below zero.
            if (RunTime >= 0) RunTime += Time.unscaledDeltaTime;
            if (ClickDelay>=0)ClickDelay-=Time.deltaTime;
            // Shows the next turn's draw count. Outside battle, or before the battle has a player,
            // it falls back to +5.
            DrawCntText.text = "+"+(Battle.Instance!=null&&Battle.Instance.Player != null?await Battle.Instance.GetDrawCnt():5).ToString();

            if (Relic != null)
            {
                if (GameManager.Instance.ControllerInputMode)
                {
                    // With a gamepad the relic frame stays lit, and the south button picks the
                    // relic up unless the potion menu owns the controller.
                    Relic.transform.Find("Frame").gameObject.SetActive(true);
                    if(Relic.GetComponent<BoxCollider>().enabled&&GameManager.Instance.controllerState!= GameManager.ControllerState.potionState&&Gamepad.current.buttonSouth.wasPressedThisFrame)
                    {
                        // The collider is disabled before any await, so presses in later frames,
                        // which also check enabled, cannot start a second pickup while the walk
                        // animation runs.
                        Relic.GetComponent<BoxCollider>().enabled=false;
                        if (Player.UnitView.Unit.Config.Spine)
                        {
                            // 战士特殊动画
                            Player.UnitView.SetAnim("yidong", 1, false);
                            // Heroes with a Spine config walk to 1.6 units left of the relic, then
                            // wait for the "hit" event of the casting animation before the relic
                            // choice opens. After 0.5 seconds the hero snaps back to OldPosition.
                            var vec = Player.UnitView.transform.position;
                            vec.x = (Relic.transform.position - new Vector3(1.6f, 0.01f,0)).x;
                            await Player.UnitView.MoveTo(vec, 0.2f, Ease.Linear);
                            await TaskHelper.WaitEvent(Player.UnitView.SetAnim("tongyongshifa", 1), "hit");
                        }
                        RelicManager.Instance.Show();
                        await TaskHelper.Wait(0.5f);
                        Player.UnitView.transform.position = Player.UnitView.OldPosition;
                    }
                }
                else
                {
                    // With the mouse, the frame lights only while the cursor ray hits the relic's
                    // collider, and a left press on it starts the same pickup sequence as the
                    // gamepad path.
                    if (Camera.main != null && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),out RaycastHit hit) && hit.collider == Relic.GetComponent<BoxCollider>())
                    {
                        Relic.transform.Find("Frame").gameObject.SetActive(true);
                        if (Input.GetKeyDown(KeyCode.Mouse0))
                        {
                            Relic.GetComponent<BoxCollider>().enabled=false;
                            if (Player.UnitView.Unit.Config.Spine)
                            {
                                // 战士特殊动画
                                Player.UnitView.SetAnim("yidong", 1, false);
                                var vec = Player.UnitView.transform.position;
                                vec.x = (Relic.transform.position - new Vector3(1.6f, 0.01f,0)).x;
                                await Player.UnitView.MoveTo(vec, 0.2f, Ease.Linear);
                                await TaskHelper.WaitEvent(Player.UnitView.SetAnim("tongyongshifa", 1), "hit");
                            }
                            RelicManager.Instance.Show();
                            await TaskHelper.Wait(0.5f);
                            Player.UnitView.transform.position = Player.UnitView.OldPosition;
                        }
                    }
                    else Relic.transform.Find("Frame").gameObject.SetActive(false);
                }
            }

            // Reward picking waits until ClickDelay has run out, so input from the click that
            // opened the screen is not taken as a pick.
            if (CardPicking&&ClickDelay<=0)
            {
                if (GameManager.Instance.ControllerInputMode)
                {
                    Card hoverCard=null;
                    if (DisplayManager.Instance.ListedCards.Count>0)
                    {
                        // The hovered card is the listed card at DisplayManager's cursor index.
                        // With no listed cards, this returns and skips the rest of this frame's
                        // Update, including the top-bar handlers.
                        hoverCard=DisplayManager.Instance.ListedCards[DisplayManager.Instance.cardIndex];
                    }
                    if (hoverCard==null)return;
                    foreach (var card in DisplayManager.Instance.ListedCards)
                    {
                        // Exactly one listed card is flagged as hovered, the one equal to
                        // hoverCard, and every other card's flag is cleared.
                        card.CardView.isControllerModeHoved=hoverCard==card;
                    }
                    if (Gamepad.current.buttonSouth.wasPressedThisFrame &&!DisplayManager.Instance.IsShowingDeck&& hoverCard.CardView != null && DisplayManager.Instance.ListedCards != null && DisplayManager.Instance.ListedCards.Contains(hoverCard))
                    {
                        // The pick is delayed by 0.01 seconds before the card is recorded.
                        await TaskHelper.Wait(0.01f);
                        string cardId = hoverCard.Id;
                        // The pick becomes a new CardInfo with the next serial number, logged as
                        // both added and picked. Every other offered id is logged as passed, and
                        // only the picked card is excluded.
                        var info = new CardInfo(cardId, No++, 0, 0, 0,0, false, false, false, false, false, "");
                        Deck.Add(info);CardAdded.Add(info.Id);CardPick.Add(info.Id);
                        foreach(var id in CardRewards.Where(id=>id!=info.Id))CardPassed.Add(id);
                        // With 举一反三, two extra copies with their own serial numbers join the deck
                        // and are logged as added, but not as picked.
                        if (Instance.HasEffect("举一反三"))
                        {
                            Deck.Add(new CardInfo(hoverCard.Id, No++, 0, 0, 0,0, false, false, false, false, false, ""));
                            Deck.Add(new CardInfo(hoverCard.Id, No++, 0, 0, 0,0, false, false, false, false, false, ""));
                            CardAdded.Add(info.Id);CardAdded.Add(info.Id);
                        }
                        SfxManager.Instance.PlaySfx("选择卡牌");
                        CardFly(hoverCard.CardView.transform.position,DeckIcon.transform.position,hoverCard);

                        // After a pick, the first matching chain wins, in this order: a pending
                        // combat draw, camp draws, extra draws, thrown-weapon draws, then antique
                        // draws. The chosen chain hides the screen, waits 0.6 seconds for the
                        // hide, and shows a fresh set. The dock, extra, thrower and antique
                        // counters decrement while above 1; the combat draw resets CTDCnt to 0.
                        if (CTDCnt>0 && CTDCnt == CombatsToDraw&&IsLevelReward)
                        {
                            CTDCnt = 0;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards();
                            ItemManager.Instance.TriggerGlow("新发现");
                            ShowCardRewards();
                        }
                        else if (CampManager.Instance.DockDrawCnt > 1)
                        {
                            CampManager.Instance.DockDrawCnt -= 1;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards();
                            ShowCardRewards();
                        }
                        else if (ExtraDrawCnt > 1)
                        {
                            ExtraDrawCnt--;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            // Resets the gamepad cursor so the new set starts at its first card,
                            // since the new set could be shorter than the old cursor index.
                            DisplayManager.Instance.cardIndex=0;
                            InitCardRewards();
                            ShowCardRewards(Instance.不能放弃选项);
                            if(ExtraDrawCnt<=1)Instance.不能放弃选项=false;
                        }
                        else if (ThrowerDrawCnt > 1)
                        {
                            ThrowerDrawCnt--;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards(false,"投掷物");
                            ShowCardRewards();
                        }
                        else if(OldThingsDrawCnt > 1)
                        {
                            OldThingsDrawCnt--;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards(false,"古董+2");
                            ShowCardRewards();
                        }
                        else
                        {
                            // The chain is over: picking stops and waiting callers resume through
                            // DrawTcs. A post-combat reward returns to the camp screen and clears
                            // IsLevelReward, so the next chain will not reopen the camp.
                            CardPicking = false;
                            HideCardRewards();
                            DrawTcs?.TrySetResult(true);
                            if (IsLevelReward)
                            {
                                IsLevelReward = false;
                                await CampManager.Instance.Show();
                            }
                        }
                        return;
                    }
                }
                // 检测鼠标左击决定拿卡
                else if (Camera.main != null && Input.GetKeyUp(KeyCode.Mouse0)&&Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),out RaycastHit hit) && hit.collider== GameManager.Instance.LastHit && !DisplayManager.Instance.IsShowingDeck)
                {
                    // 点击到展示的卡牌
                    if (hit.collider.GetComponentInParent<CardView>() != null && DisplayManager.Instance.ListedCards != null && DisplayManager.Instance.ListedCards.Contains(hit.collider.GetComponentInParent<CardView>().Card) )
                    {
                        // A mouse pick only counts when the button is released over the collider
                        // held in GameManager.Instance.LastHit, the ray hits a card, and that card
                        // is in the listed set. It then follows the same recording and chaining
                        // steps as the gamepad path.
                        var card = hit.collider.GetComponentInParent<CardView>().Card;
                        string cardId = card.Id;
                        var info = new CardInfo(cardId, No++, 0, 0, 0,0, false, false, false, false, false, "");
                        Deck.Add(info);CardAdded.Add(info.Id);CardPick.Add(info.Id);
                        foreach(var id in CardRewards.Where(id=>id!=info.Id))CardPassed.Add(id);
                        if (Instance.HasEffect("举一反三"))
                        {
                            Deck.Add(new CardInfo(card.Id, No++, 0, 0, 0,0, false, false, false, false, false, ""));
                            Deck.Add(new CardInfo(card.Id, No++, 0, 0, 0,0, false, false, false, false, false, ""));
                            CardAdded.Add(info.Id);CardAdded.Add(info.Id);
                        }
                        SfxManager.Instance.PlaySfx("选择卡牌");
                        CardFly(hit.collider.GetComponentInParent<CardView>().transform.position,DeckIcon.transform.position,card);

                        if (CTDCnt>0 && CTDCnt == CombatsToDraw&&IsLevelReward)
                        {
                            CTDCnt = 0;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards();
                            ItemManager.Instance.TriggerGlow("新发现");
                            ShowCardRewards();
                        }
                        else if (CampManager.Instance.DockDrawCnt > 1)
                        {
                            CampManager.Instance.DockDrawCnt -= 1;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards();
                            ShowCardRewards();
                        }
                        else if (ExtraDrawCnt > 1)
                        {
                            ExtraDrawCnt--;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards();
                            ShowCardRewards(Instance.不能放弃选项);
                            if(ExtraDrawCnt<=1)Instance.不能放弃选项=false;
                        }
                        else if (ThrowerDrawCnt > 1)
                        {
                            ThrowerDrawCnt--;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards(false,"投掷物");
                            ShowCardRewards();
                        }
                        else if(OldThingsDrawCnt > 1)
                        {
                            OldThingsDrawCnt--;
                            HideCardRewards();
                            await TaskHelper.Wait(0.6f);
                            InitCardRewards(false,"古董+2");
                            ShowCardRewards();
                        }
                        else
                        {
                            CardPicking = false;
                            HideCardRewards();
                            DrawTcs?.TrySetResult(true);
                            if (IsLevelReward)
                            {
                                IsLevelReward = false;
                                await CampManager.Instance.Show();
                            }
                        }
                        return;
                    }

                    // Clicking the skip button during reward picking runs the same chain logic as
                    // a pick, without adding a card.
                    if (hit.collider.gameObject == SkipBtn)
                    {
                        await SkipBtnHasBeenPressed();
                        return;
                    }
                }
            }
            if (!IsTopUILocked)
            {
                if (Camera.main != null &&Input.GetKeyDown(KeyCode.Mouse0)&& Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),out RaycastHit hit))
                {
                    // The deck icon and the return icon share a handler. If the deck view is open,
                    // either one closes it; otherwise only the deck icon opens it.
                    if (hit.collider.gameObject == DeckIcon || hit.collider.gameObject == ReturnIcon)
                    {
                        if (DisplayManager.Instance.IsShowingDeck)
                        {
                            Debug.Log("Close the Display");
                            // Closing the deck view restores the battle state saved when it
                            // opened, forced to Normal if enemies remain and the player is alive.
                            // Any overlay that was open underneath, such as rewards, the reward
                            // panel, the map or the relic choice, is shown again.
                            Battle.PlayerState=Battle.BeforeViewState;
                            if(Battle.Enemies!=null&&Battle.Enemies.Count>0 && Battle.Player.Alive())Battle.PlayerState=BattleState.Normal;
                            ReturnIcon.SetActive(false);
                            DisplayManager.Instance.Hide();
                            if (CardPicking)ShowCardRewards(Instance.不能放弃选项);
                            if (RewardManager.Instance.IsShowed)RewardManager.Instance.Show();
                            if (Map.RoadPicking)await OpenMap();
                            if (RelicManager.Instance.isChoosing)RelicManager.Instance.Show();
                            return;
                        }
                        else if (hit.collider.gameObject == DeckIcon)
                        {
                            DisplayManager.Instance.TooltipText.text = Player.Config.Name + DataManager.GetTextForCurLangById(" 牌组");
                            // Opening the deck view saves the current battle state in
                            // BeforeViewState and switches to View. The close path and the
                            // shortcut branch both rely on that saved state.
                            DisplayManager.Instance.CreateAndShow(Deck, 0, false, 5, true,false,false,false,false,true);
                            DisplayManager.Instance.IsShowingDeck = true;
                            ReturnIcon.SetActive(true);
                            if(DeckIcon.transform.Find("Glow")!=null)DeckIcon.transform.Find("Glow").gameObject.SetActive(true);
                            Battle.Instance.BeforeViewState=Battle.Instance.PlayerState;
                            Battle.Instance.PlayerState=BattleState.View;
                            return;
                        }
                    }
                    // Reacts to the talent icon only when no level-up is running, or to the return
                    // icon. Closing the talent page reshows overlays and the bottom bar. Opening
                    // it hides the bottom bar, except in End or Prep battle states.
                    if (hit.collider.gameObject == TalentIcon && !TalentManager.Instance.IsLevelingUp || hit.collider.gameObject == ReturnIcon)
                    {
                        if (TalentManager.Instance.IsShowed)
                        {
                            ReturnIcon.SetActive(false);
                            if (CardPicking)ShowCardRewards(Instance.不能放弃选项);
                            if (RewardManager.Instance.IsShowed)RewardManager.Instance.Show();
                            if (Map.RoadPicking)await OpenMap();
                            if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && !isBottomUIOpened) ShowBottomUI();
                            return;
                        }
                        else if (hit.collider.gameObject == TalentIcon && !TalentManager.Instance.IsLevelingUp)
                        {
                            ReturnIcon.SetActive(true);
                            if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && isBottomUIOpened) HideBottomUI();
                            return;
                        }
                    }

                    if (hit.collider.gameObject == SettingIcon || hit.collider.gameObject == SettingManager.Instance.CloseBtn)
                    {
                        if (SettingManager.Instance.IsShowed)
                        {
                            // While the back-confirm dialog is open, clicks on the settings
                            // controls are ignored, so settings cannot close underneath the
                            // dialog.
                            if (BackConfirm.Instance.transform.Find("Root").gameObject.activeSelf) return;
                            SettingManager.Instance.Hide();
                            if (CardPicking)ShowCardRewards(Instance.不能放弃选项);
                            if (RewardManager.Instance.IsShowed)RewardManager.Instance.Show();
                            if (Map.RoadPicking)await OpenMap();
                            if (RelicManager.Instance.isChoosing)RelicManager.Instance.Show();
                            // Closing settings restores the controller state saved when they
                            // opened. If that was endState, the battle is forced back to End.
                            // nowState then returns to cardState for the next opening.
                            GameManager.Instance.controllerState = nowState;
                            nowState=GameManager.ControllerState.cardState;
                            if (GameManager.Instance.controllerState == GameManager.ControllerState.endState)
                            {
                                Battle.Instance.PlayerState = BattleState.End;
                            }
                            if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && !isBottomUIOpened) ShowBottomUI();
                            return;
                        }
                        else if (hit.collider.gameObject == SettingIcon)
                        {
                            // Settings will not open over the summary panel or the history detail
                            // view. Opening them saves the controller state and switches it to
                            // settingState.
                            if (GameObject.Find("SummaryPanel").transform.Find("Root").gameObject.activeSelf||HistoryPageManager.Instance.isShowingInfo) return;
                            SettingManager.Instance.Show();
                            if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && isBottomUIOpened) HideBottomUI();
                            nowState = GameManager.Instance.controllerState;
                            GameManager.Instance.controllerState = GameManager.ControllerState.settingState;
                            return;
                        }
                    }

                    if (hit.collider.gameObject == CodexIcon)
                    {
                        // The codex icon only toggles the category menu. It does not return early,
                        // so the later Escape handling in the same frame can still run.
                        CodexManager.Instance.ToggleCategorySelectMenu();
                    }
                }
                else if(SettingManager.Instance.使用快捷键("查看牌组") || Input.GetKeyDown(KeyCode.Escape) && DisplayManager.Instance.IsShowingDeck
                ||(GameManager.Instance.ControllerInputMode&&Gamepad.current!=null&&GameManager.Instance.controllerState!=GameManager.ControllerState.settingState&&(Gamepad.current.leftShoulder.wasPressedThisFrame||Gamepad.current.buttonEast.wasPressedThisFrame&&DisplayManager.Instance.IsShowingDeck)))
                {
                    // Keyboard or gamepad shortcut for the deck view. Because this branch returns
                    // after closing, an Escape that closes the deck never also opens settings in
                    // the same frame.
                    if (DisplayManager.Instance.IsShowingDeck)
                    {
                        Debug.Log("Close the Display");
                        Battle.PlayerState=Battle.BeforeViewState;
                        if(Battle.Enemies!=null&&Battle.Enemies.Count>0 && Battle.Player.Alive())Battle.PlayerState=BattleState.Normal;
                        ReturnIcon.SetActive(false);
                        DisplayManager.Instance.Hide();
                        if (CardPicking)ShowCardRewards(Instance.不能放弃选项);
                        if (RewardManager.Instance.IsShowed)RewardManager.Instance.Show();
                        if (Map.RoadPicking)await OpenMap();
                        if (RelicManager.Instance.isChoosing)RelicManager.Instance.Show();
                        return;
                    }
                    else
                    {
                        // The shortcut will not open the deck view while the battle is already in
                        // View or End.
                        if(Battle.PlayerState==BattleState.View||Battle.PlayerState==BattleState.End)return;

                        DisplayManager.Instance.TooltipText.text = Player.Config.Name + DataManager.GetTextForCurLangById(" 牌组");
                        DisplayManager.Instance.CreateAndShow(Deck, 0, false, 5, true,false,false,false,false,true);
                        DisplayManager.Instance.IsShowingDeck = true;
                        ReturnIcon.SetActive(true);
                        if(DeckIcon.transform.Find("Glow")!=null)DeckIcon.transform.Find("Glow").gameObject.SetActive(true);
                        Battle.Instance.BeforeViewState=Battle.Instance.PlayerState;
                        Battle.Instance.PlayerState=BattleState.View;
                        return;
                    }
                }
                else if(GameManager.Instance.ControllerInputMode && SettingIcon.gameObject.activeSelf&&Gamepad.current.startButton.wasPressedThisFrame)
                {
                    // The gamepad start button toggles settings like a click on the settings icon,
                    // with the same state saving and restoring.
                    if (SettingManager.Instance.IsShowed)
                    {
                        if (BackConfirm.Instance.transform.Find("Root").gameObject.activeSelf) return;
                        SettingManager.Instance.Hide();
                        if (CardPicking)ShowCardRewards(Instance.不能放弃选项);
                        if (RewardManager.Instance.IsShowed)RewardManager.Instance.Show();
                        if (Map.RoadPicking)await OpenMap();
                        if (RelicManager.Instance.isChoosing)RelicManager.Instance.Show();
                        GameManager.Instance.controllerState = nowState;
                        nowState=GameManager.ControllerState.cardState;
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.endState)
                        {
                            Battle.Instance.PlayerState = BattleState.End;
                        }
                        if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && !isBottomUIOpened) ShowBottomUI();
                        return;
                    }
                    else if (SettingIcon.gameObject.activeSelf)
                    {
                        if (GameObject.Find("SummaryPanel").transform.Find("Root").gameObject.activeSelf||HistoryPageManager.Instance.isShowingInfo) return;
                        SettingManager.Instance.Show();
                        if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && isBottomUIOpened) HideBottomUI();
                        nowState = GameManager.Instance.controllerState;
                        GameManager.Instance.controllerState = GameManager.ControllerState.settingState;
                        return;
                    }
                }

                // Escape is ignored while ClickBlock is active, such as during AddItem's item
                // animation. With settings open, it first closes the back-confirm dialog, then
                // lets RollBackShortCut consume it, and only then closes settings.
                if (Input.GetKeyDown(KeyCode.Escape)&&!ClickBlock.activeSelf)
                {
                    if (SettingManager.Instance.IsShowed)
                    {
                        if (BackConfirm.Instance.transform.Find("Root").gameObject.activeSelf)
                        {
                            BackConfirm.Instance.Hide();
                            return;
                        }
                        if (SettingManager.Instance.RollBackShortCut()) return;
                        SettingManager.Instance.Hide();
                        if (CardPicking)ShowCardRewards(Instance.不能放弃选项);
                        if (RewardManager.Instance.IsShowed)RewardManager.Instance.Show();
                        if (Map.RoadPicking)await OpenMap();
                        if (RelicManager.Instance.isChoosing)RelicManager.Instance.Show();
                        GameManager.Instance.controllerState = nowState;
                        nowState=GameManager.ControllerState.cardState;
                        if (GameManager.Instance.controllerState == GameManager.ControllerState.endState)
                        {
                            Battle.Instance.PlayerState = BattleState.End;
                        }
                        if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && !isBottomUIOpened) ShowBottomUI();
                    }
                    else if(GameManager.Instance.controllerState != GameManager.ControllerState.FinishState)
                    {
                        // Escape opens settings unless the run is in FinishState or the summary
                        // panel, history detail, card info or a display panel is open.
                        if (GameObject.Find("SummaryPanel").transform.Find("Root").gameObject.activeSelf||HistoryPageManager.Instance.isShowingInfo) return;
                        if (CardInfoManager.Instance.IsShowed || DisplayManager.Instance.IsShowed) return;
                        SettingManager.Instance.Show();
                        if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && isBottomUIOpened) HideBottomUI();
                        nowState = GameManager.Instance.controllerState;
                        GameManager.Instance.controllerState = GameManager.ControllerState.settingState;
                    }
                }
                else if(GameManager.Instance.ControllerInputMode && Gamepad.current.buttonEast.wasPressedThisFrame&&!ClickBlock.activeSelf&&SettingManager.Instance.IsShowed&&!SettingManager.Instance.Dropdown&&!SettingManager.Instance.VolumeUsed)
                {
                    // The gamepad east button backs out of settings only when no dropdown or
                    // volume control is active, and never while the back-confirm dialog is open.
                    if (BackConfirm.Instance.transform.Find("Root").gameObject.activeSelf)
                    {
                        return;
                    }
                    if (SettingManager.Instance.RollBackShortCut()) return;
                    SettingManager.Instance.Hide();
                    if (CardPicking)ShowCardRewards(Instance.不能放弃选项);
                    if (RewardManager.Instance.IsShowed)RewardManager.Instance.Show();
                    if (Map.RoadPicking)await OpenMap();
                    if (RelicManager.Instance.isChoosing)RelicManager.Instance.Show();
                    GameManager.Instance.controllerState = nowState;
                    nowState=GameManager.ControllerState.cardState;
                    if (GameManager.Instance.controllerState == GameManager.ControllerState.endState)
                    {
                        Battle.Instance.PlayerState = BattleState.End;
                    }
                    if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep && !isBottomUIOpened) ShowBottomUI();
                }
            }
        }

        /// <summary>
        /// Skipping a reward screen uses the same chain order as a pick. CanPawn pays 15 crystals,
        /// animated from the skip button, before the chain decision. The offered ids are not logged
        /// as passed.
        /// </summary>
        public async Task SkipBtnHasBeenPressed()
        {
            if(CanPawn)
            {
                ItemManager.Instance.TriggerGlow("典当");
                SetCrystal(15,SkipBtn.transform.position);
            }
            if (CTDCnt>0 && CTDCnt == CombatsToDraw&&IsLevelReward)
            {
                CTDCnt = 0;
                HideCardRewards();
                await TaskHelper.Wait(0.6f);
                InitCardRewards();
                ItemManager.Instance.TriggerGlow("新发现");
                ShowCardRewards();
            }
            else if (CampManager.Instance.DockDrawCnt > 1)
            {
                CampManager.Instance.DockDrawCnt -= 1;
                HideCardRewards();
                await TaskHelper.Wait(0.6f);
                InitCardRewards();
                ShowCardRewards();
            }
            else if (ExtraDrawCnt > 1)
            {
                ExtraDrawCnt--;
                HideCardRewards();
                await TaskHelper.Wait(0.6f);
                InitCardRewards();
                ShowCardRewards(不能放弃选项);
                if(ExtraDrawCnt<=1)不能放弃选项=false;
            }
            else if (ThrowerDrawCnt > 1)
            {
                ThrowerDrawCnt--;
                HideCardRewards();
                await TaskHelper.Wait(0.6f);
                InitCardRewards(false,"投掷物");
                ShowCardRewards();
            }
            else if(OldThingsDrawCnt > 1)
            {
                OldThingsDrawCnt--;
                HideCardRewards();
                await TaskHelper.Wait(0.6f);
                InitCardRewards(false,"古董+2");
                ShowCardRewards();
            }
            else
            {
                HideCardRewards();
                CardPicking = false;
                DrawTcs?.TrySetResult(true);
                if (IsLevelReward)
                {
                    IsLevelReward = false;
                    await CampManager.Instance.Show();
                }
            }
        }
        /// <summary>
        /// Spawns the hero view on its first use at a hero-specific start point, which PlayerInAnim
        /// later moves from. It then sets OldPosition to the shared resting spot: PlayerPosition
        /// shifted in z by 30 plus the viewport height of PlayerPosition. If the view already
        /// exists, it is only moved to that spot.
        /// </summary>
        public async Task GeneratePlayer()
        {
            if (Player.UnitView == null)
            {
                if (HeroColor == "侍卫")await Player.Spawn(Camera.main.ViewportToWorldPoint(new Vector3(-0.12f,1.2f,0)), true);
                else if (HeroColor == "道士")await Player.Spawn(GameObject.Find("PlayerPosition").transform.position + new Vector3(-6, 0, 0), true);
                else if (HeroColor == "巫女")await Player.Spawn(GameObject.Find("PlayerPosition").transform.position + new Vector3(0,0,30+Camera.main.WorldToViewportPoint(new Vector3(0,GameObject.Find("PlayerPosition").transform.position.y,0)).y), true);
                else if (HeroColor == "龙妹")await Player.Spawn(GameObject.Find("PlayerPosition").transform.position, true);
                else await Player.Spawn(GameObject.Find("PlayerPosition").transform.position, true);
                Player.UnitView.OldPosition=GameObject.Find("PlayerPosition").transform.position+ new Vector3(0,0,30+Camera.main.WorldToViewportPoint(new Vector3(0,GameObject.Find("PlayerPosition").transform.position.y,0)).y);
                Player.UnitView.UpdateScale();
                if (HeroColor == "道士")
                {
                    // The 道士 hero starts each spawn with InitialShot loaded shots of 石弹. Each step
                    // raises the shot count by one before loading, so the default of 3 gives three
                    // shots.
                    for (int i = 0; i < InitialShot; i++)
                    {
                        await Battle.Instance.SetShot(Battle.Instance.CurShot + 1);
                        await Battle.Instance.LoadShot("石弹");
                    }
                }
                // The 盗贼 hero gets its own copy of the per-weapon shot table.
                if(HeroColor == "盗贼")Battle.Instance.CurWeaponShots=WeaponShot.ToArray();
            }
            else Player.UnitView.transform.position = GameObject.Find("PlayerPosition").transform.position + new Vector3(0,0,30+Camera.main.WorldToViewportPoint(new Vector3(0,GameObject.Find("PlayerPosition").transform.position.y,0)).y);
        }
        /// <summary>
        /// Moves the run to a map node. It logs the finished floor, updates the floor counter and
        /// cursor, closes the map, fades the background, swaps the hero out and in, and dispatches
        /// to battle, shop, initial event or bonfire. It is async void, so callers continue
        /// immediately. In-event loads skip saving and map handling.
        /// </summary>
        public async void LoadLevel(string levelId, bool isElite=false, bool isInitial = false,bool isInEvent = false,bool nextStage = false)
        {
            if(!isInEvent && !GameManager.Instance.联机模式)SaveHelper.SaveRun(levelId, isElite, isInitial);
            // Snapshots the per-floor logs before they are cleared, so this FloorActivity covers
            // everything since the previous LoadLevel call.
            var activity=new FloorActivity()
            {
                CardAdd=CardAdded.ToArray(),
                CardPass=CardPassed.ToArray(),
                CardPick=CardPick.ToArray(),
                CardRemove=CardRemoved.ToArray(),
                ItemObtain=ItemObtained.ToArray(),
                ItemLost=ItemLost.ToArray(),
                CardUpgrade=CardUpgraded.ToArray(),
                ChangeOfHp=hpChangeCurrFloor,
                ChangeOfMoney=moneyChangeCurrFloor,
                EncounterId=encounterID,
                Type=roomType,
                BonusId=bonusId
            };
            // The activity list is created lazily if it was set to null, e.g. by save loading.
            if(FloorActivities!=null)FloorActivities.Add(activity);else FloorActivities=new(){activity};
            CardAdded.Clear();CardPassed.Clear();CardPick.Clear();CardRemoved.Clear();ItemObtained.Clear();ItemLost.Clear();CardUpgraded.Clear();

            hpChangeCurrFloor=moneyChangeCurrFloor=0;encounterID=bonusId="";roomType=RoomType.NA;

            if (!isInEvent)
            {
                // The fourth chapter has 7 floors and the others 15, so CurrentFloor 4 shows 5/15
                // in chapter 2.
                Map.LevelCnt.text = (StageCnt>=4? Map.CurrentFloor+1+ "/7":Map.CurrentFloor+1 + "/15");
                if (!Player.HeroConfig.DefaultEvent.Contains(levelId))
                {
                    // Default events, the chapter starts, do not move the map cursor. Online, the
                    // cursor index is this player's lobby index and the new position is broadcast.
                    var pos=Map.getCursorNextPos(GameManager.Instance.联机模式?GameManager.Instance.联机index:0);
                    Map.CursorAnim(GameManager.Instance.联机模式?GameManager.Instance.联机index:0, pos);
                    if(GameManager.Instance.联机模式)SteamManager.Instance.广播移动(pos);
                }

                Debug.Log("is loading a level with ID: " + levelId);
                if (CampManager.Instance.IsShowed) await CampManager.Instance.Hide();
                // A leftover shop node is destroyed. An event node, whose name contains Event, is
                // kept for SwitchBackground to hide or destroy.
                if (UnknownMapNode != null && !UnknownMapNode.name.Contains("Event")) { Destroy(UnknownMapNode); UnknownMapNode = null; }
                if(Battle.Instance!=null)Battle.Instance.IsFlooded=false;
                Map.RoadPicking = false;
                await CloseMap();
            }
            Debug.Log("Map!: " + Map);
            Debug.Log("Player.HeroConfig!: " + Player);
            // Loading the chapter's default event replays the chapter-start sequence. For a new
            // stage, the hero exits after 0.3 seconds, the black curtain fades in and blocks
            // clicks, and the spine intro starts with no delay. The curtain then fades out in the
            // background, since BlackOut is not awaited.
            if (levelId == Player.HeroConfig.DefaultEvent[StageCnt - 1])
            {
                var speedOut = 1f;
                if (nextStage && Player.UnitView != null)
                {
                    await TaskHelper.Wait(0.3f);
                    await PlayerOutAnim();
                }
                if (nextStage)
                {
                    BlackCurtain.GetComponent<BoxCollider>().enabled = true;
                    await BlackCurtain.GetComponent<AlphaController>().FadeTo(1, speedOut);
                }

                StartSpineManager.Instance.Refresh();
                StartSpineManager.Instance.StartAnim(nextStage?0:0.2f);
                if (nextStage)BlackOut();
            }
            else if(GameManager.Instance.StartSpineLoadingCompleted!=null&&GameManager.Instance.EnterByMain)GameManager.Instance.StartSpineLoadingCompleted.SetResult(true);

            // Both lookups pass false, so an id that is neither a troop nor an event yields two
            // nulls. That routes the node to the bonfire branch below, unless it is Shop.
            var troopConfig = DataManager.Instance.Get<Troop_>(levelId, false);
            var eventConfig = DataManager.Instance.Get<InEvent_>(levelId, false);

            if (DataManager.Instance.Get<Troop_>(levelId, false)!=null)
            {
                Battle.Instance.LevelId = levelId;
                Battle.Instance.TurnCnt = 0;
            }
            // The background swap starts here but is not awaited yet, so the curtain fade runs
            // alongside the hero's exit animation. The initial load skips the swap entirely.
            Task taskBlack;
            if (!isInitial)
            {
                taskBlack = SwitchBackground(levelId, isElite, isInEvent, nextStage);
            }
            else taskBlack = null;
            if (Player.UnitView != null&&!nextStage)
            {
                await PlayerOutAnim();
            }
            Debug.Log("Player movement ends");
            if (taskBlack != null) await taskBlack;
            Debug.Log("Task black ends");
            if (troopConfig!=null||eventConfig!=null ||levelId=="Shop")
            {
                Task monsterGetIn = null;
                // The enemy entrance starts without being awaited. Every hero except 龙妹 then waits
                // 0.7 seconds before entering. Only the 4_R_两个鬼魂 troop makes the hero's entrance
                // wait for the enemies to finish landing.
                if (troopConfig!=null)
                {
                    monsterGetIn = Battle.Instance.EnemyLanding(troopConfig);
                    if (HeroColor != "龙妹") await TaskHelper.Wait(0.7f);
                }

                await GeneratePlayer();
                await PlayerInAnim();
                if (monsterGetIn != null && troopConfig!=null&& troopConfig.Monster1 == "4_R_两个鬼魂") await monsterGetIn;

                if (DataManager.Instance.Get<Troop_>(levelId, false)!=null)
                {
                    Debug.Log(levelId);
                    Battle.LoadLevel(levelId, isInEvent);
                }
                else if (levelId == "Shop")
                {
                    // MusicPartCnt only rises: floor 3 and up lifts it to at least 1, floor 8 and
                    // up to at least 2. The inner music volume ratio is set to 0.5 for the shop.
                    if (Map.CurrentFloor >= 3 && MusicPartCnt < 1)MusicPartCnt = 1;
                    if (Map.CurrentFloor >= 8 && MusicPartCnt < 2)MusicPartCnt = 2;
                    SettingManager.Instance.SetInnerVolumnRatio(bonfireMusicRatio);
                    UnknownMapNode = ResHelper.Instantiate("UnknownLevels/" + levelId);
                }
                else if (isInitial)
                {
                    Debug.Log(levelId);
                    SettingManager.Instance.SetInnerVolumnRatio(bonfireMusicRatio);
                    LoadEvent(levelId);
                }
            }
            else
            {
                // For bonfire-type nodes the hero view is removed with isFalseDead, so the run
                // does not end, before the bonfire screen opens.
                if (Player.UnitView != null)await Player.Die(isFalseDead: true);
                if (Map.CurrentFloor >= 3 && MusicPartCnt < 1)MusicPartCnt = 1;
                if (Map.CurrentFloor >= 8 && MusicPartCnt < 2)MusicPartCnt = 2;
                SettingManager.Instance.SetInnerVolumnRatio(bonfireMusicRatio);
                BonfireManager.Instance.Show(levelId);
            }
            // The 唯快不破 countdown starts fresh only for battle nodes.
            if(Instance.HasEffect("唯快不破")&&troopConfig!=null){timer=0;唯快不破计时=true;}
        }
        /// <summary>
        /// Fades the curtain over one second and only then disables its collider, so clicks stay
        /// blocked until it is fully transparent.
        /// </summary>
        private async Task BlackOut()
        {
            await BlackCurtain.GetComponent<AlphaController>().FadeTo(0, 1);
            BlackCurtain.GetComponent<BoxCollider>().enabled = false;
        }
        /// <summary>
        /// Runs from Update every frame while the countdown flag is set. Boss types (大BOSS, BOSS)
        /// get 45 seconds and other fights 25. For example, timer 12.7 in a normal fight shows 13.
        /// At the limit the flag is cleared before any await, so later frames cannot apply the
        /// penalty twice.
        /// </summary>
        private async void 处理唯快不破()
        {
            if(!唯快不破计时)return;
            if(Battle.Instance.Config==null)return;
            timer+=Time.deltaTime;
            if(!GameManager.Instance.唯快不破Countdown.gameObject.activeInHierarchy)GameManager.Instance.唯快不破Countdown.gameObject.SetActive(true);
            int unitTime=Battle.Instance.Config.Type=="大BOSS"||Battle.Instance.Config.Type=="BOSS"?45:25;
            GameManager.Instance.唯快不破Countdown.text = (unitTime-Mathf.FloorToInt(timer)).ToString();
            if (timer>=unitTime)
            {
                唯快不破计时=false;
                // The penalty gives 20 神力 to every live enemy except those whose id contains 九头蛇头,
                // then hides the countdown and refreshes all enemy intents.
                if(Battle.Instance.Enemies!=null)foreach (var enemy in Battle.Instance.Enemies.Where(enemy=>enemy!=null&&!enemy.Id.Contains("九头蛇头")))
                {
                    await enemy.AddBuff("神力", 20);
                }
                GameManager.Instance.唯快不破Countdown.gameObject.SetActive(false);
                if(Battle.Instance.Enemies!=null)foreach(var enemy in Battle.Instance.Enemies)enemy?.RefreshIntent();
            }
        }
        /// <summary>
        /// Instantiates the shared event prefab, tells it which event id to run, and fades in its
        /// title.
        /// </summary>
        private void LoadEvent(string levelId)
        {
            UnknownMapNode = ResHelper.Instantiate("UnknownLevels/Event");
            UnknownMapNode.GetComponent<Event>().Id = levelId;
            UnknownMapNode.transform.Find("Title").GetComponent<Anim_FadeIn>().FadeIn();
        }

        /// <summary>
        /// Drops the relic orb after a win. An x outside 0 to 9 is replaced by 4.29, keeping the
        /// orb on screen. 大BOSS fights create two relic choices and other fights one. The collider
        /// is enabled because Update only reacts to an enabled one, and after 0.2 seconds the orb
        /// floats to 2.5 above the hero's height.
        /// </summary>
        public async void ProduceRelic(Vector3 pos)
        {
            if (pos.x < 0 || pos.x > 9) pos.x = 4.29f;
            AnimOnPoint("妖怪内丹生成", pos);
            RelicManager.Instance.Create(Battle.Instance.Config.Type == "大BOSS" ? 2 : 1);
            Relic = ObjectPoolManager.Instance.GetObject("Effects", "妖怪内丹");
            Relic.GetComponent<BoxCollider>().enabled = true;
            Relic.transform.position = pos;
            await TaskHelper.Wait(0.2f);
            Relic.transform.DOBlendableLocalMoveBy(new Vector3(pos.x, GameObject.Find("PlayerPosition").transform.position.y + 2.5f, pos.z) - pos, 0.30f);
        }

        /// <summary>
        /// Post-combat payout. IsNextStage only ever switches on here. A pending relic choice is
        /// completed and the orb released, which in chapter 4 only happens after the 大BOSS fight.
        /// The camp screen is then built and shown before the possible automatic upgrade.
        /// </summary>
        public async Task LevelReward(int crystal,int eventCrystal, bool hasTalent, bool isNextStage,bool backToEvent)
        {
            if (!IsNextStage) IsNextStage = isNextStage;
            BattleWinCnt++;
            CTDCnt++;
            CTUCnt++;
            if (hasTalent&&(StageCnt!=4||StageCnt==4&&Battle.Instance.Config.Type=="大BOSS"))
            {
                await RelicManager.Instance.PickComplete();
                ObjectPoolManager.Instance.ReleaseObject(Relic);
                Relic=null;
            }

            // Crystal reward is floor(base × ExtraCrystalRate) + ExtraCrystalAmount, plus
            // ExtraCrystalAmount again when a relic was earned. For example, base 25, rate 1.2,
            // amount 5 and a relic gives 30 + 5 + 5 = 40.
            crystal = Mathf.FloorToInt(crystal * ExtraCrystalRate) + ExtraCrystalAmount+(hasTalent?ExtraCrystalAmount:0);
            Map.ShowLine();
            Debug.Log(backToEvent);
            CampManager.Instance.Create("Combat", crystal,eventCrystal, hasTalent, backToEvent);
            await CampManager.Instance.Show();
            // When the counter reaches its target, one random deck card is upgraded. Eligible
            // cards are those with a "+" version and rarity 0 or more, 放箭连弩, or 古董 cards with a
            // next "+N" version. The animation plays from the old id before the id changes.
            if (CTUCnt == CombatsToUpgrade)
            {
                ItemManager.Instance.TriggerGlow("磨练意志");
                PlayerAnim("红增益测试");
                CTUCnt = 0;
                var allowedConfigs = Deck.Where(c => DataManager.Instance.GetAll<Card_>().Any(ci=>ci.id==c.Id+"+") && DataManager.Instance.Get<Card_>(c.Id).Rarity >= 0 || c.Id=="放箭连弩" || DataManager.Instance.Get<Card_>(c.Id).Tag != null && DataManager.Instance.Get<Card_>(c.Id).Tag.Contains("古董") && DataManager.Instance.GetAll<Card_>().Any(ci=>ci.id==(c.Id.Contains("+")?(c.Id.Split("+")[0]+"+"+(int.Parse(c.Id.Split("+")[1])+1)):(c.Id+"+1")))).ToList();
                var randCardInfo = allowedConfigs[Utils.随机数(0,allowedConfigs.Count)];
                await CardAnim(new(){randCardInfo},"upgrade",null);
                // 古董 cards count their upgrades: X becomes X+1 and X+2 becomes X+3. Every other
                // card just gains a trailing "+".
                if(DataManager.Instance.Get<Card_>(randCardInfo.Id).Tag != null && DataManager.Instance.Get<Card_>(randCardInfo.Id).Tag.Contains("古董"))
                {
                    randCardInfo.Id=(randCardInfo.Id.Contains("+")?(randCardInfo.Id.Split("+")[0]+"+"+(int.Parse(randCardInfo.Id.Split("+")[1])+1)):(randCardInfo.Id+"+1"));
                }
                else randCardInfo.Id += "+";
            }
            // On a stage change, healing starts 0.5 seconds after the camp screen finishes.
            if (isNextStage)
            {
                await TaskHelper.Wait(0.5f);
                await Battle.Instance.LevelStartHealing();
            }
        }
        /// <summary>
        /// Refills CardRewards until it reaches the target size. That is the cave count from system
        /// data in a cave; otherwise RewardCnt plus the Data of an 抽牌选择 bonus, so 3 with Data "1"
        /// gives 4. Every draw uses 随机卡牌奖励种子, so rejected duplicates consume extra draws and change
        /// all later rewards from that generator.
        /// </summary>
        public void InitCardRewards(bool isInCave = false, string eventMsg = "")
        {
            var invalidCardList = StringHelper.GetInvalidCardList();
            CardRewards.Clear();
            while (CardRewards.Count < (isInCave ? int.Parse(GameManager.GetSystemData("洞窟让领悟变几选一")) : RewardCnt + (CurBonusConfig?.Type == "抽牌选择" ? int.Parse(CurBonusConfig.Data) : 0)))
            {
                string nextCard;
                if (IsNextStage||eventMsg=="随机翡翠卡"||eventMsg=="随机银卡")
                {
                    // Once IsNextStage is set, this branch serves every screen regardless of
                    // eventMsg. Only 随机银卡 picks rarity 2; otherwise rarity 4, non-upgraded
                    // hero-color cards. A duplicate is redrawn only when the pool has at least
                    // three cards, so smaller pools can repeat an id.
                    var cardList = DataManager.Instance.GetAll<Card_>()
                    .Where(c => c.Rarity == (eventMsg=="随机银卡"?2:4) &&
                                 c.CardColor == Player.HeroConfig.CardColor &&
                                 !invalidCardList.Contains(c.id) && !c.id.Contains('+'))
                    .Select(c => c.id).ToList();
                    var randomCardIndex = 随机卡牌奖励种子.Next(0, cardList.Count);
                    string id = cardList[randomCardIndex];
                    // 如果卡池不足三张牌，此处会导致出现重复值，应当退出该循环
                    if (cardList.Count >=3 && CardRewards.Contains(id))
                    {
                        continue;
                    }
                    else CardRewards.Add(id);
                }
                else if(eventMsg=="升级后银卡")
                {
                    // 升级后银卡 offers already upgraded rarity 2 hero-color cards, with the same
                    // three-card duplicate rule.
                    var cardList = DataManager.Instance.GetAll<Card_>()
                    .Where(c => c.Rarity == 2 &&
                                 c.CardColor == Player.HeroConfig.CardColor &&
                                 !invalidCardList.Contains(c.id) && c.id.Contains('+'))
                    .Select(c => c.id).ToList();
                    var randomCardIndex = 随机卡牌奖励种子.Next(0, cardList.Count);
                    string id = cardList[randomCardIndex];
                    // 如果卡池不足三张牌，此处会导致出现重复值，应当退出该循环
                    if (cardList.Count >=3 && CardRewards.Contains(id))
                    {
                        continue;
                    }
                    else CardRewards.Add(id);
                }
                else if(eventMsg=="投掷物")
                {
                    // 投掷物 offers upgraded hero-color cards of rarity 1 or more tagged 投掷物.
                    var cardList = DataManager.Instance.GetAll<Card_>()
                    .Where(c => c.Rarity >= 1 &&
                                 c.CardColor == Player.HeroConfig.CardColor &&
                                 !invalidCardList.Contains(c.id) &&StringHelper.IsValidTag("投掷物",c.Tag) &&c.id.Contains('+'))
                    .Select(c => c.id).ToList();
                    var randomCardIndex = 随机卡牌奖励种子.Next(0, cardList.Count);
                    string id = cardList[randomCardIndex];
                    // 如果卡池不足三张牌，此处会导致出现重复值，应当退出该循环
                    if (cardList.Count >=3 && CardRewards.Contains(id))
                    {
                        continue;
                    }
                    else CardRewards.Add(id);
                }
                else if(eventMsg=="古董+2")
                {
                    // 古董+2 offers hero-color rarity -3 cards tagged 古董 whose id contains +2.
                    var cardList = DataManager.Instance.GetAll<Card_>()
                    .Where(c => c.Rarity == -3 &&
                                 c.CardColor == Player.HeroConfig.CardColor &&
                                 !invalidCardList.Contains(c.id) &&StringHelper.IsValidTag("古董",c.Tag) &&c.id.Contains("+2"))
                    .Select(c => c.id).ToList();
                    var randomCardIndex = 随机卡牌奖励种子.Next(0, cardList.Count);
                    string id = cardList[randomCardIndex];
                    // 如果卡池不足三张牌，此处会导致出现重复值，应当退出该循环
                    if (cardList.Count >=3 && CardRewards.Contains(id))
                    {
                        continue;
                    }
                    else CardRewards.Add(id);
                }
                else
                {
                    // For ordinary drops, a 全都是 bonus makes every slot a bonus card and 至少包含一张
                    // only the first slot. Caves ignore the bonus.
                    if(!isInCave )
                    {
                        if(CurBonusConfig != null&&(CurBonusConfig.Type == "全都是"||CurBonusConfig.Type == "至少包含一张" && CardRewards.Count == 0))
                        {
                            nextCard = ObtainCard("掉落", CardRewards,"",true);
                        }
                        else
                        {
                            nextCard = ObtainCard("掉落", CardRewards);
                        }
                    }
                    else
                    {
                        nextCard = ObtainCard("掉落", CardRewards);
                    }

                    // With AtkIsUpgraded, any non-upgraded attack card drawn here gets a "+",
                    // without checking that the upgraded config exists.
                    if(AtkIsUpgraded&&!nextCard.Contains('+') && StringHelper.IsValidTag("攻击",DataManager.Instance.Get<Card_>(nextCard).Tag))nextCard = nextCard+'+';
                    CardRewards.Add(nextCard);
                }
            }
        }
        /// <summary>
        /// Picks one hero-color card id. First a rarity is chosen from configured weights, then a
        /// card within that rarity: by card Weight for 掉落 draws, uniformly otherwise. Rarities 1 to
        /// 7 are allowed, or only 8 with forceAncestor. 内伤 is returned when nothing qualifies.
        /// </summary>
        public string ObtainCard(string obtainSource, List<string> cardChosen, string cardTag = "",bool isBonus = false, bool forceNotUpdated = false, bool forceAncestor = false)
        {
            var invalidCardList = StringHelper.GetInvalidCardList();
            // Get card pool, store the card_ type data according to the requirement
            // 可选卡牌首先是符合致敬条件的卡牌，同时满足cardTag与isBonus的条件
            var allowedCardConfig = DataManager.Instance.GetAll<Card_>().Where(c =>
            !cardChosen.Contains((c.id.Contains('+') ? c.id.Substring(0, c.id.Length) : c.id)) &&
            !cardChosen.Contains((c.id.Contains('+') ? c.id : c.id + '+')) &&
            (forceAncestor ? c.Rarity == 8 : c.Rarity >= 1 && c.Rarity < 8) &&
            (cardTag == "" || StringHelper.IsValidTag(cardTag, c.Tag)) &&
            c.CardColor == Player.HeroConfig.CardColor &&
            !invalidCardList.Contains(c.id)).ToList();
            // A bonus whose Data is 升过级 keeps only upgraded ids. Every other case keeps only base
            // ids, so upgrades otherwise come only from the upgrade roll at the end.
            allowedCardConfig = allowedCardConfig.
                Where(c => (isBonus && CurBonusConfig.Data == "升过级" && c.id.Contains('+'))||
                (!c.id.Contains('+') &&
                (!isBonus || CurBonusConfig.Data != "升过级"))).ToList();
            // IsBonusCard applies the bonus's tag, rarity or cost filter and its key filter.
            if (isBonus) allowedCardConfig = allowedCardConfig.Where(IsBonusCard).ToList();

            if (allowedCardConfig.Count == 0)
            {
                Debug.Log("Bonus card is not existed.");
                return "内伤";
            }
            // Rarities 0 and 8 get a fixed weight of 100 when present. Rarities 1 to 4 read a
            // weight such as 掉落蓝牌权重 for rarity 2 with source 掉落, and absent rarities get 0.
            // mostProb is the sum.
            List<int> rarities = new() { 0, 1, 2, 3, 4, 8 };

            // Get the base probability for each rarity card to recruit. 
            float mostProb = 0;
            Dictionary<int, float> baseProbabilityList = new();

            foreach (int i in rarities)
            {
                if (allowedCardConfig.Any(c => c.Rarity == i))
                {
                    if (i == 0 || i == 8)
                    {
                        baseProbabilityList[i] = 100;
                    }
                    else baseProbabilityList[i] = Utils.ParseFloat(GameManager.GetSystemData(obtainSource + GetRarityName(i) + "牌权重"));
                }
                else
                {
                    baseProbabilityList[i] = 0;
                }
                mostProb += baseProbabilityList[i];
            }

            //Get the rarity of the card.
            double nextDouble= 随机卡牌奖励种子.NextDouble();
            // Cumulative selection. With weights 0, 60, 30, 10, 0, 0 and a draw of 0.75: the draw
            // fails 0.6 for rarity 1 and drops to 0.15, which is at most 0.3, so rarity 2 is
            // chosen. If floating-point leftovers pass every rarity, the method falls through to
            // 内伤.
            foreach (int i in rarities)
            {
                if (nextDouble <= baseProbabilityList[i] / mostProb)
                {
                    List<string> cardIdList = allowedCardConfig.Where(c => c.Rarity == i).Select(c=>c.id).ToList();
                    if(cardIdList.Count==0)cardIdList=allowedCardConfig.Where(c => c.Rarity == i).Select(c=>c.id).ToList();
                    if(cardIdList.Count==0)
                    {
                        Debug.Log("稀有度" + i.ToString() + "可供选择的牌不足");
                    }
                    string returnValue = null;
                    if (obtainSource == "掉落")
                    {
                        // 使用新的概率分配系统
                        var cardWeights = new List<Tuple<string, float>>();
                        // Card weights come from each config's Weight. An id already on the reward
                        // screen keeps only 1/10000 of its weight, so repeats are rare but
                        // possible.
                        float totalBonusWeight = 0f;

                        // 计算每张卡的概率权重
                        foreach (string cardId in cardIdList)
                        {
                            float weight = DataManager.Instance.Get<Card_>(cardId).Weight;
                            // 如果已经含有，则本次选中概率除以1万
                            if (CardRewards.Contains(cardId))
                            {
                                weight /= 10000f;
                            }
                            totalBonusWeight += weight;
                            cardWeights.Add(new Tuple<string, float>(cardId, weight));
                        }

                        // 根据权重选择卡牌
                        float randomValue = (float)随机卡牌奖励种子.NextDouble();
                        // Walks the weights and subtracts each normalized share until the draw
                        // fits. For example, weights 2 and 1 with a draw of 0.8: 0.8 fails the
                        // first share of 0.667, drops to 0.133, and picks the second card.
                        foreach (var cardWeight in cardWeights)
                        {
                            if (randomValue < cardWeight.Item2 / totalBonusWeight)
                            {
                                returnValue = cardWeight.Item1;
                                break;
                            }
                            randomValue -= cardWeight.Item2 / totalBonusWeight;
                        }

                        if (string.IsNullOrEmpty(returnValue))
                        {
                            Debug.Log("本该是掉落牌但没选中");
                            return "内伤";
                        }
                    }
                    else returnValue = cardIdList[随机卡牌奖励种子.Next(0, cardIdList.Count())];
                    // An unforced base card becomes upgraded when another draw is below the
                    // chapter and source rate times ExtraUpdateRate, and only if a "+" config
                    // exists. This extra draw always advances 随机卡牌奖励种子 unless an earlier condition
                    // short-circuits it.
                    if (!forceNotUpdated && !returnValue.Contains('+') && 随机卡牌奖励种子.NextDouble() < Utils.ParseFloat(GameManager.GetSystemData("升级过的牌率（" + ChapterName + obtainSource + "）")) * ExtraUpdateRate && DataManager.Instance.GetAll<Card_>().Any(ci=>ci.id==returnValue+"+"))
                    {
                        returnValue += '+';
                    }
                    return returnValue;
                }
                nextDouble -= baseProbabilityList[i] / mostProb;
            }
            return "内伤";
        }
        public async void ShowCardRewards(bool 不能放弃 = false)
        {
            // A set whose size equals the cave count is treated as the cave layout: the prompt
            // goes in the tooltip, the display gets 5 instead of the card count, and the skip
            // button is left as it was. Any other size shows the skip button unless 不能放弃 is set.
            bool haveTwo = CardRewards.Count == int.Parse(GameManager.GetSystemData("洞窟让领悟变几选一"));
            if (haveTwo)
                DisplayManager.Instance.TooltipText.text = DataManager.GetTextForCurLangById("选择1张牌加入牌组");
            else DisplayManager.Instance.TitleText.text = DataManager.GetTextForCurLangById("选择1张牌加入牌组");
            CardPicking = true;
            // Reward cards are shown as display-only CardInfo entries with serial number 0. The
            // deck entry with a real number is only created when Update records a pick.
            DisplayManager.Instance.CreateAndShow(CardRewards.Select(cardId => new CardInfo(cardId, 0, 0, 0, 0, 0, false, false, false,false,false, "")).ToList(), 0, false, haveTwo ? 5 : CardRewards.Count, haveTwo, false, true, false, false, true);
            if (!haveTwo)
            {
                SkipBtn.SetActive(true);
                if(不能放弃)SkipBtn.SetActive(false);
            }
            await TaskHelper.Wait(0.1f);
        }
        /// <summary>
        /// Hides the display and the skip button together. Picking and chain state are left to the
        /// caller.
        /// </summary>
        public void HideCardRewards()
        {
            DisplayManager.Instance.Hide();
            SkipBtn.SetActive(false);
        }
        public Bonus_ ObtainBonus(string levelId)
        {
            // Get the level ID.
            if (levelId.Contains('+'))
            {
                // Remove the '+' for later use
                levelId = levelId.Substring(0, levelId.Length - 1);
            }
            else
            {
                // Not an upgraded version level.
                return null; //the current level does not contain a bonus
            }
            // Only level ids containing "+" carry a bonus, and the last character is stripped, so
            // Troop+ looks up Troop. Typed troops other than 精锐 always get 获得一个心法点数. Untyped or 精锐
            // troops draw from the 通用 and hero-class pools by weight, using the elite-reward
            // generator, with that id excluded.
            var levelConfig = DataManager.Instance.Get<Troop_>(levelId, false);
            if (levelConfig == null)return null;
            if (!string.IsNullOrEmpty(levelConfig.Type)&& levelConfig.Type != "精锐") return DataManager.Instance.GetAll<Bonus_>().FirstOrDefault(bn=>bn.id=="获得一个心法点数");
            var bonusPool = DataManager.Instance.GetAll<Bonus_>().Where(bn => (bn.Class == "通用"||bn.Class==HeroColor)&&bn.id!="获得一个心法点数").ToList();
            var bonusWeightList=bonusPool.Select(bn => bn.Weight).ToList();
            var probList = new PseudoRandomHelper(bonusWeightList);
            return bonusPool[probList.GetRandom(精英奖励种子)];
        }
        /// <summary>
        /// Interprets the bonus Data. For 稀有度N, the character at index 3 is the digit, so 稀有度3
        /// requires rarity 3. For 费用N it is the character at index 2, so 费用2 requires cost 2. Any
        /// other Data passes, and a non-empty InDescription must also appear in the card's
        /// BonusKey.
        /// </summary>
        private bool IsBonusCard(Card_ cardConfig)
        {
            bool isValid = true;
            switch (CurBonusConfig.Data)
            {
                case "攻击":
                    isValid = StringHelper.IsValidTag("攻击", cardConfig.Tag);
                    break;
                case "技能":
                    isValid = StringHelper.IsValidTag("技能", cardConfig.Tag);
                    break;
                case "稀有度1":
                case "稀有度2":
                case "稀有度3":
                case "稀有度4":
                    isValid = cardConfig.Rarity == CurBonusConfig.Data[3] - '0';
                    break;
                case "费用0":
                case "费用1":
                case "费用2":
                case "费用3":
                    isValid = cardConfig.Cost == CurBonusConfig.Data[2] - '0';
                    break;
            }
            return isValid && (string.IsNullOrEmpty(CurBonusConfig.InDescription) || cardConfig.BonusKey != null && cardConfig.BonusKey.Contains(CurBonusConfig.InDescription));
        }
        /// <summary>
        /// Seeds the combat and event helpers, sets the map's place weights and the troop pool,
        /// initializes the map, then fires the first LoadLevel without awaiting it.
        /// </summary>
        void CreateMap(int 事件随机数种子, int 战斗随机数种子,bool 一意孤行=false)
        {
            CombatHelper.Born(战斗随机数种子);
            EventHelper.Born(事件随机数种子);
            for (int i = 0; i < Map.PlaceCnt; i++)
            {
                // Each place weight comes from system data. At ascension 9 and up, places with
                // index above 2 are scaled by 0.87, e.g. 10 becomes 8.7. The modified weight
                // starts equal to the initial one.
                Map.LevelRandomEngine.InitialWeight[i] = Utils.ParseFloat(GameManager.GetSystemData(Map.NameViaIndex(i) + "权重"));
                if(i>2 && AscensionLevel>=9)Map.LevelRandomEngine.InitialWeight[i]*=0.87f;
                Map.LevelRandomEngine.ModifiedWeight[i] = Map.LevelRandomEngine.InitialWeight[i];
                Debug.Log(" i = " + i + " initial weight is " + Map.LevelRandomEngine.InitialWeight[i]);
            }
            // Troops with Weight above 1.01 are added to WeightList ten times each, so each one
            // contributes ten entries.
            var poolList=DataManager.Instance.GetAll<Troop_>().Where(l=>l.Weight>1.01).Select(l=>l.id).ToList();
            Debug.Log("weightList"+poolList.Count);
            foreach (string poolName in poolList)
            {
                for (int i = 0; i < 10; i++)
                {
                    Map.WeightList.Add(poolName);
                }
            }
            Map.Init(战斗随机数种子,一意孤行);
            LoadLevel(Player.HeroConfig.DefaultEvent[StageCnt - 1], false, true);
        }
        /// <summary>
        /// Shows the route choice. The camp screen and any shop node are hidden first. Each road's
        /// key label is shifted right by its name's text width with a zero-length tween, one road
        /// at a time. The cursor starts on the last road, and a 0.2 second click delay guards
        /// against the opening click.
        /// </summary>
        public async Task OpenMap()
        {
            if (CampManager.Instance.IsShowed) await CampManager.Instance.Hide();
            if (UnknownMapNode != null && !UnknownMapNode.name.Contains("Event")) UnknownMapNode.SetActive(false);
            await TaskHelper.Wait(0.3f);
            foreach (var line in Map.Roads)
            {
                await TaskHelper.Wait(line.transform.Find("Name").Find("Key").DOBlendableMoveBy(new Vector3(line.transform.Find("Name").GetComponent<TextMeshPro>().textBounds.size.x , 0, 0), 0));
            }
            Map.transform.Find("Title").Find("Text").GetComponent<TextMeshPro>().text = DataManager.GetTextForCurLangById("选择路线");
            Map.transform.Find("Title").gameObject.SetActive(true);
            Map.transform.Find("Background").gameObject.SetActive(true);
            Map.transform.Find("Background").GetComponent<Anim_FadeIn>().FadeIn();
            foreach (var road in Map.Roads)
            {
                road.SetActive(true);
                road.GetComponent<Anim_FadeIn>().FadeIn();
            }
            Map.roadIndex = Map.Roads.Count-1;
            Map.ClickDelay=0.2f;
        }
        /// <summary>
        /// Starts the fade-outs and returns an already completed task, so awaiting callers continue
        /// before the map has faded.
        /// </summary>
        Task CloseMap()
        {
            Debug.Log("Close map");
            Map.transform.Find("Title").gameObject.SetActive(false);
            Map.transform.Find("Background").GetComponent<Anim_FadeOut>().FadeOut(true);
            foreach (var road in Map.Roads)
            {
                road.GetComponent<Anim_FadeOut>().FadeOut(true);
            }
            return Task.CompletedTask;
        }

        public TextMeshPro CostIncText;
        public TextMeshPro DrawCntText;
        /// <summary>
        /// Closes every overlay that can sit above the run, for callers that need a clear screen.
        /// </summary>
        public void CloseTopUI()
        {
            HideCardRewards();
            RewardManager.Instance.Hide();
            if (Map.RoadPicking) CloseMap();
            SettingManager.Instance.Hide();
            RelicManager.Instance.Hide();
            CardInfoManager.Instance.Hide();
            ReturnIcon.SetActive(false);
        }
        /// <summary>
        /// Fades to black, unless a stage change already did, and replaces the background. Shops
        /// pick a random untyped troop background of this chapter whose floor range covers the next
        /// floor. Special locations combine the hero name, with 侍卫 for unknown heroes, and the
        /// location name. Battle or event setup then runs before the curtain lifts.
        /// </summary>
        public async Task SwitchBackground(string levelId, bool isElite, bool isInEvent,bool nextStage=false)
        {
            var troopConfig = DataManager.Instance.Get<Troop_>(levelId, false);
            var eventConfig = DataManager.Instance.Get<InEvent_>(levelId, false);
            var speedOut = 1f;
            var speedIn = 2f;
            if(!nextStage)await BlackCurtain.GetComponent<AlphaController>().FadeTo(1, speedOut);

            Debug.Log(HeroColor + Map.NameViaId(levelId));
            Debug.Log("游戏内场景/" + ((levelId=="Cave" || levelId=="Temple" || levelId=="Fall" || levelId=="Cellar" || levelId=="Buddhist")? Map.NameViaId(levelId) : troopConfig != null ?  troopConfig.BackGround : eventConfig!=null?"事件":"场景假的"));
            string backgroundName = "场景假的";
            if (levelId == "Shop")
            {
                Debug.Log(Map.CurrentFloor);
                var list = DataManager.Instance.GetAll<Troop_>().Where(c => c.Chapter == StageCnt && string.IsNullOrEmpty(c.Type) && c.FloorMin <= Map.CurrentFloor + 1 && c.FloorMax >= Map.CurrentFloor + 1).Select(c => c.BackGround).ToList();
                // The shop background draw uses Utils.随机数, not a seeded generator. In chapter 4 an
                // empty list falls back to 第四章测试场景.
                if (list.Count > 0) backgroundName = list[Utils.随机数(0, list.Count)];
                if (backgroundName == "场景假的" && StageCnt == 4) backgroundName = "第四章测试场景";
            }
            else if(levelId=="Cave" || levelId=="Temple" || levelId=="Fall" || levelId=="Cellar"
            || levelId=="Buddhist")
            {
                var heroName = HeroColor;
                switch(heroName)
                {
                    case "侍卫":case "道士":case "巫女":case "龙妹":case "盗贼":break;
                    default: heroName="侍卫"; break;
                }
                backgroundName = heroName + Map.NameViaId(levelId);
            }
            else if (troopConfig != null) backgroundName = troopConfig.BackGround;
            else if (eventConfig != null) backgroundName = "事件";

            
            var newBackground = ResHelper.Instantiate("游戏内场景/" + backgroundName);
            // Cave, Temple, Fall and Cellar backgrounds are enlarged slightly to 1.02.
            if (levelId=="Cave" || levelId=="Temple" || levelId=="Fall" || levelId=="Cellar")newBackground.transform.localScale=new Vector3(1.02f,1.02f,1);
            Debug.Log("Instantiate finishes");
            var oldGround = Background;
            Background = newBackground;
            // The new background is assigned before the old one is destroyed, so Background never
            // refers to a destroyed object.
            Destroy(oldGround);

            // Outside events, the previous event or shop node is destroyed. Inside an event, it is
            // only hidden, so the event can resume after its battle.
            if (UnknownMapNode != null && !isInEvent)
            {
                Destroy(UnknownMapNode);
                UnknownMapNode = null;
            }
            if(UnknownMapNode != null&&isInEvent)UnknownMapNode.SetActive(false);
            if (troopConfig!=null)
            {
                // A battle resets minion and small-boss slots, records the encounter and elite
                // flag, spawns the troop's background effect if one is named, and waits for enemy
                // setup before hiding the route line.
                lastEncounter = troopConfig.id;
                Battle.Instance.MinionCap = 0;
                Battle.Instance.MinionPositions = new List<Vector3>();
                Battle.Instance.SmallBossCap = 0;
                Battle.Instance.SmallBossPositions = new List<Vector3>();
                Battle.Instance.IsElite = isElite;
                if (!string.IsNullOrEmpty(troopConfig.Effect))
                {
                    Battle.Instance.BgdEfx = ObjectPoolManager.Instance.GetObject("Effects", troopConfig.Effect);
                }
                await Battle.Instance.EnemiesInit(troopConfig);
                Map.HideLine();
            }
            else if (eventConfig!=null)
            {
                Debug.Log(levelId);
                if (Map.CurrentFloor >= 3 && MusicPartCnt < 1)MusicPartCnt = 1;
                if (Map.CurrentFloor >= 8 && MusicPartCnt < 2)MusicPartCnt = 2;
                SettingManager.Instance.SetInnerVolumnRatio(bonfireMusicRatio);
                LoadEvent(levelId);
            }
            await TaskHelper.Wait(0.2f);
            if(!nextStage)
            {
                Debug.Log("black rises");
                await BlackCurtain.GetComponent<AlphaController>().FadeTo(0, speedIn);
            }
        }
        public float ClickDelay;
        /// <summary>
        /// Plays an effect on the hero's Hit point. Without a hero view, it plays at the
        /// background's EfxPosition instead and returns to the pool after its particle duration,
        /// but no sooner than 3 seconds.
        /// </summary>
        public void PlayerAnim(string animName)
        {
            if (Player.UnitView == null)
            {
                var anim = ObjectPoolManager.Instance.GetObject("Effects", animName);
                anim.transform.parent = Background.transform.Find("EfxPosition");
                anim.transform.localPosition = Vector3.zero;
                ObjectPoolManager.Instance.ReleaseObject(anim, Mathf.Max(3,anim.GetComponent<ParticleSystem>().main.duration));
            }
            else Player.UnitView.AnimOnPoint(animName, Player.UnitView.GetPoint("Hit", false));
        }
        public void AnimOnPoint(string animName, Vector3 pos)
        {
            var anim = ObjectPoolManager.Instance.GetObject("Effects", animName);
            anim.transform.position = pos;
            ObjectPoolManager.Instance.ReleaseObject(anim, Mathf.Max(3,anim.GetComponent<ParticleSystem>().main.duration));
        }
        /// <summary>
        /// Selects hero-specific positions, animations, backgrounds and cards throughout the class.
        /// Unknown values fall back to the 侍卫 cases where a default exists.
        /// </summary>
        public string HeroColor;//侍卫，道士，巫女，龙妹，盗贼
        [HideInInspector]
        public GameObject UnknownMapNode; //读取事件
        public GameObject Background;
        public GameObject BlackCurtain;
        public GameObject BottomUI;
        /// <summary>
        /// The relic orb currently on screen, or null. Update polls it for pickup, and LevelReward
        /// releases it.
        /// </summary>
        public GameObject Relic;
        public MoneyTextController CrystalText;
        public HpTextController HpText;
        public int[] WeaponShot=new int[]{1,2,1,-1};
        /// <summary>
        /// Starts the requested animation without awaiting it, then waits a fixed 1.2 seconds, so
        /// callers resume on that timer rather than when the animation ends. An unknown animType
        /// only waits.
        /// </summary>
        public async Task CardAnim(List<CardInfo> cardInfos, string animType, List<int> upgradeCnts = null, string keyword = "")//动画
        {
            switch (animType)
            {
                case "add": AddAnim(cardInfos); break;
                case "duplicate":DuplicateAnim(cardInfos); break;
                case "remove":RemoveAnim(cardInfos); break;
                case "upgrade": UpgradeAnim(cardInfos, upgradeCnts); break;
                case "keyword":KeywordAnim(cardInfos,keyword); break;
            }
            await TaskHelper.Wait(1.2f);
        }

        /// <summary>
        /// Spawns display copies at scattered positions, grows them from 0.1 scale, and after 0.7
        /// seconds replaces each with a flying copy heading to the deck icon. The spawn effects are
        /// released 1.5 seconds later.
        /// </summary>
        private async Task AddAnim(List<CardInfo> cardInfos)
        {
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);
                card.Born();
                card.Spawn(posList[i]);

                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_生成");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);

                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                cards.Add(card);
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                card.CardView.ScaleTo(1, 0.38f);
            }
            await TaskHelper.Wait(0.7f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                Destroy(cards[i].CardView.gameObject);
                CardFly(posList[i],DeckIcon.transform.position,cards[i]);
            }
            await TaskHelper.Wait(1.5f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
            }
            CardAnimCnt--;
        }

        /// <summary>
        /// Cards fly out of the deck icon, pause for 0.3 seconds, get the copy effect, and vanish
        /// in place without flying back.
        /// </summary>
        private async Task DuplicateAnim(List<CardInfo> cardInfos)
        {
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();var tasks=new List<Task>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);card.Born();
                card.Spawn(new Vector3(DeckIcon.transform.position.x, DeckIcon.transform.position.y, -80 - CardAnimCnt * 2));
                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                tasks.Add(card.CardView.MoveTo(posList[i], Quaternion.identity, 0.25f, Ease.Linear, 0));
                card.CardView.ScaleTo(1, 0.25f);
                cards.Add(card);
            }
            await Task.WhenAll(tasks);
            await TaskHelper.Wait(0.3f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_复制");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);
            }
            await TaskHelper.Wait(0.2f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                Destroy(cards[i].CardView.gameObject);
            }
            await TaskHelper.Wait(1.5f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
            }
            CardAnimCnt--;
        }

        private async Task RemoveAnim(List<CardInfo> cardInfos)
        {
            // With 抱残守缺, removal plays the failure animation instead, where the cards shake and
            // return to the deck.
            if(Instance.HasEffect("抱残守缺")){await FailToRemove(cardInfos,null);return;}
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();var tasks=new List<Task>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);card.Born();
                card.Spawn(new Vector3(DeckIcon.transform.position.x, DeckIcon.transform.position.y, -80 - 2 * CardAnimCnt));
                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                tasks.Add(card.CardView.MoveTo(posList[i], Quaternion.identity, 0.25f, Ease.Linear, 0));
                card.CardView.ScaleTo(1, 0.25f);
                cards.Add(card);
            }
            await Task.WhenAll(tasks);
            await TaskHelper.Wait(0.3f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_遗忘");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);
            }
            await TaskHelper.Wait(0.2f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                Destroy(cards[i].CardView.gameObject);
            }
            await TaskHelper.Wait(1.15f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
            }
            CardAnimCnt--;
        }
        /// <summary>
        /// cardCnts, when given, must match cardInfos in length and shows a count badge on each
        /// card. The cards shake for one second, then fly back to the deck icon.
        /// </summary>
        private async Task FailToRemove(List<CardInfo> cardInfos,List<int> cardCnts)
        {
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();var tasks=new List<Task>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);card.Born();
                card.Spawn(new Vector3(DeckIcon.transform.position.x, DeckIcon.transform.position.y, -80 - 2 * CardAnimCnt));
                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                tasks.Add(card.CardView.MoveTo(posList[i], Quaternion.identity, 0.16f, Ease.Linear, 0));
                card.CardView.ScaleTo(1, 0.16f);
                cards.Add(card);
            }
            await Task.WhenAll(tasks);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                if(cardCnts!=null)
                {
                    GameObject text = cards[i].CardView.transform.Find("CntText").gameObject;
                    text.GetComponent<TextMeshPro>().text = "× " + cardCnts[i];
                    text.SetActive(true);
                }
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_强化");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);
            }
            await TaskHelper.Wait(0.4f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                cards[i].CardView.transform.DOShakePosition(1, 2, 10, 90, false, true);
                cards[i].CardView.AllRefresh();
            }
            await TaskHelper.Wait(0.9f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
                Destroy(cards[i].CardView.gameObject);
                CardFly(posList[i],DeckIcon.transform.position,cards[i]);
            }
            CardAnimCnt--;
        }
        /// <summary>
        /// Display-only upgrade: after the effect, each shown card's id gets the same upgrade rule
        /// as LevelReward. Deck entries are left to the caller.
        /// </summary>
        public async Task UpgradeAnim(List<CardInfo> cardInfos, List<int> cardCnts)
        {
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();var tasks=new List<Task>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);card.Born();
                card.Spawn(new Vector3(DeckIcon.transform.position.x, DeckIcon.transform.position.y, -80 - 2 * CardAnimCnt));
                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                tasks.Add(card.CardView.MoveTo(posList[i], Quaternion.identity, 0.16f, Ease.Linear, 0));
                card.CardView.ScaleTo(1, 0.16f);
                cards.Add(card);
            }
            await Task.WhenAll(tasks);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                if(cardCnts!=null)
                {
                    GameObject text = cards[i].CardView.transform.Find("CntText").gameObject;
                    text.GetComponent<TextMeshPro>().text = "× " + cardCnts[i];
                    text.SetActive(true);
                }
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_强化");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);
            }
            await TaskHelper.Wait(0.4f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                if(cards[i].Config.Tag != null && cards[i].Config.Tag.Contains("古董"))
                {
                    cards[i].Id=(cards[i].Id.Contains("+")?(cards[i].Id.Split("+")[0]+"+"+(int.Parse(cards[i].Id.Split("+")[1])+1)):(cards[i].Id+"+1"));
                }
                else cards[i].Id += "+";
                cards[i].CardView.AllRefresh();
            }
            await TaskHelper.Wait(0.9f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
                Destroy(cards[i].CardView.gameObject);
                CardFly(posList[i],DeckIcon.transform.position,cards[i]);
            }
            CardAnimCnt--;
        }

        /// <summary>
        /// Sets the display flag named by keyword on each shown card. An unknown keyword only plays
        /// the effect.
        /// </summary>
        private async Task KeywordAnim(List<CardInfo> cardInfos, string keyword)
        {
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();var tasks=new List<Task>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);card.Born();
                card.Spawn(new Vector3(DeckIcon.transform.position.x, DeckIcon.transform.position.y, -80 - 2 * CardAnimCnt));
                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                tasks.Add(card.CardView.MoveTo(posList[i], Quaternion.identity, 0.16f, Ease.Linear, 0));
                card.CardView.ScaleTo(1, 0.16f);
                cards.Add(card);
            }
            await Task.WhenAll(tasks);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_强化");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);
            }
            await TaskHelper.Wait(0.4f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                switch (keyword)
                {
                    case "固有":
                        cards[i].IsInitial=true;
                        break;
                    case "虚无":
                        cards[i].IsFleeting=true;
                        break;
                    case "变大":
                        cards[i].IsBig=true;
                        break;
                    case "变小":
                        cards[i].IsSmall=true;
                        break;
                }
                cards[i].CardView.AllRefresh();
            }
            await TaskHelper.Wait(0.9f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
                Destroy(cards[i].CardView.gameObject);
                CardFly(posList[i],DeckIcon.transform.position,cards[i]);
            }
            CardAnimCnt--;
        }

        /// <summary>
        /// Cycles each shown card through random hero-color base cards of rarity 1 to 4 over ten
        /// rounds and returns the final ids, which the caller applies. Each draw removes its config
        /// from the pool, so ids never repeat and the pool must hold at least ten times as many
        /// configs as cards.
        /// </summary>
        public async Task<List<string>> TransformAnim(List<CardInfo> cardInfos)
        {
            if(Instance.HasEffect("抱残守缺")) return await FailToTransformAnim(cardInfos);
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();var tasks=new List<Task>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);
                card.Born();card.Spawn(new Vector3(DeckIcon.transform.position.x, DeckIcon.transform.position.y, -80 - 2 * CardAnimCnt));
                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                tasks.Add(card.CardView.MoveTo(posList[i], Quaternion.identity, 0.25f, Ease.Linear, 0));
                card.CardView.ScaleTo(1, 0.25f);
                cards.Add(card);
            }
            await Task.WhenAll(tasks);
            await TaskHelper.Wait(0.1f);
            var configs = DataManager.Instance.GetAll<Card_>().Where(ci => ci.Rarity > 0 && ci.Rarity <= 4 && ci.CardColor == Player.HeroConfig.CardColor && !ci.id.Contains('+')).ToList();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_变化");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);
            }
            int cnt = 0;
            while (cnt < 10)
            {
                for (int i = 0; i < cardInfos.Count; i++)
                {
                    int r = Utils.随机数(0, configs.Count);
                    cards[i].Id=configs[r].id;
                    configs.RemoveAt(r);
                    cards[i].CardView.AllRefresh();
                }
                // The pause between rounds shrinks from 0.1 seconds in the first round to about
                // 0.037 in the tenth, so the cycling speeds up toward the end.
                await TaskHelper.Wait(0.03f+0.07f/(cnt+1));
                cnt++;
            }

            await TaskHelper.Wait(0.8f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
                Destroy(cards[i].CardView.gameObject);
                CardFly(posList[i],DeckIcon.transform.position,cards[i]);
            }

            CardAnimCnt--;
            return cards.Select(c => c.Id).ToList();
        }
        /// <summary>
        /// The cards shake but keep their ids, so the returned list matches the input ids.
        /// </summary>
        private async Task<List<string>> FailToTransformAnim(List<CardInfo> cardInfos)
        {
            CardAnimCnt++;
            var posList = CardsPosHelper.GetRandomPos(cardInfos.Count);
            var cards = new List<Card>();var anims=new List<GameObject>();var tasks=new List<Task>();
            for (int i = 0; i < cardInfos.Count; i++)
            {
                posList[i] = new Vector3(posList[i].x, posList[i].y, -80-CardAnimCnt*2);
                var card=Battle.CreateCard(cardInfos[i],false);
                card.Born();card.Spawn(new Vector3(DeckIcon.transform.position.x, DeckIcon.transform.position.y, -80 - 2 * CardAnimCnt));
                card.CardView.ForBattle = false;card.CardView.ForDisplay = true;
                card.CardView.transform.localScale = new Vector3(0.1f, 0.1f, 1);
                tasks.Add(card.CardView.MoveTo(posList[i], Quaternion.identity, 0.25f, Ease.Linear, 0));
                card.CardView.ScaleTo(1, 0.25f);
                cards.Add(card);
            }
            await Task.WhenAll(tasks);
            await TaskHelper.Wait(0.1f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_变化");
                anim.transform.position = posList[i] + new Vector3(0, 0, -1);
                anims.Add(anim);
            }
            for (int i = 0; i < cardInfos.Count; i++)
            {
                cards[i].CardView.transform.DOShakePosition(1, 2, 10, 90, false, true);
                cards[i].CardView.AllRefresh();
            }
            await TaskHelper.Wait(0.8f);
            for (int i = 0; i < cardInfos.Count; i++)
            {
                ObjectPoolManager.Instance.ReleaseObject(anims[i]);
                Destroy(cards[i].CardView.gameObject);
                CardFly(posList[i],DeckIcon.transform.position,cards[i]);
            }
            CardAnimCnt--;
            return cards.Select(c => c.Id).ToList();
        }

        /// <summary>
        /// Sends a copy of the card along a Catmull-Rom curve to the end point in 0.3 seconds,
        /// spinning once in a random direction and shrinking to 0.2, then destroys the copy. The
        /// pooled trail is parented to the copy, so it goes with it.
        /// </summary>
        public void CardFly(Vector3 startPosition, Vector3 endPosition, Card card)
        {
            var time = 0.3f;
            if (card != null)
            {
                var startToEnd=endPosition-startPosition;
                var per=Vector3.Cross(startToEnd.normalized,Vector3.forward);
                // The middle point lies 32% of the way along, offset sideways by up to 15% of the
                // distance. For example, from (0,0,0) to (10,0,0) the perpendicular is (0,-1,0),
                // so the point is (3.2, y, 0) with y between -1.5 and 1.5.
                Vector3 pos3 = startPosition * 0.68f + endPosition * 0.32f + startToEnd.magnitude*0.15f * UnityEngine.Random.Range(-1f, 1f) * per;
                GameObject newCard = card.Copy(startPosition);
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌拖尾");
                anim.transform.position = startPosition;
                anim.transform.SetParent(newCard.transform);
                newCard.transform.DOPath(new Vector3[] { startPosition, pos3, endPosition }, time, PathType.CatmullRom, PathMode.Full3D, 10).SetEase(Ease.Linear).onComplete = () => { Destroy(newCard); };
                newCard.transform.DORotate(Vector3.forward * (360 * (UnityEngine.Random.Range(-1f, 1f) > 0 ? 1 : -1)), time, RotateMode.FastBeyond360).SetEase(Ease.InSine);
                newCard.transform.DOScale(0.2f, time).SetEase(Ease.OutQuart);
            }
        }
        public void CardFlyHigh(Vector3 startPosition, Vector3 endPosition, Card card)
        {
            var time = 0.4f;
            if (card != null)
            {
                // The high variant lifts the middle point 3 units up instead of a random sideways
                // offset, and takes 0.4 seconds.
                Vector3 pos3 = startPosition * 0.68f + endPosition * 0.32f + new Vector3(0, 3, 0);
                GameObject newCard = card.Copy(startPosition);
                var anim=ObjectPoolManager.Instance.GetObject("Effects", "卡牌拖尾");
                anim.transform.position = startPosition;
                anim.transform.SetParent(newCard.transform);
                newCard.transform.DOPath(new Vector3[] { startPosition, pos3, endPosition }, time, PathType.CatmullRom, PathMode.Full3D, 10).SetEase(Ease.Linear).onComplete = () => { Destroy(newCard); };
                newCard.transform.DORotate(Vector3.forward * (360 * (UnityEngine.Random.Range(-1f, 1f) > 0 ? 1 : -1)), time, RotateMode.FastBeyond360).SetEase(Ease.InSine);
                newCard.transform.DOScale(0.2f, time).SetEase(Ease.OutQuart);
            }
        }
        /// <summary>
        /// Plays a pooled particle effect at a point and returns it after its duration, but no
        /// sooner than 3 seconds. The next two methods do the same with different effects.
        /// </summary>
        public void CardBurn(Vector3 position)
        {
            var vfx=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_消散");
            vfx.transform.position = position;
            vfx.GetComponent<ParticleSystem>().Play();
            ObjectPoolManager.Instance.ReleaseObject(vfx,Mathf.Max(3,vfx.GetComponent<ParticleSystem>().main.duration));
        }
        public void CardRemove(Vector3 position)
        {
            var vfx=ObjectPoolManager.Instance.GetObject("Effects", "卡牌特效_遗忘");
            vfx.transform.position = position;
            vfx.GetComponent<ParticleSystem>().Play();
            ObjectPoolManager.Instance.ReleaseObject(vfx,Mathf.Max(3,vfx.GetComponent<ParticleSystem>().main.duration));
        }
        public void CardReturn(Vector3 position)
        {
            var vfx=ObjectPoolManager.Instance.GetObject("Effects", "卡牌返回");
            vfx.transform.position = position;
            vfx.GetComponent<ParticleSystem>().Play();
            ObjectPoolManager.Instance.ReleaseObject(vfx,Mathf.Max(3,vfx.GetComponent<ParticleSystem>().main.duration));
        }
        /// <summary>
        /// Slides the bottom bar back in. isBottomUIOpened makes repeated calls harmless, and
        /// Battle's IsShowingBottomUI stays true while the panels move. Hand cards are reparented
        /// to the middle panel so they move with it.
        /// </summary>
        public async Task ShowBottomUI()
        {
            if(isBottomUIOpened)return;
            Battle.Instance.IsShowingBottomUI = true;
            isBottomUIOpened = true;
            if(Battle.Instance.Hand!=null)foreach (var card in Battle.Instance.Hand)
            {
                card.CardView.transform.parent = BottomUI.transform.Find("Mid");
            }
            var tasks=new List<Task>();
            for (int i = 0; i < BottomUI.transform.childCount; i++)
            {
                var moveController = BottomUI.transform.GetChild(i).GetComponent<MoveController>();
                tasks.Add(moveController.MoveTo(moveController.OldPosition, 0.3f, Ease.OutExpo));
            }
            await Task.WhenAll(tasks);
            Battle.Instance.IsShowingBottomUI = false;
        }
        /// <summary>
        /// Before sliding the bar out, any card the player is still using is cancelled. Its aiming
        /// line and target frames are cleared, the battle returns to Normal, and the card snaps
        /// back to its hand slot. Cards already marked Used are left alone.
        /// </summary>
        public async void HideBottomUI()
        {
            if(!isBottomUIOpened)return;
            Battle.Instance.IsShowingBottomUI = true;
            isBottomUIOpened = false;
            if(Battle.Instance.Hand!=null)foreach (var card in Battle.Instance.Hand)
            {
                if(card.CardView.RefreshState!= CardView.CardRefreshState.Used)
                {
                    card.CardView.transform.parent = BottomUI.transform.Find("Mid");
                    if (card.IsAiming())//如果正在使用瞄准类卡牌
                    {
                        BezierHelper.EraseLine();
                        if (card.CardView.AimingUnit != null && card.CardView.AimingUnit.UnitView != null)
                        {
                            card.CardView.AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                            card.CardView.AimingUnit = null;
                        }
                    }
                    if(card.Config.Target!="随机"&&!card.IsAiming())
                    {
                        foreach (var unit in card.GetTargets(Battle.Instance.Player,null))
                        {
                            unit.UnitView?.transform.Find("Frame").gameObject.SetActive(false);
                        }
                    }
                    Battle.PlayerState = BattleState.Normal;
                    card.CardView.RefreshState = CardView.CardRefreshState.Normal;
                    var handID =Battle.Instance.Hand.IndexOf(card);
                    card.CardView.transform.SetPositionAndRotation(Battle.Instance.GetHandPosition(handID,Battle.Instance.Hand.Count,0,false,0)+BottomUI.transform.Find("Mid").transform.position- new Vector3(-7.5f,-4.5f,0.35f),Battle.Instance.GetHandRotation(handID,Battle.Instance.Hand.Count,0,false,0));
                    SfxManager.Instance.PlaySfx("取消出牌");
                }
            }
            var tasks=new List<Task>();
            for (int i = 0; i < BottomUI.transform.childCount; i++)
            {
                // The first panel slides 5 units left, the second down and every other one right.
                Vector2 direction=i==0?Vector2.left:i==1?Vector2.down:Vector2.right;
                direction*=5;
                var moveController = BottomUI.transform.GetChild(i).GetComponent<MoveController>();
                tasks.Add(moveController.MoveTo(moveController.OldPosition+new Vector3(direction.x,direction.y,moveController.OldPosition.z), 0.3f, Ease.InExpo));
            }
            await Task.WhenAll(tasks);
            Battle.Instance.IsShowingBottomUI = false;
        }
        /// <summary>
        /// Returns where the next empty skill button sits when the right panel is shown. Adding
        /// OldPosition minus the current position cancels any hide offset; a panel hidden 5 units
        /// right gets its button position moved back by 5.
        /// </summary>
        public Vector3 NextSkillPos()
        {
            var moveController = BottomUI.transform.Find("Right").GetComponent<MoveController>();
            return SkillBtns[SkillCnt].transform.position+moveController.OldPosition-moveController.transform.position;
        }
        /// <summary>
        /// Returns the raw Data string of an ascension level. Callers parse it themselves, usually
        /// as a fraction.
        /// </summary>
        public string GetAscensionData(int ascensionLevel)
        {
            return DataManager.Instance.Get<Ascension_>(ascensionLevel.ToString()).Data;
        }
        /// <summary>
        /// Maps a rarity to the color fragment in system data weight keys, so rarity 2 with source
        /// 掉落 reads 掉落蓝牌权重. Unknown rarities use the rarity 0 name.
        /// </summary>
        private string GetRarityName(int rarity)
        {
            switch (rarity)
            {
                case 0: return "白";
                case 1: return "绿";
                case 2: return "蓝";
                case 3: return "紫";
                case 4: return "黄";
                case 8: return "龙";
                default: return "白";
            }
        }
        /// <summary>
        /// True only when an event node is loaded and the card name of its event id equals eventId,
        /// so a null node, a shop node or a different event give false.
        /// </summary>
        public bool IsInEvent(string eventId)
        {
            if (UnknownMapNode != null && UnknownMapNode.GetComponent<Event>() != null && StringHelper.GetCardName(UnknownMapNode.GetComponent<Event>().Id) == eventId)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Skills are capped at three. The id and a cooldown of 0 are appended to parallel lists
        /// that share an index with SkillBtns.
        /// </summary>
        public void AddSkill(string id)
        {
            if(SkillCnt>=3)return;
            SkillCnt++;
            SkillIds.Add(id);
            SkillCDs.Add(0);
        }
        /// <summary>
        /// Creates and registers an item. 校正准星 is always inserted at the front of Items, and 道具
        /// potions stay out of Items. The item's Obtained effect runs last, after any manager
        /// registration.
        /// </summary>
        public async Task AddItem(string id,bool isInitial = false)
        {
            if(!isInitial)SfxManager.Instance.PlaySfx("捡起宝物");
            var item = new Item();
            item.Born(id);
            if(id=="校正准星")Items.Insert(0,item);
            else if(item.Config.Type!= "道具") Items.Add(item);
            if (item.Config.Type == "通用心法" || item.Config.Type == "心法" || item.Config.Type == "丹药可见")
            {
                if(item.Config.Type == "通用心法" || item.Config.Type == "心法")
                {
                    // With 红颜薄命, each 心法 gained, except the four listed ids, adds two 走火入魔 cards
                    // to the deck, logs them as added, and plays the add animation.
                    if (id != "血饮刀" &&id!="竹火剑"&&id!="驭虫师"&&id!="幼龙"&& HasEffect("红颜薄命"))
                    {
                        Deck.Add(new CardInfo("走火入魔" , No++, 0, 0, 0, 0, false, false, false,false,false, ""));
                        Deck.Add(new CardInfo("走火入魔" , No++, 0, 0, 0, 0, false, false, false,false,false, ""));
                        CardAdded.Add("走火入魔" );CardAdded.Add("走火入魔" );
                        await CardAnim(new() { new CardInfo("走火入魔" , 0, 0, 0, 0, 0, false, false, false,false,false, ""), new CardInfo("走火入魔" , 0, 0, 0, 0, 0, false, false, false,false,false, "") }, "add");
                    }
                }
                // ClickBlock stays active while the item manager animates the new item, which also
                // stops Escape from opening settings in Update.
                ClickBlock.SetActive(true);
                await ItemManager.Instance.AddItem(item,isInitial);
                ClickBlock.SetActive(false);
            }
            else if (item.Config.Type == "道具") PotionManager.Instance.AddPotion(item);
            else if (item.Config.Type == "丹药治疗"|| item.Config.Type == "丹药") Debug.Log("Pill named "+item.Id+" added.");
            else Debug.Log("Unknown type of talent / item.");
            await item.Obtained();
        }
        /// <summary>
        /// Plays the hero's exit. The 侍卫 hero leaps 16 right and 12 up, the 道士 hero walks 27 right
        /// over 1.6 seconds, and the others fade or vanish in place. The 龙妹 branch returns without
        /// waiting for its animation.
        /// </summary>
        public async Task PlayerOutAnim()//玩家离场动画
        {
            Player.UnitView.SwitchTo("Idle");
            if (HeroColor == "侍卫")
            {
                Player.UnitView.SwitchTo("qitiao");
                await TaskHelper.Wait(0.3f);
                Player.UnitView.SwitchTo("移动");
                PlayerAnim("尘土");
                var vec=Player.UnitView.transform.position + new Vector3(16, 12, 0);
                await Player.UnitView.MoveTo(new Vector3(vec.x, vec.y, Player.UnitView.transform.position.z), 0.4f, Ease.Linear);
            }
            else if (HeroColor == "道士")
            {
                await TaskHelper.Wait(0.27f);
                Player.UnitView.SwitchTo("移动");
                var vec = Player.UnitView.transform.position + new Vector3(27, 0, 0);
                await Player.UnitView.MoveTo(new Vector3(vec.x, vec.y, Player.UnitView.transform.position.z), 1.6f, Ease.Linear);
            }
            else if (HeroColor == "巫女")
            {
                Player.UnitView.GetComponentInChildren<Anim_FadeOut>().FadeOut(false);
                Player.UnitView.SwitchTo("chuansongkaishi");
                PlayerAnim("蝴蝶散开");
                await TaskHelper.Wait(0.5f);
            }
            else if (HeroColor == "龙妹")
            {
                Player.UnitView.SwitchTo("longchuqu");
                Player.UnitView.transform.Find("Shadow").gameObject.GetComponent<Anim_FadeOut>().FadeOut(false);
                Player.UnitView.transform.Find("HpBase").gameObject.GetComponent<Anim_FadeOut>().FadeOut(false);
                Player.UnitView.transform.Find("SanPos").gameObject.GetComponent<Anim_FadeOut>().FadeOut(false);
                PlayerAnim("尘土");
            }
            else if (HeroColor == "盗贼")
            {
                Player.UnitView.GetComponentInChildren<Anim_FadeOut>().FadeOut(false);
                Player.UnitView.SwitchTo("yinshenlichang");
                PlayerAnim("盗贼隐身");
                await TaskHelper.Wait(0.5f);
            }
        }
        public async Task PlayerInAnim()
        {
            if (HeroColor == "侍卫")
            {
                // 修正侍卫位置（全选移动之类的会有误差）
                var vec = Camera.main.ViewportToWorldPoint(new Vector3(-0.12f,1.2f,0));
                // Each entrance first moves the hero back to the spawn point GeneratePlayer used,
                // with z set to 0, then moves it to OldPosition. This way a hero moved elsewhere
                // still enters along the same path.
                vec.z=0;
                Player.UnitView.transform.position = vec;
                Player.UnitView.SwitchTo("移动");
                await Player.UnitView.MoveTo(Player.UnitView.OldPosition, 0.2f, Ease.Linear);
                Player.UnitView.SwitchTo("luoxia");
                PlayerAnim("尘土");
                await TaskHelper.Wait(0.33f);
            }
            else if (HeroColor == "道士")
            {
                // 修正道士位置（全选移动之类的会有误差）
                var vec = GameObject.Find("PlayerPosition").transform.position + new Vector3(-6, 0, 0);
                vec.z=0;
                Player.UnitView.transform.position = vec;
                Player.UnitView.SwitchTo("移动");
                await Player.UnitView.MoveTo(Player.UnitView.OldPosition, 0.4f, Ease.Linear);
            }
            else if (HeroColor == "巫女")
            {
                Player.UnitView.GetComponent<Anim_FadeIn>().FadeIn();
                Player.UnitView.SwitchTo("chuansongjieshu");
                PlayerAnim("蝴蝶聚集");
                await TaskHelper.Wait(0.5f);
            }
            else if (HeroColor == "龙妹")
            {
                Player.UnitView.SwitchTo("longjinlai");
                Player.UnitView.transform.Find("Shadow").gameObject.GetComponent<Anim_FadeIn>().FadeIn();
                Player.UnitView.transform.Find("HpBase").gameObject.GetComponent<Anim_FadeIn>().FadeIn();
                Player.UnitView.transform.Find("SanPos").gameObject.GetComponent<Anim_FadeIn>().FadeIn();
                await TaskHelper.Wait(0.8f);
                Instance.PlayerAnim("尘土");
            }
            else if (HeroColor == "盗贼")
            {
                Player.UnitView.GetComponent<Anim_FadeIn>().FadeIn();
                Player.UnitView.SwitchTo("yinshenruchang");
                PlayerAnim("盗贼隐身出");
                await TaskHelper.Wait(0.5f);
            }
            // Every entrance ends in Idle, including heroes without a matching branch.
            Player.UnitView.SwitchTo("Idle");
        }
        /// <summary>
        /// Registers a challenge effect by id and completes at once. Effect activation is left to
        /// 激活特效获得时效果.
        /// </summary>
        private Task AddChallengeEffect(string id)
        {
            var effect = new Effect();
            effect.Born(id);
            Effects.Add(effect);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs each registered effect's Obtained in list order, one at a time.
        /// </summary>
        public async Task 激活特效获得时效果()
        {
            foreach (var item in Effects)await item.Obtained();
        }

        /// <summary>
        /// Changes crystals. A positive change with a non-zero start position first flies 8 coin
        /// pieces to the money text. The total is only updated after they land, so right after such
        /// a call Crystal still shows the old value. Other calls update it before returning.
        /// </summary>
        public async void SetCrystal(int deltaCrystal,Vector3 startPos = default, bool isInitial = false)
        {
            if(deltaCrystal>0&&!isInitial)SfxManager.Instance.PlaySfx("捡起钱");
            Debug.Log("碎银变动：" + deltaCrystal);
            if(startPos != Vector3.zero && deltaCrystal>0)
            {
                var numbers=new List<int>(){1,2,3,4,5};
                var pieceList=new List<GameObject>();

                for (int i = 0; i < 8; i++)
                {
                    GameObject split = Instantiate(Resources.Load("UI/CrystalPiece")) as GameObject;
                    pieceList.Add(split);
                    // Each piece gets a random sprite from 碎银1 to 碎银5 and a jitter of up to 0.3
                    // units. It travels to the money text in 0.4 to 0.6 seconds and is destroyed
                    // when its travel ends.
                    var cyanValue=numbers[Utils.随机数(0,numbers.Count)];

                    if (split != null)
                    {
                        split.GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/碎银" + cyanValue);
                        var shift = new Vector3(Utils.随机数(-1f, 1f), Utils.随机数(-1f, 1f), 0) * 0.3f;
                        split.transform.position = startPos + shift;
                    }
                }
                await TaskHelper.Wait(0.02f);
                var taskList=new List<Task>();
                for (int i = 0; i < 8; i++)
                {
                    var split = pieceList[i];
                    var speed=Utils.随机数(0.4f,0.6f);
                    taskList.Add(TaskHelper.Wait(split.transform.DOBlendableMoveBy(CrystalText.transform.parent.position + new Vector3(0, 0, -1) - startPos, speed).SetEase(Ease.InOutQuad)));
                    split.transform.DOBlendableLocalRotateBy(new Vector3(0, 0, 359), speed, RotateMode.Fast);
                    Destroy(split, speed);
                }
                await Task.WhenAll(taskList);
            }
            // A delta of -999 clears all crystals instead of subtracting 999. Holding 300 or more
            // at that moment unlocks 孟婆汤很贵.
            if (deltaCrystal == -999)
            {
                deltaCrystal = -Crystal;
                if(Crystal>=300)AchievementManager.Instance.ChangeAchievementStatus("孟婆汤很贵");
            }
            Crystal += deltaCrystal;
            moneyChangeCurrFloor+=deltaCrystal;
            CrystalText.SetMoney(Crystal);
        }

        /// <summary>
        /// Changes max HP by a delta. A gain heals by the same amount and counts toward the floor's
        /// HP change, while a loss only clamps. For example, 70/50 with +10 becomes 80/60, and
        /// 70/50 with -30 becomes 40/40. Death is only checked when the hero view exists.
        /// </summary>
        public async Task SetMaxHp(int deltaMaxHp)
        {
            var oldMaxHp=Player.MaxHp;
            Player.MaxHp+=deltaMaxHp;
            if (deltaMaxHp > 0)
            {
                Player.CurHp+=deltaMaxHp;
                hpChangeCurrFloor+=deltaMaxHp;
            }
            Player.CurHp = Mathf.Clamp(Player.CurHp, 0, Player.MaxHp);
            Debug.Log("Player's current max health is set from " + oldMaxHp + " to " + Player.MaxHp + ". ");
            HpText.SetHp(Player.CurHp, Player.MaxHp);

            AchievementManager.Instance.OnPlayerMaxHpChanged();
            if (Player.UnitView != null)
            {
                await Player.UnitView.UpdateHp();
                if (Player.MaxHp<=0)
                {
                    Player.MaxHp=0;
                    await Player.Die();
                    await Player.CheckEnd();
                }
            }

        }
        /// <summary>
        /// Sets max HP to an absolute value without healing and without logging to
        /// hpChangeCurrFloor. The current HP is clamped into the new range.
        /// </summary>
        public async Task SetMaxHpToInt(int hp)
        {
            var oldMaxHp=Player.MaxHp;
            Player.MaxHp=hp;
            Player.CurHp = Mathf.Clamp(Player.CurHp, 0, Player.MaxHp);
            Debug.Log("Player's current max health is set from " + oldMaxHp + " to " + Player.MaxHp + ". ");
            HpText.SetHp(Player.CurHp, Player.MaxHp);

            AchievementManager.Instance.OnPlayerMaxHpChanged();
            if (Player.UnitView != null)
            {
                await Player.UnitView.UpdateHp();
                if (Player.MaxHp<=0)
                {
                    Player.MaxHp=0;
                    await Player.Die();
                    await Player.CheckEnd();
                }
            }
        }
        /// <summary>
        /// Adds the delta and clamps to 0 through MaxHp, so overheal is capped and damage stops at
        /// 0. It then updates the text, broadcasts online, and runs death and end checks at 0 even
        /// when no hero view exists.
        /// </summary>
        public async Task SetCurHp(int deltaCurHp)
        {
            Player.CurHp += deltaCurHp;
            Player.CurHp = Mathf.Clamp(Player.CurHp, 0, Player.MaxHp);
            HpText.SetHp(Player.CurHp, Player.MaxHp);
            if(GameManager.Instance.联机模式)SteamManager.Instance.广播血量(Player.CurHp,GameManager.Instance.联机index);
            if (Player.UnitView != null)await Player.UnitView.UpdateHp();
            if (Player.CurHp <= 0)
            {
                await Player.Die();
                await Player.CheckEnd();
            }
        }
        public RunResult result;
        /// <summary>
        /// Music ratio applied whenever a shop, event or bonfire loads.
        /// </summary>
        private readonly float bonfireMusicRatio=0.5f;
        public int ExpInc;
        public bool IsNextStage;
        public bool IsStart;
        /// <summary>
        /// One entry per LoadLevel call, each holding the per-floor logs gathered since the
        /// previous call.
        /// </summary>
        public List<FloorActivity> FloorActivities = new();
        public int ClawSharpenCnt;
        public int ShootCnt;
        public int DieCnt;
        public bool 无伤通关=true;
        public bool TempleBanned;
        public bool CanPawn;
        public bool AtkIsUpgraded;
        public bool PotionIsCertain;
        public bool PlaceExtraDraw;
        public bool UseEventPlus;
        public bool NerfBonFire;
        public bool SoulReaping;
        public bool DragonBorn;
        public float ExtraUpdateRate;
        public float ExtraCrystalRate;
        public int ExtraCrystalAmount;
        public int exploitCrystalAmount;
        public float ShopDiscount;
        public bool ShopFree;
        public bool RoguePresent;
        public bool MustGao;
    }
}
