/*
 * Presents one Card in the scene and drives its interaction. AllRefresh rebuilds the visuals from
 * the card's config by calling TypeRefresh, Refresh and RefreshStatus, in that order. Each frame,
 * Update picks the cost-state glow, moves the card while it is dragged, aims it by mouse ray or
 * gamepad index, and either appends a (card, target) tuple to Battle.CardsToUse or cancels through
 * ReleaseCard. The description passes through RefreshEffectNumber and ModifyEffectNumber, which
 * replace marker characters with computed numbers and store the result in Description.
 * RefreshStatus then scans Description for buff names to build tooltips, and ShowStatus and
 * HideStatus toggle them. Movement and scale use DOTween tweens held in currentMovement and
 * currentScaler, so a new tween always kills the one before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace DeckBuildingGame
{
    /// <summary>
    /// One instance exists per card object. It reads and writes shared battle state (PlayerState,
    /// HoverHand, UseLocked, CardsToUse) through the Battle singleton, so several CardViews in the
    /// same hand coordinate through those fields rather than through each other.
    /// </summary>
    public class CardView: MonoBehaviour
    {
        /// <summary>
        /// Shorthand for the singleton. It is null outside a battle, which is why most blocks below
        /// first test Battle.Instance != null before they touch PlayerState, Hand or Player.
        /// </summary>
        public Battle Battle => Battle.Instance;

        public Card Card;
        /// <summary>
        /// Running total changed only by deltas in SetConductNum. A value of 0 hides ConductText,
        /// so callers must pass a matching negative delta to clear it.
        /// </summary>
        public int ConductNum;

        public GameObject CastIcon;
        public GameObject ConductIcon;
        public TMPro.TextMeshPro ConductText;

        public TMPro.TextMeshPro CostText;
        public TMPro.TextMeshPro NameText;
        public TMPro.TextMeshPro EffectText;
        public TMPro.TextMeshPro TypeText;

        /// <summary>
        /// Selects which overlay SetState makes visible. SetState passes -1 to the matching
        /// overlay's AlphaController and 0 to the other six. Normal and IsConducting have no
        /// overlay of their own in that list except IsConductingGlow, so Normal turns every overlay
        /// to 0.
        /// </summary>
        public enum CardCostState
        {
            Normal,
            Affordable,
            NotAffordable,
            Bloody,
            Conductable,
            IsConducting,
            Loaded,
            CantUseWeapon
        }
        public CardCostState CostState;

        /// <summary>
        /// Lifecycle of a card in hand. Normal means idle. Dragged means picked up by mouse,
        /// shortcut key or gamepad. Used means queued in CardsToUse; Update then skips the shortcut
        /// and selection paths. Released lasts about 0.25 s after a cancel; during it the collider
        /// is disabled and ReleaseCard then restores Normal.
        /// </summary>
        public enum CardRefreshState
        {
            Normal,
            Dragged,
            Used,
            Released
        }
        public CardRefreshState RefreshState;

        public GameObject CanAffordGlow;
        public GameObject CannotAffordGlow;
        public GameObject CanBloodGlow;
        public GameObject CantUseWeapon;
        public GameObject CanConductGlow;
        public GameObject IsConductingGlow;
        public GameObject CanShotGlow;
        public GameObject InHandShadow;
        public GameObject CardType;

        public ParticleSystem CanCritGlow;
        public ParticleSystem CanPlayGlow;
        public ParticleSystem CanPlayBloodGlow;
        public ParticleSystem CanPlayShotGlow;
        public ParticleSystem CanPlayConductGlow;

        public SpriteRenderer CardArt;

        /// <summary>
        /// Preview cards spawned by RefreshEffectNumber for names wrapped in ♦. They are created
        /// only while this list is empty, so later refreshes reuse the same previews.
        /// </summary>
        public List<Card> AttachedCards;
        /// <summary>
        /// Ammo buff ids copied from Battle.Ammos when a ● section is rendered in battle. Whether
        /// it was empty before the refresh decides if the ammo icons are created, moved or
        /// destroyed.
        /// </summary>
        public List<string> AttachedString;

        /// <summary>
        /// Fraction of screen height above which the pointer counts as "in the trigger area". For
        /// example, on a 1080-pixel-high screen OnTriggerArea is true when mouse y ≥ 226.8.
        /// </summary>
        private readonly float triggerHeightRate = 0.21f;

        /// <summary>
        /// Fraction of screen height below which a drag that already entered the trigger area
        /// cancels in mouse mode. On 1080 pixels that is mouse y &lt; 75.6.
        /// </summary>
        private readonly float releaseHeightRate = 0.07f;

        /// <summary>
        /// Candidate targets for gamepad aiming, indexed by pointId. Each dragged frame reassigns
        /// it: Battle.Summons when Card.Config.Alignment is null, otherwise Battle.Enemies.
        /// </summary>
        private List<Enemy> enemies = new List<Enemy>();

        [HideInInspector]
        public SpriteRenderer CardBase;

        /// <summary>
        /// At most one movement tween and one scale tween are tracked. MoveTo and ScaleTo kill the
        /// previous one first, so overlapping calls never fight over the transform.
        /// </summary>
        private Tween currentMovement;
        private Tween currentScaler;

        /// <summary>
        /// Read only in AllRefresh. When the battle is in Select state and this is false, the card
        /// is snapped to the NotAffordable look.
        /// </summary>
        public bool CanSelect;

        [HideInInspector]
        public bool Released;

        /// <summary>
        /// When false, Update skips every battle input path and falls to the display-hover branch.
        /// Attached preview cards set it false right after spawning.
        /// </summary>
        public bool ForBattle;
        /// <summary>
        /// When true, Update skips both the display-hover branch and the tooltip show/hide logic.
        /// Only the rarity and weapon hover checks at the end still run.
        /// </summary>
        public bool ForDisplay;

        /// <summary>
        /// World size of the card base sprite. BoundSize.y / 2 lifts the start of the aiming arrow
        /// and the parked position of aiming cards above the card's centre.
        /// </summary>
        [HideInInspector]
        public Vector3 BoundSize;

        /// <summary>
        /// Every scale helper multiplies by this (ScaleTo, SetFullCollider, ZoomIn). Attached
        /// preview cards set it to 0.75 so their hover scaling stays proportional.
        /// </summary>
        public Vector3 BaseScale;

        /// <summary>
        /// The unit whose "Frame" child is currently lit as the aim target. Each path that changes
        /// or ends aiming (retarget, confirm, ReleaseCard, OnDestroy) turns that Frame off before
        /// clearing this, so at most one frame stays lit per card.
        /// </summary>
        public Unit AimingUnit;

        /// <summary>
        /// Last fully processed effect text, written at the end of RefreshEffectNumber.
        /// RefreshStatus searches it for buff names, so it must be refreshed before status tooltips
        /// are rebuilt.
        /// </summary>
        public string Description;

        /// <summary>
        /// Reset to false by every pickup path. It also gates pointer following for aiming cards:
        /// once it is true they stay parked at the bottom centre instead of chasing the pointer.
        /// </summary>
        private bool dragUp; // 用卡牌拖出指定范围时判断一次抬起时的位置判定是否用完卡牌
        private bool upViaKeyboard; // 用快捷键抬起，则接下来的抬起判定需要额外在上之后的有一次按下
        private bool inTrigger; // 用卡牌拖入指定范围时判断瞄准指箭的“按下”判定

        public List<GameObject> InfoList;
        public List<GameObject> StoryList;

        /// <summary>
        /// Tracks whether the display-hover enlargement has been applied, so the 1.2/1.07 scale-up
        /// and the 0.4 z shift happen once on enter and are reversed once on exit.
        /// </summary>
        private bool isHovered;

        /// <summary>
        /// Public flag that replaces the mouse raycast hover test in the display branch of Update
        /// when controller input mode is on.
        /// </summary>
        [FormerlySerializedAs("controllerModeHoved")]
        public bool isControllerModeHoved = false;

        /// <summary>
        /// Index into enemies for gamepad aiming. It wraps on d-pad and stick input, is clamped
        /// before use, and is reset to 0 when a gamepad pickup starts.
        /// </summary>
        private int pointId = 0;
        /// <summary>
        /// Time.time before which stick input is ignored. Each accepted stick move sets it 0.3 s
        /// ahead, giving a steady repeat rate while the stick is held.
        /// </summary>
        private float coolDown = 0;

        private GameObject ghostEffect;
        private GameObject fireEffect;
        private GameObject sealEffect;

        /// <summary>
        /// Remembers that the shortcut label was shown, so that when the setting turns off the
        /// label is hidden once rather than every frame.
        /// </summary>
        private bool ShowShortCut;
        public GameObject 快捷键;

        /// <summary>
        /// Caches child references and resets per-instance state. It runs before any AllRefresh
        /// call, so CardBase and the effect objects below are ready when the config is applied.
        /// </summary>
        void Awake()
        {
            CardBase = transform.Find("CardBase").GetComponent<SpriteRenderer>();
            InfoList = new List<GameObject>();
            StoryList = new List<GameObject>();
            AttachedCards = new List<Card>();

            // 暴力缓存
            if (Battle.Instance != null && Battle.Instance.CardSize == Vector3.zero &&
                Battle.Instance.PlayerState == BattleState.Draw)
            {
                // The collider width times world scale is written to Battle.CardSize once: only
                // while it is still zero and the battle is in Draw state. The first card created
                // during a draw therefore sets the size for the whole battle.
                Battle.Instance.CardSize = GetComponent<BoxCollider>().size * transform.lossyScale.x;
            }

            BoundSize = CardBase.sprite.bounds.size * transform.lossyScale.x;
            
            currentMovement = null;
            currentScaler = null;

            AimingUnit = null;
            
            CanSelect = false;
            ForBattle = true;
            ForDisplay = false;
            
            isHovered = false;
            upViaKeyboard = false;
            
            RefreshState = CardRefreshState.Normal;
            
            Description = "";

            isControllerModeHoved = false;

            // These three children must exist under the card; Find returns null for a missing
            // child and the .gameObject access would then throw during Awake.
            ghostEffect = transform.Find("鬼火").gameObject;
            sealEffect = transform.Find("封印").gameObject;
            fireEffect = transform.Find("天狐神焰").gameObject;
        }

        /// <summary>
        /// Rebuilds every visual from config data. It reloads Config by Id, derives the effect
        /// config and flags, picks the base, cost frame, rarity and weapon sprites, and fills
        /// summon stats. It then calls TypeRefresh, Refresh and RefreshStatus in that order and
        /// snaps the cost glow with SetState(..., true).
        /// </summary>
        public void AllRefresh()
        {
            Card.Config = DataManager.Instance.Get<Card_>(Card.Id); // 按ID读取卡牌配置，然后覆盖。

            // An empty Effect field yields a fresh CardEffect_ instead of a lookup, so EfxConfig
            // is never left holding the previous card's effect.
            Card.EfxConfig = !string.IsNullOrEmpty(Card.Config.Effect)
                ? DataManager.Instance.Get<CardEffect_>(Card.Config.Effect)
                : new CardEffect_();

            // Ids containing "α" and cards of type "箭雨" keep their current Combo; all others are
            // reset to the config value on every AllRefresh.
            Card.Combo = Card.Id.Contains("α") || Card.Config.Type == "箭雨" ? Card.Combo : Card.Config.Combo;

            // Picks base-sprite variant 1–3 from the config's position in the full list. Index 7
            // gives 7 % 3 + 1 = 2, so "…底2". If IndexOf returns -1, C# gives -1 % 3 = -1, so the
            // suffix becomes 0.
            int colorNum = DataManager.Instance.GetAll<Card_>().ToList().IndexOf(Card.Config) % 3 + 1; // 色序数

            // These keyword checks only ever set the flags to true; nothing here clears them, so a
            // flag set by another source survives a refresh.
            if (KeywordHelper.HasKeyword(Card.Config.Keyword, "固有"))
            {
                Card.IsInitial = true;
            }

            if (KeywordHelper.HasKeyword(Card.Config.Keyword, "自动消散"))
            {
                Card.IsFleeting = true;
            }

            if (KeywordHelper.HasKeyword(Card.Config.Keyword, "变大"))
            {
                Card.IsBig = true;
            }

            if (KeywordHelper.HasKeyword(Card.Config.Keyword, "变小"))
            {
                Card.IsSmall = true;
            }

            CardArt.sprite = ResHelper.GetSpriteAsset("CardArts/" + Card.Config.CardArt);
            var color = Card.Config.CardColor;
            // Any CardColor outside the five listed values is replaced by "侍卫" before the base
            // sprite path is built, so only those five colour folders are ever requested.
            if (Card.Config.CardColor != "侍卫" && Card.Config.CardColor != "道士" && Card.Config.CardColor != "巫女" && Card.Config.CardColor != "龙妹" && Card.Config.CardColor != "和尚")
            {
                color = "侍卫";
            }
            CardBase.sprite = ResHelper.GetSkillSprite("UI(Class)/" +
                                                       (string.IsNullOrEmpty(color)
                                                           ? "中立"
                                                           : color) + "底" + colorNum);

            // The cost frame follows the hero, not the card: RunManager's HeroColor during a run,
            // otherwise GameManager's HeroId.
            transform.Find("CardCostFrame").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite(
                "UI(Class)/" + (RunManager.Instance != null ? RunManager.Instance.HeroColor : GameManager.Instance.HeroId) + "费");

            // A CostType other than "default" makes the cost frame sprite transparent (alpha 0)
            // and enables the child named after the type. CostType values outside "Harmony" and
            // "DisHarmony" leave the frame unchanged.
            if (Card.Config.CostType != "default")
            {
                Color temp = transform.Find("CardCostFrame").GetComponent<SpriteRenderer>().color;
                temp.a = 0f;
                switch (Card.Config.CostType)
                {
                    case "Harmony":
                        transform.Find("CardCostFrame").GetComponent<SpriteRenderer>().color = temp;
                        transform.Find("CardCostFrame").Find("Harmony").gameObject.SetActive(true);
                        break;
                    case "DisHarmony":
                        transform.Find("CardCostFrame").GetComponent<SpriteRenderer>().color = temp;
                        transform.Find("CardCostFrame").Find("DisHarmony").gameObject.SetActive(true);
                        break;
                }
            }

            // All rarity and weapon overlays are switched off first, so re-running AllRefresh
            // after an upgrade or transform never leaves the previous card's frame visible.
            transform.Find("White").gameObject.SetActive(false);
            transform.Find("Green").gameObject.SetActive(false);
            transform.Find("Blue").gameObject.SetActive(false);
            transform.Find("Purple").gameObject.SetActive(false);
            transform.Find("Gold").gameObject.SetActive(false);
            transform.Find("Dragon").gameObject.SetActive(false);
            transform.Find("Weapon").gameObject.SetActive(false);
            transform.Find("Weapon").Find("gao").gameObject.SetActive(false);
            transform.Find("Weapon").Find("dao").gameObject.SetActive(false);
            transform.Find("Weapon").Find("nu").gameObject.SetActive(false);
            // Cards whose colour is "法宝" skip the rarity block entirely and show none of the
            // rarity frames.
            if (Card.Config.CardColor != "法宝")
            {
                int rarity = Card.Config.Rarity;
                // Tagged "古董" cards with "+" in their id borrow the rarity of the id before the
                // first "+". For example, "X+" takes the rarity of "X".
                if (Card.Config.Tag != null && Card.Config.Tag.Contains("古董") && Card.Config.id.Contains("+"))
                {
                    rarity = DataManager.Instance.Get<Card_>(Card.Config.id.Split('+')[0]).Rarity;
                }
                // These two ids borrow the rarity of "放箭" and "放箭+", overriding both the config
                // and the "古董" rule above.
                switch (Card.Id)
                {
                    case "放箭连弩":
                        rarity = DataManager.Instance.Get<Card_>("放箭").Rarity;
                        break;
                    case "放箭连弩+":
                        rarity = DataManager.Instance.Get<Card_>("放箭+").Rarity;
                        break;
                }
                // Only 0–4 and 8 enable a frame and set the rarity tooltip text. -1 swaps the base
                // and cost frame to the "诅咒" sprites instead; any other value shows no frame.
                switch (rarity)
                {
                    case 0:
                        transform.Find("White").gameObject.SetActive(true);
                        break;
                    case 1:
                        transform.Find("Green").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("RarityText").Find("Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("稀有度注释铁"), "");
                        break;
                    case 2:
                        transform.Find("Blue").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("RarityText").Find("Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("稀有度注释铜"), "");
                        break;
                    case 3:
                        transform.Find("Purple").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("RarityText").Find("Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("稀有度注释银"), "");
                        break;
                    case 4:
                        transform.Find("Gold").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("RarityText").Find("Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("稀有度注释金"), "");
                        break;
                    case 8:
                        transform.Find("Dragon").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("RarityText").Find("Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("稀有度注释龙"), "");
                        break;
                    case -1:
                        CardBase.sprite = ResHelper.GetSkillSprite("UI(Class)/" + "诅咒底" + colorNum);
                        transform.Find("CardCostFrame").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI(Class)/诅咒费");
                        break;
                }
            }

            // Weapon icons are shown only for "盗贼" cards. The icon and tooltip come from the
            // Weapon field; unknown weapon names leave the Weapon group hidden.
            if (Card.Config.CardColor == "盗贼" && Card.Config.Weapon != "")
            {
                switch (Card.Config.Weapon)
                {
                    case "铁镐":
                        transform.Find("Weapon").gameObject.SetActive(true);
                        transform.Find("Weapon/gao").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("WeaponText/Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("武器注释铁镐"), "");
                        break;
                    case "匕首":
                        transform.Find("Weapon").gameObject.SetActive(true);
                        transform.Find("Weapon/dao").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("WeaponText/Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("武器注释匕首"), "");
                        break;
                    case "弩箭":
                        transform.Find("Weapon").gameObject.SetActive(true);
                        transform.Find("Weapon/nu").gameObject.SetActive(true);
                        Managers.LanguageUtils.TextMeshChange(transform.Find("WeaponText/Text").GetComponent<TMPro.TextMeshPro>(), GameManager.GetSystemData("武器注释弩箭"), "");
                        break;
                }
            }

            // cost key
            transform.Find("CardCostFrame").gameObject.SetActive(Card.BaseCost() != -1);

            // Unit Card Part
            if (StringHelper.IsValidTag("召唤物", Card.Config.Tag))
            {
                // Summon cards replace the base sprite with the summon variant, using the same
                // colorNum suffix.
                CardBase.sprite = Resources.Load<Sprite>("UI(Class)/召唤物底" + colorNum);

                // The unit to summon is looked up by the name that GetSummonName extracts from the
                // card's Data string.
                Unit_ cur = DataManager.Instance.Get<Unit_>(Card.Config.Data.GetSummonName());

                // Displayed attack is the Atk of the card config named by the unit's first
                // non-empty Skill entry. A value of -1 hides the CardAtk badge.
                int curDmg = DataManager.Instance.Get<Card_>(cur.Skill.First(s => !string.IsNullOrEmpty(s))).Atk; // 临时伤害

                    transform.Find("CardAtk").gameObject.SetActive(curDmg != -1);
                    if (RunManager.Instance != null && Card.Config.Data.Contains("灵蛇") && RunManager.Instance.Items.Any(it => it.Id == "驯蛇诀"))
                    {
                        // With "驯蛇诀" owned, "灵蛇" summons show +2 attack, and the text turns cyan
                        // to mark the boost.
                        curDmg += 2;
                        transform.Find("CardAtk").Find("Text").GetComponent<TMPro.TextMeshPro>().color = new Color(0f, 1f, 1f);
                    }
                    else
                    {
                        transform.Find("CardAtk").Find("Text").GetComponent<TMPro.TextMeshPro>().color = Color.white;
                    }
                    // Appends "×combo" only when the unit attacks more than once. For example, 3
                    // damage with Combo 2 shows "3×2", and Combo 1 shows "3".
                    transform.Find("CardAtk").Find("Text").GetComponent<TMPro.TextMeshPro>().text = curDmg +
                        (cur.Combo == 1 ? "" : "×" + cur.Combo);

                    transform.Find("CardHp").gameObject.SetActive(true);
                    // Displayed health starts from the negation of the unit's Hp value. For
                    // example, Hp -3 shows 3; "过冬" adds 1, "驯蛇诀" adds 1 for "灵蛇", and "硬甲" adds 1
                    // for "赤蝎"/"玄龟".
                    int hp = -cur.Hp; // 临时生命值

                    if (RunManager.Instance != null && RunManager.Instance.Items.Any(it => it.Id == "过冬")) // 过冬
                    {
                        hp += 1;
                    }

                    if (RunManager.Instance != null && Card.Config.Data.Contains("灵蛇") && RunManager.Instance.Items.Any(it => it.Id == "驯蛇诀"))
                    {
                        hp += 1;
                    }

                    if (RunManager.Instance != null && (Card.Config.Data.Contains("赤蝎") || Card.Config.Data.Contains("玄龟")) && RunManager.Instance.Items.Any(it => it.Id == "硬甲"))
                    {
                        hp += 1;
                    }
                    // Caps the displayed health at 5. For example, 4 + 1 + 1 = 6 becomes 5.
                    if (hp > 5) hp = 5; // 封顶增加值
                    transform.Find("CardHp").Find("Text").GetComponent<TMPro.TextMeshPro>().text = hp + "";
                    // Cyan marks health raised above the base value -cur.Hp; otherwise the text is
                    // white.
                    transform.Find("CardHp").Find("Text").GetComponent<TMPro.TextMeshPro>().color = hp > -cur.Hp
                        ? new Color(0f, 1f, 1f)
                        : Color.white;
                }

            // Order matters: Refresh renders the effect and writes Description, and RefreshStatus
            // then reads Description to find the buff tooltips.
            TypeRefresh();
            Refresh(null);

            RefreshStatus();

            // 战斗时黄木化
            if (Battle.Instance != null && Battle.Instance.Hand != null &&
                Battle.Instance.PlayerState == BattleState.Select && !CanSelect)
                SetState(CardCostState.NotAffordable, true);
            else SetState(CardCostState.Normal, true);

            // "底牌" cards get a dark grey tint on the base. It is applied last so that it overrides
            // the colour left by earlier steps.
            if (KeywordHelper.HasKeyword(Card.Config.Keyword, "底牌"))
            {
                CardBase.color = new Color(0.2745098f, 0.2745098f, 0.2745098f);
            }
        }

        /// <summary>
        /// Sets the type label from the first matching tag, in the order "攻击", "技能", "状态". The "状态"
        /// label uses the black backing and a 0.08 upward offset, and an empty label hides the
        /// whole CardType group.
        /// </summary>
        public void TypeRefresh()
        {
            if (StringHelper.IsValidTag("攻击", Card.Config.Tag))
            {
                Managers.LanguageUtils.TextMeshChange(TypeText, DataManager.GetTextForCurLangById("攻击"), "");
            }
            else if (StringHelper.IsValidTag("技能", Card.Config.Tag))
            {
                Managers.LanguageUtils.TextMeshChange(TypeText, DataManager.GetTextForCurLangById("技能"), "");
            }
            else if (StringHelper.IsValidTag("状态", Card.Config.Tag))
            {
                Managers.LanguageUtils.TextMeshChange(TypeText, DataManager.GetTextForCurLangById("状态"), "");
            }
            else
            {
                Managers.LanguageUtils.TextMeshChange(TypeText, "", "");
            }
            CardType.transform.Find("底").gameObject.SetActive(TypeText.text != DataManager.GetTextForCurLangById("状态"));
            CardType.transform.Find("黑底").gameObject.SetActive(TypeText.text == DataManager.GetTextForCurLangById("状态"));
            CardType.transform.localPosition = TypeText.text == DataManager.GetTextForCurLangById("状态") ? new Vector3(0f, 0.08f, 0f) : Vector3.zero;
            CardType.SetActive(!string.IsNullOrEmpty(TypeText.text));

        }

        /// <summary>
        /// Re-renders the cost, name, lock icon and effect text. target is the unit being aimed at
        /// and is forwarded so damage previews can use it. refreshAmmos forces the ammo icons to be
        /// rebuilt. notEffect swaps the effect for the text-mesh default instead of the processed
        /// description.
        /// </summary>
        public void Refresh(Unit target = null, bool refreshAmmos = false, bool notEffect = false)
        {
            // Refresh Cost Text

            if (Battle.Instance != null && Battle.Instance.Hand != null && Battle.Instance.Hand.Contains(Card) && Battle.Instance.CurWeapon != "" && Card.Config.CardColor == "盗贼" && Card.Config.Weapon != null && Card.Config.Weapon != Battle.Instance.CurWeapon)
            {
                // A "盗贼" card in hand whose weapon differs from the current one shows its cost
                // from GetCost(true) in grey (#666666), with no green or red comparison.
                int basicCost = Card.GetCost(true);
                CostText.text = "<color=#666666>" + (TypeHelper.CardName(Card.Config.Type) == "CostXToDo" ? "X" :
                    (Card.BaseCost() == -1 ? "" : basicCost +""));
            }
            else
            {
                int curCost = Card.GetCost();
                // Green when the current cost is below BaseCost and red when above. For example,
                // base 2 and current 1 shows green "1". "CostXToDo" cards show "X", and BaseCost
                // -1 shows no number.
                CostText.text = (curCost < Card.BaseCost() ? "<color=#b4e36a>" : (curCost > Card.BaseCost() ? "<color=#d7524d>" : "")) + (TypeHelper.CardName(Card.Config.Type) == "CostXToDo" ? "X" :
                    (Card.BaseCost() == -1 ? "" : curCost +""));
            }

            // Refresh Name
            if (!string.IsNullOrEmpty(Card.OneMoreTimeId) && Card.OneMoreTimeId.Contains("再来一次"))
            {
                // Cards with a "再来一次" OneMoreTimeId show the name of that config instead of their
                // own. Names containing "+" are tinted as upgraded.
                Managers.LanguageUtils.TextMeshChange(NameText, (Card.OneMoreTimeConfig.CardName.Contains("+") ? "<color=#f1edae>" : "") + Card.OneMoreTimeConfig.CardName, "");
            }
            else
            {
                if (Card.Config.CardName == null)
                {
                    Debug.Log(Card.Config.id);
                }
                Managers.LanguageUtils.TextMeshChange(NameText, (Card.Config.CardName.Contains("+") ? "<color=#f1edae>" : "") + Card.Config.CardName, "");
            }
            


            // The lock icon mirrors Card.IsLocked on every refresh.
            transform.Find("锁").gameObject.SetActive(Card.IsLocked);

            // Only a non-empty description goes through the full number pipeline. notEffect makes
            // the single-argument TextMeshChange call; otherwise the effect text is cleared.
            if (!string.IsNullOrEmpty(Card.Config.Description) && !notEffect)
            {
                RefreshEffectNumber(target, refreshAmmos);
            }
            else
            {
                if (notEffect)
                {
                    Managers.LanguageUtils.TextMeshChange(EffectText);
                }
                else
                {
                    Managers.LanguageUtils.TextMeshChange(EffectText, "", "");
                }
            }
        }
        
        /// <summary>
        /// Per-frame driver. In battle it handles auto-use, shortcut labels, the three pickup
        /// inputs (key, mouse, gamepad), glow state and the whole drag, aim and confirm flow.
        /// Outside battle it handles hover and the info popup, and it always updates tooltip and
        /// rarity/weapon hover text. Being async void, the auto-use awaits return control to Unity
        /// mid-frame.
        /// </summary>
        private async void Update()
        {
            // Cleared every frame and re-enabled only at the end of the battle branch, so the
            // shadow never lingers once a card becomes hovered or is used.
            InHandShadow.SetActive(false);
            if (Battle.Instance != null && ForBattle)
            {
                // Cached once per frame, so the pickup checks, the glow choice and the cancel test
                // all agree within a single frame.
                bool canAfford = Card.CanAfford();
                // The collider is disabled while Released, so the 0.25 s cancel animation cannot
                // be hovered or clicked again.
                GetComponent<BoxCollider>().enabled = RefreshState != CardRefreshState.Released;

                // A "放纵" card in hand plays itself once the blood resource reaches 5 with a
                // positive cap. It is gated on no queued cards and UseLocked being false, so only
                // one CardView can auto-use at a time.
                if (Battle.PlayerState == BattleState.Normal || Battle.PlayerState == BattleState.View) // 战斗中
                {
                    // 放纵
                    if (!Battle.UseLocked && Battle.CardsToUse.Count == 0 && KeywordHelper.HasKeyword(Card.Config.Keyword, "放纵") && Battle.BloodCap > 0 && Battle.CurBlood >= 5)
                    {
                        // UseLocked stays true across the await, so the other CardViews' Update
                        // calls skip their auto-use checks until UseFromHand finishes.
                        Battle.UseLocked = true;
                        RefreshState = CardRefreshState.Used;
                        await Battle.Instance.UseFromHand(Card,
                            Battle.Enemies.Count > 0 ? Battle.Enemies[Utils.随机数(0, Battle.Enemies.Count)] : null, false, true);
                        Battle.UseLocked = false;
                        return;
                    }
                }

                // "真身" cards also auto-play while the player has the "龙" buff and the card is
                // affordable. The call differs from the "放纵" one only in its third argument, true
                // instead of false.
                if ((Battle.PlayerState == BattleState.Normal || Battle.PlayerState == BattleState.View) && !Battle.UseLocked && Battle.CardsToUse.Count == 0 && KeywordHelper.HasKeyword(Card.Config.Keyword, "真身") && Battle.Player.GetBuff("龙") != null && canAfford)
                {
                    Battle.UseLocked = true;
                    RefreshState = CardRefreshState.Used;
                    await Battle.Instance.UseFromHand(Card,
                        Battle.Enemies.Count > 0 ? Battle.Enemies[Utils.随机数(0, Battle.Enemies.Count)] : null, true, true);
                    Battle.UseLocked = false;
                    return;
                }

                // 快捷键序号：跳过已打出的手牌
                int shortCutIndex = -1;
                // The shortcut number counts only cards not already Used. For a hand [A(Used), B,
                // C], B gets index 0 and key "选择牌1", and C gets "选择牌2".
                int visibleIndex = 0;
                foreach (Card card in Battle.Hand)
                {
                    if (card.CardView.RefreshState != CardRefreshState.Used)
                    {
                        if (card == Card)
                        {
                            shortCutIndex = visibleIndex;
                            break;
                        }
                        visibleIndex++;
                    }
                }

                // If no key is mapped for this slot, the label keeps whatever text it had before.
                if (SettingManager.Instance.ShortCutMap.TryGetValue("选择牌" + (shortCutIndex + 1), out KeyCode shortCutKey))
                {
                    快捷键.GetComponent<TMPro.TextMeshPro>().text = InputSettingController.修剪文本(shortCutKey.ToString());
                }

                // While shortcut display is on, the label shows for every card except the one
                // being dragged.
                if (GameManager.Instance.ShowShortCut)
                {
                    ShowShortCut = true;
                    快捷键.SetActive(RefreshState != CardRefreshState.Dragged);
                }
                else if (ShowShortCut)
                {
                    快捷键.SetActive(false);
                    ShowShortCut = false;
                }

                // Keyboard pickup requires: no use cooldown, Normal or Drag state, no display
                // overlay, the card in hand and affordable, not already Dragged or Used, draws
                // unlocked, and the weapon usable.
                if (Battle.CurCardUseTime <= 0 && (Battle.PlayerState == BattleState.Normal || Battle.PlayerState ==
                        BattleState.Drag) && !Battle.Instance.IsInDisplay() && !DisplayManager.Instance.IsShowed && RefreshState != CardRefreshState.Dragged
                    && RefreshState != CardRefreshState.Used && Battle.Instance.canUseCard &&
                    Battle.Hand.Contains(Card) && canAfford && !Battle.Instance.DrawLocked && !(Card.CantUseWeapon()))
                {
                    // Pickup by key is blocked while the player has "龙", matching the mouse and
                    // gamepad paths below.
                    if (Input.GetKeyDown(SettingManager.Instance.ShortCutMap["选择牌" + (shortCutIndex + 1)]) && Battle.Player.GetBuff("龙") == null)
                    {
                        // 若右键使用卡牌取消
                        Card draggedCard = null;
                        // Selecting by key while another card is dragged cancels that card first,
                        // so only one card is Dragged at a time.
                        if (Battle.PlayerState == BattleState.Drag)
                        {
                            foreach (Card card in Battle.Hand.Where(card =>
                                         card.CardView.RefreshState == CardRefreshState.Dragged))
                            {
                                draggedCard = card;
                                break;
                            }

                            if (draggedCard != null)
                            {
                                draggedCard.CardView.ReleaseCard();
                            }
                        }

                        // 选择
                        Vector3 targetPos = transform.position;
                        // Moves to z = -7 so the picked card renders in front of the hand. The
                        // third MoveTo argument is the tween duration, so 0 snaps the card there
                        // at once.
                        targetPos.z = -7f;
                        MoveTo(targetPos, Quaternion.identity, 0, Ease.OutExpo);
                        ScaleTo(1.3f, 0.1f);
                        RefreshState = CardRefreshState.Dragged;
                        SfxManager.Instance.PlaySfx("出牌");
                        Battle.PlayerState = BattleState.Drag;
                        dragUp = false;
                        inTrigger = false;
                        // Marks a keyboard pickup. Later, a plain left-button release does not
                        // confirm the card; a fresh press or the "确认选牌" shortcut is needed.
                        upViaKeyboard = true;
                        return;
                    }
                }

                // Mouse pickup needs the card to be HoverHand when the left button goes down in
                // Normal state. It is also aborted while Battle.Instance.Burning is set.
                if (Battle.CurCardUseTime <= 0 && Battle.PlayerState == BattleState.Normal && canAfford && !Card.CantUseWeapon()
                    && Battle.Instance.canUseCard && Battle.Hand.Contains(Card) && !Battle.Instance.DrawLocked
                    && Battle.HoverHand == Card && Input.GetKeyDown(KeyCode.Mouse0) && Battle.Player.GetBuff("龙") == null)
                {
                    if (Battle.Instance.Burning) return;

                    Battle.PlayerState = BattleState.Drag;
                    RefreshState = CardRefreshState.Dragged;
                    SfxManager.Instance.PlaySfx("出牌");
                    dragUp = false;
                    inTrigger = false;
                    upViaKeyboard = false;
                    return;
                }

                // Gamepad pickup mirrors the mouse path but does not test canAfford. It only
                // starts when no card list is being displayed, and it resets pointId so aiming
                // starts from the first target.
                if (Battle.CurCardUseTime <= 0 && Battle.PlayerState == BattleState.Normal && !Card.CantUseWeapon()
                    && Battle.Instance.canUseCard && Battle.Hand.Contains(Card) && !Battle.Instance.DrawLocked
                    && Battle.HoverHand == Card
                    && Gamepad.current != null
                    && Gamepad.current!.buttonSouth.wasPressedThisFrame && Battle.Player.GetBuff("龙") == null)
                {
                    if (DisplayManager.Instance.ListedCards is null
                        || !DisplayManager.Instance.ListedCards.Any())
                    {
                        Debug.Log("canAfford"+canAfford);
                        Battle.PlayerState = BattleState.Drag;
                        RefreshState = CardRefreshState.Dragged;
                        SfxManager.Instance.PlaySfx("出牌");

                        dragUp = false;
                        inTrigger = false;
                        upViaKeyboard = false;
                        pointId = 0;
                        return;
                    }
                }

                // The fire and ghost effects follow the card's lit flags each frame. The seal
                // effect is cleared first and then re-enabled below only when a seal buff applies.
                ghostEffect.SetActive(Card.IsLitUp);
                fireEffect.SetActive(Card.IsLitUp2);
                sealEffect.SetActive(false);

                if (Battle != null && Battle.Hand != null && Battle.Hand.Contains(Card))
                {
                    // "封印：攻" seals attack-tagged cards and "封印：防" seals "非攻击" cards. "底牌" cards
                    // are exempt from both.
                    if (Battle.Player.GetBuff("封印：攻") != null && StringHelper.IsValidTag("攻击", Card.Config.Tag) && !KeywordHelper.HasKeyword(Card.Config.Keyword, "底牌"))
                    {
                        sealEffect.SetActive(true);
                    }

                    if (Battle.Player.GetBuff("封印：防") != null && StringHelper.IsValidTag("非攻击", Card.Config.Tag) && !KeywordHelper.HasKeyword(Card.Config.Keyword, "底牌"))
                    {
                        sealEffect.SetActive(true);
                    }
                }

                // These are evaluated every frame, even in Select state where they are not used
                // for the glow.
                bool canBlood = Card.CanBlood();
                bool canShot = Card.CanShot();
                bool canConduct = DeckBuildingGame.Battle.Instance.Player.GetBuff("蓄力") != null && !KeywordHelper.HasKeyword(Card.Config.Keyword, "底牌");
                bool cantUseWeapon = Card.CantUseWeapon();
                if (Battle.PlayerState != BattleState.Select) // 选牌态下，手牌为空，会直接返回0，实际结果非0；只有摸牌态有必要
                {
                    // 蓄力特判
                    if (DeckBuildingGame.Battle.Instance.Hand != null && DeckBuildingGame.Battle.Instance.Hand.Contains(Card))
                    {
                        if (canAfford)
                        {
                            // The glow priority for an affordable card in hand is: Conductable,
                            // then Bloody, then Loaded, then CantUseWeapon, and finally
                            // Affordable.
                            if (canConduct)
                                SetState(CardCostState.Conductable);
                            else if (canBlood)
                                SetState(CardCostState.Bloody);
                            else if (canShot)
                                SetState(CardCostState.Loaded);
                            else if (cantUseWeapon)
                                SetState(CardCostState.CantUseWeapon);
                            else
                                SetState(CardCostState.Affordable);
                        }
                        else
                            SetState(CardCostState.NotAffordable);

                        // "盗贼" cards show the "连击" overlay when their weapon is current and
                        // CheckUseTwice passes; otherwise they show the child named after the
                        // weapon, but only when it is the current weapon.
                        if ((!string.IsNullOrEmpty(Card.Config.Weapon)) &&
                            RunManager.Instance.HeroColor == "盗贼")
                        {
                            transform.Find("连击").gameObject.SetActive(Card.Config.Weapon == Battle.CurWeapon && Card.CheckUseTwice());
                            if (!transform.Find("连击").gameObject.activeSelf)
                                transform.Find(Card.Config.Weapon).gameObject.SetActive(Card.Config.Weapon == Battle.CurWeapon);
                            if (Battle.Hand.Contains(Card))
                            {
                                // A card is outcast-ready when it has "流放" as a keyword, its
                                // weapon is current or the player has "应变", and it sits at either
                                // end of the hand. In a hand of 5, that means index 0 or index 4.
                                Card.IsOutCast = (Card.Config.Keyword != null && Card.Config.Keyword.Contains("流放")) && (Card.Config.Weapon == Battle.CurWeapon || Battle.Player.GetBuff("应变") != null)
                                    && (Battle.Hand.IndexOf(Card) == 0 || Battle.Hand.IndexOf(Card) == Battle.Hand.Count - 1);
                            }

                            transform.Find("流放").gameObject.SetActive(Card.IsOutCast);
                        }
                    }
                    else if (Battle.Player?.GetBuff("施法") != null)
                    {
                        // Cards outside the hand glow IsConducting only when they are the card
                        // stored in the "施法" buff's CardForConduct tuple.
                        Buff conductBuff = Battle.Player.GetBuff("施法");
                        SetState((conductBuff.CardForConduct?.Item1 == Card)
                            ? CardCostState.IsConducting
                            : CardCostState.Normal);
                    }
                    else
                        SetState(CardCostState.Normal);
                }

                // The drag block runs only for the card that is currently Dragged. It moves the
                // card, handles target highlighting and the arrow, and ends with either a cancel
                // or a queued use.
                if (RefreshState == CardRefreshState.Dragged)
                {
                    Gamepad gamepad = Gamepad.current;

                    enemies = Card.Config.Alignment == null ? Battle.Summons : Battle.Enemies; // 目标列表
                    // Non-aiming cards always follow the pointer. Aiming cards follow it only
                    // until they first reach the trigger area; after that they stay parked and
                    // only the arrow moves.
                    if (!dragUp || !Card.IsAiming())
                    {
                        // In controller mode the card is pulled toward the screen centre instead
                        // of the mouse.
                        Vector3 point = GameManager.Instance.ControllerInputMode
                            ? Camera.main.ScreenToWorldPoint(new Vector3(Screen.width / 2f, Screen.height / 2f, 0))
                            : Camera.main.ScreenToWorldPoint(Input.mousePosition);
                        point.z = -7f;
                        float distX = Vector2.Distance(point, transform.position);
                        float speed;
                        // Speed depends on distance. Above 2 units it is distance × 30, capped at
                        // 90: 4 units gives 90, 2.5 gives 75. At 2 units or less it is distance ×
                        // 21, so 1 unit gives 21. The card steps speed × deltaTime toward the
                        // point each frame.
                        if (distX > 2f)
                            speed = Mathf.Min(distX * 30f, 30f * 3);
                        else speed = distX * 21;
                        MoveTo(transform.position + speed * Time.deltaTime *
                                                    (point - transform.position).normalized,
                            Quaternion.identity, 0, Ease.OutExpo);
                    }

                    if (!dragUp)
                    {
                        // On the first frame inside the trigger area: dragUp is set, ammo glows
                        // refresh, and the frames of automatic targets light up. This happens for
                        // cards whose Target is neither "随机" nor "指向" and that do not aim, and for
                        // outcast-ready cards that do not aim.
                        if (OnTriggerArea())
                        {
                            dragUp = true;
                            Battle.Instance.CheckAmmoGlow();

                            if ((this.Card.Config.Target != "随机" && this.Card.Config.Target != "指向" && !this.Card.IsAiming()) || (this.Card.IsOutCast && !this.Card.IsAiming()))
                            {
                                foreach (Unit target in this.Card.GetTargets(Battle.Instance.Player))
                                {
                                    Debug.Log(target.Id);
                                    if (target.UnitView != null)
                                        target.UnitView.transform.Find("Frame").gameObject.SetActive(true);
                                }
                            }

                            // Aiming cards shrink back to base scale and park at the bottom centre
                            // of the screen, raised by half their height, over 0.2 s.
                            if (Card.IsAiming())
                            {
                                ScaleTo(1, 0f);
                                Vector3 targetPos = Camera.main.ScreenToWorldPoint(new Vector2(Screen.width / 2, 0)) +
                                                    new Vector3(0, BoundSize.y / 2, 0);
                                targetPos.z = -7f;
                                MoveTo(targetPos, Quaternion.identity, 0.2f, Ease.OutExpo);
                            }
                        }
                    }

                    if (!inTrigger)
                    {
                        // The play glow fires once per entry into the trigger area and only if the
                        // card is affordable. It uses the blood glow if canBlood, else the shot
                        // glow if canShot, else the normal one.
                        if (OnTriggerArea()) // 拖拽至指定高度
                        {
                            inTrigger = true;
                            if (canAfford)
                            {
                                // 执行属性色层判定。
                                if (canBlood)
                                    CanPlayBloodGlow.Play();
                                else if (canShot)
                                    CanPlayShotGlow.Play();
                                else
                                    CanPlayGlow.Play();
                            }
                        }
                    }
                    else if (!OnTriggerArea()) // 拖出半径
                    {
                        inTrigger = false;
                    }

                    // Gamepad target cycling wraps around. With 3 targets, left from 0 gives -1 +
                    // 3 = 2, and right from 2 gives 3 - 3 = 0. The stick uses a 0.3 deflection
                    // threshold and the 0.3 s repeat from coolDown.
                    if (GameManager.Instance.ControllerInputMode)
                    {
                        if (gamepad.dpad.left.wasPressedThisFrame)
                        {
                            pointId--;
                            pointId = pointId < 0 ? pointId + enemies.Count : pointId;
                        }
                        else if (gamepad.dpad.right.wasPressedThisFrame)
                        {
                            pointId++;
                            pointId = pointId >= enemies.Count ? pointId - enemies.Count : pointId;
                        }

                        if (gamepad.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
                        {
                            pointId--;
                            pointId = pointId < 0 ? pointId + enemies.Count : pointId;
                            coolDown = Time.time + 0.3f;
                        }
                        else if (gamepad.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
                        {
                            pointId++;
                            pointId = pointId >= enemies.Count ? pointId - enemies.Count : pointId;
                            coolDown = Time.time + 0.3f;
                        }

                        if (Card.IsAiming() && enemies.Count > 0)
                        {
                            // Clamped every frame because the target list can shrink when a unit
                            // dies, which would otherwise leave pointId past the end.
                            pointId = Mathf.Clamp(pointId, 0, enemies.Count - 1);
                            GameObject hit = enemies[pointId].UnitView.gameObject!;

                            // "顺劈" cards cannot lock onto units whose id contains "九头蛇头". The
                            // highlight and damage preview are dropped for them, but the arrow is
                            // still drawn to that unit's frame.
                            bool isRaycastFound = !(null != hit &&
                                                    Card.Config.Target == "顺劈" &&
                                                    hit.GetComponent<UnitView>().Unit.Id.Contains("九头蛇头"));
                            if (isRaycastFound)
                                Refresh(hit.GetComponent<UnitView>().Unit);
                            else Refresh(null);

                            Vector3 linePos = hit.transform.Find("Frame").position;
                            if (isRaycastFound)
                            {
                                Unit unit = hit.GetComponent<UnitView>().Unit;

                                // Frames are switched only when the target changes: the old unit's
                                // frame is turned off before the new one is lit.
                                if (AimingUnit != unit)
                                {
                                    if (AimingUnit is not null && AimingUnit.UnitView != null)
                                        AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                    if (unit.UnitView != null)
                                        unit.UnitView.transform.Find("Frame").gameObject.SetActive(true);
                                }

                                AimingUnit = unit;
                            }
                            else // 清除上一个目标
                            {
                                if (AimingUnit is not null && AimingUnit.UnitView != null)
                                    AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                AimingUnit = null;
                            }

                            linePos.z = transform.position.z;
                            BezierHelper.DrawLine(transform.position + new Vector3(0, BoundSize.y / 2, 0),
                                linePos);
                        }
                    }
                    else if (OnTriggerArea())
                    {
                        // Mouse aiming raycasts against the card's AimingLayer for aiming cards
                        // and the "Enemy" layer otherwise. A hit refreshes the text with that unit
                        // as target, so previews show damage against it.
                        bool isRaycastFound = Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                            out var hit,
                            Mathf.Infinity,
                            LayerMask.GetMask(Card.IsAiming() ? Card.AimingLayer() : new[] { "Enemy" }));
                        if (isRaycastFound && Card.Config.Target == "顺劈" && hit.collider.GetComponentInParent<UnitView>().Unit.Id.Contains("九头蛇头"))
                        {
                            isRaycastFound = false;
                        }
                        if (isRaycastFound)
                            Refresh(hit.collider.GetComponentInParent<UnitView>().Unit);
                        else Refresh(null);
                        // The arrow runs from above the parked card to the mouse's world point,
                        // with z matched to the card so the curve lies in its plane.
                        if (Card.IsAiming()) // 箭头（外部2D Curve）
                        {
                            Vector3 playerScreenPoint = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                            if (isRaycastFound)
                            {
                                Unit unit = hit.collider.GetComponentInParent<UnitView>().Unit;

                                if (AimingUnit != unit)
                                {
                                    if (AimingUnit is not null && AimingUnit.UnitView != null)
                                        AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                    if (unit.UnitView != null)
                                        unit.UnitView.transform.Find("Frame").gameObject.SetActive(true);
                                }

                                AimingUnit = unit;
                            }
                            else // 清除上一个目标
                            {
                                if (AimingUnit is not null && AimingUnit.UnitView != null)
                                    AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);

                                AimingUnit = null;
                            }

                            // 执行Bezier生成
                            playerScreenPoint.z = transform.position.z;
                            BezierHelper.DrawLine(transform.position + new Vector3(0, BoundSize.y / 2, 0),
                                playerScreenPoint);
                        }
                    }
                    else if (dragUp && !OnReleaseArea())
                    {
                        // Between the release band and the trigger area, after dragUp, aiming
                        // cards keep drawing the arrow but no target is tested.
                        if (Card.IsAiming()) // 箭头（外部2D Curve）
                        {
                            Vector3 playerScreenPoint = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                            playerScreenPoint.z = transform.position.z;
                            BezierHelper.DrawLine(transform.position + new Vector3(0, BoundSize.y / 2, 0),
                                playerScreenPoint);
                        }
                    }
                    else
                    {
                        // 取消目标提示
                        Refresh(null);
                    }
                    
                    // Cancels on any of: right click; the gamepad east button; a left click
                    // outside the trigger area; dragging back into the release band after dragUp
                    // (mouse mode only); or reaching the trigger area while unaffordable.
                    if (Input.GetKeyDown(KeyCode.Mouse1) ||
                        (gamepad != null && gamepad.buttonEast.wasPressedThisFrame) ||
                        ((!OnTriggerArea() && Input.GetKeyDown(KeyCode.Mouse0)) ||
                        (dragUp && OnReleaseArea() && !GameManager.Instance.ControllerInputMode) ||
                        (OnTriggerArea() && !canAfford)))
                    {
                        if (RefreshState != CardRefreshState.Used)
                        {
                            // The message names the first failing reason in this order: BaseCost
                            // -1, cost above current action points, shot cost above current ammo,
                            // otherwise a generic message.
                            if (OnTriggerArea() && !canAfford)
                            {
                                if (Card.BaseCost() == -1)
                                {
                                    Battle.Instance.ShowDialogue("这招用不了", "");
                                }
                                else if (Card.GetCost() > Battle.Instance.CurCost)
                                {
                                    Battle.Instance.ShowDialogue("", "没行动力了");
                                }
                                else if (Card.GetShot() > Battle.Instance.CurShot)
                                {
                                    Battle.Instance.ShowDialogue("弹药不够", "");
                                }
                                else
                                {
                                    Battle.Instance.ShowDialogue("现在用不了", "");
                                }
                            }

                            ReleaseCard();
                            return;
                        }
                    }

                    // Gamepad confirm. A non-aiming card always confirms. An aiming card confirms
                    // only if pointId picks a unit with a view that is not excluded by the "顺劈"
                    // rule.
                    if (GameManager.Instance.ControllerInputMode && gamepad.buttonSouth.wasPressedThisFrame)
                    {
                        GameObject hitObject = Card.IsAiming() && pointId >= 0 && pointId < enemies.Count ? enemies[pointId].UnitView.gameObject : null;
                        // 箭头目标
                        bool isValidTarget = Card.IsAiming() && hitObject != null ? Card.Config.Target != "顺劈" || !hitObject.GetComponent<UnitView>().Unit.Id.Contains("九头蛇头") : false;
                        if ((!Card.IsAiming() && !isValidTarget) ||
                            (Card.IsAiming() && isValidTarget && hitObject.GetComponent<UnitView>().Unit.UnitView != null))
                        {
                            // 刷新手牌提示
                            Battle.Instance.CurCardUseTime = Battle.Instance.CardUseCoolDown;
                            if (Card.IsAiming())
                            {
                                BezierHelper.EraseLine();
                                if (AimingUnit != null && AimingUnit.UnitView != null)
                                {
                                    AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                    AimingUnit = null;
                                }
                            }

                            if (Card.Config.Target != "随机")
                            {
                                if (!Card.IsAiming())
                                {
                                    foreach (Unit target in Card.GetTargets(Battle.Instance.Player).Where(t =>
                                                 t.UnitView != null))
                                    {
                                        target.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                    }
                                }
                            }

                            // Confirming marks the card Used, returns the battle to Normal,
                            // refreshes the ammo glows, snaps the scale back to BaseScale, and
                            // queues the card with its target (null for non-aiming cards).
                            RefreshState = CardRefreshState.Used;
                            if (Battle.PlayerState == BattleState.Drag)
                                Battle.PlayerState = BattleState.Normal;
                            Battle.Instance.CheckAmmoGlow();
                            SetFullCollider(false);

                            Battle.Instance.CardsToUse.Add(Tuple.Create(Card,
                                Card.IsAiming()
                                    ? hitObject.GetComponent<UnitView>().Unit
                                    : null));
                        
                            // HoverHand is cleared, so the queued card stops counting as hovered
                            // for the pickup and tooltip checks.
                            Battle.HoverHand = null;
                            // Every queued card moves 0.3 toward the camera on each confirm. With
                            // three queued cards, the first has moved three times, so −0.9;
                            // earlier cards end up in front of later ones.
                            foreach (Tuple<Card, Unit> tuple in Battle.CardsToUse)
                            {
                                if (tuple.Item1.CardView != null)
                                {
                                    var temp = tuple.Item1.CardView.transform.position;
                                    temp.z += -0.3f;
                                    tuple.Item1.CardView.transform.position = temp;
                                }
                            }
                        }
                    }
                    else if (OnTriggerArea() &&
                             (Input.GetKeyDown(KeyCode.Mouse0) ||
                              (!upViaKeyboard && Input.GetKeyUp(KeyCode.Mouse0)) ||
                              (OnTriggerArea() && SettingManager.Instance.使用快捷键("确认选牌"))))
                    {
                        // 检测是否未射中时的Return与Deck按键
                        RaycastHit hit;
                        // Aiming confirms need a hit on the AimingLayer with a UnitView.
                        // Non-aiming confirms use an unfiltered ray.
                        bool isRaycastFound;
                        if (Card.IsAiming())
                        {
                            isRaycastFound = Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                                out hit,
                                Mathf.Infinity, LayerMask.GetMask(Card.AimingLayer()));
                            if (isRaycastFound && Card.Config.Target == "顺劈" && hit.collider.GetComponentInParent<UnitView>().Unit.Id.Contains("九头蛇头"))
                            {
                                isRaycastFound = false;
                            }
                        }
                        else
                        {
                            isRaycastFound = Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                                out hit);
                        }
                        // A non-aiming card confirms unless the pointer is over the return or deck
                        // icon, so clicking those does not play the card. An aiming card needs a
                        // hit on a unit that still has a view.
                        if (!Card.IsAiming() && (!isRaycastFound ||
                                                 (hit.collider.gameObject != RunManager.Instance.ReturnIcon &&
                                                  hit.collider.gameObject != RunManager.Instance.DeckIcon))
                            || Card.IsAiming() && isRaycastFound && hit.collider.GetComponentInParent<UnitView>().Unit.UnitView != null)
                        {
                            // 刷新手牌提示
                            Battle.Instance.CurCardUseTime = Battle.Instance.CardUseCoolDown;
                            if (Card.IsAiming())
                            {
                                BezierHelper.EraseLine();
                                if (AimingUnit != null && AimingUnit.UnitView != null)
                                {
                                    AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                    AimingUnit = null;
                                }
                            }
                            
                            if (Card.Config.Target != "随机")
                            {
                                if (!Card.IsAiming())
                                {
                                    foreach (Unit target in Card.GetTargets(Battle.Instance.Player).Where(t =>
                                                 t.UnitView != null))
                                    {
                                        target.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                                    }
                                }
                            }

                            RefreshState = CardRefreshState.Used;

                            //保险
                            if (Battle.PlayerState == BattleState.Drag)
                                Battle.PlayerState = BattleState.Normal;
                            Battle.Instance.CheckAmmoGlow();
                            SetFullCollider(false);

                            Battle.Instance.CardsToUse.Add(Tuple.Create(Card,
                                Card.IsAiming() ? hit.collider.GetComponentInParent<UnitView>().Unit : null));

                            foreach (Tuple<Card, Unit> tuple in Battle.CardsToUse)
                            {
                                if (tuple.Item1.CardView != null)
                                {
                                    var temp = tuple.Item1.CardView.transform.position;
                                    temp.z += -0.3f;
                                    tuple.Item1.CardView.transform.position = temp;
                                }
                            }
                        }
                    }
                }
                else if ((Battle.Hand != null) && Battle.Hand.Contains(Card) &&
                         Battle.Hand.IndexOf(Card) < Battle.Hand.Count - 1 && RefreshState == CardRefreshState.Normal &&
                         Card != Battle.HoverHand)
                {
                    // Shows a shadow on each idle hand card except the last one and the hovered
                    // one, giving the overlapping fan its depth cue.
                    InHandShadow.SetActive(true);
                }
            } else if (!ForDisplay)
            {
                // 用于展示时，移除可打出状态
                SetState(CardCostState.Normal);

                RaycastHit hit = default;
                // Outside battle, the card is hovered by a "Default"-layer ray hitting its own
                // collider in mouse mode, or by isControllerModeHoved in controller mode.
                if ((Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, Mathf.Infinity,
                         LayerMask.GetMask("Default")) &&
                     hit.collider == GetComponent<BoxCollider>()) && !GameManager.Instance.ControllerInputMode || (GameManager.Instance.ControllerInputMode && isControllerModeHoved))
                {
                    if (!isHovered)
                    {
                        isHovered = true;
                        // Shop cards under a Cargo node enlarge to 1.07 instead of 1.2. Either way
                        // the card moves 0.4 toward the camera, and leaving reverses both.
                        if (RunManager.Instance != null && RunManager.Instance.UnknownMapNode != null && RunManager.Instance.UnknownMapNode.GetComponentInChildren<Cargo>() != null && RunManager.Instance.UnknownMapNode.GetComponentInChildren<Cargo>().ShopCards.Contains(Card))
                        {
                            ScaleTo(1.07f, 0f);
                        }
                        else
                        {
                            ScaleTo(1.2f, 0f);
                        }
                        SfxManager.Instance.PlaySfx("出牌");
                        transform.position += new Vector3(0, 0, -0.4f);
                    }


                    // Opens the card info popup unless the card is already previewed in the
                    // display list. It opens on right click, or when picking is allowed (main
                    // menu, or a run not picking, not in Select, AllowPicking 0, not a shop card)
                    // and the left button is released on LastHit or gamepad south is pressed.
                    if (
                        (!(DisplayManager.Instance != null && DisplayManager.Instance.ListedCards != null && DisplayManager.Instance.ListedCards.Contains(Card) && DisplayManager.Instance.ShowPreview))
                        && (
                            Input.GetKeyDown(KeyCode.Mouse1) ||
                            ((MainMenuManager.Instance != null ||
                             (RunManager.Instance != null && !RunManager.Instance.CardPicking && Battle.Instance.PlayerState != BattleState.Select
                                                          && DisplayManager.Instance.AllowPicking == 0
                                                          && !(RunManager.Instance.UnknownMapNode != null && RunManager.Instance.UnknownMapNode.GetComponentInChildren<Cargo>() != null && RunManager.Instance.UnknownMapNode.GetComponentInChildren<Cargo>().ShopCards.Contains(Card)))
                                                          ) &&
                              (Input.GetKeyUp(KeyCode.Mouse0) && GameManager.Instance.LastHit == hit.collider ||
                               (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame)))
                        ))
                    {
                        CardInfoManager.Instance.HideOthers();
                        CardInfoManager.Instance.Show(new CardInfo(Card));
                    }
                }
                else
                {
                    if (isHovered)
                    {
                        isHovered = false;
                        ScaleTo(1f, 0.2f);
                        transform.position += new Vector3(0, 0, 0.4f);
                    }
                }
            }

            if (!ForDisplay)
            {
                if (GameManager.Instance.ControllerInputMode)
                {
                    Cargo cargo;
                    
                    if (GameManager.Instance.Cargo != null && GameManager.Instance.Cargo.GetComponent<Cargo>() != null)
                        cargo = GameManager.Instance.Cargo.GetComponent<Cargo>();
                    else cargo = null;
                    // Tooltips show for the card focused in controller mode. In battle that is the
                    // hovered hand card in the normal controller state. Outside battle it is the
                    // selected Cargo entry in the end state, or the entry at DisplayManager's
                    // cardIndex; all other cards hide theirs.
                    if ((Battle.Instance == null || !ForBattle || (Battle.PlayerState == BattleState.Normal && Battle.Hand.Contains(Card) && Battle.HoverHand == Card))
                        && (GameManager.Instance.controllerState == GameManager.ControllerState.normal && ((Battle.Instance != null && Battle.Instance.HoverHand != null && Battle.Instance.HoverHand.CardView == this) || (DisplayManager.Instance.ListedCards.Count > DisplayManager.Instance.cardIndex && DisplayManager.Instance.ListedCards[DisplayManager.Instance.cardIndex].CardView == this))) ||
                        ((Battle.Instance == null || !ForBattle) && ((GameManager.Instance.controllerState == GameManager.ControllerState.endState && cargo != null && cargo.ControllerCargos[cargo.controllerSelectIndex].GetComponent<CardView>() != null && cargo.ControllerCargos[cargo.controllerSelectIndex].GetComponent<CardView>() == this) || (DisplayManager.Instance != null && DisplayManager.Instance.ListedCards.Count > DisplayManager.Instance.cardIndex && DisplayManager.Instance.ListedCards[DisplayManager.Instance.cardIndex].CardView == this))))
                    {
                        RefreshStatus();
                        ShowStatus();
                    }
                    else
                    {
                        HideStatus();
                    }
                }
                else
                {
                    // In mouse mode, tooltips show only when a "Default"-layer ray hits this
                    // card's own collider and the card is either outside battle or the hovered
                    // hand card in Normal state.
                    if (((Battle.Instance == null || !ForBattle) || (Battle.PlayerState == BattleState.Normal && Battle.Hand.Contains(Card) && Battle.HoverHand == Card)) && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit,
                            Mathf.Infinity,
                            LayerMask.GetMask("Default")) && hit.collider.GetComponent<CardView>() != null &&
                        hit.collider.GetComponent<CardView>() == this)
                    {
                        RefreshStatus();
                        ShowStatus();
                    }
                    else
                    {
                        HideStatus();
                    }
                }
            }

            // The rarity tooltip shows while the pointer is over a "Rarity"-layer collider whose
            // parent is this card.
            if (((Battle.Instance == null || !ForBattle) || (Battle.PlayerState == BattleState.Normal && Battle.Hand.Contains(Card) && Battle.HoverHand == Card)) && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit2,
                    Mathf.Infinity,
                    LayerMask.GetMask("Rarity")) && hit2.collider.transform.parent.GetComponent<CardView>() == this)
            {
                transform.Find("RarityText").gameObject.SetActive(true);
                // Opens the info panel only when none is showing and the card is not in the battle
                // hand. It then needs either a right click, or the same picking-allowed context as
                // the hover popup plus a left release on LastHit or a gamepad south press.
                if (!(!Input.GetKeyDown(KeyCode.Mouse1) && ((!(MainMenuManager.Instance != null) && (!(RunManager.Instance != null) ||
                                                            RunManager.Instance.CardPicking ||
                                                            Battle.Instance.PlayerState == BattleState.Select ||
                                                            DisplayManager.Instance.AllowPicking != 0 || !(RunManager.Instance.UnknownMapNode == null)
                                                               && !(RunManager.Instance.UnknownMapNode.GetComponentInChildren<Cargo>() == null)
                                                               && RunManager.Instance.UnknownMapNode.GetComponentInChildren<Cargo>().ShopCards.Contains(Card))) || (!Input.GetKeyUp(KeyCode.Mouse0) || GameManager.Instance.LastHit != hit2.collider) &&
                    (Gamepad.current == null || !Gamepad.current.buttonSouth.wasPressedThisFrame)) ||
                    CardInfoManager.Instance.IsShowed || Battle.Instance?.Hand?.Contains(Card) == true))
                {
                    CardInfoManager.Instance.HideOthers();
                    CardInfoManager.Instance.Show(new CardInfo(Card));
                }
            }
            else transform.Find("RarityText").gameObject.SetActive(false);

            // The weapon tooltip uses the same gating. The hit collider sits two levels below the
            // card, hence parent.parent.
            if (((Battle.Instance == null || !ForBattle) || (Battle.PlayerState == BattleState.Normal && Battle.Hand.Contains(Card) && Battle.HoverHand == Card)) && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit3,
                    Mathf.Infinity,
                    LayerMask.GetMask("Weapon")) && hit3.collider.transform.parent.parent.GetComponent<CardView>() == this)
                transform.Find("WeaponText").gameObject.SetActive(true);
            else transform.Find("WeaponText").gameObject.SetActive(false);
        }

        /// <summary>
        /// Splits at the first newline, despite the variable name, and keeps the first line
        /// unchanged. It strips colour tags from the rest and wraps it in newColor. For example,
        /// "A\n&lt;color=#ff0000&gt;5&lt;/color&gt; dmg" becomes "A\n&lt;color=#AAAAAA&gt;5
        /// dmg&lt;/color&gt;"; text without a newline is returned as is.
        /// </summary>
        private string ChangeColorAfterComma(string text, string newColor)
        {
            int commaIndex = text.IndexOf('\n');

            if (commaIndex == -1)
            {
                Debug.Log(text);
                return text;
            }

            string part1 = text.Substring(0, commaIndex + 1);
            string part2 = text.Substring(commaIndex + 1);

            // Matches opening tags with a six-digit hex colour or a quoted colour word, such as
            // <color="red">, plus every closing tag.
            string colorTagPattern = @"<color=(#[0-9A-Fa-f]{6}|""[a-zA-Z]+"")>|<\/color>";
            part2 = Regex.Replace(part2, colorTagPattern, string.Empty);

            string coloredPart2 = "<color=" + newColor + ">" + part2 + "</color>";

            return part1 + coloredPart2;
        }

        /// <summary>
        /// Builds the rendered effect text in stages. It appends flag and keyword suffixes, hides
        /// battle-only parts outside battle, expands the ● ammo section, replaces numbered markers
        /// through ModifyEffectNumber, and spawns ♦ preview cards. It then colours keywords,
        /// resizes spacing around digits, adds the weapon prefix and places ammo icons. The final
        /// text is stored in Description.
        /// </summary>
        public void RefreshEffectNumber(Unit target, bool refreshAmmos)
        {
            // "@" in config descriptions marks line breaks.
            string effect = Card.Config.Description?.Replace('@', '\n');
            if (CardInfoManager.Instance != null && Card == CardInfoManager.Instance.ShowedCard) Debug.Log($"{Card.Id}, {effect}");

            // With "扭曲" owned, every "X" in a "CostXToDo" description reads "X+1".
            if (TypeHelper.CardName(Card.Config.Type) == "CostXToDo" && RunManager.Instance != null && RunManager.Instance.Items.Any(it => it.Id == "扭曲"))
                effect = effect.Replace("X", "X+1");
            // A Stacks value other than -1 is appended after the localized colon.
            if (Card.Stacks != -1) effect += string.Format("{0}{1}", DataManager.GetTextForCurLangById("："), Card.Stacks);
            // Each flag appends its localized suffix only when the text does not already contain
            // that word, so repeated refreshes do not stack suffixes.
            if (Card.IsReservedCurDraw && effect.Contains(DataManager.GetTextForCurLangById("保留")) == false) effect += DataManager.GetTextForCurLangById("，保留");
            if (Card.IsInitial && effect.Contains(DataManager.GetTextForCurLangById("固有")) == false) effect += DataManager.GetTextForCurLangById("，固有");
            if (Card.IsFleeting && effect.Contains(DataManager.GetTextForCurLangById("虚无")) == false) effect += DataManager.GetTextForCurLangById("，虚无");
            if (Card.IsLitUp && effect.Contains(DataManager.GetTextForCurLangById("狐火")) == false) effect += DataManager.GetTextForCurLangById("，狐火");
            if (Card.IsLitUp2 && effect.Contains(DataManager.GetTextForCurLangById("天狐神焰")) == false) effect += DataManager.GetTextForCurLangById("，天狐神焰");
            if (Card.IsBig && effect.Contains(DataManager.GetTextForCurLangById("变大")) == false) effect += DataManager.GetTextForCurLangById("，变大");
            if (Card.IsSmall && effect.Contains(DataManager.GetTextForCurLangById("变小")) == false) effect += DataManager.GetTextForCurLangById("，变小");
            // At exactly 4 Offers, "BloodDonation" cards show "移除" in place of "消散".
            if (Card.Offers == 4 && TypeHelper.CardName(Card.Config.Type) == "BloodDonation" && effect.Contains(DataManager.GetTextForCurLangById("消散")))
            {
                effect = effect.Replace(DataManager.GetTextForCurLangById("消散"), DataManager.GetTextForCurLangById("移除"));
            }
            // A period is always appended here. The trim at the end moves it past any trailing
            // newline.
            effect += DataManager.GetTextForCurLangById("。");
            // Owning "放纵" drops the "，标记" fragment from the text.
            if (RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any(it =>
                it.Id == "放纵") && effect.Contains("，标记"))
            {
                effect = effect.Replace("，标记", "");
            }
            // Hidden Text
            if (effect.Contains('☆'))
            {
                // Outside battle, or once it has ended, the bracketed section around the first ☆
                // is cut, including the full-width brackets. For example, "a（b3☆c）d" becomes "ad".
                // Only the first ☆ is handled, and nothing is cut if either bracket is missing.
                if (Battle.Instance == null || !ForBattle || Battle.PlayerState == BattleState.End)
                {
                    int idx = effect.IndexOf("☆", StringComparison.Ordinal);

                    int leftBracketIndex = effect.LastIndexOf(DataManager.GetTextForCurLangById("（"), idx, StringComparison.Ordinal);
                    int rightBracketIndex = effect.IndexOf(DataManager.GetTextForCurLangById("）"), idx, StringComparison.Ordinal);

                    if (leftBracketIndex != -1 && rightBracketIndex != -1)
                    {
                        effect = effect.Substring(0, leftBracketIndex) + effect.Substring(rightBracketIndex + 1);
                    }
                }

            }

            if (effect.Contains('▽'))
            {
                // ▽ shows the Offers still needed, at least 1. Offers 2 gives 3, and Offers 6
                // gives 1.
                effect = effect.Replace("▽", Math.Max(5 - Card.Offers, 1).ToString());
            }

            // Attach Cards
            string[] attachedCards = effect.Split('●'); // 追加卡片位
            // Captured before AttachedString is rebuilt. Together with its new count, it decides
            // whether ammo icons are destroyed, created or moved at the end.
            bool isAttachedStringNotEmpty = AttachedString != null && AttachedString.Count > 0; // 之前是否有追加文本
            if (attachedCards.Length > 1)
            {
                AttachedString = new List<string>(); // 临时追加文本位
                // The character right after ● is read as a single-digit hit count. For example,
                // "●2…" gives 2.
                int attachedCounts = attachedCards[1][0] - '0';
                // Outside battle, after it ends, or without enough loaded ammo, ≡ becomes "N次" and
                // a "需要装填N发弹药" line is added instead of listing actual ammo.
                if (Battle.Instance == null || !ForBattle || Battle.PlayerState == BattleState.End ||
                    Battle.Ammos.Count < attachedCounts)
                {
                    effect = attachedCards[0].Replace("≡",
                        attachedCounts + DataManager.GetTextForCurLangById("次")) +
                             string.Format("\n" + DataManager.GetTextForCurLangById("需要装填{0}发弹药"), attachedCounts) +
                             attachedCards[1].Substring(1);
                }
                else
                {
                    // A single hit just prefixes "射击，" to the text before ●.
                    if (attachedCounts == 1)
                    {
                        effect = DataManager.GetTextForCurLangById("射击，") +
                                 attachedCards[0];
                    }
                    else
                    {
                        string[] cardsForEachAttackNumber = attachedCards[0].Split('≡');
                        int idx = -1;
                        int secondaryNumber = -1;
                        int secondaryIdx = -1;
                        // Scans backward for ★ and reads the digits just before it as the base
                        // damage. In "造成12★", ★ is at 4, the non-digit at 1 stops the scan, and
                        // Substring(2, 2) gives 12, with secondaryIdx 2.
                        for (int i = cardsForEachAttackNumber[0].Length - 1; i >= 0; i--)
                        {
                            if (cardsForEachAttackNumber[0][i] == '★')
                            {
                                idx = i;
                            }
                            else if (idx != -1)
                            {
                                if (cardsForEachAttackNumber[0][i] < '0' || cardsForEachAttackNumber[0][i] > '9')
                                {
                                    secondaryNumber =
                                        int.Parse(cardsForEachAttackNumber[0]
                                            .Substring(i + 1, (idx - 1) - i));
                                    secondaryIdx = i + 1;
                                    break;
                                }
                            }
                        }

                        List<int> atkNumbers = new List<int>();

                        // Tracks whether all hits deal equal damage: -1 means none seen yet, -2
                        // means they differ, and any other value is the common amount. For
                        // example, [6, 6, 8] ends at -2.
                        int isAtkNumberSame = -1;
                        for (int i = 0; i < attachedCounts; i++)
                        {
                            int num = Card.ShowDamage(secondaryNumber, target, i + 1);
                            atkNumbers.Add(num);
                            //  确认是否相同
                            if (isAtkNumberSame != -2)
                            {
                                if (isAtkNumberSame == -1)
                                {
                                    isAtkNumberSame = num;
                                }
                                else
                                {
                                    if (num != isAtkNumberSame)
                                    {
                                        isAtkNumberSame = -2;
                                    }
                                }
                            }
                        }

                        //  如果不同，逐次列出伤害
                        if (isAtkNumberSame == -2)
                        {
                            // When the hits differ, each one is listed separated by "/", for
                            // example "6/6/8". Values above the base damage are cyan and values
                            // below are red.
                            effect = DataManager.GetTextForCurLangById("射击，") + attachedCounts + DataManager.GetTextForCurLangById("次，") +
                                     (secondaryIdx != -1 ? cardsForEachAttackNumber[0].Substring(0, secondaryIdx) : "");
                            for (int i = 0; i < attachedCounts; i++)
                            {
                                effect = effect + (i <= 0 ? "" : "/") + (atkNumbers[i] > secondaryNumber
                                    ? "<color=#84efff>"
                                    : (atkNumbers[i] < secondaryNumber ? "<color=\"red\">" : "")) +
                                         atkNumbers[i] + "<color=\"white\">";
                            }
                        }
                        else
                        {
                            effect = DataManager.GetTextForCurLangById("射击") +
                                     (secondaryIdx != -1
                                         ? cardsForEachAttackNumber[0].Substring(0, secondaryIdx)
                                         : "");
                            // When all hits are equal, one number is shown, coloured against the
                            // base damage, and "N次" is appended after the trailing text.
                            effect = effect + (isAtkNumberSame > secondaryNumber
                                ? "<color=#84efff>"
                                : (isAtkNumberSame < secondaryNumber ? "<color=\"red\">" : "")) +
                                     isAtkNumberSame + "<color=\"white\">";
                        }

                        effect = effect + cardsForEachAttackNumber[0].Substring(idx + 1) +
                                 (isAtkNumberSame == -2 ? "" : string.Format(DataManager.GetTextForCurLangById("{0}次"), attachedCounts));
                        effect = effect + cardsForEachAttackNumber[1];
                    }

                    // Adds a bracketed ammo list with four spaces per ammo. Those gaps are where
                    // the icons go at the end, and buff names are written only for single-ammo
                    // cards. AttachedString receives the first N ammo ids in order.
                    effect = effect + "\n（";
                    for (int id = 0; id < attachedCounts; id++)
                    {
                        Buff_ buff = DataManager.Instance.Get<Buff_>(Battle.Ammos[id]);
                        effect = effect + "    " + (attachedCounts == 1 ? buff.Name : "") + (id >= attachedCounts - 1 ? "" : "/");
                        AttachedString.Add(Battle.Ammos[id]);
                    }

                    effect = effect + "）";
                    effect = effect + attachedCards[1].Substring(1);
                }
            }

            // Each marker kind is replaced in turn. ★ runs first, so the ● section's damage text
            // is already final when the plain numbers are processed.
            effect = ModifyEffectNumber(effect, '★', target);
            effect = ModifyEffectNumber(effect, '◆', target);
            effect = ModifyEffectNumber(effect, '♥', target);
            effect = ModifyEffectNumber(effect, '▲', target);
            effect = ModifyEffectNumber(effect, '☆', target);
            effect = ModifyEffectNumber(effect, '♡', target);
            effect = ModifyEffectNumber(effect, '◇', target);
            effect = ModifyEffectNumber(effect, '△', target);
            effect = ModifyEffectNumber(effect, '∇', target);
            // Attach Card Names
            string[] cardRefModifier = effect.Split('♦');
            // ♦ delimits card names: after Split, the odd indices are names. For example, "获得♦火球♦"
            // gives ["获得","火球",""], and index 1 spawns a hidden 0.75-scale preview.
            if (cardRefModifier.Length > 1)
            {
                if (AttachedCards.Count == 0)
                {
                    int id = 0;
                    for (int i = 0; i < cardRefModifier.Length - 1; i++)
                    {
                        if (i % 2 == 1)
                        {
                            Card_ c = DataManager.Instance.GetAll<Card_>().FirstOrDefault(config => config.CardName == cardRefModifier[i]);
                            // The name is matched against config CardNames first; if nothing
                            // matches, the raw text is used as an id.
                            Card card = DeckBuildingGame.Battle.CreateCard(c == null ? cardRefModifier[i] : c.id, true);
                            card.Spawn(transform.Find("AttachedCardPos" + id).position,
                                transform.Find("AttachedCardPos" + id));
                            id++;
                            card.CardView.ForBattle = false;
                            card.CardView.transform.localScale = Vector3.one * 0.75f;
                            card.CardView.BaseScale = Vector3.one * 0.75f;
                            card.CardView.gameObject.SetActive(false);
                            AttachedCards.Add(card);
                            card.CardView.Refresh(null);
                            cardRefModifier[i] = "<color=#ffe79c>" + cardRefModifier[i] + "<color=#FFFFFF>";
                        }
                    }
                }

                // The pieces are joined with no separator, which removes every ♦ from the
                // displayed text.
                effect = cardRefModifier.Aggregate("", (current, newCardRefNumber) => current + newCardRefNumber);
            }

            // Keywords / Hidden Text
            if (Enumerable.Contains(effect, '｛') && Enumerable.Contains(effect, '｝'))
            {
                // Only the first ｛…｝ section is handled. All its digits are joined into one
                // number, so "抽3张" gives 3 and "1和2" gives 12. That number is replaced by ShowCnt,
                // and the whole section is dropped outside battle.
                string hiddenTextWords = effect.Split('｛')[1].Split('｝')[0];
                int hiddenTextNumber = hiddenTextWords.Where(t => t >= '0' && t <= '9')
                    .Aggregate(0, (current, t) => current * 10 + t - 48);
                hiddenTextWords =
                    hiddenTextWords.Replace(hiddenTextNumber + "", Card.ShowCnt(hiddenTextNumber) + "");
                effect = effect.Split('｛')[0] +
                         (Battle.Instance == null || !ForBattle || Battle.PlayerState == BattleState.End
                             ? ""
                             : hiddenTextWords) + effect.Split('｝')[1];
            }

            if (Enumerable.Contains(effect, '【') && Enumerable.Contains(effect, '】'))
            {
                // Only a first 【…】 reading "倒计时" is rewritten: the brackets are removed and
                // Counter is appended. Other bracketed words stay as they are.
                string keywordWords = effect.Split('【')[1].Split('】')[0];
                if (keywordWords == "倒计时")
                {
                    keywordWords = keywordWords + Card.Counter;
                    effect = effect.Split('【')[0] + keywordWords + effect.Split('】')[1];
                }
            }

            // 还原正常字符
            if (Enumerable.Contains(effect, '《') && Enumerable.Contains(effect, '》'))
            {
                // Everything between 《 and 》 is discarded, brackets included. For example, "a《b》c"
                // becomes "ac".
                string[] disabledKeywords = effect.Split('《');
                effect = "";

                for (int i = 0; i < disabledKeywords.Length; i++)
                {
                    if (i == 0)
                    {
                        effect = effect + disabledKeywords[i];
                    }
                    else
                    {
                        string[] keywordContent = disabledKeywords[i].Split('》');
                        effect += keywordContent[1];
                    }
                }
            }

            // Colours each referenceable buff whose Name appears in the text. A buff counts if it
            // is not NoRef, is one of the card's keywords, or is "移除" on "滴血". "祈求" is skipped
            // when "祈求+" is present.
            foreach (Buff_ it in DataManager.Instance.GetAll<Buff_>().ToList().Where(b => !b.NoRef || KeywordHelper.HasKeyword(Card.Config.Keyword, b.id) || (b.id == "移除" && Card.Id == "滴血")).Where(buffConfig => !string.IsNullOrEmpty(buffConfig.Name) && effect.Contains(buffConfig.Name)).Where(buffConfig => buffConfig.id != "祈求" || !effect.Contains(buffConfig.Name + "+")))
            {
                effect = effect.KeywordColor(it);
            }

            // Make () smaller font
            bool colorMode = false;
            // Inserts a tiny space at each digit boundary outside tags, and sets digits to 108%.
            // "成5点" becomes "成<size=30%> <size=108%>5<size=30%> <size=100%>点". colorMode skips
            // everything between < and >.
            string effectCpy = "";
            for (int i = 0; i < effect.Length; i++)
            {
                if (effect[i] == '>') colorMode = false;
                if (!colorMode && effect[i] != '>' &&  i > 0 && effect[i - 1] >= '0' && effect[i-1] <= '9') // 通常模式
                {
                    if (effect[i] < '0' || effect[i] > '9')
                    {
                        effectCpy += "<size=30%>";
                        effectCpy += " <size=100%>";
                    }
                }
                effectCpy += $"{effect[i]}";
                if (!colorMode)
                {
                    if (effect[i] == '<')
                    {
                        colorMode = true;
                    } else if (i < effect.Length - 1)
                    {
                        if (effect[i] < '0' || effect[i] > '9')
                        {
                            if (effect[i+1] >= '0' && effect[i+1] <= '9')
                            {
                                effectCpy += "<size=30%>";
                                effectCpy += " <size=108%>";
                            }
                        }
                    }
                }
            }
            effect = effectCpy;

            // ColorBlack
            string ColorBlack = ""; // 不包括额外颜色的干净效果，将用以判断文本长度（追加卡名）
            // Removes every <…> tag so that character indices match TextMeshPro's characterInfo,
            // which does not count rich-text tags. For example, "a<b>c" becomes "ac". The ammo
            // icon placement below relies on this.
            if (effect.Contains('<') && effect.Contains('>'))
            {
                string[] cleanEffect = effect.Split('<');
                for (int i = 0; i < cleanEffect.Length; i++)
                {
                    if (i == 0)
                        ColorBlack += cleanEffect[i];
                    else
                    {
                        string[] colorBlackContent = cleanEffect[i].Split('>');
                        ColorBlack += colorBlackContent[1];
                    }
                }
            }
            else
                ColorBlack = effect;

            // For "盗贼" cards in hand, a coloured "切换到…" line is added when the card's weapon is
            // not current. The rest is greyed unless the card has "疾影" or the player has "应变".
            // When the weapon is current, any existing prefix is stripped.
            if (Battle.Instance != null && !string.IsNullOrEmpty(Card.Config.Weapon) &&
                RunManager.Instance.HeroColor == "盗贼" && Battle.Instance.Hand != null &&
                Battle.Instance.Hand.Contains(Card)) // 切换和疾影的共存判断
            {
                bool flag = Battle.Instance.Player.Buffs.Any(buff => buff.Id == "应变");
                string temp = DataManager.GetTextForCurLangById("<color=#ffe79c>切换到" + Card.Config.Weapon) + "<color=#FFFFFF>\n";
                if (Card.Config.Weapon != Battle.Instance.CurWeapon)
                {
                    if (!effect.Contains(temp))
                    {
                        effect = temp + effect;
                    }

                    if (((Card.Config.Keyword == null || !Card.Config.Keyword.Contains("疾影")) && !flag))
                    {
                        effect = ChangeColorAfterComma(effect, "#AAAAAA");
                    }
                }
                else
                {
                    if (effect.Contains(temp))
                    {
                        // Keeps only the part between the first and second newline, the line after
                        // the prefix.
                        effect = effect.Split('\n')[1];
                    }
                }
            }

            // Moves the final period past trailing line breaks. For example, "…\n。" becomes "…。".
            if (effect.EndsWith(DataManager.GetTextForCurLangById("。")))
                effect = effect.Substring(0, effect.Length - 1).TrimEnd('\n', '\r') + DataManager.GetTextForCurLangById("。");

            Managers.LanguageUtils.TextMeshChange(EffectText, effect, "");

            Description = effect;

            if (EffectText != null)
            {
                // Forces a mesh rebuild so textInfo.characterInfo matches the new text before the
                // icon positions are computed.
                EffectText.ForceMeshUpdate();
            }

            // 装填点金
            if ((refreshAmmos || ((AttachedString != null && AttachedString.Count == 0)) && isAttachedStringNotEmpty))
            {
                // Destroys the old ammo icons (children whose name lacks "TMP") when asked to
                // refresh ammo, or when the ammo list went from non-empty to empty.
                for (int i = 0; i < this.transform.Find("CardEffectText").childCount; i++)
                {
                    if (!this.transform.Find("CardEffectText").GetChild(i).name.Contains("TMP"))
                        Destroy(this.transform.Find("CardEffectText").GetChild(i).gameObject);
                }
            }
            // Creates icons when asked to, or when the ammo list just became non-empty. Because &&
            // binds tighter, refreshAmmos alone is enough.
            if (refreshAmmos || (AttachedString != null && AttachedString.Count > 0) && !isAttachedStringNotEmpty) // 开始装填
            {
                EffectText.ForceMeshUpdate();

                int index = 0;
                int id = 0;
                foreach (var atk in AttachedString)
                {
                    // Each icon goes at the next four-space gap in the tag-free text, midway
                    // between the 2nd and 3rd gap characters, nudged by (0.05, 0.08, -0.01). It is
                    // named id plus index, so the reposition branch can find it again.
                    int tempNumber = ColorBlack.IndexOf("    ", index, StringComparison.Ordinal);
                    if (tempNumber >= 0)
                    {
                        var vec2 = (EffectText.textInfo.characterInfo[tempNumber + 1].topRight +
                                    EffectText.textInfo.characterInfo[tempNumber + 2].bottomLeft) / 2;
                        GameObject ammo = new GameObject(atk + id);
                        ammo.transform.parent = this.transform.Find("CardEffectText");
                        ammo.transform.localPosition = new Vector3(vec2.x + 0.05f, vec2.y + 0.08f, -0.01f);
                        ammo.transform.localRotation = Quaternion.identity;
                        ammo.AddComponent<SpriteRenderer>();
                        ammo.GetComponent<SpriteRenderer>().sprite =
                            ResHelper.GetAsset<Sprite>("Ammos/弹药（" + atk + "）");
                        index = tempNumber + 1;
                        id++;
                    }
                }
            }
            else if (AttachedString != null && AttachedString.Count > 0) // 装填后在数字更改时移动增加物组件位置
            {
                // When the ammo list was already shown and is unchanged, existing icons are only
                // moved to follow the reflowed text.
                EffectText.ForceMeshUpdate();

                int index = 0;
                int id = 0;
                foreach (var atk in AttachedString)
                {
                    int tempNumber = ColorBlack.IndexOf("    ", index, StringComparison.Ordinal);
                    if (tempNumber >= 0)
                    {
                        var vec2 = (EffectText.textInfo.characterInfo[tempNumber + 1].topRight +
                                    EffectText.textInfo.characterInfo[tempNumber + 2].bottomLeft) / 2;
                        var ammo = transform.Find("CardEffectText").Find(atk + id);
                        ammo.transform.localPosition = new Vector3(vec2.x + 0.05f, vec2.y + 0.08f, -0.01f);
                        ammo.transform.localRotation = Quaternion.identity;
                        index = tempNumber + 1;
                        id++;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every number followed by ch with a computed value. "造成6★点" splits into
        /// ["造成6","点"]. The trailing 6 is parsed, and if it becomes 9 the result is
        /// "造成&lt;color=#84efff&gt;9&lt;color="white"&gt;点". The parts are joined without ch, so
        /// every ch marker disappears.
        /// </summary>
        public string ModifyEffectNumber(string effect, char ch, Unit target)
        {
            if (CardInfoManager.Instance != null && Card == CardInfoManager.Instance.ShowedCard) Debug.Log($"{Card.Id}is refreshing");
            Unit sou = null; // source
            // For enemy intent previews, numbers are computed from the enemy source against the
            // player instead of from the player's card bonuses.
            if (Battle.Instance != null && Battle.Instance.IntentInfoCardList != null && Battle.Instance.IntentInfoCardList.Contains(Card)) // 是敌人云的预测并挂载敌人
            {
                sou = Card.EnemySource;
            }
            
            if (CardInfoManager.Instance != null && Card == CardInfoManager.Instance.ShowedCard) Debug.Log(effect);
            if (CardInfoManager.Instance != null && Card == CardInfoManager.Instance.ShowedCard) Debug.Log(sou != null ? "is not null" : "is null");
            string[] cardsForEachAttackNumber = effect.Split(ch);
            if (cardsForEachAttackNumber.Length > 1)
            {
                for (int i = 0; i < cardsForEachAttackNumber.Length - 1; i++) // 每张牌一次小循环
                {
                    int idx = -1; // 指示点
                    int len = -1; // 数字长度
                    bool valid = true; // 标记是否为数字 
                    for (int j = cardsForEachAttackNumber[i].Length - 1; j >= 0; j--)
                    {
                        // The first non-digit from the end stops the scan. A segment ending in a
                        // non-digit fails TryParse on the empty tail, logs a format error and
                        // stops all further replacement.
                        if (cardsForEachAttackNumber[i][j] < '0' || cardsForEachAttackNumber[i][j] > '9')
                        {
                            len = j + 1;
                            valid = int.TryParse(cardsForEachAttackNumber[i].Substring(j + 1), out idx);
                            if (valid)
                                break;
                            else
                            {
                                Debug.LogError("卡描述格式错误：" + Card.Id + ", " + Card.Config.Description);
                                break;
                            }
                            
                        }
                    }

                    // A segment made only of digits, such as "7" from "7★", never hits a
                    // non-digit, so the whole segment is parsed.
                    if (len == -1) // 全数字
                    {
                        valid = int.TryParse(cardsForEachAttackNumber[i], out idx); // 在数组为数字情况下确认
                        if (!valid)
                            Debug.LogError("卡描述格式错误：" + Card.Id + ", " + Card.Config.Description);
                    }

                    if (!valid) break;
                    // newN is what is shown and stdN decides its colour: cyan above the written
                    // number, red below. In the enemy branch stdN stays equal to idx, so enemy
                    // previews are never coloured.
                    int newN = idx;
                    int stdN = idx;
                    if (sou != null && Battle.Instance != null && Battle.Instance.Player != null)
                    {
                        // 状况1：敌人指示
                        switch (ch)
                        {
                            case '★':
                                newN = Card.GetDamage(sou, Battle.Instance.Player);
                                break;
                            case '☆':
                                newN = Card.GetDamage(sou, Battle.Instance.Player);
                                break;
                            case '◆':
                                newN = Card.GetArmor(sou);
                                break;
                            case '◇':
                                newN = Card.GetArmor(sou);
                                break;
                            case '♡':
                            case '♥':
                                newN = Card.GetHeal(sou);
                                break;
                            case '▲':
                                newN = Card.ShowEnergy(idx);
                                break;
                            case '△':
                                newN = Card.ShowEnergy(idx);
                                break;
                        }
                    }
                    // 状况2：自身计算
                    else
                    {
                        switch (ch)
                        {
                            case '∇':
                                // ∇ starts from the cast-stack value, subtracts "风速" stacks, adds
                                // "会心一击" stacks and floors at 0. With idx 3 and 风速 2 it shows 1 in
                                // red; with 风速 5 it shows 0.
                                newN = (Card is CountHandXToMinusCastStack count ? count.GetCastStack(idx) : idx); // 先获取数值，再交由合理方式自行计算
                                if (Battle.Instance != null && Battle.Instance.Player != null)
                                {
                                    Buff windSpeed = Battle.Instance.Player.GetBuff("风速");
                                    if (windSpeed != null) newN -= windSpeed.Stack;
                                    Buff criticalStrike = Battle.Instance.Player.GetBuff("会心一击");
                                    if (criticalStrike != null) newN += criticalStrike.Stack;
                                }
                                if (newN <= 0) newN = 0;
                                break;
                            case '★':
                                // The last ShowDamage argument says whether the first "伤害" keyword
                                // ends in the same number as the one printed.
                                if (Card.Config.Keyword != null && Card.Config.Keyword.Where(word => word.Contains("伤害")) != null)
                                    newN = Card.ShowDamage(idx, target, 1, IsNumberEqualToStringLastN(Card.Config.Keyword.FirstOrDefault(word => word.Contains("伤害")), idx));
                                else
                                    newN = Card.ShowDamage(idx, target, 1, false);
                                stdN = newN;
                                break;
                            case '◆':
                                stdN = newN = Card.ShowArmor(idx);
                                break;
                            case '♥':
                                stdN = newN = Card.ShowHeal(idx);
                                break;
                            case '▲':
                                stdN = newN = Card.ShowEnergy(idx);
                                break;
                            case '☆':
                                // The hollow markers show the alternate value but colour it
                                // against the standard value, so the colour reflects the standard
                                // calculation, not the alternate.
                                newN = Card.AltDamage(idx, target);
                                stdN = Card.ShowDamage(idx, target, 1, false);
                                break;
                            case '◇':
                                newN = Card.AltArmor(idx);
                                stdN = Card.ShowArmor(idx);
                                break;
                            case '♡':
                                newN = Card.AltHeal(idx);
                                stdN = Card.ShowHeal(idx);
                                break;
                            case '△':
                                newN = Card.AltEnergy(idx);
                                stdN = Card.ShowEnergy(idx);
                                break;
                        }
                    }
                    if (CardInfoManager.Instance != null && Card == CardInfoManager.Instance.ShowedCard)
                    {
                        Debug.Log(Card.Id + ", " + idx + ", " + newN + ", " + stdN);
                    }
                    cardsForEachAttackNumber[i] = (len == -1 ? "" : cardsForEachAttackNumber[i].Substring(0, len)) +
                                                 (stdN > idx ? "<color=#84efff>" : (stdN < idx ? "<color=\"red\">" : "")) + newN + "<color=\"white\">";
                }

                effect = cardsForEachAttackNumber.Aggregate("", (current, newAtkNumber) => current + newAtkNumber);
            }

            return effect;
        }

        /// <summary>
        /// Takes a pooled glow effect and schedules its destruction after its duration or 3 s,
        /// whichever is longer. After 0.3 s, if it still exists, it is detached and moved to pos.
        /// </summary>
        public async Task GlowAnim(Vector3 pos)
        {
            GameObject glowObj = ObjectPoolManager.Instance.GetObject("Effects", "卡牌被引导");
            glowObj.SetActive(true);
            Destroy(glowObj,
                Mathf.Max(glowObj.GetComponent<ParticleSystem>().main.duration,
                    3f));
            await TaskHelper.Wait(0.3f);
            if (glowObj != null)
            {
                glowObj.transform.parent = null;
                glowObj.transform.position = pos;
            }
        }
        
        /// <summary>
        /// With delay 0 the scale is set at once to BaseScale × 1.3 or × 1. Otherwise delay is the
        /// length of a linear tween between 1 and 1.3. That tween is not stored in currentScaler,
        /// so ScaleClear does not stop it.
        /// </summary>
        public void SetFullCollider(bool state, float delay = 0)
        {
            if (delay == 0)
            {
                transform.localScale = BaseScale * (state ? 1.3f : 1f);
            }
            else
            {
                float currentSca = state ? 1 : 1.3f;
                float targetSca = state ? 1.3f : 1;
                DOTween.To(() => currentSca, s =>
                {
                    transform.localScale = s * BaseScale;
                }, targetSca, delay).SetEase(Ease.Linear);
            }
        }

        /// <summary>
        /// Sets the scale at once to BaseScale × 1.1 or BaseScale, with no tween.
        /// </summary>
        public void ZoomIn(bool state)
        {
            transform.localScale = BaseScale * (state ? 1.1f : 1f);
        }

        /// <summary>
        /// Tweens r from 0 to 1 over `delay` seconds. Position interpolates linearly plus a
        /// sideways arc of (5r − 5r²) × xParabola, peaking at 1.25 × xParabola at r = 0.5; rotation
        /// interpolates the Euler angles normalised by AngleHelper. The returned Task completes
        /// with the tween.
        /// </summary>
        public async Task MoveTo(Vector3 position, Quaternion rotation, float delay, Ease ease = Ease.OutExpo, int xParabola = 0)
        {
            MoveClear();
            
            Vector3 beforeChange = transform.position;
            beforeChange.z = position.z;
            // The depth is snapped to the target first, so the tween only animates x, y and
            // rotation, and draw order changes immediately.
            transform.position = beforeChange;

            Vector3 startPos = transform.position;
            Quaternion startRot = transform.rotation;
            Vector3 startSca = transform.localScale;

            currentMovement = DOTween.To(() => 0f, r =>
                {
                    transform.position = startPos +
                                         r * (position - startPos) +
                                         new Vector3((5f * r - 5f * r * r) * xParabola, 0, 0);
                    transform.rotation = Quaternion.Euler(AngleHelper.AcuteEuler(startRot.eulerAngles) + r * (AngleHelper.AcuteEuler(rotation.eulerAngles) - AngleHelper.AcuteEuler(startRot.eulerAngles)));
                },
                1f, delay).SetEase(ease);

            await TaskHelper.Wait(currentMovement);
        }

        /// <summary>
        /// Linearly tweens from the current scale to scale × BaseScale over `delay` seconds. 0
        /// applies the change without visible animation.
        /// </summary>
        public void ScaleTo(float scale, float delay = 0f)
        {
            ScaleClear();
            Vector3 startSca = transform.localScale;

            currentScaler = DOTween.To(() => 0f, r =>
                {
                    transform.localScale =
                        startSca + r * (scale * BaseScale - startSca);
                },
                1f, delay).SetEase(Ease.Linear);
        }

        public void MoveClear()
        {
            if (currentMovement == null) return;
            currentMovement.Kill();
            currentMovement = null;
        }

        public void ScaleClear()
        {
            if (currentScaler == null) return;
            currentScaler.Kill();
            currentScaler = null;
        }

        /// <summary>
        /// Both area tests read the raw mouse position even in controller mode.
        /// </summary>
        private bool OnTriggerArea() {
            return Input.mousePosition.y >= Screen.height * triggerHeightRate; 
        }

        private bool OnReleaseArea() {
            return Input.mousePosition.y < Screen.height * releaseHeightRate;
        }
        
        /// <summary>
        /// Kills the tweens and switches off any target frames lit by this card, so a card
        /// destroyed mid-drag leaves no highlighted units behind.
        /// </summary>
        private void OnDestroy()
        {
            ClearStatus();
            
            MoveClear();
            ScaleClear();
            
            // 清除Frame指示
            if (AimingUnit != null && AimingUnit.UnitView != null)
            {
                AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                AimingUnit = null;
            }
            
            // 清除看见即得目标的指示
            if (Battle.Instance != null && Battle.PlayerState != BattleState.End && ForBattle && Card.Config.Target != "随机")
            {
                if (!Card.IsAiming())
                {
                    foreach (Unit target in Card.GetTargets(Battle.Instance.Player).Where(t =>
                                 t.UnitView != null))
                    {
                        target.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds the keyword tooltips hidden. Starting from Description and ammo names, it follows
        /// buff names into buff descriptions, so nested keywords are found too. Tooltips stack down
        /// from the card top on its right side, and move to the left side if they would pass the
        /// viewport edge.
        /// </summary>
        public void RefreshStatus(bool forCardInfo = false)
        {
            float auxiliaryScale = 1;
            if (forCardInfo) auxiliaryScale = 1.3f;
            // 视情况刷新状态文字
            List<string> matchedKeywordRemains = new List<string>(); // 用于确定影响刷新的关键词（第一遍）
            List<string> existedInfoReplaces = new List<string>(); // 用于搜索关键词的匹配内容（第二遍）
            existedInfoReplaces.Add(Description);

            if (AttachedString != null)
                existedInfoReplaces.AddRange(AttachedString.Select(str => DataManager.Instance.Get<Buff_>(str).Name));
            // Uses the same referenceable-buff filter as the keyword colouring in
            // RefreshEffectNumber, so tooltips match the coloured words.
            List<Buff_> configAvailabilityCollection =
                DataManager.Instance.GetAll<Buff_>().ToList()
                    .Where(b => !b.NoRef || KeywordHelper.HasKeyword(Card.Config.Keyword, b.id) || (b.id == "移除" && Card.Id == "滴血")).ToList(); // 可寻配置库
            bool searchNextAvailableSource;

            int cycleTime = 0;
            do
            {
                searchNextAvailableSource = false;
                foreach (Buff_ config in configAvailabilityCollection)
                {
                    // Iterates backward over the texts that existed when the pass began.
                    // Descriptions appended during the pass are searched in the next pass of the
                    // do loop.
                    for (int idx = existedInfoReplaces.Count - 1; idx >= 0; idx--)
                    {
                        if (matchedKeywordRemains.Contains(config.id) || string.IsNullOrEmpty(existedInfoReplaces[idx]) ||
                            string.IsNullOrEmpty(config.Name) || !existedInfoReplaces[idx].Contains(config.Name))
                            continue;
                        cycleTime++;
                        // At most five matches are collected in total. After the fifth, both loops
                        // stop, which bounds the keyword chain.
                        if (cycleTime >= 5) break;
                        searchNextAvailableSource = true;
                        matchedKeywordRemains.Add(config.id);
                        existedInfoReplaces.Add(config.Description);
                    }

                    if (cycleTime >= 5) break;
                }
            } while (cycleTime < 5 && searchNextAvailableSource != false);

            // When both "祈求+" and "祈求" match, only the upgraded tooltip is kept.
            if (matchedKeywordRemains.Contains("祈求+") && matchedKeywordRemains.Contains("祈求"))
                matchedKeywordRemains.Remove("祈求");

            List<string> reference = matchedKeywordRemains.Select(id =>
            {
                Buff_ buff = DataManager.Instance.Get<Buff_>(id);
                return buff.Name + "\n" + buff.Description?.Replace('@', '\n');
            }).ToList(); // 将采索得到匹配关键词转换为内容
            ClearStatus();
            InfoList = new List<GameObject>();
            StoryList = new List<GameObject>();
            foreach (string des in reference)
            {
                // Instantiated as a child with world position kept. Each tooltip is placed
                // explicitly below anyway.
                GameObject info = Instantiate(Resources.Load("UI/InfoText"), this.transform, true) as GameObject;
                InfoList.Add(info);
                if (info != null)
                {
                    info.transform.localScale = Vector3.one * auxiliaryScale;
                    info.GetComponent<TextHeightController>().SetText(des);
                    info.transform.Find("Icon").gameObject.SetActive(false);
                    info.SetActive(false);
                }
            }

            GameObject story = Instantiate(Resources.Load("UI/StoryText"), this.transform, true) as GameObject;
            StoryList.Add(story);
            if (story != null)
            {
                story.transform.localScale = Vector3.one * auxiliaryScale;
                story.GetComponent<TextHeightController>().SetText(Card.Config.Story ?? "", null, false, true);
                bool isNotNullString = !string.IsNullOrWhiteSpace(Card.Config.Story);
                story.SetActive(false);
                // A blank Story destroys the story panel, so StoryList can be empty and only
                // keyword tooltips are laid out.
                if (!isNotNullString)
                {
                    StoryList.Remove(story);
                    Destroy(story);
                }
            }

            // The layout cursor starts at half the card's world height and drops by each tooltip's
            // height plus a 0.07 gap.
            float height = GetComponent<BoxCollider>().size.y * this.transform.lossyScale.y / 2;

            foreach (GameObject info in InfoList)
            {
                Vector3 off = info.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.size;
                // Each tooltip sits beside the card: half the card width plus off.x / 1.8 to the
                // right, with its top at the current cursor.
                info.transform.position = transform.position + new Vector3(
                    GetComponent<BoxCollider>().size.x * this.transform.lossyScale.x / 2 + off.x / 1.8f,
                    height - off.y / 2, -15);
                if (forCardInfo)
                {
                    info.transform.position = transform.position +
                                              new Vector3(
                                                  GetComponent<BoxCollider>().size.x * this.transform.lossyScale.x / 2 +
                                                  off.x / 1.8f, height - off.y / 2, -15);
                }
                else if (info.transform.position.x + off.x / 2 >= Camera.main.ViewportToWorldPoint(new Vector3(1, 0.5f)).x)
                {
                    info.transform.position = transform.position +
                                              new Vector3(
                                                  -GetComponent<BoxCollider>().size.x * this.transform.lossyScale.x / 2 -
                                                  off.x / 1.8f, height - off.y / 2, -15);
                    if (AttachedCards != null && AttachedCards.Count > 0)
                    {
                        info.transform.position += new Vector3(0, -3, 0);
                    }
                }

                height -= (off.y + 0.07f);
            }

            foreach (GameObject story2 in StoryList)
            {
                Vector3 off = story2.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.size;
                story2.transform.position = transform.position +
                                           new Vector3(
                                               GetComponent<BoxCollider>().size.x * this.transform.lossyScale.x / 2 +
                                               off.x / 1.8f, height - off.y / 2,
                                               -15);
                if (forCardInfo)
                {
                    story2.transform.position = transform.position +
                                               new Vector3(
                                                   GetComponent<BoxCollider>().size.x * this.transform.lossyScale.x / 2 +
                                                   off.x / 1.8f, height - off.y / 2,
                                                   -15);
                }
                else if (story2.transform.position.x + off.x / 2 >=
                         Camera.main.ViewportToWorldPoint(new Vector3(1, 0.5f)).x)
                {
                    story2.transform.position = transform.position +
                                               new Vector3(
                                                   -(GetComponent<BoxCollider>().size.x *
                                                     this.transform.lossyScale.x / 2 + off.x / 1.8f),
                                                   height - off.y / 2, -15);
                    if (AttachedCards != null && AttachedCards.Count > 0)
                    {
                        story2.transform.position += new Vector3(0, -3, 0);
                    }
                }

                // The last story panel does not move the cursor, since nothing is placed after it.
                if (StoryList.IndexOf(story2) < StoryList.Count - 1)
                {
                    height -= (off.y + 0.07f);
                }
            }

            // show status
            if (forCardInfo)
            {
                // In card-info mode, the tooltips are shifted down until the bottom of the last
                // one lines up with the card's bottom. For example, card bottom -2 and tooltip
                // bottom -1 gives a 1-unit shift down. They are left alone if already at or below
                // it.
                float cardViewCheckRightY = transform.position.y -
                                               GetComponent<BoxCollider>().size.y *
                                               this.transform.lossyScale.y / 2;
                GameObject targetObj = null;
                if (StoryList != null && StoryList.Count > 0)
                {
                    targetObj = StoryList[StoryList.Count - 1];
                }
                else if (InfoList != null && InfoList.Count > 0)
                {
                    targetObj = InfoList[InfoList.Count - 1];
                }
                else return;
                float checkValue = targetObj.transform.Find("Quad").GetComponent<SpriteRenderer>()
                    .bounds.min.y;
                float requireOffset = cardViewCheckRightY - checkValue;
                if (requireOffset >= 0) return;
                foreach (GameObject info in InfoList)
                {
                    info.transform.position += new Vector3(0, requireOffset, 0);
                }

                foreach (GameObject story2 in StoryList)
                {
                    story2.transform.position += new Vector3(0, requireOffset, 0);
                }
            }
        }

        public void SetConductNum(int deltaNum, bool isCastNotConduct = false)
        {
            // Unity's overloaded equality makes this true for a destroyed component, so late calls
            // after destruction return without touching UI.
            if (this == null)
            {
                return;
            }
            ConductNum += deltaNum;
            ConductText.text = ConductNum.ToString();
            ConductText.gameObject.SetActive(ConductNum != 0);
            // Only one of the two icons shows: the cast icon when isCastNotConduct, otherwise the
            // conduct icon. Each icon's text is set only once, when its InfoObj is still null.
            CastIcon.SetActive(isCastNotConduct);
            if (CastIcon.GetComponent<BuffTextController>().InfoObj == null)
                CastIcon.GetComponent<BuffTextController>().RefreshText("蓄力", false);
            ConductIcon.SetActive(!isCastNotConduct);
            if (ConductIcon.GetComponent<BuffTextController>().InfoObj == null)
                ConductIcon.GetComponent<BuffTextController>().RefreshText("引导", false);
        }

        /// <summary>
        /// Keyword tooltips and attached preview cards always show. Story panels show only when
        /// requested.
        /// </summary>
        public void ShowStatus(bool storyShowed = false)
        {
            foreach (GameObject info in InfoList)
            {
                info.SetActive(true);
            }

            if (storyShowed)
            {
                foreach (GameObject story in StoryList)
                {
                    story.SetActive(true);
                }
            }

            foreach (Card card in AttachedCards)
            {
                card.CardView.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Hides every tooltip, story panel and preview card without destroying them, so a later
        /// ShowStatus can reuse them.
        /// </summary>
        public void HideStatus()
        {
            foreach (GameObject info in InfoList)
            {
                info.SetActive(false);
            }

            foreach (GameObject story in StoryList)
            {
                story.SetActive(false);
            }

            foreach (Card card in AttachedCards)
            {
                card.CardView.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys and empties both tooltip lists. Attached preview cards are not touched.
        /// </summary>
        public void ClearStatus()
        {
            if (InfoList.Count > 0)
            {
                foreach (GameObject info in InfoList)
                {
                    Destroy(info);
                }

                InfoList.Clear();
            }

            if (StoryList.Count > 0)
            {
                foreach (GameObject story in StoryList)
                {
                    Destroy(story);
                }

                StoryList.Clear();
            }
        }

        /// <summary>
        /// Cancels a drag. It clears the arrow and target frames, re-renders without a target,
        /// marks the card Released, returns the battle to Normal and re-lays the hand over 0.4 s.
        /// After 0.25 s it restores Normal, unless another path changed the state meanwhile.
        /// </summary>
        public async void ReleaseCard()
        {
            // 清除Frame指示
            if (Card.IsAiming())
            {
                BezierHelper.EraseLine();
                if (Card.CardView.AimingUnit != null && Card.CardView.AimingUnit.UnitView != null)
                {
                    Card.CardView.AimingUnit.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                    Card.CardView.AimingUnit = null;
                }
            }
            if (string.IsNullOrEmpty(Card.Config.Target) || !Card.Config.Target.Contains("随机"))
            {
                if (!Card.IsAiming())
                {
                    foreach (Unit target in Card.GetTargets(Battle.Player).Where(t =>
                                 t.UnitView != null))
                    {
                        target.UnitView.transform.Find("Frame").gameObject.SetActive(false);
                    }
                }
            }
            Refresh(null);
            Card.CardView.RefreshState = CardRefreshState.Released;
            Battle.PlayerState = BattleState.Normal;
            Battle.Instance.CheckAmmoGlow();
            Battle.Instance.RefreshHand(0.4f);
            SfxManager.Instance.PlaySfx("取消出牌"); // 音效延迟
            await TaskHelper.Wait(0.25f);
            if (Card.CardView.RefreshState == CardRefreshState.Released) Card.CardView.RefreshState = CardRefreshState.Normal;
        }

        /// <summary>
        /// Checks whether str ends with number's decimal digits. "伤害12" with 12 compares the last
        /// two characters and returns true, and "伤害12" with 2 also returns true. Null or too-short
        /// strings return false.
        /// </summary>
        public static bool IsNumberEqualToStringLastN(string str, int number)
        {
            if (str == null)
            {
                return false;
            }

            int length = number.ToString().Length;
            if (str.Length < length)
            {
                return false;
            }

            return int.TryParse(str.Substring(str.Length - length), out int lastNumber) && lastNumber == number;
        }

        public async void SetState(CardCostState state, bool isInitial = false)
        {
            // Repeated calls with the same state are ignored, so the per-frame calls from Update
            // only start a fade when the state actually changes.
            if (CostState == state && !isInitial) return; // 避免循环开销
            CostState = state;

            // The initial snap sets every overlay's alpha at once and returns, so AllRefresh never
            // shows a fade.
            if (isInitial)
            {
                CanBloodGlow.GetComponent<AlphaController>().SetAlpha((state == CardCostState.Bloody ? -1 : 0));
                CanConductGlow.GetComponent<AlphaController>().SetAlpha((state == CardCostState.Conductable ? -1 : 0));
                IsConductingGlow.GetComponent<AlphaController>().SetAlpha((state == CardCostState.IsConducting ? -1 : 0));
                CanShotGlow.GetComponent<AlphaController>().SetAlpha((state == CardCostState.Loaded ? -1 : 0));
                CanAffordGlow.GetComponent<AlphaController>().SetAlpha((state == CardCostState.Affordable ? -1 : 0));
                CannotAffordGlow.GetComponent<AlphaController>().SetAlpha((state == CardCostState.NotAffordable ? -1 : 0));
                CantUseWeapon.GetComponent<AlphaController>().SetAlpha((state == CardCostState.CantUseWeapon ? -1 : 0));
                return;
            }
            
            // All seven overlays fade together, each called with 5f as its second argument.
            // Because this method is async void, a state change that arrives mid-fade starts a new
            // set of fades without waiting.
            await Task.WhenAll(new List<Task>()
            {
                CanBloodGlow.GetComponent<AlphaController>().FadeTo((state == CardCostState.Bloody ? -1 : 0), 5f),
                CanConductGlow.GetComponent<AlphaController>().FadeTo((state == CardCostState.Conductable ? -1 : 0), 5f),
                IsConductingGlow.GetComponent<AlphaController>().FadeTo((state == CardCostState.IsConducting ? -1 : 0), 5f),
                CanShotGlow.GetComponent<AlphaController>().FadeTo((state == CardCostState.Loaded ? -1 : 0), 5f),
                CanAffordGlow.GetComponent<AlphaController>().FadeTo((state == CardCostState.Affordable ? -1 : 0), 5f),
                CannotAffordGlow.GetComponent<AlphaController>().FadeTo((state == CardCostState.NotAffordable ? -1 : 0), 5f),
                CantUseWeapon.GetComponent<AlphaController>().FadeTo((state == CardCostState.CantUseWeapon ? -1 : 0), 5f)
            });

        }
    }
}
