/*
 * Runs one card battle on the singleton `Instance`, keeping all battle state in public fields
 * shared with the other partial parts of `Battle` and with run-wide managers. `LoadLevel` resets
 * the per-battle counters and builds skill buttons from the run's skills. It then fills a shuffled
 * draw pile from the run deck, plays scripted enemy openings and battle cries, and finally calls
 * `TurnStart`. `BeforeQuitLevel` fires the player's `战斗结束` buffs and moves the state to `End`.
 * `QuitLevel` awards score and progression, tears down summons, piles, hand, queued and intent
 * cards, writes skill cooldowns back to the run and awaits the level reward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DG.Tweening.Core.Easing;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Task = System.Threading.Tasks.Task;

namespace DeckBuildingGame
{
    /// <summary>
    /// Phases of the player's control loop: `Awake` and `BeforeQuitLevel` set `End`, and
    /// `LoadLevel` holds `Prep` until the player's battle start finishes, then switches to
    /// `Normal`.
    /// </summary>
    public enum BattleState
    {
        DrawCard, Normal, Action, Prep, End,
        Drag, Select, View, Insert, BladeEnd,
        /// <summary>
        /// These members are aliases rather than new states: `Draw` equals `DrawCard`, and `Main`,
        /// `PlayerControl` and `WaitForOperation` all equal `Normal`, so a check against any of
        /// them also matches `Normal`.
        /// </summary>
        Draw = DrawCard, Main = Normal, PlayerControl = Normal, WaitForOperation = Normal
    }
    public partial class Battle : MonoBehaviour
    {
        /// <summary>
        /// Set in `Awake` to the first `Battle` created; later copies destroy their own
        /// `GameObject`.
        /// </summary>
        public static Battle Instance { get; private set; }
        public Transform DrawFromPosition;
        public GameObject BottomSmoke;
        public GameObject BgdEfx;
        public GameObject TurnBannerObj;
        public GameObject WolfBgd;
        public GameObject KingBgd;
        public GameObject BladeBgd;
        public Unit WolfKing;
        public GameObject Ballista;
        /// <summary>
        /// Looked up again on every read using `LevelId`, so it follows whatever level `LoadLevel`
        /// last stored.
        /// </summary>
        public Troop_ Config => DataManager.Instance.Get<Troop_>(LevelId);
        public BoxCollider EndTurnCollider;
        public TextMeshPro CostCapText, CurCostText;
        public TextMeshPro SummonReleaseBanner;
        public TaskCompletionSource<bool> IsSummonReleaseComplete = null;
        public List<Task> SummonDieTask;
        public bool IsSummonRelease = false;
        public int SummonExtraCnt = 0;
        public List<GameObject> SkillBtns => RunManager.Instance.SkillBtns;

        public Unit Player => RunManager.Instance.Player;
        /// <summary>
        /// Both counts are recomputed from `Hand` on each read: `CurSpirit` matches any card whose
        /// Id merely contains `残魂`, while `CurCurse` needs an Id exactly equal to `灵魂标记`.
        /// </summary>
        public int CurSpirit => Hand.Count(cd => cd.Id.Contains("残魂"));
        public int CurCurse => Hand.Count(cd => cd.Id == "灵魂标记");
        public BattleState PlayerState;
        public BattleState BeforeViewState;

        public String LevelId;
        public bool isAmulet = false;

        public List<Card> Hand;
        public List<CardInfo> DrawPile;
        public TextMeshPro DrawCntText;
        public Vector3 DrawOldPosition;
        public List<CardInfo> DiscardPile;
        public TextMeshPro DiscardCntText;
        public Vector3 DiscardOldPosition;
        public List<CardInfo> ExhaustPile;
        public TextMeshPro ExhaustCntText;
        public Vector3 ExhaustOldPosition;
        public List<CardInfo> ReturnPile;
        public List<CardInfo> ConsumePile;
        public TMP_InputField CheatBar;
        public List<Transform> SummonPositions;
        public List<Vector3> MinionPositions;
        public List<Vector3> SmallBossPositions;
        public List<string> Ammos;
        public List<GameObject> SkillInfos;
        public List<Card> SkillCards;
        public List<int> SkillCDs;
        public Unit Marked;
        public List<Enemy> Summons, Enemies, Ghosts, DragonTails;
        public bool IsGhostChanged = false;
        public List<Unit> AllUnits;
        public int unitIndex;
        public int summonsIndex;
        public List<string> DeadSummonsCurTurn, DeadSummonsLastTurn;

        public Card HoverHand, HoverSkill, InDrag;
        public Unit AimingUnit;
        public Vector3 skillPosition { get; private set; }
        public bool fastHit;

        public int CostInc, CostCap, BloodCap, ShotCap, CharmCap, SanCap;
        public int[] WeaponShotCaps;
        public int MaxHarmonyCap, HarmonyCap, DisHarmonyCap;
        /// <summary>
        /// Six cursor x offsets; `LoadLevel` assigns a fresh list with the same values each battle,
        /// so edits made during one battle do not carry into the next.
        /// </summary>
        public List<float> HarmonyCursorPos = new List<float>() { -0.6f, -0.37f, -0.14f, 0.09f, 0.32f, 0.55f };
        public int CurCost, CurBlood, CurShot, CurCharm, CurSan, CurUseTwice;
        public bool 直接变龙状态, isAddCount, Burning;
        public int[] CurWeaponShots;
        public int LastCurse, DrawCntInc;
        public int TurnCnt;
        [HideInInspector]
        public int MinionCap, SmallBossCap;
        public int MinionCnt, Bounty, ShuffleCnt, HpLostCnt, HpLostSum;
        public Dictionary<int, int> EnchantCnt;
        public int SummonAtkCnt, SummonDieCnt, SpiderSummonCnt;
        public int calamityCounter;
        public int 终结技计数, 箭计数, 连击计数, 切武器计数, 浴火计数, 爪击计数;
        public int 做梦计数, 夜观天象计数, 落井下石计数;
        public List<bool> IsImpAttack;

        public float CurCardUseTime;
        public int SkillCnt;

        public Vector3 CardSize = Vector3.zero;
        public bool IsElite;
        public bool IsShowingBottomUI;
        public bool CanEndTurn;
        public bool CantUsePotion;
        public bool canClickEndTurn;

        [HideInInspector]
        public Task CardInUse;
        /// <summary>
        /// Queued cards paired with their target unit; `LoadLevel` starts it empty and `QuitLevel`
        /// destroys any views still queued.
        /// </summary>
        public List<Tuple<Card, Unit>> CardsToUse;
        public List<Card> IntentInfoCardList;
        public List<Task> SpawnList;
        public Vector3 RiverLordPos;
        public bool IsFlooded;
        public bool UseLocked;
        public bool DrawLocked;
        public bool NullMinded;
        public bool IsEnded;
        public bool IsCasting;
        public bool PigFlied;
        public bool OnEnemyTurn;
        public bool ShotThisTurn;
        public bool UsedThisTurn;
        public List<CardInfo> UsedCardThisTurn;

        public Tween CurrentCostScaler;
        public Task BearStunTask;
        private bool backToEvent = false;

        bool isNotUsed;
        float coolDown, skillCoolDown;
        int pointId;
        public int skillIndex;
        public bool canUseCard;
        public bool fireHold;
        public int usedWeaponCount;
        public bool weaponChanged;
        public bool 使用乱舞;
        public Card PendingConductCard;

        /// <summary>
        /// Yields -1 when `CurWeapon` is not an element of `Weapons`.
        /// </summary>
        public int CurWeaponIndex => Array.IndexOf(Weapons, CurWeapon);

        /// <summary>
        /// Besides keeping a single `Instance`, this puts the battle in `End` with empty piles and
        /// queues, so nothing reads stale lists before `LoadLevel` runs.
        /// </summary>
        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }
            PlayerState = BattleState.End;
            DrawPile = new List<CardInfo>();
            DiscardPile = new List<CardInfo>();
            CardsToUse = new List<Tuple<Card, Unit>>();
            CurrentCostScaler = null;
            CardSize = Vector3.zero;
            Ammos = new List<string>();
            NullMinded = false;
            ShuffleCnt = 0;
            BgdEfx = null;
            TurnBannerObj = null;
            IsSummonReleaseComplete = null;
            canUseCard = true;
            AllUnits = new List<Unit>();
            CantUsePotion = false;
            fireHold = false;
        }

        /// <summary>
        /// Declared `async void`, so callers cannot await it; the work runs in order: resets,
        /// skills, caps, deck, enemy openings, then `TurnStart`.
        /// </summary>
        public async void LoadLevel(string levelId, bool isInEvent)
        {
            backToEvent = isInEvent;
            PlayerState = BattleState.Prep;
            GameManager.Instance.controllerState = GameManager.ControllerState.cardState;
            Bounty = 0;
            EnchantCnt = new Dictionary<int, int>();
            ShuffleCnt = 0;
            HpLostCnt = 0;
            HpLostSum = 0;
            SummonAtkCnt = 0;
            SummonDieCnt = 0;
            SpiderSummonCnt = 0;
            LevelId = levelId;
            HoverHand = null;
            HoverSkill = null;
            InDrag = null;
            AimingUnit = null;
            BearStunTask = null;
            Marked = null;
            PigFlied = false;
            IsFlooded = false;
            IsEnded = false;
            使用乱舞 = false;
            直接变龙状态 = false;
            SettingManager.Instance.SetInnerVolumnRatio(1);
            // Picks the music track number from the floor. In `第四章` on `CurrentFloor` 13 it gives
            // 13/6+1 = 3. In other chapters floor 9 gives (9+1)/5+1 = 3 and floor 3 gives 4/5+1 =
            // 1.
            int index = RunManager.Instance.ChapterName == "第四章" ? RunManager.Instance.Map.CurrentFloor / 6 + 1 : (RunManager.Instance.Map.CurrentFloor + 1) / 5 + 1;
            AudioManager.Instance.CutOff(GameManager.GetSystemData($"音乐_{RunManager.Instance.ChapterName}{index}"));

            SkillCards = new List<Card>();
            SkillCDs = new List<int>();
            // Every button is hidden first, so buttons at indexes beyond `SkillCnt` stay hidden
            // for this battle.
            foreach (var skillBtn in SkillBtns)
            {
                skillBtn.SetActive(false);
            }
            SkillCnt = RunManager.Instance.SkillCnt;
            Debug.Log($"{SkillCnt}, {RunManager.Instance.SkillCDs.Count}");
            // Indexes `SkillIds`, `SkillCDs` and `SkillBtns` up to `SkillCnt`, so each of those
            // lists must hold at least `SkillCnt` entries.
            for (int i = 0; i < SkillCnt; i++)
            {
                SkillCards.Add(CreateCard(RunManager.Instance.SkillIds[i]));
                SkillCards[i].Born();
                SkillBtns[i].SetActive(true);
                SkillBtns[i].transform.Find("Cost/Text").GetComponent<TextMeshPro>().text = SkillCards[i].GetCost().ToString();
                SkillBtns[i].transform.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSkillSprite($"Skills/{DataManager.Instance.Get<Talent_>(RunManager.Instance.SkillIds[i]).Pic}");
                SkillBtns[i].GetComponent<ItemTextController>().RefreshText(RunManager.Instance.SkillIds[i]);
                // Cooldowns are copied into the local `SkillCDs`; `QuitLevel` copies them back
                // into the run at the end of the battle.
                SkillCDs.Add(RunManager.Instance.SkillCDs[i]);
            }
            RefreshSkillCD();
            RefreshSkillStatus();

            Summons = new List<Enemy>();
            RunManager.Instance.ShowBottomUI();

            if (Player.Id == "盗贼")
            {
                CurWeapon = "";
                usedWeaponCount = 0;
                weaponChanged = false;
            }
            await Player.BattleStart();
            PlayerState = BattleState.Normal;
            // Per-turn cost gain: base `Player.Cost`, plus 1 for `血脉偾张`, plus the stack of `长个子`.
            // For example Cost 3 with both buffs and a stack of 2 gives 3 + 1 + 2 = 6.
            CostInc = Player.Cost + (Player.GetBuff("血脉偾张") != null ? 1 : 0) + (Player.GetBuff("长个子") != null ? Player.GetBuff("长个子").Stack : 0);
            CostCap = RunManager.Instance.CostCap;
            ShotCap = RunManager.Instance.Shot;

            // Only the `侍卫` hero colour gets a blood cap: 10 when the item `满腔怒火` is held, 5
            // otherwise; every other hero gets 0.
            BloodCap = Player.HeroConfig.Color == "侍卫" ? (RunManager.Instance.Items.Any(it => it.Id == "满腔怒火") ? 10 : 5) : 0;
            CharmCap = RunManager.Instance.Charm;
            SanCap = RunManager.Instance.San;

            // `WeaponShotCaps` is not allocated here and must already hold at least three entries.
            // Slot 1 with both `连发弩箭` and `减重` gives 2 + 2 - 1 = 3; with only `减重` it gives 1.
            WeaponShotCaps[0] = 1 + (RunManager.Instance.Items.Any(it => it.Id == "强固") ? 1 : 0);
            WeaponShotCaps[1] = 2 + (RunManager.Instance.Items.Any(it => it.Id == "连发弩箭") ? 2 : 0) + (RunManager.Instance.Items.Any(it => it.Id == "减重") ? -1 : 0);
            WeaponShotCaps[2] = 1 + (RunManager.Instance.Items.Any(it => it.Id == "双持") ? 1 : 0);

            // The harmony caps are nonzero only for the `和尚` hero colour (5, 3 and 2); every other
            // hero gets 0 for all three.
            MaxHarmonyCap = RunManager.Instance.HeroColor == "和尚" ? 5 : 0;
            HarmonyCap = RunManager.Instance.HeroColor == "和尚" ? 3 : 0;
            DisHarmonyCap = RunManager.Instance.HeroColor == "和尚" ? 2 : 0;
            HarmonyCursorPos = new List<float>() { -0.6f, -0.37f, -0.14f, 0.09f, 0.32f, 0.55f };

            DrawCntInc = 0;
            SetCost(0);
            await SetBlood(0);
            LastCurse = 0;
            MinionCnt = 0;
            CardInUse = null;
            CardsToUse = new List<Tuple<Card, Unit>>();
            SpawnList = new List<Task>();
            UseLocked = false;
            DrawLocked = false;
            // Stays true through the opening moves, battle cries and enemy shuffle, and is cleared
            // just before `TurnStart` runs.
            OnEnemyTurn = true;
            DrawPile = new List<CardInfo>();
            // `DrawPile` gets a new list holding the run deck's entries, which is then shuffled by
            // `ShuffleDeck` and `ShuffleInit`.
            foreach (var card in RunManager.Instance.Deck)
            {
                DrawPile.Add(card);
            }
            ShuffleDeck();
            ShuffleInit();
            Debug.Log("is executed");
            DiscardPile = new List<CardInfo>();
            ExhaustPile = new List<CardInfo>();
            ReturnPile = new List<CardInfo>();
            ConsumePile = new List<CardInfo>();
            Hand = new List<Card>();
            // Scripted opening for the `3_N_碗妖` level: the first enemy walks to a fixed spot and
            // then uses the `碗妖蹲下` card on itself.
            if (Config.Monster1 == "3_N_碗妖")
            {
                var bowlMan = Enemies[0];
                bowlMan.UnitView.OldPosition = new Vector3(2.54f, -0.7f, 0);
                bowlMan.UnitView.SetAnim("yidong");
                await bowlMan.UnitView.MoveTo(bowlMan.UnitView.OldPosition, 0.2f, Ease.Linear, true);
                // The view is checked again because it may have been removed while the move was
                // awaited.
                if (bowlMan.UnitView != null)
                {
                    bowlMan.UnitView.SetAnim("zhanli");
                    var card = CreateCard("碗妖蹲下");
                    card.Born();
                    card.IsAncestor = true;
                    await card.Use(bowlMan);
                }
            }
            // Battle cries run from the last enemy to the first. Each card is marked `IsAncestor`
            // and awaited, so one cry finishes before the next begins.
            for (int i = Enemies.Count - 1; i >= 0; i--)
            {
                var enemy = Enemies[i];
                if (!string.IsNullOrEmpty(enemy.Config.BattleCry))
                {
                    var card = CreateCard(enemy.Config.BattleCry);
                    card.Born();
                    Debug.Log($"{enemy.Id}, {card.Id}");
                    card.IsAncestor = true;
                    await card.Use(enemy);
                }
            }
            if (Config.Monster1 == "3_N_碗妖")
            {
                // Five random shuffle steps. `Random.Range(0, 9)` yields an integer from 0 to 8:
                // each of 0, 1 and 2 swaps one fixed pair (1 in 9 each), and 3 to 8 rotate all
                // enemies (6 in 9). This needs at least three entries in `Enemies`.
                for (int i = 0; i < 5; i++)
                {
                    var num = Random.Range(0, 9);
                    var isLeft = Random.Range(0, 2) == 0;
                    switch (num)
                    {
                        case 0:
                            await SwitchEnemy(Enemies[1], Enemies[2], 0.21f, isLeft);
                            break;
                        case 1:
                            await SwitchEnemy(Enemies[0], Enemies[2], 0.21f, isLeft);
                            break;
                        case 2:
                            await SwitchEnemy(Enemies[0], Enemies[1], 0.21f, isLeft);
                            break;
                        default:
                            await CircleEnemy(0.21f, isLeft);
                            break;
                    }
                }
                // Reorders `Enemies` by final x position, so list order matches left-to-right
                // screen order after the shuffle.
                Enemies.Sort((em1, em2) =>
                {
                    return em1.UnitView.OldPosition.x.CompareTo(em2.UnitView.OldPosition.x);
                });
            }
            OnEnemyTurn = false;
            // `FirstOrDefault` runs only after `Any` has confirmed a `国王` exists, so `king` is
            // non-null here. The star effect then grows from its scale minus one back to its set
            // scale.
            if (Config.Monster1 == "3_B_国王")
            {
                if (Enemies.Any(e => e.Id == "国王"))
                {
                    var king = Enemies.FirstOrDefault(e => e.Id == "国王");
                    if (king.Alive() && king.UnitView != null)
                    {
                        var starEfx = king.UnitView.transform.Find("Avatar").Find("Spine").Find("开场放大用的").gameObject;
                        starEfx.SetActive(true);
                        starEfx.transform.DOBlendableScaleBy(new Vector3(-1, -1, 0), 0.3f).From();
                    }
                }
            }
            TurnStart();
        }
        /// <summary>
        /// Reads from a `ToList` copy of the buffs, so buffs added or removed by `UseMore` do not
        /// disturb the loop.
        /// </summary>
        public async Task BeforeQuitLevel()
        {
            var buffList = Player.Buffs.ToList();
            for (int i = 0; i < buffList.Count; i++)
            {
                var buff = buffList[i];
                if (StringHelper.IsValidTrigger(buff, "战斗结束"))
                {
                    await buff.UseMore();
                }
            }
            if (DisplayManager.Instance.IsShowed)
            {
                DisplayManager.Instance.Hide();
                HidePile();
            }
            if (DisplayManager.Instance.IsShowingDeck)
            {
                Debug.Log("should open talent");
                RunManager.Instance.ReturnIcon.SetActive(false);
                DisplayManager.Instance.Hide();
            }
            PlayerState = BattleState.End;
            GameManager.Instance.controllerState = GameManager.ControllerState.endState;
            CampManager.Instance.buttonId = 0;
            CostInc = Player.Cost;
            // Shows the per-turn gain, but once `CostInc` reaches 999 or more it shows the room
            // left instead. For example `CostCap` 10 with `CurCost` 4 displays +6.
            RunManager.Instance.CostIncText.text = "+" + (CostInc < 999 ? CostInc : CostCap - CurCost);
        }
        public async Task QuitLevel()
        {
            // Score and kill counts are awarded only for battles not entered from an event. A
            // `Config.Type` outside the four handled values adds nothing, and `BOSS` counts toward
            // `EliteEnemyCnt`.
            if (!backToEvent)
            {
                if (string.IsNullOrEmpty(Config.Type))
                {
                    RunManager.Instance.NormalEnemyCnt += 1;
                    // `int.Parse` throws if the system data value is not an integer.
                    RunManager.Instance.score += int.Parse(GameManager.GetSystemData($"普通怪"));
                    if (GameManager.Instance.联机模式)
                    {
                        SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                    }
                }
                else if (Config.Type == "精锐")
                {
                    RunManager.Instance.UncommonEnemyCnt += 1;
                    RunManager.Instance.score += int.Parse(GameManager.GetSystemData($"精英怪"));
                    if (GameManager.Instance.联机模式)
                    {
                        SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                    }
                }
                else if (Config.Type == "BOSS")
                {
                    RunManager.Instance.EliteEnemyCnt += 1;
                    RunManager.Instance.score += int.Parse(GameManager.GetSystemData($"中boss"));
                    if (GameManager.Instance.联机模式)
                    {
                        SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                    }
                }
                else if (Config.Type == "大BOSS")
                {
                    RunManager.Instance.BossEnemyCnt += 1;
                    RunManager.Instance.score += int.Parse(GameManager.GetSystemData($"大boss"));
                    if (GameManager.Instance.联机模式)
                    {
                        SteamManager.Instance.广播分数(RunManager.Instance.score, GameManager.Instance.联机index);
                    }
                }
            }
            // Progression below runs for `大BOSS` levels even when the battle came from an event.
            if (Config.Type == "大BOSS")
            {
                // Raises `UnlockStep` from 0 to 1 only once, after at least one stage has been
                // counted.
                if (RunManager.Instance.StageCnt >= 1 && GameManager.Instance.UnlockStep == 0)
                {
                    GameManager.Instance.UnlockStep += 1;
                    SaveHelper.SaveProfile();
                }
                if ((GameManager.Instance.两章Demo结束 && RunManager.Instance.StageCnt == 2) || RunManager.Instance.StageCnt == 3)
                {
                    if (!RunManager.Instance.自定义模式)
                    {
                        AchievementManager.Instance.OnThreeWin();
                        if (GameManager.Instance.HeroIdx() != -1)
                        {
                            // Ascension rises only when level and step are equal and the step is
                            // below 20. For example 5 and 5 become 6 and 6, while a step of 20
                            // stays put.
                            if (GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] == GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()] &&
                            GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()] < 20)
                            {
                                GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] += 1;
                                GameManager.Instance.AscensionSteps[GameManager.Instance.HeroIdx()] += 1;
                                SaveHelper.SaveProfile();
                            }
                        }
                        else
                        {
                            if (GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] == GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId] &&
                            GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId] < 20)
                            {
                                GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] += 1;
                                GameManager.Instance.ModAscensionSteps[GameManager.Instance.HeroId] += 1;
                                SaveHelper.SaveProfile();
                            }
                        }
                    }
                }
                // `&&` binds tighter than `||`, so this holds for: stage 2 in the two-chapter
                // demo; or stage 3 with `GetCanTower()` at most 8 and `允许进入第四章` false; or stage 4.
                if ((GameManager.Instance.两章Demo结束 && RunManager.Instance.StageCnt == 2) ||
                    RunManager.Instance.StageCnt == 3 && GameManager.Instance.GetCanTower() <= 8&&!GameManager.Instance.允许进入第四章 ||
                    RunManager.Instance.StageCnt == 4)
                {
                    // An already ended run returns here, which skips all of the cleanup and the
                    // reward below.
                    if (RunManager.Instance.IsRunEnded) return;
                    if (!RunManager.Instance.自定义模式)
                    {
                        AchievementManager.Instance.OnRunWin();
                    }
                    // True when the profile's ascension level is exactly one above the run's
                    // level. For example a run at 7 with the profile at 8 after the rise above.
                    var isMax = GameManager.Instance.HeroIdx() != -1 ?
                        GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] == RunManager.Instance.AscensionLevel + 1 :
                        GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId] == RunManager.Instance.AscensionLevel + 1;
                    RunManager.Instance.result = RunResult.Victory;
                    GameObject.Find("SummaryPanel").GetComponent<SummaryController>().Show(true, true, isMax, Config.Name, RunManager.Instance.StageCnt);
                    SaveHelper.AbandonRun();
                }
            }
            // The particle system is stopped first and destroyed 20 seconds later, so particles
            // already emitted can finish.
            if (BgdEfx != null)
            {
                BgdEfx.GetComponent<ParticleSystem>().Stop();
                Object.Destroy(BgdEfx, 20f);
                BgdEfx = null;
            }
            await TaskHelper.UnscaleWait(0.75f);
            CheckAmmoGlow();
            EnchantCnt = new Dictionary<int, int>();
            ShuffleCnt = 0;
            HpLostCnt = 0;
            HpLostSum = 0;
            SummonAtkCnt = 0;
            SummonDieCnt = 0;
            SpiderSummonCnt = 0;
            IsElite = false;
            // This loop ends only because `Die` removes the summon from `Summons`; `Clear`
            // afterwards covers anything left over.
            while (Summons.Count > 0)
            {
                await Summons[0].Die(false, false, false, false);
            }
            Summons.Clear();
            // Writes back only indexes that exist in both lists, so a shorter local `SkillCDs`
            // cannot overrun.
            for (int i = 0; i < RunManager.Instance.SkillCnt; i++)
            {
                if (i < SkillCDs.Count)
                {
                    RunManager.Instance.SkillCDs[i] = SkillCDs[i];
                }
            }
            await Player.BattleEnd();
            DiscardPile.Clear();
            ExhaustPile.Clear();
            ReturnPile.Clear();
            DrawPile.Clear();

            ConsumePile.Clear();
            BezierHelper.EraseLine();
            ClearTurnBanner();
            // All pending spawn tasks are awaited before any hand cards are destroyed.
            await Task.WhenAll(SpawnList);

            // Every hand card is assumed to have a `CardView`, whereas queued cards and intent
            // cards below are null-checked before their views are destroyed.
            while (Hand.Count > 0)
            {
                Destroy(Hand[0].CardView.gameObject);
                Hand.Remove(Hand[0]);
            }
            HideBottomSmoke();
            Hand.Clear();
            while (CardsToUse.Count > 0)
            {
                if (CardsToUse[0].Item1.CardView != null) Destroy(CardsToUse[0].Item1.CardView.gameObject);
                CardsToUse.Remove(CardsToUse[0]);
            }
            while (IntentInfoCardList.Count > 0)
            {
                if (IntentInfoCardList[0].CardView != null)
                {
                    Destroy(IntentInfoCardList[0].CardView.gameObject);
                }
                IntentInfoCardList.RemoveAt(0);
            }
            foreach (var skillBtn in SkillBtns)
            {
                skillBtn.SetActive(false);
            }
            ClearSkillStatus();
            if (PendingConductCard != null && PendingConductCard.CardView != null)
            {
                Destroy(PendingConductCard.CardView.gameObject);
                PendingConductCard = null;
            }
            RunManager.Instance.HideBottomUI();
            ShowDialogue("", "战斗结束");
            // Money is `Config.Money` times (1 + float × random factor). For example 100 with
            // float 0.2 and factor 0.5 gives 110. The second amount is the larger of `Money2` and
            // `Bounty`. The flag is true for any type other than empty or `精锐`, except a `大BOSS`
            // at stage 3 that did not end in Victory.
            await RunManager.Instance.LevelReward(Mathf.RoundToInt(Config.Money * (1 + Utils.ParseFloat(GameManager.GetSystemData("掉灵石和钱浮动")) * Utils.随机数(-1,1))),
                Mathf.Max(Config.Money2, Bounty), !string.IsNullOrEmpty(Config.Type) && Config.Type != "精锐" &&
                    !(Config.Type == "大BOSS" && RunManager.Instance.StageCnt == 3 && RunManager.Instance.result != RunResult.Victory), Config.Type == "大BOSS", backToEvent);
            Bounty = 0;
            if (Ballista != null)
            {
                Destroy(Ballista);
            }
        }
        /// <summary>
        /// Heals the HP the player is missing, halved at ascension 14 or above using integer
        /// division. For example 15 missing HP becomes 7.
        /// </summary>
        public async Task LevelStartHealing()
        {
            var heal = Player.MaxHp - Player.CurHp;
            heal = RunManager.Instance.AscensionLevel >= 14 ? heal / 2 : heal;
            await Player.GetHealing(heal);
            RunManager.Instance.PlayerAnim("过关治疗");
        }
    }
}
