/*
 * Presents one battle unit in the scene. It finds its parts by fixed child names (HpBase,
 * Avatar/Spine, Intent, Name, ShotPos and others), draws HP, armor and resource pips, lays out
 * buff icons and hover tooltips, and plays Spine animations and tweened moves for attacks, hits
 * and dialogue. Awake caches the bar parts and Init sizes them from the unit's data; callers then
 * use UpdateHp, AddBuff, StackBuff and the animation methods as battle events happen. Moves of the
 * unit go through MoveTo, JumpTo or CircleTo, which share CurrentAnim so that a new move kills the
 * previous one, and Spine animations are started through SetAnim or AddAnim, which resolve names
 * using ShapeShiftPrefix, stun, charge, flooding and weapon state. Attack animations come as
 * prologue and finale pairs: the prologue moves toward the target and returns the started
 * TrackEntry, and the finale waits for that entry, and in some cases for a caller's signal, before
 * going back to OldPosition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Spine;
using Spine.Unity;
using Sirenix.Utilities;
using System.Security.Cryptography;
using TMPro;
using UnityEngine.Profiling;
using Input = UnityEngine.Input;
using System.Threading.Tasks;
using System.Linq;
using Debug = UnityEngine.Debug;
using Managers;

namespace DeckBuildingGame
{
    public class UnitView : MonoBehaviour
    {
        /// <summary>
        /// The model this view draws. Views built without an HpBase child get a fresh Enemy in
        /// Awake. For the rest it has to be set before Init, since Init and Update read its Id, HP,
        /// buffs and configs.
        /// </summary>
        public Unit Unit;

        /// <summary>
        /// Spacing in local units between neighbouring icons: buff icons in UpdateBuff, ammo slots
        /// in RefreshShotCap, LoadShot and FireShot, charm pips in RefreshCharmCap and san pips in
        /// RefreshSanCap.
        /// </summary>
        private readonly float buffHorizontalGap = 0.35f;
        private readonly float shotHorizontalGap = 0.3f;
        private readonly float charmHorizontalGap = 0.35f;
        private readonly float sanHorizontalGap = 0.35f;

        private SpriteRenderer maxHpBar;
        private SpriteRenderer curHpBar;
        private SpriteRenderer curHpArmoredBar;
        private SpriteMask curHpMask;
        private SpriteRenderer curArmor;
        private Transform buffPos;
        /// <summary>
        /// The running position tween of MoveTo, JumpTo or CircleTo. Each of these kills this tween
        /// without completing it before starting its own, so a new move begins from wherever the
        /// old one stopped.
        /// </summary>
        public Tween CurrentAnim = null;
        /// <summary>
        /// Home position. The finales, MeleeReturn, ShakeAnim, RecoilAnim and the knock-backs move
        /// back here, and CircleTo can overwrite it. Update compares its x with the current x to
        /// decide whether the flooded bobbing runs.
        /// </summary>
        public Vector3 OldPosition;
        /// <summary>
        /// Base shadow scale, which UpdateScale grows or shrinks by the same height factor it
        /// applies to the avatar.
        /// </summary>
        public Vector3 OldShadowScale;
        /// <summary>
        /// Range in seconds between random idle variants. Init and Update draw idleAnimCoolDown
        /// from this range, for example 4.1 s, and Update counts it down only while a zhanli pose
        /// is playing.
        /// </summary>
        private readonly float idleAnimMinTime = 2.5f;
        private readonly float idleAnimMaxTime = 6.5f;
        /// <summary>
        /// Range in seconds between blinks. winkAnimCoolDown has three states: above 0 it counts
        /// down, between -0.5 and 0 a blink is due, and below -0.5 Update draws a new value from
        /// this range.
        /// </summary>
        private readonly float winkAnimMinTime = 3f;
        private readonly float winkAnimMaxTime = 8f;
        private float idleAnimCoolDown = 0f;
        private float winkAnimCoolDown = 0f;
        /// <summary>
        /// Set for two seconds by ShowDialogue. While it is true, further ShowDialogue calls return
        /// without showing anything.
        /// </summary>
        public bool dialogueing = false;

        /// <summary>
        /// Local rest position of the armor icon, computed in Init. UpdateHp snaps the icon back
        /// here before showing it, because hiding the icon moved it 0.1 down.
        /// </summary>
        public Vector3 ArmorOldPos;
        /// <summary>
        /// Orbit angle in radians of the six 符 talismans. A negative value means the orbit is off:
        /// Update advances it only while it is zero or more, Init and OnEnable set it to 0 for 女怨灵,
        /// and OnDisable sets it to -1.
        /// </summary>
        private float tallyTheta = 0f;
        private TextMeshPro hpText;
        private TextMeshPro armorText;
        private Sprite whiteHpBar;
        private Sprite redHpBar;
        /// <summary>
        /// Prefix put in front of most Spine animation names and anchor lookups. For the 泥巴 unit,
        /// UpdateHp switches it between no prefix, "2_" and "3_", so each of that unit's forms uses
        /// its own set of animations and anchors.
        /// </summary>
        public string ShapeShiftPrefix;
        /// <summary>
        /// Horizontal gap kept from a target in swift, rolling, jump and melee attacks. The sign
        /// comes from FaceRight, so the unit stops on its own side of the target.
        /// </summary>
        public float Range;
        /// <summary>
        /// Base Spine scale, shadow scale and intent height of the 泥巴 unit. UpdateHp captures them
        /// on its first call, while MudSpineScale is still 0, and then scales them by the HP ratio.
        /// </summary>
        public float MudSpineScale;
        public float MudShadowScale;
        public float MudIntentHeight;
        /// <summary>
        /// Travel speed for melee moves, in world units per second. MeleeAnimPrologue sets it on
        /// the first hit so that this approach takes 0.12 s, and reuses it for later hits. A value
        /// of 0 makes moves instant.
        /// </summary>
        public float MeleeSpeed;
        /// <summary>
        /// Re-entry guard: DodgeAnim and SpiritAnim return at once while either of them is still
        /// playing on this unit.
        /// </summary>
        public bool IsHit;
        /// <summary>
        /// Whether the name is showing. Update flips it only when hover changes, so ShowName and
        /// HideName run once per change rather than every frame.
        /// </summary>
        public bool IsHover;
        /// <summary>
        /// Set while the unit is away from home for a jump or melee attack. JumpAnimFinale and
        /// MeleeReturn clear it after the walk back.
        /// </summary>
        public bool IsInMelee;
        /// <summary>
        /// Effects recorded by AnimOnPoint and AnimationOnPoint when their isCast, isStandAnim or
        /// isChargeAnim flags are set. StopStandAnim stops StandEfx, and StartChargeAnim and
        /// StopChargeAnim play and stop ChargeEfx.
        /// </summary>
        public GameObject CastEfx;
        public GameObject StandEfx;
        public GameObject ChargeEfx;
        public ParticleSystem DragonAlertEfx;
        /// <summary>
        /// Cooldowns keyed by DialogueTiming_ id. Init adds every id at -1. Update counts positive
        /// values down and sets a value to -1 once it reaches zero, so a negative value means the
        /// cooldown has run out.
        /// </summary>
        public Dictionary<string, float> DialogueCoolDown;
        /// <summary>
        /// Tooltip objects built by RefreshBuffInfo: one per pictured buff, plus one for the
        /// intent. They are shown and hidden together and destroyed by ClearStatus.
        /// </summary>
        public List<GameObject> BuffInfoList;
        private GameObject intentInfoObj;
        /// <summary>
        /// Scale gained per world unit that the unit stands below PlayerPosition. One unit lower
        /// gives 1.06 and one unit higher gives 0.94 (see UpdateScale).
        /// </summary>
        public readonly float scaleRate = 0.06f;

        private int flag;
        /// <summary>
        /// Semi-axes of the talisman orbit ellipse used by GetTallismanPos.
        /// </summary>
        private float xRadius = 1.4f;
        private float yRadius = 0.6f;
        /// <summary>
        /// Seconds per talisman revolution. Update adds 2π/cycle radians per second, so with a
        /// value of 4 a full lap takes four seconds.
        /// </summary>
        private float cycle = 4;
        private void Awake()
        {
            // A view without HpBase gets a new Enemy linked back to this view and skips the bar
            // caching. Methods that touch the bars, buffs or dialogue cooldowns therefore can't be
            // used on such a view.
            if (transform.Find("HpBase") == null)
            {
                Unit = new Enemy();
                ((Enemy)Unit).UnitView = this;
                return;
            }

            // Cache the bar parts by fixed child paths. If the prefab lacks one of them, Find
            // returns null and the GetComponent call on that result throws here.
            ShapeShiftPrefix = "";
            maxHpBar = transform.Find("HpBase").GetComponent<SpriteRenderer>();
            curHpBar = transform.Find("HpBase").Find("Hp").GetComponent<SpriteRenderer>();
            curHpArmoredBar = transform.Find("HpBase").Find("HpArmored").GetComponent<SpriteRenderer>();
            curArmor = transform.Find("HpBase").Find("Armor").GetComponent<SpriteRenderer>();
            buffPos = transform.Find("HpBase").Find("BuffPos");
            hpText = transform.Find("HpBase").Find("Text").GetComponent<TextMeshPro>();
            armorText = transform.Find("HpBase").Find("Armor").Find("Text").GetComponent<TextMeshPro>();
            whiteHpBar = Resources.Load<Sprite>("UI/白血条");
            redHpBar = Resources.Load<Sprite>("UI/血条");
            BuffInfoList = new List<GameObject>();
            DialogueCoolDown = new Dictionary<string, float>();
            intentInfoObj = null;
            CurrentAnim = null;
            IsHit = false;
            IsHover = false;
            // A value of -1 keeps the talisman orbit off until Init decides. A wink cooldown of -1
            // makes Update draw a fresh blink delay on the first frame the unit is alive.
            tallyTheta = -1;
            winkAnimCoolDown = -1f;
            flag = -1;
        }

        /// <summary>
        /// Declared async void so it can await the name slide. Code after such an await runs when
        /// the 0.2 s tween ends, not in the same frame, and Unity calls the next Update without
        /// waiting for it.
        /// </summary>
        private async void Update()
        {
            // A view without an Avatar child is a placeholder. In the Drag state its sprite turns
            // fully opaque when the mouse ray on the SummonPos layer hits its own box collider,
            // and drops to 20% alpha otherwise. Nothing else in Update runs for it.
            if (transform.Find("Avatar") == null)
            {
                if (Battle.Instance.PlayerState == BattleState.Drag
                    && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit,
                        Mathf.Infinity, LayerMask.GetMask("SummonPos"))
                    && hit.collider == transform.Find("Placeholder").GetComponent<BoxCollider>())
                {
                    transform.Find("Placeholder").GetComponent<SpriteRenderer>().color =
                        new Color(1f, 1f, 1f, 1f);
                }
                else
                {
                    transform.Find("Placeholder").GetComponent<SpriteRenderer>().color =
                        new Color(1f, 1f, 1f, 0.2f);
                }
                return;
            }

            // For 盗贼, write the current weapon's remaining shots into the third child text of that
            // weapon's entry under WeaponPos every frame.
            if (Unit.Id == "盗贼")
            {
                Transform weaponPos = transform.Find("WeaponPos");
                for (var i = 0; i < 3; i++)
                {
                    Managers.LanguageUtils.TextMeshChange(
                        weaponPos.Find(Battle.Weapons[Battle.Instance.CurWeaponIndex]).GetChild(2)
                            .GetComponent<TextMeshPro>(), Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex].ToString(), "");
                }
            }


            // Tick the dialogue cooldowns: a positive value loses deltaTime, and a value at or
            // below zero is parked at -1. For example, 0.01 with a 0.016 s frame becomes -0.006,
            // then -1 on the next frame.
            foreach (string id in DataManager.Instance.GetAll<DialogueTiming_>().Select((d) => d.id).ToList())
            {
                if (DialogueCoolDown.ContainsKey(id))
                {
                    if (DialogueCoolDown[id] <= 0)
                    {
                        DialogueCoolDown[id] = -1;
                    }
                    else
                    {
                        DialogueCoolDown[id] -= Time.deltaTime;
                    }
                }
            }

            // In a flooded battle the unit bobs with Anim_Wave only while standing at its home x,
            // and its shadow is hidden. A plain zhanli is replaced by calling SetAnim("zhanli"),
            // which resolves to shuizhongzhanli when flooded.
            if (Battle.Instance != null && Battle.Instance.IsFlooded && Unit.Alive())
            {
                if (StringHelper.IsEqual(transform.position.x, OldPosition.x))
                {
                    GetComponent<Anim_Wave>().enabled = true;
                }
                else
                {
                    GetComponent<Anim_Wave>().enabled = false;
                }
                if (transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>().AnimationName ==
                    ShapeShiftPrefix + "zhanli")
                {
                    SetAnim("zhanli");
                }
                transform.Find("Shadow").gameObject.SetActive(false);
            }
            else
            {
                // On dry ground bobbing is off, and the shadow shows unless the unit carries 潜行.
                GetComponent<Anim_Wave>().enabled = false;
                if (Unit.GetBuff("潜行") != null)
                {
                    transform.Find("Shadow").gameObject.SetActive(false);
                }
                else
                {
                    transform.Find("Shadow").gameObject.SetActive(true);
                }
            }

            // A unit with 潜行 hides its intent if the intent is still showing.
            if (Unit.GetBuff("潜行") != null && ((Enemy)Unit).IntentIsShowed)
            {
                ((Enemy)Unit).HideIntent(true);
            }

            // A unit whose HeroConfig color is 巫女 shows on its own intent the total attack of all
            // summons while it has charm. A summon counts only if it has a current skill, a
            // visible intent and a card whose EnemyIntent contains 攻击. Its intent text, such as
            // "6×2", is split on × and multiplied, giving 12; "3" counts as 3 and an empty text as
            // 0.
            if (Unit.HeroConfig != null && Unit.HeroConfig.Color == "巫女")
            {
                var intent = transform.Find("Intent").GetComponent<SpriteRenderer>();
                if (Battle.Instance.CurCharm > 0)
                {
                    int intentNum = 0;
                    foreach (Enemy summon in Battle.Instance.Summons)
                    {
                        int intentTimes = 0;

                        if (
                            summon.GetCurSkill() != null
                            && summon.Intent.gameObject.activeSelf
                        )
                        {
                            // Prefer the config of the display card already cached in
                            // IntentInfoCardList; otherwise load it from DataManager.
                            Card_ card_ = null;
                            if (Battle.Instance.IntentInfoCardList.Any((Card c) =>
                                    c.Id == summon.GetCurSkill()))
                            {
                                card_ = Battle.Instance.IntentInfoCardList.First((Card c) => c.Id == summon.GetCurSkill()).Config;
                            }
                            else
                            {
                                card_ = DataManager.Instance.Get<Card_>(summon.GetCurSkill());
                            }

                            if (card_.EnemyIntent.Contains("攻击"))
                            {
                                string strNum = summon.Intent.transform.Find("Text").GetComponent<TextMeshPro>().text;
                                if (strNum != "")
                                {
                                    List<int> numbers = strNum.Split('×').Select(str => int.Parse(str)).ToList();
                                    intentTimes = 1;
                                    foreach (int num in numbers)
                                    {
                                        intentTimes *= num;
                                    }
                                }
                            }
                        }
                        intentNum += intentTimes;
                    }
                    // Show the summed intent. If the intent was hidden, first await MoveNameUp so
                    // the name moves clear of it. Hiding does the reverse with MoveNameDown, and a
                    // charm of 0 also hides it.
                    if (intentNum > 0)
                    {
                        TextMeshPro intentText = intent.transform.Find("Text").GetComponent<TextMeshPro>();
                        intent.sprite = Resources.Load<Sprite>("UI/行动_召唤物攻击");
                        intentText.text = intentNum.ToString();
                        if (!intent.gameObject.activeSelf)
                        {
                            await MoveNameUp();
                        }
                        intent.gameObject.SetActive(true);
                    }
                    else
                    {
                        if (intent.gameObject.activeSelf)
                        {
                            await MoveNameDown();
                        }
                        intent.gameObject.SetActive(false);
                    }
                }
                else
                {
                    if (intent.gameObject.activeSelf)
                    {
                        await MoveNameDown();
                    }
                    intent.gameObject.SetActive(false);
                }
            }


            // Orbit the six talismans. The angle wraps at 2π, and the talismans sit π/3 (60°)
            // apart, so 符1 is at θ, 符2 at θ+60° and so on.
            if (tallyTheta >= 0)
            {
                tallyTheta += 2 * Mathf.PI / cycle * Time.deltaTime;
                if (tallyTheta > 2 * Mathf.PI)
                {
                    tallyTheta -= 2 * Mathf.PI;
                }
                for (var i = 0; i < 6; i++)
                {
                    transform.Find("Avatar").Find("符" + (i + 1).ToString()).gameObject.transform.localPosition =
                        GetTallismanPos(tallyTheta + 1 * Mathf.PI / 3 * i);
                }

            }

            // The blink countdown runs only while the unit is alive. Once the value drops below
            // -0.5 (reached through the -1 set by Awake or by a played blink), a new delay of 3 to
            // 8 s is drawn.
            if (Unit.Alive())
            {
                if (winkAnimCoolDown > 0f)
                {
                    winkAnimCoolDown -= Time.deltaTime;
                }

                if (winkAnimCoolDown < -0.5f)
                {
                    winkAnimCoolDown = Random.Range(winkAnimMinTime, winkAnimMaxTime);
                }
            }

            // Idle variants play only for Spine units that are alive, not in water, and currently
            // in one of the zhanli poses. Any other pose resets the idle delay, so a variant can't
            // start right after an action ends.
            if (Unit.Config != null && Unit.Config.Spine && Unit.Alive())
            {
                if (Battle.Instance == null || !Battle.Instance.IsFlooded)
                {
                    var skAnim = transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();
                    if (skAnim != null)
                    {
                        if (skAnim.AnimationName == ShapeShiftPrefix + "zhanli"
                            || skAnim.AnimationName == ShapeShiftPrefix + "zhanli-dao"
                            || skAnim.AnimationName == ShapeShiftPrefix + "zhanli-gao"
                            || skAnim.AnimationName == ShapeShiftPrefix + "zhanli-nu")
                        {
                            bool flag = false;
                            // A left click on the unit's own collider triggers a variant at once.
                            // This applies to the player, and to enemies only when the GameManager
                            // switch 敌人点击播待机动画 is on.
                            if (Unit == RunManager.Instance.Player || (Battle.Instance.Enemies.Contains(Unit)
                             && GameManager.Instance.敌人点击播待机动画))
                            {
                                var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                                if (Input.GetKeyDown(KeyCode.Mouse0) && Physics.Raycast(ray, out var hit) && hit.collider == GetCollider())
                                {
                                    flag = true;
                                }
                            }
                            if (!flag)
                            {
                                idleAnimCoolDown -= Time.deltaTime;
                                // Without a click, the delay must have run out and the looping
                                // track must be within 0.01 s of its start. A variant therefore
                                // begins at a loop boundary instead of cutting the pose midway.
                                if (idleAnimCoolDown < 0 && skAnim.AnimationState.GetCurrent(0).AnimationTime <
                                    skAnim.AnimationState.GetCurrent(0).AnimationStart + 0.01f)
                                {
                                    flag = true;
                                }
                            }
                            if (flag)
                            {
                                List<string> list = new List<string>();
                                // Collect the existing variants 1 to 5. 盗贼 uses its weapon suffix,
                                // so with CurWeaponIndex 2 it looks for zhanli-dao1 to
                                // zhanli-dao5, and with index 3 for plain zhanli1 to zhanli5.
                                for (var i = 1; i < 6; i++)
                                {
                                    if (Unit.Id == "盗贼")
                                    {
                                        string[] weaponName = new string[] { "-gao", "-nu", "-dao", "" };
                                        if (SpineHelper.HaveAnimation(skAnim, ShapeShiftPrefix + "zhanli" + weaponName[Battle.Instance.CurWeaponIndex] + i.ToString()))
                                            list.Add("zhanli" + weaponName[Battle.Instance.CurWeaponIndex] + i.ToString());
                                    }
                                    else if (SpineHelper.HaveAnimation(skAnim, ShapeShiftPrefix + "zhanli" + i.ToString()))
                                    {
                                        list.Add("zhanli" + i.ToString());
                                    }
                                }
                                if (list.Count > 0)
                                {
                                    // Pick one variant with the weights 5, 3, 2, 2, 1, after
                                    // setting NumCnt to the number of variants found. It plays
                                    // once and then falls back to the stand pose.
                                    PseudoRandomHelper pseudoRandomHelper = new PseudoRandomHelper(new List<float>
                                    {
                                        5f,
                                        3f,
                                        2f,
                                        2f,
                                        1f
                                    });
                                    pseudoRandomHelper.NumCnt = list.Count;
                                    int ind = pseudoRandomHelper.GetRandom();
                                    SetAnim(list[ind], 1f, true);
                                }
                                // Draw the next idle delay of 2.5 to 6.5 s, whether or not a
                                // variant was found.
                                idleAnimCoolDown = Random.Range(idleAnimMinTime, idleAnimMaxTime);
                            }
                            else
                            {
                                // Blink when the blink delay is due and the stand loop is at its
                                // start. Setting -1 makes the next frame draw a new blink delay.
                                // 盗贼 never blinks.
                                if (Unit.Id != "盗贼" && winkAnimCoolDown > -0.5f && winkAnimCoolDown <= 0 &&
                                    skAnim.AnimationState.GetCurrent(0).AnimationTime <
                                    skAnim.AnimationState.GetCurrent(0).AnimationStart + 0.01f)
                                {
                                    SetAnim("zhanlizhayan", 1f, true);
                                    winkAnimCoolDown = -1f;
                                }
                            }
                        }
                        else
                        {
                            idleAnimCoolDown = Random.Range(idleAnimMinTime, idleAnimMaxTime);
                        }
                    }
                    else
                    {
                        idleAnimCoolDown = Random.Range(idleAnimMinTime, idleAnimMaxTime);
                    }
                }
            }

            // -1 is the all-layers mask for the mouse ray further below.
            int mask = -1;
            // With a controller, the hovered unit is the selected one: AllUnits[unitIndex] in
            // characterState, or Summons[summonsIndex] in summonReleaseState. Outside the main
            // state, or while a card is in use, everything is hidden.
            if (GameManager.Instance.ControllerInputMode)
            {
                if (Battle.Instance == null || Battle.Instance.PlayerState != BattleState.Main
                                            || Battle.Instance.CardInUse != null)
                {
                    HideBuffInfo();
                    HideIntentInfo();

                    if (IsHover)
                    {
                        IsHover = false;
                        HideName();
                    }
                }
                else
                {
                    if (Battle.Instance.PlayerState != BattleState.Main
                        || Unit.GetBuff("潜行") != null)
                    {
                        HideIntentInfo();
                        HideBuffInfo();
                        return;
                    }
                    // While any hand card is being dragged, tooltips are hidden and Update returns
                    // without touching IsHover, so a name that was showing stays shown.
                    foreach (Card c in Battle.Instance.Hand)
                    {
                        if (c.CardView.RefreshState == CardView.CardRefreshState.Dragged)
                        {
                            HideIntentInfo();
                            HideBuffInfo();
                            return;
                        }
                    }
                    if (Battle.Instance.CardInUse != null)
                    {
                        HideIntentInfo();
                        HideBuffInfo();
                        return;
                    }

                    bool flag = false;
                    if ((GameManager.Instance.controllerState == GameManager.ControllerState.characterState
                        && Battle.Instance.AllUnits[Battle.Instance.unitIndex].UnitView == this)
                    ||
                        (GameManager.Instance.controllerState == GameManager.ControllerState.summonReleaseState
                        && Battle.Instance.Summons[Battle.Instance.summonsIndex].UnitView == this)
                    )
                    {
                        if (!IsHover)
                        {
                            IsHover = true;
                            ShowName();
                        }
                        ShowBuffInfo();
                        flag = true;
                    }
                    else
                    {
                        if (IsHover)
                        {
                            IsHover = false;
                            HideName();
                        }
                    }

                    if (!flag)
                    {
                        HideBuffInfo();
                        if (IsHover)
                        {
                            IsHover = false;
                            HideName();
                        }
                    }

                    HideIntentInfo();
                }
            }
            else if (Battle.Instance != null && Battle.Instance.PlayerState == BattleState.Main
                                             && Battle.Instance.CardInUse == null
                                             && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition),
                                                 out var hit, Mathf.Infinity, mask))
            {
                // Mouse mode reaches this point in the main state, with no card in use and a hit
                // from the all-layers ray. The unit counts as hovered when that hit is its own
                // Spine collider or its Intent child, or when a Default-layer ray hits one of its
                // buff icons under buffPos.
                if (Battle.Instance.PlayerState != BattleState.Main
                    || Unit.GetBuff("潜行") != null)
                {
                    HideIntentInfo();
                    HideBuffInfo();
                    return;
                }

                foreach (Card c in Battle.Instance.Hand)
                {
                    if (c.CardView.RefreshState == CardView.CardRefreshState.Dragged)
                    {
                        HideIntentInfo();
                        HideBuffInfo();
                        return;
                    }
                }
                if (Battle.Instance.CardInUse != null)
                {
                    HideIntentInfo();
                    HideBuffInfo();
                    return;
                }

                bool flag = false;
                if (hit.collider == GetCollider())
                {
                    if (!IsHover)
                    {
                        IsHover = true;
                        ShowName();
                    }
                    ShowBuffInfo();
                    flag = true;
                }
                else
                {
                    if (IsHover)
                    {
                        IsHover = false;
                        HideName();
                    }
                }

                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit2,
                        Mathf.Infinity, LayerMask.GetMask("Default")))
                {
                    if (hit2.collider.transform.parent == buffPos)
                    {
                        if (!IsHover)
                        {
                            IsHover = true;
                            ShowName();
                        }
                        ShowBuffInfo();
                        flag = true;
                    }
                }

                if (hit.collider.transform == transform.Find("Intent"))
                {
                    if (!IsHover)
                    {
                        IsHover = true;
                        ShowName();
                    }
                    ShowBuffInfo();
                    flag = true;
                }

                // Nothing of this unit was hit, so hide the buff info and the name once.
                if (!flag)
                {
                    HideBuffInfo();
                    if (IsHover)
                    {
                        IsHover = false;
                        HideName();
                    }
                }

                HideIntentInfo();
            }
            else
            {
                // No hit, wrong state or a card in use: hide everything.
                HideBuffInfo();
                HideIntentInfo();
                if (IsHover)
                {
                    IsHover = false;
                    HideName();
                }
            }
        }


        /// <summary>
        /// Sizes the bars and sets per-unit extras after Awake, with Unit already assigned; hpLen
        /// scales the stretchable part of the HP bar as a percentage. The shifts below are relative
        /// to the current positions, so a second call would shift everything again.
        /// </summary>
        public async Task Init(float hpLen)
        {
            CastEfx = null;
            // A negative MaxHp means the unit shows psionic pips instead of an HP bar. -MaxHp pips
            // are created and centred 0.19 apart; for example, MaxHp -3 puts them at x -0.19, 0
            // and 0.19.
            if (Unit.MaxHp < 0)
            {
                float psionicLineGap = 0.19f;
                Transform ppBase = transform.Find("PpBase");
                for (var i = 0; i < -Unit.MaxHp; i++)
                {
                    Instantiate(Resources.Load("UI/Psionic"), ppBase);
                }

                for (var i = 0; i < ppBase.childCount; i++)
                {
                    ppBase.GetChild(i).localPosition =
                        new Vector3(-(ppBase.childCount - 1) * psionicLineGap / 2 + psionicLineGap * i, 0,
                            0);
                }

                await UpdatePp();
            }
            else
            {
                // Only the part of the bar beyond a fixed 2.06 stretches. A 4.06-wide bar with
                // hpLen 50 becomes (4.06-2.06)*0.5+2.06 = 3.06.
                maxHpBar.size = new Vector2((maxHpBar.size.x - 2.06f) * hpLen / 100f + 2.06f, maxHpBar.size.y);
                if (Unit.HeroConfig.Color == "巫女")
                {
                    transform.Find("CharmPos").localPosition -= new Vector3((maxHpBar.size.x - 2.06f) / 2 + 0.42f, 0, 0);
                }
                // Move buffPos left by half the extra width plus 0.25, and put the armor icon at
                // the right end of the bar. UpdateBuff later uses -buffPos.localPosition.x as half
                // the row width, so this shift also decides where buff icons wrap.
                buffPos.localPosition -= new Vector3((maxHpBar.size.x - 2.06f) / 2 + 0.25f, 0, 0);
                curArmor.transform.localPosition = new Vector3((maxHpBar.size.x - 2.06f) / 2 + 0.38f, -0.04f, -0.2f);
                ArmorOldPos = curArmor.transform.localPosition;
                curArmor.gameObject.SetActive(false);
                // isInitial keeps this first UpdateHp from running the 九头蛇 property update.
                await UpdateHp(true);
            }

            idleAnimCoolDown = Random.Range(idleAnimMinTime, idleAnimMaxTime);

            // Dictionary.Add throws on an id that is already present, which is another reason Init
            // must not run twice on one view.
            foreach (DialogueTiming_ dt in DataManager.Instance.GetAll<DialogueTiming_>())
            {
                DialogueCoolDown.Add(dt.id, -1f);
            }

            // 女怨灵 turns on its six talismans and starts the orbit. Any other unit keeps the orbit
            // off.
            if (Unit.Id == "女怨灵")
            {
                for (var i = 0; i < 6; i++)
                {
                    transform.Find("Avatar").Find("符" + (i + 1).ToString()).gameObject.SetActive(true);
                    tallyTheta = 0;
                }
            }
            else
            {
                tallyTheta = -1;
            }

            // Ids containing both 鱼怪女祭司 and 号 show their five 水珠 children and restart the
            // OrbController angle.
            if (Unit.Id.Contains("鱼怪女祭司") && Unit.Id.Contains("号"))
            {
                for (var i = 0; i < 5; i++)
                {
                    transform.Find("Avatar").Find("Spine").Find("水珠" + (i + 1).ToString()).gameObject.SetActive(true);
                }
                transform.Find("Avatar").Find("Spine").GetComponent<OrbController>().OrbTheta = 0;
            }

            // 碗妖的碗 takes its HP and buffs from the enemy 碗妖变成的碗. Its own buffs are cleared first,
            // then each of that enemy's buffs is added with the same id and stack.
            if (Unit.Id == "碗妖的碗")
            {
                Enemy bowlMan = Battle.Instance.Enemies.FirstOrDefault((e) => e.Id == "碗妖变成的碗");
                Unit.MaxHp = bowlMan.MaxHp;
                Unit.CurHp = bowlMan.CurHp;
                await UpdateHp();

                Unit.Buffs.Clear();
                foreach (Buff buff in bowlMan.Buffs)
                {
                    await Unit.AddBuff(buff.Id, buff.Stack, 0, true, false);
                }

            }
        }

        /// <summary>
        /// Re-enabling 女怨灵 restarts the orbit that OnDisable stopped.
        /// </summary>
        private void OnEnable()
        {
            if (Unit != null && Unit.Id == "女怨灵")
            {
                tallyTheta = 0;
            }
        }

        /// <summary>
        /// Stop the orbit and hide the talismans. Views without an Avatar child stop at once, and
        /// any missing 符 child is skipped.
        /// </summary>
        private void OnDisable()
        {
            tallyTheta = -1;
            for (var i = 0; i < 6; i++)
            {
                if (transform.Find("Avatar") == null)
                {
                    break;
                }

                Transform fuTransform = transform.Find("Avatar").Find("符" + (i + 1).ToString());
                if (fuTransform != null)
                {
                    fuTransform.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Enlarges the overhead UI parts to 1.09 in 0.05 s; ZoomOutUI returns them to 1 in 0.1 s.
        /// Each part is looked up by name, so the prefab needs all nine children.
        /// </summary>
        public void ZoomInUI()
        {
            transform.Find("HpBase").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("PpBase").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("Intent").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("Name").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("ShotPos").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("BarrelLeft").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("BarrelRight").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("CharmPos").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
            transform.Find("BloodSword").DOScale(new Vector3(1.09f, 1.09f, 1f), 0.05f);
        }

        public void ZoomOutUI()
        {
            transform.Find("HpBase").DOScale(Vector3.one, 0.1f);
            transform.Find("PpBase").DOScale(Vector3.one, 0.1f);
            transform.Find("Intent").DOScale(Vector3.one, 0.1f);
            transform.Find("Name").DOScale(Vector3.one, 0.1f);
            transform.Find("ShotPos").DOScale(Vector3.one, 0.1f);
            transform.Find("BarrelLeft").DOScale(Vector3.one, 0.1f);
            transform.Find("BarrelRight").DOScale(Vector3.one, 0.1f);
            transform.Find("CharmPos").DOScale(Vector3.one, 0.1f);
            transform.Find("BloodSword").DOScale(Vector3.one, 0.1f);
        }


        /// <summary>
        /// Redraws the HP bar, armor icon and HP text from Unit, then applies HP-threshold effects
        /// (决战, 龙族血统, 泥巴 forms, 九头蛇, 充沛). Units with a negative MaxHp use pips and are handled by
        /// UpdatePp instead.
        /// </summary>
        public async Task UpdateHp(bool isInitial=false)
        {
            if (Unit.MaxHp < 0)
            {
                return;
            }

            // The bar height shows the current armor state: 0.27 is the plain bar and 0.32 is the
            // bar grown by 0.05 for armor. A change is detected when the height does not match
            // whether CurArmor is above 0; the bar then grows or shrinks by 0.05 in both
            // directions.
            bool isArmorChange = (maxHpBar.size.y == 0.27 && Unit.CurArmor > 0)
                                 || (maxHpBar.size.y == 0.32f && Unit.CurArmor <= 0);

            if (Unit.CurArmor > 0)
            {
                // Finish any running tweens on the armor icon parts (except Mask and Glow) and on
                // the icon itself. Otherwise a pending fade or drop could hide or move the icon
                // after it has been reset to ArmorOldPos and shown.
                foreach (SpriteRenderer sr in curArmor.transform.GetComponentsInChildren<SpriteRenderer>())
                {
                    if (sr.gameObject.name == "Mask" || sr.gameObject.name == "Glow")
                    {
                        continue;
                    }

                    sr.DOKill(true);
                }

                foreach (TextMeshPro tmp in curArmor.transform.GetComponentsInChildren<TextMeshPro>())
                {
                    tmp.DOKill(true);
                }

                curArmor.transform.DOKill(true);
                curArmor.transform.localPosition = ArmorOldPos;
                curArmor.gameObject.SetActive(true);
            }
            else
            {
                // No armor: fade the icon out and let it sink 0.1 over 0.5 s. The reset above
                // undoes the sink the next time armor appears.
                curArmor.GetComponent<Anim_FadeOut>().FadeOut(true);
                curArmor.transform.DOBlendableMoveBy(new Vector3(0, -0.1f, 0), 0.5f);
            }

            // Compare before writing the text, so the pop below runs only when the armor number
            // actually changes and armor is above 0.
            bool armorTextChange = armorText.text != Unit.CurArmor.ToString();
            if (isArmorChange)
            {
                if (Unit.CurArmor > 0)
                {
                    maxHpBar.size = new Vector2(maxHpBar.size.x + 0.05f, maxHpBar.size.y + 0.05f);
                }
                else
                {
                    maxHpBar.size = new Vector2(maxHpBar.size.x - 0.05f, maxHpBar.size.y - 0.05f);
                }
            }

            // From() starts the icon 1.2 larger than its current scale and shrinks it back over
            // 0.45 s.
            if (armorTextChange && Unit.CurArmor > 0)
            {
                curArmor.transform.DOBlendableScaleBy(new Vector3(1.2f, 1.2f, 1f), 0.45f).SetEase(Ease.Linear)
                    .From();
            }

            if (Unit.CurArmor > 0)
            {
                armorText.text = Unit.CurArmor.ToString();
            }
            else
            {
                armorText.text = "";
            }

            if (Unit.CurArmor > 0)
            {
                curHpArmoredBar.gameObject.SetActive(true);
                curHpArmoredBar.GetComponent<Anim_FadeIn>().FadeIn();
            }
            else { curHpArmoredBar.GetComponent<Anim_FadeOut>().FadeOut(true); }

            // Fill width is the inner track of the bar (width minus 1.31) times CurHp/MaxHp, plus
            // a 0.49 minimum, minus 0.05 when armored. A 3.06 bar at 30/60 HP gives
            // 1.75*30/60+0.49 = 1.365. The multiplication is done first, so the HP ratio is never
            // cut by integer division.
            curHpBar.size = new Vector2((maxHpBar.size.x - 1.31f) * Unit.CurHp / Unit.MaxHp + 0.49f + (Unit.CurArmor > 0 ? -0.05f : 0f), maxHpBar.size.y - 0.14f + (Unit.CurArmor > 0 ? -0.05f : 0f));
            curHpArmoredBar.size = new Vector2((maxHpBar.size.x - 1.31f) * Unit.CurHp / Unit.MaxHp + 0.49f + (Unit.CurArmor > 0 ? -0.05f : 0f), maxHpBar.size.y - 0.14f + (Unit.CurArmor > 0 ? -0.05f : 0f));
            // Shift the fill left so it stays flush with the bar's left edge: x = -(width - 0.82 -
            // fill)/2. That is -0.4375 in the 1.365 example, and 0 at full HP, where the fill is
            // 2.24.
            curHpBar.transform.localPosition =
                new Vector3(-(maxHpBar.size.x - 0.82f - ((maxHpBar.size.x - 1.31f) * Unit.CurHp / Unit.MaxHp + 0.49f)) / 2,
                    0, -0.01f);
            curHpArmoredBar.transform.localPosition =
                new Vector3(-(maxHpBar.size.x - 0.82f - ((maxHpBar.size.x - 1.31f) * Unit.CurHp / Unit.MaxHp + 0.49f)) / 2,
                    0, -0.02f);

            // At 0 HP the 0.49 minimum would still show a sliver, so the plain fill is set to zero
            // width.
            if (Unit.CurHp == 0)
            {
                curHpBar.size = new Vector2(0f, curHpBar.size.y);
            }

            // Compare the current-HP part of the old text before rewriting it, so the 1.3 pop runs
            // only on a real HP change.
            bool hpTextChange = hpText.text.Split('/')[0] != Unit.CurHp.ToString();

            // UI
            hpText.text = Unit.CurHp.ToString() + "/" + Unit.MaxHp.ToString();
            if (hpTextChange)
            {
                hpText.transform.DOBlendableScaleBy(new Vector3(1.3f, 1.3f, 1f), 0.18f).SetEase(Ease.Linear).From();
            }

            // The run-level HP display is updated from the player on every call, whichever unit
            // changed. In 联机模式 the player's HP is also broadcast together with 联机index.
            RunManager.Instance.HpText.SetHp(RunManager.Instance.Player.CurHp, RunManager.Instance.Player.MaxHp);
            if (GameManager.Instance.联机模式)
            {
                SteamManager.Instance.广播血量(RunManager.Instance.Player.CurHp, GameManager.Instance.联机index);
            }
            // 决战: a living player who owns the 决战 item gains the buff at or below a tenth of
            // MaxHp. The buff is removed above that threshold or when the item is gone. With MaxHp
            // 80, the buff comes at 8 HP and goes at 9.
            if (Unit == Battle.Instance.Player && Unit.CurHp > 0)
            {
                if (RunManager.Instance.Items.Any(it => it.Id == "决战") && Unit.GetBuff("决战") == null
                                                                       && Unit.CurHp <= Unit.MaxHp / 10f)
                {
                    await Unit.AddBuff("决战", 1);
                }
            }

            if (Unit.GetBuff("决战") != null)
            {
                if (!RunManager.Instance.Items.Any(it => it.Id == "决战")
                    || (Unit.CurHp > 0 && Unit.CurHp > Unit.MaxHp / 10f))
                {
                    await Unit.RemoveBuff(Unit.GetBuff("决战"));
                }
            }

            // 龙族血统 fires once per run (tracked by DragonBorn) when 龙妹 falls to 30% of MaxHp or
            // below and any item lists it in Lalala or Lalala2. It gives 神力 with a stack of 4,
            // stored in StrStack.
            if (Unit.Id == "龙妹" && Unit.CurHp <= Unit.MaxHp * 0.3f)
            {
                if (RunManager.Instance.Items != null && (RunManager.Instance.Items.Any(it => it.Config.Lalala == "龙族血统" || it.Config.Lalala2 == "龙族血统")
                && !RunManager.Instance.DragonBorn))
                {
                    RunManager.Instance.DragonBorn = true;
                    RunManager.Instance.StrStack = 4;
                    Debug.Log("龙族血统在此发动。");
                    await Unit.AddBuff("神力", RunManager.Instance.StrStack);
                }
            }

            // 泥巴 changes form with HP: at least 0.667 of MaxHp uses no prefix, at least 0.333 uses
            // "2_", and lower uses "3_". Exactly 40/60 is 0.6667, which is below 0.667, so it
            // falls in the "2_" form.
            if (Unit.Id == "泥巴")
            {
                if (MudSpineScale == 0)
                {
                    MudSpineScale = transform.Find("Avatar").Find("Spine").localScale.x;
                    MudShadowScale = transform.Find("Shadow").localScale.x;
                    MudIntentHeight = transform.Find("Intent").localPosition.y;
                }

                // The transition plays bianda when the form grows and bianxiao when it shrinks.
                // When the form is unchanged, shapeShiftAction stays zhanli and nothing plays.
                string shapeShiftAction = "zhanli";
                if (Unit.CurHp >= Unit.MaxHp * 0.667f)
                {
                    if (ShapeShiftPrefix == "2_" || ShapeShiftPrefix == "3_")
                    {
                        shapeShiftAction = "bianda";
                    }
                    ShapeShiftPrefix = "";
                }
                else if (Unit.CurHp >= Unit.MaxHp * 0.333f)
                {
                    if (ShapeShiftPrefix == "")
                    {
                        shapeShiftAction = "bianxiao";
                    }
                    else if (ShapeShiftPrefix == "3_")
                    {
                        shapeShiftAction = "bianda";
                    }
                    ShapeShiftPrefix = "2_";
                    transform.Find("Avatar").Find("Spine").localScale = new Vector3(MudSpineScale, MudSpineScale, 1f);
                }
                else
                {
                    if (ShapeShiftPrefix == "" || ShapeShiftPrefix == "2_")
                    {
                        shapeShiftAction = "bianxiao";
                    }
                    ShapeShiftPrefix = "3_";
                }

                if (shapeShiftAction != "zhanli")
                {
                    SetAnim(shapeShiftAction, 1f, true);
                }

                // Body and shadow scale run linearly from 0.35 at 0 HP to 1 at full HP. At 30/60
                // HP this gives 0.5*0.65+0.35 = 0.675 times the captured base.
                float scaleRate = (float)Unit.CurHp / (float)Unit.MaxHp * (1f - 0.35f) + 0.35f;
                transform.Find("Avatar").Find("Spine").localScale = new Vector3(MudSpineScale * scaleRate, MudSpineScale * scaleRate, 1f);
                transform.Find("Shadow").localScale = new Vector3(MudShadowScale * scaleRate, MudShadowScale * scaleRate, 1f);
                UpdateScale();

            }

            // 九头蛇 ids rerun the battle's hydra property update on every HP change except the one
            // from Init.
            if (Unit.Id.Contains("九头蛇") && !isInitial)
            {
                await Battle.Instance.HydraProperty(Unit as Enemy);
            }

            // 充沛: reaching full HP grants 4 神力 once, recorded in IsFull. Dropping below full while
            // still owning 充沛 takes those 4 back by adding -4.
            if (Unit.CurHp == Unit.MaxHp && Unit.GetBuff("充沛") != null)
            {
                if (!Unit.IsFull)
                {
                    Unit.IsFull = true;
                    await Unit.AddBuff("神力", 4);
                }
            }
            else if (Unit.IsFull && Unit.CurHp < Unit.MaxHp && Unit.GetBuff("充沛") != null)
            {
                Unit.IsFull = false;
                await Unit.AddBuff("神力", -4);
            }
        }

        /// <summary>
        /// Redraws the psionic pips for units with a negative MaxHp, where CurHp is the number of
        /// lit pips. Other units are passed on to UpdateHp.
        /// </summary>
        public async Task UpdatePp()
        {
            if (Unit.MaxHp >= 0)
            {
                await UpdateHp();
                return;
            }

            Transform ppBase = transform.Find("PpBase");
            // Light the first CurHp pips; for example, a CurHp of 2 out of 3 pips lights children
            // 0 and 1.
            for (var i = 0; i < ppBase.childCount; i += 1)
            {
                if (i < Unit.CurHp)
                {
                    ppBase.GetChild(i).Find("Icon").gameObject.SetActive(true);
                }
                else
                {
                    ppBase.GetChild(i).Find("Icon").gameObject.SetActive(false);
                }
            }

            // Keep the 充沛 stack equal to CurHp by adding the difference; a stack of 2 with 5 lit
            // pips adds 3.
            if (Unit.GetBuff("充沛") != null)
            {
                await Unit.GetBuff("充沛").AddStack(Unit.CurHp - Unit.GetBuff("充沛").Stack);
            }
        }

        /// <summary>
        /// Applies perspective scaling and places overlays; MoveTo, JumpTo and CircleTo call it on
        /// every step when autoScaleChange is set. Units lower than PlayerPosition grow by
        /// scaleRate per world unit of height difference, and higher ones shrink. 九头蛇 ids and 泥巴
        /// are left out; 泥巴 is scaled by HP in UpdateHp.
        /// </summary>
        public void UpdateScale()
        {
            if (!Unit.Id.Contains("九头蛇") && Unit.Id != "泥巴")
            {
                transform.Find("Avatar").localScale = Vector3.one + new Vector3(
                    (GameObject.Find("PlayerPosition").transform.position.y - transform.position.y) * scaleRate,
                    (GameObject.Find("PlayerPosition").transform.position.y - transform.position.y) * scaleRate, 1);
                transform.Find("Shadow").localScale = OldShadowScale + new Vector3(
                    (GameObject.Find("PlayerPosition").transform.position.y - transform.position.y) * scaleRate * OldShadowScale.x,
                    (GameObject.Find("PlayerPosition").transform.position.y - transform.position.y) * scaleRate * OldShadowScale.y,
                    1);
            }

            // Keep the intent above the Top anchor, adding the bob offset of its Anim_Wave, and
            // reset the rest point of its Anim_MoveIn to the new spot.
            transform.Find("Intent").transform.position =
                GetPoint("Top") + new Vector3(0, transform.Find("Intent").GetComponent<Anim_Wave>().Delta, -0.03f);
            transform.Find("Intent").GetComponent<Anim_MoveIn>().ResetOldPos();

            var bounds = GetCollider().bounds;

            // 刷新选中框
            SpriteRenderer frame = transform.Find("Frame").GetComponent<SpriteRenderer>();
            // Size the selection frame to the collider bounds plus 0.2, and centre it on the
            // collider, 40 units toward negative z.
            frame.size = new Vector2(bounds.size.x + 0.2f, bounds.size.y + 0.2f);
            frame.transform.position = transform.Find("Avatar").Find("Spine").TransformPoint(GetCollider().center) + new Vector3(0, 0, -40);

        }

        /// <summary>
        /// Adds an icon for a buff that has a Pic; buffs without one get no icon. It then lays out
        /// the icons again and rebuilds the tooltips. The icon is named after the buff id, which
        /// StackBuff and RemoveBuff use to find it.
        /// </summary>
        public void AddBuff(Buff buff)
        {
            if (!string.IsNullOrEmpty(buff.Config.Pic))
            {
                GameObject buffObject = Instantiate(ResHelper.GetAsset<GameObject>("Prefabs/Buff"));
                buffObject.transform.SetParent(buffPos);
                buffObject.name = buff.Id;
                buffObject.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSpriteAsset("Buffs/buff_" + buff.Config.Pic);
                if (buff.Config.ShowNumber)
                {
                    buffObject.transform.Find("text").gameObject.SetActive(true);
                    // Counter buffs whose IsCounter contains 反向 show how many are left rather than
                    // the stack: with Data "3" and a stack of 1, the icon reads 2. Data must parse
                    // as an integer here.
                    buffObject.transform.Find("text").GetComponent<TextMeshPro>().text = !buff.Config.IsCounter.Contains("反向") ? buff.Stack.ToString() : (int.Parse(buff.Config.Data) - buff.Stack).ToString();
                }
                else
                {
                    buffObject.transform.Find("text").gameObject.SetActive(false);
                }
                buffObject.transform.Find("buff内发光").GetComponent<ParticleSystem>().Play();
            }

            UpdateBuff();

            RefreshStatus();
        }

        /// <summary>
        /// Rewrites and pops the number on every icon named after the buff id. 反向 counters show
        /// StackCapForCounter minus the stack.
        /// </summary>
        public void StackBuff(Buff buff)
        {
            for (var i = 0; i < buffPos.childCount; i += 1)
            {
                if (buffPos.GetChild(i).name == buff.Id)
                {
                    buffPos.GetChild(i).Find("text").GetComponent<TextMeshPro>().text = !buff.Config.IsCounter.Contains("反向") ? buff.Stack.ToString() : (buff.StackCapForCounter - buff.Stack).ToString();

                    buffPos.GetChild(i).Find("text")
                        .DOBlendableScaleBy(new Vector3(1.3f, 1.3f, 1f), 0.25f).SetEase(Ease.Linear).From();
                }
            }

            RefreshStatus();
        }

        /// <summary>
        /// Hides the buff's icon, renames it to "Buff" so later id searches skip it, and hands it
        /// to the object pool. UpdateBuff then closes the gap, since it places only active icons.
        /// </summary>
        public void RemoveBuff(Buff buff)
        {
            for (var i = 0; i < buffPos.childCount; i += 1)
            {
                if (buffPos.GetChild(i).name == buff.Id)
                {
                    buffPos.GetChild(i).gameObject.SetActive(false);
                    buffPos.GetChild(i).gameObject.name = "Buff";
                    ObjectPoolManager.Instance.ReleaseObject(buffPos.GetChild(i).gameObject);
                }
            }

            UpdateBuff();
            RefreshStatus();
        }

        /// <summary>
        /// Lays out active buff icons in rows, left to right and then downward. The row limit is
        /// twice -buffPos.localPosition.x, which Init set from the bar width. The per-row count is
        /// fixed the first time an icon's offset passes that limit: with a limit of 2.0 and a gap
        /// of 0.35, the seventh icon at 2.1 sets 6 per row and is moved to (0, -0.35).
        /// </summary>
        public void UpdateBuff()
        {
            int effectiveBuffCnt = 0;
            int buffLen2 = -1;
            for (var i = 0; i < buffPos.childCount; i += 1)
            {
                if (buffPos.GetChild(i).gameObject.activeSelf)
                {
                    Vector3 vShift = new Vector3(effectiveBuffCnt++ * buffHorizontalGap, 0, 0);
                    // If the first icon already passes the limit, a count of 0 is discarded. The
                    // second icon then sets the count to 1, which stacks the icons in a single
                    // column.
                    if (buffLen2 == -1 && vShift.x > 2f * -buffPos.localPosition.x)
                    {
                        buffLen2 = effectiveBuffCnt - 1;
                        if (buffLen2 == 0)
                        {
                            buffLen2 = -1;
                            Debug.Log("一个buff就超血条范围了");
                        }
                    }
                    if (buffLen2 > -1)
                    {
                        // Integer column = index % perRow and row = index / perRow, with each row
                        // 0.35 lower than the last.
                        vShift = new Vector3((effectiveBuffCnt - 1) % buffLen2 * buffHorizontalGap, -(effectiveBuffCnt - 1) / buffLen2 * buffHorizontalGap, 0);
                    }
                    buffPos.GetChild(i).localPosition = vShift;
                    buffPos.GetChild(i).localScale = new Vector3(0.688f, 0.688f, 1f);
                }
            }
        }

        /// <summary>
        /// Moves from wherever the unit was placed to OldPosition in 0.4 s, then plays beizhaohuan
        /// once before the stand pose.
        /// </summary>
        public async Task LandingAnim()
        {
            SwitchTo("移动");
            await MoveTo(OldPosition, 0.4f);
            SetAnim("beizhaohuan", 1f, true);
        }

        /// <summary>
        /// Flips the skeleton to face the other way, starts taopao, and runs off by the world x of
        /// viewport point 1.1, added to the current position, over 0.7 s.
        /// </summary>
        public async Task EscapeAnim()
        {
            transform.Find("Avatar")
                   .Find("Spine")
                   .GetComponent<SkeletonAnimation>()
                   .Skeleton.ScaleX = transform.Find("Avatar")
                   .Find("Spine")
                   .GetComponent<SkeletonAnimation>().Skeleton.ScaleX * -1;

            SetAnim("taopao");
            await MoveTo(transform.position + new Vector3(Camera.main.ViewportToWorldPoint(new Vector3(1.1f, 0, 0)).x, 0, 0), 0.7f);
        }

        // 向前攻击动作
        public async Task ForwardSlashAnim()
        {
            // Lunges 0.4 toward the facing side in 0.1 s, then back to the starting point in 0.15
            // s.
            float forwardDis = Unit.FaceRight ? 0.4f : -0.4f;
            Vector3 oldPos = transform.position;
            await MoveTo(transform.position + new Vector3(forwardDis, 0, 0), 0.1f);
            await MoveTo(oldPos, 0.15f);
        }

        // 向前攻击动作
        public async Task ForwardAttackAnim(string action)
        {
            // Steps 0.4 forward, shows the action pose for 0.6 s, then switches to Idle and
            // returns to the starting point.
            float forwardDis = Unit.FaceRight ? 0.4f : -0.4f;
            Vector3 oldPos = transform.position;
            await MoveTo(transform.position + new Vector3(forwardDis, 0, 0), 0.02f);
            SwitchTo(action);
            await TaskHelper.Wait(0.6f);
            SwitchTo("Idle");
            await MoveTo(oldPos, 0.04f);
        }

        // 向前动作
        public async Task<TrackEntry> GoAheadAnimPrologue(string action, float range = 0.4f, float time = 0.02f)
        {
            // Steps range units toward the facing side and starts the action. The caller keeps the
            // returned TrackEntry and passes it to GoAheadAnimFinale.
            float forwardDis = Unit.FaceRight ? range : -range;
            await MoveTo(transform.position + new Vector3(forwardDis, 0, 0), time);
            return SetAnim(action);
        }

        public async Task GoAheadAnimFinale(TrackEntry e, float time = 0.04f)
        {
            // SetAnim starts zhanli as a loop, so only other entries are waited for. The walk back
            // goes to OldPosition, not to the spot where the prologue began.
            if (e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }

            SetAnim("zhanli");
            await MoveTo(OldPosition, time);
        }

        public async Task<TrackEntry> GoBackAnimPrologue(string action)
        {
            // Same as GoAheadAnimPrologue, but steps 0.4 away from the facing side.
            float forwardDis = Unit.FaceRight ? -0.4f : 0.4f;
            await MoveTo(transform.position + new Vector3(forwardDis, 0, 0), 0.02f);
            return SetAnim(action);
        }

        public async Task GoBackAnimFinale(TrackEntry e)
        {
            if (e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }

            SetAnim("zhanli");
            await MoveTo(OldPosition, 0.04f);
        }

        // 只执行动作
        public async Task IdleAnim(string action)
        {
            // Shows the pose for 0.4 s and returns to Idle without moving.
            SwitchTo(action);
            await TaskHelper.Wait(0.4f);
            SwitchTo("Idle");
        }

        public async Task<TrackEntry> SummonAnimPrologue(string action)
        {
            // GetSummonPos returns -1 when there is no slot, and the unit then casts in place.
            // Otherwise it first dashes to the slot, offset by (-0.6, 0.3), in 0.07 s.
            int pos = await Battle.Instance.GetSummonPos(true);
            if (pos != -1)
            {
                SetAnim("yidong");
                await MoveTo(Battle.Instance.SummonPositions[pos].position + new Vector3(-0.6f, 0.3f, 0), 0.07f);
            }

            return SetAnim(action);
        }

        /// <summary>
        /// Unlike the other finales, this one neither plays the stand pose nor walks back.
        /// </summary>
        public async Task SummonAnimFinale(TrackEntry e)
        {
            if (e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }
        }

        /// <summary>
        /// Plays the action at the given speed with the stand pose queued after it. CastAnimFinale
        /// waits for the entry unless the entry is zhanli.
        /// </summary>
        public TrackEntry CastAnimPrologue(string action, float speed = 1f)
        {
            return SetAnim(action, speed, true);
        }

        public async Task CastAnimFinale(TrackEntry e)
        {
            if (e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }
        }

        // 近战活儿
        public async Task SwiftAttackAnim(Unit target, string action)
        {
            // Dashes in 0.1 s to Range beside the target's Bottom anchor, holds the action for
            // 0.15 s, then dashes back to OldPosition and switches to Idle.
            var y = -1f;
            Vector3 deltaPos = new Vector3(Range * (Unit.FaceRight ? -1 : 1), 0, y);
            SwitchTo("移动");
            await MoveTo(target.UnitView.GetPoint("Bottom") + deltaPos, 0.1f);
            await TaskHelper.Wait(0.05f);
            SwitchTo(action);
            await TaskHelper.Wait(0.15f);
            SwitchTo("移动");
            await MoveTo(OldPosition, 0.1f);
            SwitchTo("Idle");
        }

        public async Task<TrackEntry> RollingStoneAnimPrologue(Unit target, string action)
        {
            Vector3 deltaPos = new Vector3(Range * (Unit.FaceRight ? -1 : 1), 0, -1f);
            // The roll animation starts only when the unit is not already at the stop point. After
            // a 0.15 s wind-up the unit rolls there in 0.4 s, and the zhanli entry is returned.
            if (transform.position != target.UnitView.transform.position + deltaPos)
            {
                SetAnim(action);
            }

            await TaskHelper.Wait(0.15f);

            await MoveTo(target.UnitView.transform.position + deltaPos, 0.4f);
            return SetAnim("zhanli");
        }

        //弹射
        public async Task<TrackEntry> JumpAnimPrologue(Unit target, string action, bool isAOE)
        {
            // AOE jumps land on the AOEPosition object; single-target jumps land at Range beside
            // the target's Bottom anchor. The jump is skipped if the unit is already there.
            // IsInMelee stays set until JumpAnimFinale returns home.
            var y = -1f;
            Vector3 deltaPos = new Vector3(Range * (Unit.FaceRight ? -1 : 1), 0, y);
            Vector3 targetPos = isAOE
                ? GameObject.Find("AOEPosition").transform.position
                : target.UnitView.GetPoint("Bottom") + deltaPos;
            IsInMelee = true;
            if (transform.position != targetPos)
            {
                // A height of 5.5 in JumpTo peaks 0.75*5.5 = 4.125 above the straight line, over a
                // total of 0.36 s.
                await JumpTo(targetPos, 5.5f, 0.36f);
            }

            return SetAnim(action, 1f, true);
        }

        /// <summary>
        /// Waits in order: for the attack entry, then for inUse's task, which must be completed
        /// elsewhere or this method never returns, then for the entry again if it is still not
        /// zhanli. Only after that does the unit jump home.
        /// </summary>
        public async Task JumpAnimFinale(TaskCompletionSource<bool> inUse, TrackEntry e)
        {
            Debug.Log(e.Animation.Name);
            Debug.Log(Time.time);
            if (e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }

            Debug.Log(Time.time);

            var r = inUse.Task;
            await r;
            Debug.Log(Time.time);

            if (e != null && e.Animation != null && e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }

            // Unity's overloaded == makes this true once the view has been destroyed during the
            // waits, so the method stops before touching the transform.
            if (this == null)
            {
                return;
            }

            Debug.Log("Melee ends");
            // Detach a cast effect still parented to this view, so it stays where it is instead of
            // travelling home with the unit.
            if (CastEfx != null && CastEfx.activeSelf && CastEfx.transform.parent == transform)
            {
                CastEfx.transform.parent = null;
            }

            // A height of 0 makes the return a straight 0.12 s move. JumpTo switches to Idle at
            // the end by default.
            await JumpTo(OldPosition, 0.0f, 0.12f);
            IsInMelee = false;
        }

        /// <summary>
        /// Moves the attacker next to the target, or to AOEPosition, for a melee hit and starts the
        /// action. Returns that entry, or null when the entry has no Animation.
        /// </summary>
        public async Task<TrackEntry> MeleeAnimPrologue(Unit target, string action, string movePattern, bool isAOE,
            int hitIdx)
        {
            float y = -0.01f;
            // The gap is Range on the attacker's side of the target; 背刺 flips it to the far side.
            Vector3 deltaPos = new Vector3(Range * (Unit.FaceRight ? -1 : 1) * (movePattern == "背刺" ? -1 : 1), y, 0);
            float close = 1f;
            if (movePattern.Contains("近战"))
            {
                // A number after 近战 scales the gap: "近战0.5" parses Substring(2) as 0.5 and halves
                // Range. When the pattern contains 隐身, the number is read from index 4 instead.
                if (movePattern.Length > (movePattern.Contains("隐身") ? 4 : 2))
                {
                    close = Utils.ParseFloat(
                        movePattern.Substring(movePattern.Contains("隐身") ? 4 : 2));
                    deltaPos.x *= close;
                    Debug.Log(close.ToString() + ", " + deltaPos.ToString());
                }
            }

            // The first hit (hitIdx -1) sets MeleeSpeed so that reaching that target takes 0.12 s.
            // At 6 units away this gives 50 units per second, and a later target 3 units from
            // there is reached in 0.06 s. 隐身 sets the speed to 0, which makes moveTime 0.
            if (hitIdx == -1 && !movePattern.Contains("隐身"))
            {
                Vector3 minusPos = (isAOE
                                       ? GameObject.Find("AOEPosition").transform.position
                                       : target.UnitView.GetPoint("Bottom") + deltaPos) - transform.position;
                minusPos.z = 0;
                MeleeSpeed = Vector3.Magnitude(minusPos) / 0.12f;
            }
            else if (movePattern.Contains("隐身"))
            {
                MeleeSpeed = 0;
            }

            // 献祭 ignores Range and stands at (-0.4, 0.3) from the target's Bottom anchor, moving
            // there in a fixed 0.07 s.
            if (movePattern == "献祭")
            {
                deltaPos = new Vector3(-0.4f, 0.3f, 0);
            }

            Vector3 targetPos = isAOE
                ? GameObject.Find("AOEPosition").transform.position
                : target.UnitView.GetPoint("Bottom") + deltaPos;
            Vector3 moveVector = targetPos - transform.position;
            moveVector.z = 0;
            float moveTime = MeleeSpeed == 0 ? 0f : Vector3.Magnitude(moveVector) / MeleeSpeed;
            IsInMelee = true;
            if (transform.position != targetPos)
            {
                if (!movePattern.Contains("隐身"))
                {
                    SetAnim("yidong");
                }

                // Only patterns containing 近战, plus 背刺 and 献祭, move the unit. With any other
                // pattern the unit plays yidong (unless 隐身) but stays in place.
                if (movePattern.Contains("近战") || movePattern == "背刺")
                {
                    await MoveTo(targetPos, moveTime);
                }

                if (movePattern == "献祭")
                {
                    await MoveTo(targetPos, 0.07f);
                }
            }

            // 有特效就不能放近战，特效要有个东西接着，让它是近战的孩子，近战完成后把父母关系解除
            if (CastEfx != null && CastEfx.activeSelf && CastEfx.transform.parent == transform)
            {
                CastEfx.transform.parent = null;
                Debug.Log("Melee arrives and " + CastEfx.name + " is not followed");
            }

            // 隐身 plays the action without queueing the stand pose after it; other patterns queue
            // the stand pose.
            var e = movePattern.Contains("隐身") ? SetAnim(action) : SetAnim(action, 1f, true);
            return e?.Animation == null ? null : e;
        }

        /// <summary>
        /// Same approach as MeleeAnimPrologue, including the MeleeSpeed rule, but it starts no
        /// attack animation and returns nothing.
        /// </summary>
        public async Task SpecialMeleeAnimPrologue(Unit target, string movePattern, bool isAOE,
            int hitIdx)
        {
            float y = -0.01f;
            Vector3 deltaPos = new Vector3(Range * (Unit.FaceRight ? -1 : 1) * (movePattern == "背刺" ? -1 : 1), y, 0);
            float close = 1f;
            if (movePattern.Contains("近战"))
            {
                if (movePattern.Length > (movePattern.Contains("隐身") ? 4 : 2))
                {
                    close = Utils.ParseFloat(
                        movePattern.Substring(movePattern.Contains("隐身") ? 4 : 2));
                    deltaPos.x *= close;
                    Debug.Log(close.ToString() + ", " + deltaPos.ToString());
                }
            }

            if (hitIdx == -1 && !movePattern.Contains("隐身"))
            {
                Vector3 minusPos = (isAOE
                                       ? GameObject.Find("AOEPosition").transform.position
                                       : target.UnitView.GetPoint("Bottom") + deltaPos) - transform.position;
                minusPos.z = 0;
                MeleeSpeed = Vector3.Magnitude(minusPos) / 0.12f;
            }
            else if (movePattern.Contains("隐身"))
            {
                MeleeSpeed = 0;
            }

            if (movePattern == "献祭")
            {
                deltaPos = new Vector3(-0.4f, 0.3f, 0);
            }

            Vector3 targetPos = isAOE
                ? GameObject.Find("AOEPosition").transform.position
                : target.UnitView.GetPoint("Bottom") + deltaPos;
            Vector3 moveVector = targetPos - transform.position;
            moveVector.z = 0;
            float moveTime = MeleeSpeed == 0 ? 0f : Vector3.Magnitude(moveVector) / MeleeSpeed;
            IsInMelee = true;
            if (transform.position != targetPos)
            {
                if (!movePattern.Contains("隐身"))
                {
                    SetAnim("yidong");
                }

                if (movePattern.Contains("近战") || movePattern == "背刺")
                {
                    await MoveTo(targetPos, moveTime);
                }

                if (movePattern == "献祭")
                {
                    await MoveTo(targetPos, 0.07f);
                }
            }

            // 有特效就不能放近战，特效要有个东西接着，让它是近战的孩子，近战完成后把父母关系解除
            if (CastEfx != null && CastEfx.activeSelf && CastEfx.transform.parent == transform)
            {
                CastEfx.transform.parent = null;
                Debug.Log("Melee arrives and " + CastEfx.name + " is not followed");
            }
        }

        /// <summary>
        /// Like JumpAnimFinale, it waits for the entry, then for inUse, then for the entry again,
        /// and stops if the view was destroyed. The return is a 0.12 s walk with yidong, followed
        /// by the stand pose.
        /// </summary>
        public async Task MeleeAnimFinale(TaskCompletionSource<bool> inUse, TrackEntry e)
        {
            Debug.Log(e.Animation.Name);
            Debug.Log(Time.time);
            if (e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }
            Debug.Log(Time.time);

            var r = inUse.Task;
            await r;
            Debug.Log(Time.time);

            if (e != null && e.Animation != null && e.Animation.Name != "zhanli")
            {
                await TaskHelper.Wait(e);
            }

            Debug.Log("melee returns");
            if (this == null)
            {
                return;
            }
            if (CastEfx != null && CastEfx.activeSelf && CastEfx.transform.parent == transform)
            {
                CastEfx.transform.parent = null;
                Debug.Log("Melee returns and " + CastEfx.name + " is not followed");
            }
            Debug.Log("Melee ends1");
            SetAnim("yidong");
            Debug.Log("Melee ends2");
            await MoveTo(OldPosition, 0.12f);
            Debug.Log("Melee ends3");
            SetAnim("zhanli");
            Debug.Log("Melee ends4");
        }

        /// <summary>
        /// Walks home without waiting for any entry or signal, and clears IsInMelee. The stand pose
        /// is set only if the view still exists after the move.
        /// </summary>
        public async Task MeleeReturn()
        {
            if (CastEfx != null && CastEfx.activeSelf && CastEfx.transform.parent == transform)
            {
                CastEfx.transform.parent = null;
                Debug.Log("Melee returns and " + CastEfx.name + " is not followed");
            }

            SetAnim("yidong");
            await MoveTo(OldPosition, 0.12f);
            IsInMelee = false;
            if (this != null)
            {
                SetAnim("zhanli");
            }
        }

        // 地震
        public async Task EarthquakeAnim(string action)
        {
            // Waits for the Spine event named hit in the action, which returns to the stand pose
            // afterwards, before shaking the camera with 0.15 and 0.5.
            await TaskHelper.WaitEvent(SetAnim(action, 1f, true), "hit");
            Debug.Log("Current time is: " + Time.time.ToString());
            CameraShakeController.Instance.CameraShake(0.15f, 0.5f);
            Debug.Log("Current time is: " + Time.time.ToString());
        }

        /// <summary>
        /// Backs off one unit in 0.3 s with the action looping, then charges until its leading edge
        /// meets the target. bodyWidth is the distance from the pivot to the collider's front edge,
        /// and the stop point is that far back from the target's position.
        /// </summary>
        public async Task ChargeAnimPrologue(Unit target, string action, float speed = 1f)
        {
            Vector3 deltaPos = new Vector3(Unit.FaceRight ? -1f : 1, 0f, 0f);
            SetAnim(action, 1f, false, true);
            await MoveTo(transform.position + deltaPos, 0.3f);
            // Charge time is the gap divided by 60*speed; a 12-unit gap at speed 1 takes 0.2 s.
            float chargeSpeed = 60f * speed;
            float bodyWidth = Mathf.Abs(GetCollider().bounds.center.x +
                                        (Unit.FaceRight ? 1 : -1) * GetCollider().bounds.size.x / 2 -
                                        transform.position.x);
            float deltaWidth = Mathf.Abs(target.UnitView.GetPoint("Bottom").x - transform.position.x) -
                               bodyWidth;
            Debug.Log("Distance is: " + deltaWidth.ToString());
            await MoveTo(target.UnitView.transform.position +
                         (Unit.FaceRight ? -1 : 1) * new Vector3(bodyWidth, -0.01f, 0),
                deltaWidth / chargeSpeed);
            Debug.Log("Arrived");
        }

        /// <summary>
        /// Carries on through after the hit. Without a target the unit runs 30 units forward; with
        /// one, it runs 5 units. chargeSpeed is 3.8 times that distance, so either run lasts 1/3.8
        /// ≈ 0.26 s. The run is not awaited, so the timing below runs alongside it.
        /// </summary>
        public async Task ChargeAnimFinale(Unit target = null)
        {
            Vector3 deltaPos = new Vector3(Unit.FaceRight ? 30f : -30f, 0f, 0f);
            if (target != null)
            {
                deltaPos.x = deltaPos.x / 30f * 5f;
            }

            float chargeSpeed = 3.8f * deltaPos.magnitude;
            float firstDeltaPos = target == null
                ? 0f
                : Mathf.Abs(transform.position.x - target.UnitView.transform.position.x);
            var endPos = transform.position + deltaPos;
            MoveTo(endPos, deltaPos.magnitude / chargeSpeed);
            if (target != null)
            {
                Vector3 size = new Vector3(Unit.FaceRight ? 0.8f : -0.8f, 0, 0);
                // When the runner reaches the target, firstDeltaPos/chargeSpeed after the start,
                // the target plays aida and is carried to 0.8 beyond the end point for the rest of
                // the run. With the target 3 units away, the speed is 19, contact happens at 0.158
                // s, and the carry lasts 0.105 s.
                await TaskHelper.Wait(firstDeltaPos / chargeSpeed);
                target.UnitView.SetAnim("aida");
                target.UnitView.MoveTo(endPos + size, (deltaPos.magnitude - firstDeltaPos) / chargeSpeed);
            }

            // Pad to 0.5 s after the start (0.342 s in that example) before returning.
            await TaskHelper.Wait(0.5f - firstDeltaPos / chargeSpeed);
            // 提前跑到位，封顶0.5秒，
            if (target == null)
            {
                // Without a target, the unit is moved 70 back, landing 40 behind where the run
                // began, and MoveTo brings it home from that side in 0.25 s. With a target, the
                // target walks home at the same time as this unit.
                transform.position += new Vector3(Unit.FaceRight ? -70f : 70f, 0f, 0f);
            }
            else
            {
                target.UnitView.MoveTo(target.UnitView.OldPosition, 0.25f);
                target.UnitView.SetAnim("zhanli");
            }

            await MoveTo(OldPosition, 0.25f);
            SwitchTo("Idle");
        }

        /// <summary>
        /// Wobbles through successive relative moves of 0.06 s each and settles on OldPosition.
        /// </summary>
        public async Task 摇晃Anim()
        {
            await MoveTo(transform.position + new Vector3(0.06f, 0, 0), 0.06f);
            await MoveTo(transform.position + new Vector3(-0.12f, 0, 0), 0.06f);
            await MoveTo(transform.position + new Vector3(0.012f, 0, 0), 0.06f);
            await MoveTo(transform.position + new Vector3(-0.12f, 0, 0), 0.06f);
            await MoveTo(OldPosition, 0.06f);
        }

        /// <summary>
        /// Sends one projectile, laser or timed gap from this unit as configured by efxConfig, and
        /// waits for the flight in most branches. Then plays the hit effect at the end point.
        /// </summary>
        public async Task ProjectileAnim(Unit target, CardEffect_ efxConfig, Vector3 lastHitTarget = default)
        {
            Vector3 startPos;
            // FirePosition picks the start anchor, defaulting to Fire. 周围 adds a random offset of
            // up to ±1.3 in x and y.
            if (efxConfig.FirePosition == "周围")
            {
                startPos = GetPoint("Fire") + new Vector3(Random.Range(-1.3f, 1.3f), Random.Range(-1.3f, 1.3f), 0);
            }
            else if (efxConfig.FirePosition == "趴下")
            {
                startPos = GetPoint("Prone");
            }
            else if (efxConfig.FirePosition == "熊猫")
            {
                startPos = GetPoint("Panda");
            }
            else if (efxConfig.FirePosition == "丢儿子")
            {
                startPos = GetPoint("erzi");
            }
            else if (efxConfig.FirePosition == "攻击")
            {
                startPos = GetPoint("Attack");
            }
            else if (efxConfig.FirePosition == "头上的卡")
            {
                startPos = GetPoint("Yindao");
            }
            else if (efxConfig.FirePosition == "炮塔")
            {
                startPos = GetPoint("Tower");
            }
            else if (efxConfig.FirePosition == "SPINE里的发射点")
            {
                startPos = GetSpineFirePosByBone();
            }
            else
            {
                startPos = GetPoint("Fire");
            }

            // A non-default lastHitTarget makes the shot start from that point instead. A point of
            // exactly (0, 0, 0) can't be told apart from no value, so it is ignored.
            if (lastHitTarget != default(Vector3))
            {
                startPos = lastHitTarget;
            }

            // The end point stays at (0, 0, 0) when HitPosition is empty or matches none of the
            // cases.
            Vector3 endPos = Vector3.zero;//此处是用于判断之后落点位置的

            if (!String.IsNullOrEmpty(efxConfig.HitPosition))
            {
                if (efxConfig.HitPosition.Contains("身上"))
                {
                    endPos = target.UnitView.GetPoint("Hit");
                }
                else if (efxConfig.HitPosition.Contains("脚下"))
                {
                    endPos = target.UnitView.GetPoint("Bottom");
                }
                else if (efxConfig.HitPosition.Contains("狗腿"))
                {
                    endPos = target.UnitView.GetPoint("Hit") + new Vector3(0.2f, -0.75f, 0f);
                }
                else if (efxConfig.HitPosition.Contains("乱射"))
                {
                    endPos = target.UnitView.GetPoint("Hit") + new Vector3(Random.Range(-0.3f, 0.3f),
                        Random.Range(-1.2f, 1.2f), 0f);
                }
                else if (efxConfig.HitPosition.Contains("瞎逼打"))
                {
                    endPos = target.UnitView.GetPoint("Hit") + new Vector3(Random.Range(-3.3f, 3.3f) + 7f,
                        Random.Range(-4.2f, 4.2f), 0f);
                }
                else if (efxConfig.HitPosition.Contains("面前"))
                {
                    endPos = transform.position + new Vector3(2f, 0, 0);
                }
                else if (efxConfig.HitPosition.Contains("直线往前"))
                {
                    // 直线往前 starts at the unit's own pivot and flies 50 units ahead, far past the
                    // target.
                    startPos = transform.position;
                    if (Unit.FaceRight)
                    {
                        endPos = transform.position + new Vector3(50f, 0, 0);
                    }
                    else
                    {
                        endPos = transform.position + new Vector3(-50f, 0, 0);
                    }
                }
                else
                {
                    // 敌方中心: for a right-facing shooter, the midpoint between the first and last
                    // enemy, with up to ±2 x and ±0.3 y of jitter; otherwise the player's
                    // position. 周围随机 then adds up to ±0.5 in y to whatever end point was chosen in
                    // this branch.
                    if (efxConfig.HitPosition.Contains("敌方中心"))
                    {
                        if (Unit.FaceRight)
                        {
                            endPos = (Battle.Instance.Enemies[0].UnitView.transform.position +
                                      Battle.Instance.Enemies[Battle.Instance.Enemies.Count - 1].UnitView.transform
                                          .position) / 2
                                     + new Vector3(Random.Range(-2f, 2f), Random.Range(-0.3f, 0.3f), 0f);
                        }
                        else
                        {
                            endPos = Battle.Instance.Player.UnitView.transform.position;
                        }
                    }
                    else if (efxConfig.HitPosition.Contains("场景中间"))
                    {
                        // 场景中间 aims at the world origin, at the shooter's own depth.
                        endPos = Vector3.zero;
                        endPos.z = transform.position.z;
                    }

                    if (efxConfig.HitPosition.Contains("周围随机"))
                    {
                        endPos = endPos + new Vector3(0f, Random.Range(-0.5f, 0.5f), 0f);
                    }
                }
            }

            // This effect starts from the Avatar child 特效N, where N is the 灵魂碎片 stack, matching
            // what SetSoulCharge lights.
            if (efxConfig.id == "黑风老祖灵魂冲击")
            {
                Debug.Log("soul blast triggered");
                Buff b = Unit.GetBuff("灵魂碎片");
                startPos = GetAvatarEffect("特效" + b.Stack.ToString()).transform.position;
            }

            // The start takes the end's z, so the flight stays in one depth plane.
            startPos.z = endPos.z;
            if (!String.IsNullOrEmpty(efxConfig.ProjectileEffect))
            {
                // 国王激光: five pooled lasers start from the anchors Yanjing1 to Yanjing5, first
                // aimed at the endPosListStart points. Over 0.5 s, the tween moves each aim point
                // in a straight line from its endPosListEnd point to its endPosListStart point.
                // This branch does not wait: LaserWait disables the lasers after the sweep, and
                // the pool takes them back after 2.5 s.
                if (efxConfig.Trajectory == "国王激光")
                {
                    List<Vector3> endPosListStart = new List<Vector3>
                    {
                        new Vector3(-22, -1, -1),
                        new Vector3(-22, -2, -1),
                        new Vector3(-22, -3, -1),
                        new Vector3(-22, -5, -1),
                        new Vector3(-22, -6, -1)
                    };
                    List<Vector3> endPosListEnd = new List<Vector3>
                    {
                        new Vector3(-22, +1, -1),
                        new Vector3(-22, -5, -1),
                        new Vector3(-22, -2, -1),
                        new Vector3(-22, -9, -1),
                        new Vector3(-22, -8, -1)
                    };
                    List<GameObject> projectileList = new List<GameObject>();
                    float dur = 0.5f;
                    for (var i = 0; i < 5; i++)
                    {
                        var haolonShot = ObjectPoolManager.Instance.GetObject("Effects", efxConfig.ProjectileEffect);
                        startPos = GetPoint("Yanjing" + (i + 1).ToString());
                        startPos.z = endPosListStart[i].z;
                        haolonShot.transform.position = startPos;
                        haolonShot.transform.LookAt(endPosListStart[i]);
                        haolonShot.GetComponent<LaserController>().StartPos = startPos;
                        haolonShot.GetComponent<LaserController>().EndPos = endPosListStart[i];
                        projectileList.Add(haolonShot);
                        ObjectPoolManager.Instance.ReleaseObject(haolonShot, 2f + dur);
                    }

                    DOTween.To(() => 0f
                            , theta =>
                            {
                                for (var i = 0; i < 5; i++)
                                {
                                    Vector3 tempforhaolonendpos = endPosListStart[i] * theta +
                                                                  endPosListEnd[i] * (1 - theta);
                                    projectileList[i].transform.LookAt(tempforhaolonendpos);
                                    projectileList[i].GetComponent<LaserController>().EndPos = tempforhaolonendpos;
                                }
                            }
                            , 1f, dur)
                        .SetEase(Ease.Linear);
                    LaserWait(projectileList, dur);
                }
                else if (efxConfig.Trajectory=="动的激光")
                {
                    // 動的激光: one laser runs from this unit's Yanjing anchor, aimed at its own Hit
                    // anchor moved 1 toward negative z, and sweeps 15 units in +x over 0.5 s. It
                    // is not awaited; the tween's onComplete calls DisablePrepare.
                    GameObject projectile= ObjectPoolManager.Instance.GetObject("Effects", efxConfig.ProjectileEffect);
                    float dur = 0.5f;

                    startPos = GetPoint("Yanjing") + new Vector3(0, 0, -1f);
                    Vector3 endPosStart = GetPoint("Hit") + new Vector3(0, 0, -1f);

                    Vector3 endPosEnd=endPosStart+new Vector3(15,0,0);

                    projectile.transform.position = startPos;
                    projectile.transform.LookAt(endPosStart);
                    projectile.GetComponent<LaserController>().StartPos = startPos;
                    projectile.GetComponent<LaserController>().EndPos = endPosStart;
                    ObjectPoolManager.Instance.ReleaseObject(projectile, 2f + dur);

                    DOTween.To(() => 0f
                            , t =>
                            {
                                Vector3 tempforhaolonendpos = endPosStart * (1-t) +
                                                              endPosEnd * t;
                                projectile.transform.LookAt(tempforhaolonendpos);
                                projectile.GetComponent<LaserController>().EndPos = tempforhaolonendpos;
                                
                            }
                            , 1f, dur)
                        .SetEase(Ease.Linear).onComplete+=projectile.GetComponent<LaserController>().DisablePrepare;
                }
                else if (efxConfig.Trajectory == "激光")
                {
                    // 激光: a fixed laser from start to end, awaited for 0.5 s before
                    // DisablePrepare. The pool takes it back after 2.5 s.
                    GameObject projectile = ObjectPoolManager.Instance.GetObject("Effects", efxConfig.ProjectileEffect);
                    projectile.transform.position = startPos;
                    float dur = 0.5f;
                    projectile.transform.LookAt(endPos);
                    projectile.GetComponent<LaserController>().StartPos = startPos;
                    projectile.GetComponent<LaserController>().EndPos = endPos;
                    ObjectPoolManager.Instance.ReleaseObject(projectile, 2f + dur);
                    await TaskHelper.Wait(dur);
                    projectile.GetComponent<LaserController>().DisablePrepare();
                }
                else
                {
                    // Flying projectile: it is turned to point from start to end relative to the
                    // facing direction, and flyTime = distance / Speed.
                    GameObject projectile =
                        ObjectPoolManager.Instance.GetObject("Effects", efxConfig.ProjectileEffect);
                    projectile.transform.position = startPos;
                    projectile.transform.rotation = Quaternion.Euler(0f, 0f,
                        Vector3.SignedAngle(Unit.FaceRight ? Vector3.right : Vector3.left, endPos - startPos,
                            Vector3.forward));
                    float flyTime = Vector3.Magnitude(endPos - startPos) / efxConfig.Speed;
                    float waitTime = flyTime;

                    // For 直线往前 the caller waits only until the projectile passes the target's Hit
                    // x. A 50-unit flight at speed 25 lasts 2 s, but with the target 5 units ahead
                    // the method returns after 0.2 s.
                    if (!String.IsNullOrEmpty(efxConfig.HitPosition) && efxConfig.HitPosition.Contains("直线往前"))
                    {
                        waitTime = Mathf.Abs(target.UnitView.GetPoint("Hit").x - startPos.x) / efxConfig.Speed;
                    }


                    DOTween.To(() => 0f
                            , theta =>
                            {
                                // 直线 moves in a straight line. Any other trajectory adds a
                                // parabola of Height*4*(1-t)*t, which reaches exactly Height at t
                                // = 0.5, and turns the projectile toward its current offset from
                                // the start.
                                if (efxConfig.Trajectory == "直线")
                                {
                                    projectile.transform.position =
                                        startPos + (endPos - startPos) * theta;
                                }
                                else
                                {
                                    Vector3 deltaStartPos = (endPos - startPos) * theta;
                                    Vector3 heightPos = new Vector3(0f, efxConfig.Height * 4 * (1 - theta) * theta,
                                        0f);
                                    projectile.transform.position = startPos + deltaStartPos + heightPos;
                                    projectile.transform.rotation = Quaternion.AngleAxis(Vector3
                                        .SignedAngle(Unit.FaceRight ? Vector3.right : Vector3.left,
                                            deltaStartPos + heightPos, Vector3.forward), Vector3.forward);
                                }
                            }
                            , 1f, flyTime)
                        .SetEase(Ease.Linear)
                        .onComplete += () => { projectile.GetComponent<ParticleSystem>().Stop(); };

                    // The particles stop when the flight ends, and the pool takes the object back
                    // ProjectileDelay seconds after that.
                    ObjectPoolManager.Instance.ReleaseObject(projectile, efxConfig.ProjectileDelay + flyTime);
                    await TaskHelper.Wait(waitTime);
                }
            }
            else if (efxConfig.Speed > 0)
            {
                // With no projectile prefab but a positive speed, wait as long as the flight would
                // take, so the hit timing stays the same.
                await TaskHelper.Wait(Vector3.Magnitude(endPos - startPos) / efxConfig.Speed);
            }

            // The hit effect plays at the end point, including after the laser branches that
            // returned without waiting.
            if (!String.IsNullOrEmpty(efxConfig.ProjectileHitEffect))
            {
                AnimOnPoint(efxConfig.ProjectileHitEffect, endPos, false);
            }
        }

        /// <summary>
        /// Fire-and-forget helper for 国王激光. After duration it calls DisablePrepare on the first
        /// five entries, so the list needs at least five.
        /// </summary>
        public async void LaserWait(List<GameObject> projectileList, float duration)
        {
            await TaskHelper.Wait(duration);
            for (var i = 0; i < 5; i++)
            {
                projectileList[i].GetComponent<LaserController>().DisablePrepare();
            }
        }

        /// <summary>
        /// Starts the action with the stand pose queued; ShootAnimFinale then applies only the
        /// recoil.
        /// </summary>
        public TrackEntry ShootAnimPrologue(string action)
        {
            return SetAnim(action, 1f, true);
        }

        public async Task ShootAnimFinale(string move)
        {
            await RecoilAnim(move);
        }

        public async Task ShootAnim(string action, string move)
        {
            SwitchTo(action);
            await TaskHelper.Wait(0.2f);
            await RecoilAnim(move);
        }

        /// <summary>
        /// 射击 kicks 0.6 back from OldPosition in 0.01 s, holds for 0.25 s and returns in 0.25 s.
        /// 小射击 does the same with 0.4. Any other value moves nothing.
        /// </summary>
        public async Task RecoilAnim(string move)
        {
            if (move == "射击")
            {
                await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.6f : 0.6f, 0, 0), 0.01f);
                await TaskHelper.Wait(0.25f);
                await MoveTo(OldPosition, 0.25f);
            }

            if (move == "小射击")
            {
                await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.4f : 0.4f, 0, 0), 0.01f);
                await TaskHelper.Wait(0.25f);
                await MoveTo(OldPosition, 0.25f);
            }
        }

        /// <summary>
        /// Goes to 2 units left of the target's Bottom anchor regardless of facing, idles for 0.5
        /// s, and returns.
        /// </summary>
        public async Task ProtectAnim(Unit target)
        {
            var y = -1f;
            Vector3 deltaPos = new Vector3(-2, 0, y);
            SwitchTo("移动");
            await MoveTo(target.UnitView.GetPoint("Bottom") + deltaPos, 0.12f);
            SwitchTo("Idle");
            await TaskHelper.Wait(0.5f);
            SwitchTo("移动");
            await MoveTo(OldPosition, 0.12f);
            SwitchTo("Idle");
        }

        /// <summary>
        /// Steps 1, then 1.2, away from the facing side and returns, taking 0.54 s in all. It is
        /// async void, so callers can't await it; IsHit blocks overlap with itself and with
        /// SpiritAnim.
        /// </summary>
        public async void DodgeAnim()
        {
            if (IsHit)
            {
                return;
            }

            IsHit = true;
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -1f : 1, 0, 0), 0.04f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -1.2f : 1.2f, 0, 0), 0.2f);
            await MoveTo(OldPosition, 0.3f);
            IsHit = false;
        }

        /// <summary>
        /// Shakes while fading the skeleton from alpha 1 to 0.05 in 0.2 s, then from 0.2 back to 1
        /// over 1.2 s. The shake is started first and awaited last, so IsHit stays set for both.
        /// </summary>
        public async void SpiritAnim()
        {
            if (IsHit)
            {
                return;
            }

            IsHit = true;
            var shake = ShakeAnim();
            var skAnim = transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();

            await TaskHelper.Wait(DOTween.To(() => 1f, a =>
            {
                skAnim.Skeleton.A = a;
            }, 0.05f, 0.2f).SetEase(Ease.Linear));
            await TaskHelper.Wait(DOTween.To(() => 0.2f, a =>
            {
                skAnim.Skeleton.A = a;
            }, 1f, 1.2f).SetEase(Ease.Linear));
            await shake;
            IsHit = false;
        }

        /// <summary>
        /// Five alternating 0.1 offsets around OldPosition, 0.5 s in total, ending at home.
        /// </summary>
        public async Task ShakeAnim()
        {
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.1f : 0.1f, 0, 0), 0.05f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? 0.1f : -0.1f, 0, 0), 0.1f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.1f : 0.1f, 0, 0), 0.1f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? 0.1f : -0.1f, 0, 0), 0.1f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.1f : 0.1f, 0, 0), 0.1f);
            await MoveTo(OldPosition, 0.05f);
        }

        /// <summary>
        /// The same shake, but 1 unit above OldPosition, and it ends there rather than at home.
        /// </summary>
        public async Task StruggleAnim()
        {
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.1f : 0.1f, 1f, 0), 0.05f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? 0.1f : -0.1f, 1f, 0), 0.1f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.1f : 0.1f, 1f, 0), 0.1f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? 0.1f : -0.1f, 1f, 0), 0.1f);
            await MoveTo(OldPosition + new Vector3(Unit.FaceRight ? -0.1f : 0.1f, 1f, 0), 0.1f);
            await MoveTo(OldPosition + new Vector3(0, 1f, 0), 0.05f);
        }

        public void HurtAnim(int level)
        {
        }

        /// <summary>
        /// Plays the 标记 effect at the Top anchor.
        /// </summary>
        public void MarkAnim()
        {
            AnimOnPoint("标记", GetPoint("Top"), false);
        }

        /// <summary>
        /// Places the pooled 格挡成功 effect at the Hit anchor, 1 unit toward +x for allies and toward
        /// -x for others, mirrored in x for non-allies. The effect is handed back after its
        /// duration, at least 3 s.
        /// </summary>
        public void BlockAnim()
        {
            GameObject blockSuccess = ObjectPoolManager.Instance.GetObject("Effects", "格挡成功");
            if (!Unit.IsAlly)
            {
                Vector3 newScale = blockSuccess.transform.localScale;
                newScale.x = -newScale.x;
                blockSuccess.transform.localScale = newScale;
            }
            blockSuccess.transform.position = GetPoint("Hit") + new Vector3(Unit.IsAlly ? 1 : -1, 0, -0.5f);
            ObjectPoolManager.Instance.ReleaseObject(blockSuccess,
                Mathf.Max(3f, blockSuccess.GetComponent<ParticleSystem>().main.duration));
        }

        /// <summary>
        /// Takes a pooled effect by name, places it at animPoint and optionally parents it to this
        /// view; flags record it as CastEfx, StandEfx or ChargeEfx. A charge effect is stopped and
        /// kept out of the timed release so StartChargeAnim can play it later. Every other effect
        /// is released after its root ParticleSystem's duration, at least 20 s, so its root needs a
        /// ParticleSystem.
        /// </summary>
        public void AnimOnPoint(string animName, Vector3 animPoint, bool isAttached = false, bool isCast = false,
            bool isStandAnim = false, bool isChargeAnim = false)
        {
            GameObject efx = ObjectPoolManager.Instance.GetObject("Effects", animName);
            if (isAttached)
            {
                efx.transform.parent = transform;
            }

            efx.transform.position = animPoint;
            if (isCast)
            {
                CastEfx = efx;
            }

            if (isStandAnim)
            {
                StandEfx = efx;
            }

            if (isChargeAnim)
            {
                ChargeEfx = efx;
                if (efx.GetComponent<ParticleSystem>() != null)
                {
                    efx.GetComponent<ParticleSystem>().Stop();
                }
            }
            else
            {
                ObjectPoolManager.Instance.ReleaseObject(efx, Mathf.Max(20f, efx.GetComponent<ParticleSystem>().main.duration));
            }
        }

        /// <summary>
        /// Same as AnimOnPoint, but returns the effect so the caller can keep working with it.
        /// </summary>
        public GameObject AnimationOnPoint(string animName, Vector3 animPoint, bool isAttached = false, bool isCast = false,
            bool isStandAnim = false, bool isChargeAnim = false)
        {
            GameObject efx = ObjectPoolManager.Instance.GetObject("Effects", animName);
            if (isAttached)
            {
                efx.transform.parent = transform;
            }
            efx.transform.position = animPoint;

            if (isCast)
            {
                CastEfx = efx;
            }

            if (isStandAnim)
            {
                StandEfx = efx;
            }

            if (isChargeAnim)
            {
                ChargeEfx = efx;
                if (efx.GetComponent<ParticleSystem>() != null)
                {
                    efx.GetComponent<ParticleSystem>().Stop();
                }
            }
            else
            {
                ObjectPoolManager.Instance.ReleaseObject(efx, Mathf.Max(20f, efx.GetComponent<ParticleSystem>().main.duration));
            }
            return efx;
        }

        /// <summary>
        /// Centres a pooled bolt between the two points, 5 units toward negative z, and rotates
        /// every child ParticleSystem by the negated angle of curPos-lastPos, in radians.
        /// </summary>
        public void ThunderBoltAnim(string animName, Vector3 curPos, Vector3 lastPos)
        {
            GameObject efx = ObjectPoolManager.Instance.GetObject("Effects", animName);
            efx.transform.position = (curPos + lastPos) / 2 + new Vector3(0f, 0f, -5f);
            foreach (ParticleSystem ps in efx.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                main.startRotationZ = new ParticleSystem.MinMaxCurve(-Vector2.SignedAngle(Vector2.right, curPos - lastPos) * Mathf.PI / 180f);
                if (ps.gameObject.name.Contains("闪电链"))
                {
                    // 闪电链 children are stretched by half the squared distance; points 4 apart give
                    // 8.
                    main.startSizeXMultiplier = Vector2.SqrMagnitude(curPos - lastPos) / 2;
                }
            }
            ObjectPoolManager.Instance.ReleaseObject(efx, Mathf.Max(20f, efx.GetComponent<ParticleSystem>().main.duration));
        }

        public void SummonDeathAnim()
        {
            AnimOnPoint("女人的召唤物死掉", GetPoint("Hit"));
        }

        /// <summary>
        /// Shows a pose by name. Spine units go through SetAnim. Sprite units hide the base sprite
        /// and every child whose name doesn't start with an uppercase A-Z letter, then activate the
        /// child named pose; if there is no such child, the base sprite is shown again. Returns at
        /// once for a destroyed view or one without Avatar/Spine.
        /// </summary>
        public void SwitchTo(string pose)
        {
            if (this == null || transform.Find("Avatar") == null || transform.Find("Avatar").Find("Spine") == null)
            {
                return;
            }

            if (Unit.Config.Spine)
            {
                SetAnim(pose);
                return;
            }

            SpriteRenderer skAnim = transform.Find("Avatar").Find("Spine").GetComponent<SpriteRenderer>();
            skAnim.enabled = false;
            for (var i = 0; i < skAnim.transform.childCount; i += 1)
            {
                GameObject person = skAnim.transform.GetChild(i).gameObject;
                if (!(person.name[0] >= 'A' && person.name[0] <= 'Z'))
                {
                    person.SetActive(false);
                }
            }

            if (skAnim.transform.Find(pose) != null)
            {
                skAnim.transform.Find(pose).gameObject.SetActive(true);
                return;
            }

            skAnim.enabled = true;
        }

        /// <summary>
        /// Mirrors the whole view, bars included, by negating the x scale.
        /// </summary>
        public void TurnBack()
        {
            Vector3 newScale = transform.localScale;
            newScale.x *= -1;
            transform.localScale = newScale;
        }

        /// <summary>
        /// Resolves pose to a concrete Spine animation, starts it and returns its entry, or returns
        /// null for non-Spine units. When the animation exists, speed becomes the entry's TimeScale
        /// and isEndedWithStand queues the resolved stand loop after it. isLoop forces looping.
        /// </summary>
        public TrackEntry SetAnim(string pose, float speed = 1f, bool isEndedWithStand = false, bool isLoop = false)
        {
            // In the 2_B_龙王 battle, each call on 龙王1 is repeated on every living entry in
            // DragonTails, so they stay in step.
            if (Battle.Instance != null && Battle.Instance.Config != null && Battle.Instance.Config.Monster1 == "2_B_龙王" &&
                Unit.Id == "龙王1")
            {
                foreach (Enemy dragonTail in Battle.Instance.DragonTails.ToList())
                {
                    if (dragonTail.Alive())
                    {
                        dragonTail.UnitView.SetAnim(pose, speed, isEndedWithStand, isLoop);
                    }
                }
            }

            // While 龙妹 has 龙, aida is ignored and null is returned.
            if (Unit.Id == "龙妹" && Unit.GetBuff("龙") != null && pose == "aida")
            {
                return null;
            }

            if (!Unit.Config.Spine)
            {
                return null;
            }

            // 移动 is accepted as an alias for yidong, so SwitchTo("移动") also works for Spine units.
            if (pose == "移动")
            {
                pose = "yidong";
            }

            // The stand pose that "zhanli" resolves to and that isEndedWithStand queues. It is
            // jiyun when stunned. While 蓄力 is held it is the Action of the charged card with "2"
            // appended, forced to loop. In a flooded battle it is shuizhongzhanli. 蓄力 wins over
            // flooding, and either one overrides a stun.
            string action = Unit.GetBuff("击晕") == null ? "zhanli" : "jiyun";
            // 蓄力
            if (Unit.GetBuff("蓄力") != null)
            {
                action = Unit.GetBuff("蓄力").CardForConduct.Item1.Config.Action + "2";
                isLoop = true;
            }
            // 水中的调整动作名
            else if (Battle.Instance != null && Battle.Instance.IsFlooded)
            {
                action = "shuizhongzhanli";
            }
            // 盗贼 maps the stand pose to its weapon version: CurWeaponIndex 0 to 3 adds -gao, -nu,
            // -dao or nothing. When flooded it keeps shuizhongzhanli only with index 3. Otherwise,
            // including when stunned or charging, the pose becomes zhanli plus the suffix, for
            // example zhanli-nu for index 1.
            if (Unit.Id == "盗贼")
            {
                string[] weaponName = new string[] { "-gao", "-nu", "-dao", "" };
                if (action == "zhanli" || (action == "shuizhongzhanli" && Battle.Instance.CurWeaponIndex == 3))
                {
                    action = action + weaponName[Battle.Instance.CurWeaponIndex];
                }
                else
                {
                    action = "zhanli" + weaponName[Battle.Instance.CurWeaponIndex];
                }
            }
            // 转发战立
            if (pose == "zhanli")
            {
                // Any request for zhanli becomes the resolved stand pose.
                pose = action;
            }

            // 水中
            if (pose == "yidong" && Battle.Instance != null && Battle.Instance.IsFlooded)
            {
                // In water, yidong becomes shuizhongyidong.
                pose = "shuizhongyidong";
            }

            var skAnim = transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();
            if (SpineHelper.HaveAnimation(skAnim, ShapeShiftPrefix + pose))
            {
                // When the player gets si and a siqian exists, siqian plays first with si queued
                // after it, neither with the prefix.
                if (Unit == (Unit)RunManager.Instance.Player && pose == "si" && SpineHelper.HaveAnimation(skAnim, "siqian"))
                {
                    skAnim.AnimationState.SetAnimation(0, "siqian", false);
                    return skAnim.AnimationState.AddAnimation(0, "si", false, 0);
                }

                // 九尾狐 jieduan poses go to the track given by the first digit found among 1, 2 and
                // 3, so they layer over track 0 instead of replacing it.
                int NZPhase = 0;
                if (Unit.Id == "九尾狐" && pose.Contains("jieduan"))
                {
                    if (pose.Contains('1'))
                    {
                        NZPhase = 1;
                    }
                    else if (pose.Contains('2'))
                    {
                        NZPhase = 2;
                    }
                    else if (pose.Contains('3'))
                    {
                        NZPhase = 3;
                    }
                }
                // Besides isLoop, the listed base poses loop by name; anything else plays once.
                var e = skAnim.AnimationState.SetAnimation(NZPhase, ShapeShiftPrefix + pose, isLoop || pose == "yidong" || pose == "zhanli" ||
                    pose == "paobu" || pose == "shuilao" || pose == "dengdaifuhuo" || pose == "zhunbei" ||
                    pose == "taopao" || pose == "jiyun" || pose == "shuizhongzhanli");
                // Some combinations spawn a stand effect with a stand variant: the 侍卫 player with
                // zhanli2 and zhanli5, 鱼怪猎手 with zhanli3, 鱼怪撒网手 with zhanli2, and the 巫女 player
                // with zhanli4. Complete and Dispose both call StopStandAnim, which stops the
                // effect on the first call and does nothing on the second.
                if (pose == "zhanli2" && RunManager.Instance.HeroColor == "侍卫" && Unit == (Unit)RunManager.Instance.Player)
                {
                    AnimOnPoint("锦衣卫站立2", GetPoint("Hit"), false, false, true);
                    e.Complete += StopStandAnim;
                    e.Dispose += StopStandAnim;
                }

                if (pose == "zhanli5" && RunManager.Instance.HeroColor == "侍卫" && Unit == (Unit)RunManager.Instance.Player)
                {
                    AnimOnPoint("锦衣卫站立5", GetPoint("Hit"), false, false, true);
                    e.Complete += StopStandAnim;
                    e.Dispose += StopStandAnim;
                }

                if (pose == "zhanli3" && Unit.Id == "鱼怪猎手")
                {
                    AnimOnPoint("鱼怪洒水", GetPoint("Hit"), false, false, true);
                    e.Complete += StopStandAnim;
                    e.Dispose += StopStandAnim;
                }

                if (pose == "zhanli2" && Unit.Id == "鱼怪撒网手")
                {
                    AnimOnPoint("鱼怪灯泡", GetPoint("Hit"), false, false, true);
                    e.Complete += StopStandAnim;
                    e.Dispose += StopStandAnim;
                }

                if (pose == "zhanli4" && RunManager.Instance.HeroColor == "巫女" && Unit == (Unit)RunManager.Instance.Player)
                {
                    AnimOnPoint("巫女站立4", GetPoint("Hit"), false, false, true);
                    e.Complete += StopStandAnim;
                    e.Dispose += StopStandAnim;
                }

                // Starting the charged stand pose also plays the held charge effect.
                if (Unit.GetBuff("蓄力") != null && pose == action)
                {
                    StartChargeAnim();
                }

                e.TimeScale = speed;
                // 盗贼 queues its resolved stand pose without checking that it exists. Other units
                // queue it if it exists, and otherwise queue the prefixed zhanli.
                if (isEndedWithStand)
                {
                    if (Unit.Id == "盗贼")
                    {
                        skAnim.AnimationState.AddAnimation(0, ShapeShiftPrefix + action, true, 0);
                    }
                    else if (SpineHelper.HaveAnimation(skAnim, ShapeShiftPrefix + action))
                    {
                        skAnim.AnimationState.AddAnimation(0, ShapeShiftPrefix + action, true, 0);
                    }
                    else
                    {
                        skAnim.AnimationState.AddAnimation(0, ShapeShiftPrefix + "zhanli", true, 0);
                    }

                }

                return e;
            }

            // Missing animation: taopao falls back to a yidong loop, and anything else to the
            // prefixed zhanli loop unless that is already playing, in which case the current entry
            // is returned unchanged.
            if (pose == "taopao" && SpineHelper.HaveAnimation(skAnim, ShapeShiftPrefix + "yidong"))
            {
                return skAnim.AnimationState.SetAnimation(0, ShapeShiftPrefix + "yidong", true);
            }
            else if (skAnim.AnimationName != ShapeShiftPrefix + "zhanli")
            {
                return skAnim.AnimationState.SetAnimation(0, ShapeShiftPrefix + "zhanli", true);
            }

            return skAnim.AnimationState.GetCurrent(0);
        }

        /// <summary>
        /// Registered on both Complete and Dispose of a stand variant; clearing StandEfx makes the
        /// second call a no-op.
        /// </summary>
        private void StopStandAnim(TrackEntry trackEntry)
        {
            if (StandEfx != null && StandEfx.GetComponent<ParticleSystem>() != null)
            {
                StandEfx.GetComponent<ParticleSystem>().Stop();
                StandEfx = null;
            }
        }

        public void StartChargeAnim()
        {
            if (ChargeEfx != null && ChargeEfx.GetComponent<ParticleSystem>() != null)
            {
                ChargeEfx.GetComponent<ParticleSystem>().Play();
            }
        }

        public void StopChargeAnim()
        {
            if (ChargeEfx != null && ChargeEfx.GetComponent<ParticleSystem>() != null)
            {
                ChargeEfx.GetComponent<ParticleSystem>().Stop();
            }
        }

        /// <summary>
        /// Plays a one-shot pose after delay seconds and queues a stand loop after it. It is async
        /// void, so it can't be awaited. The pose itself gets no stand, water or charge resolution
        /// here, only the 盗贼 weapon suffix.
        /// </summary>
        public async void AddAnim(string pose, float delay = 0f)
        {
            string[] weaponName = new string[] { "-gao", "-nu", "-dao", "" };
            if (Unit.Id == "龙妹")
            {
                Debug.Log(Unit.Id + " is adding an anim " + pose + ", " + delay.ToString());
            }

            await TaskHelper.Wait(delay);
            // 龙王1 in the 2_B_龙王 battle forwards the pose to every living tail with no further
            // delay.
            if (Battle.Instance != null && Battle.Instance.Config != null && Battle.Instance.Config.Monster1 == "2_B_龙王" &&
                Unit.Id == "龙王1")
            {
                foreach (Enemy dragonTail in Battle.Instance.DragonTails.ToList())
                {
                    if (dragonTail.Alive())
                    {
                        dragonTail.UnitView.AddAnim(pose, 0);
                    }
                }
            }

            // Stop if the view was destroyed during the delay.
            if (this == null)
            {
                return;
            }

            // For 九头蛇, aida knocks back every enemy instead of playing an animation.
            if (Unit.Id == "九头蛇" && pose == "aida")
            {
                foreach (Enemy e in Battle.Instance.Enemies)
                {
                    e.UnitView.HydraKnockBackAnim();
                }

                return;
            }

            // 盗贼 aida and aida2 get the weapon suffix; for example, index 2 turns aida2 into
            // aida-dao2.
            if (Unit.Id == "盗贼")
            {
                if (pose == "aida")
                {
                    pose = "aida" + weaponName[Battle.Instance.CurWeaponIndex];
                }
                else if (pose == "aida2")
                {
                    pose = "aida" + weaponName[Battle.Instance.CurWeaponIndex] + "2";
                }
            }

            var skAnim = transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();
            if (SpineHelper.HaveAnimation(skAnim, ShapeShiftPrefix + pose))
            {
                // aida and aida2 interrupt only a pose whose name contains zhanli or aida, so they
                // don't cut into other actions.
                if (pose == "aida" || pose == "aida2")
                {
                    if (string.IsNullOrEmpty(skAnim.AnimationName) ||
                        (!skAnim.AnimationName.Contains("zhanli") && !skAnim.AnimationName.Contains("aida")))
                    {
                        return;
                    }
                }

                // The pose replaces track 0 without looping. The follow-up loop is jiyun for
                // stunned 九头蛇头 ids, the weapon stand for 盗贼, and the prefixed zhanli otherwise.
                var e = skAnim.AnimationState.SetAnimation(0, ShapeShiftPrefix + pose, false);
                Debug.Log(Unit.Id + ", " + ShapeShiftPrefix + pose + "is applied");
                if (skAnim.AnimationState == null)
                {
                    Debug.Log("is null");
                }

                if (e == null)
                {
                    Debug.Log("is null");
                }

                if (e.Animation == null)
                {
                    Debug.Log("is null");
                }

                if (Unit.Id.Contains("九头蛇头") && Unit.GetBuff("击晕") != null)
                {
                    skAnim.AnimationState.AddAnimation(0, ShapeShiftPrefix + "jiyun", true, 0);
                }
                else if (Unit.Id == "盗贼")
                {
                    skAnim.AnimationState.AddAnimation(0, ShapeShiftPrefix + "zhanli" + weaponName[Battle.Instance.CurWeaponIndex], true, 0);
                }
                else
                {
                    skAnim.AnimationState.AddAnimation(0, ShapeShiftPrefix + "zhanli", true, 0);
                }
            }
            else if (pose == "aida2")
            {
                // A unit without aida2 plays aida instead, with no delay.
                AddAnim("aida");
            }
        }

        /// <summary>
        /// Switches the shetou bone to Override so the tween can move it, reaches to position in
        /// 0.15 s, pulls back in 0.15 s, then returns the bone to the skeleton with Follow.
        /// </summary>
        public async void LickCard(Vector3 position)
        {
            Transform tongue = transform.Find("Avatar").Find("Spine").Find("SkeletonUtility-SkeletonRoot").Find("root")
                .Find("bone").Find("shetou");
            tongue.GetComponent<SkeletonUtilityBone>().mode = SkeletonUtilityBone.Mode.Override;
            Vector3 startPos = tongue.position;
            await TaskHelper.Wait(tongue.DOBlendableMoveBy(position - startPos, 0.15f));
            await TaskHelper.Wait(tongue.DOBlendableMoveBy(startPos - position, 0.15f));
            tongue.GetComponent<SkeletonUtilityBone>().mode = SkeletonUtilityBone.Mode.Follow;
        }

        /// <summary>
        /// World position of the fashedian bone under the SkeletonUtility root, used for the
        /// SPINE里的发射点 fire position.
        /// </summary>
        public Vector3 GetSpineFirePosByBone()
        {
            return transform.Find("Avatar").Find("Spine").Find("SkeletonUtility-SkeletonRoot").Find("root").Find("fashedian").position;
        }

        /// <summary>
        /// Tweens the unit to position over delay seconds, updating the perspective scale on each
        /// step when autoScaleChange is set, and switches to Idle at the end when switchIdle is
        /// set.
        /// </summary>
        public async Task MoveTo(Vector3 position, float delay = 0.2f, Ease ease = Ease.Linear,
            bool autoScaleChange = true, bool switchIdle = false)
        {
            // Kill(false) stops the previous move where it is, without jumping to its end.
            if (CurrentAnim != null)
            {
                CurrentAnim.Kill(false);
                CurrentAnim = null;
            }

            // The given z is replaced by a depth taken from screen height: 42 plus the viewport y
            // of the target height, so units higher on screen get a larger z. 九头蛇头 ids add their
            // last digit (an id ending in 3 adds 3), and 龙王 ids use Utils.DragonKingDepth of the
            // number after the first two characters.
            position.z = 42 + Camera.main.WorldToViewportPoint(new Vector3(0, position.y, 0)).y;
            if (Unit.Id.Contains("九头蛇头"))
            {
                position.z += int.Parse(Unit.Id.Substring(Unit.Id.Length - 1));
            }
            else if (Unit.Id.Contains("龙王"))
            {
                position.z = Utils.DragonKingDepth(int.Parse(Unit.Id.Substring(2)));
            }


            Debug.Log(Unit.Id + " is moving from " + transform.position + " to " + position);
            CurrentAnim = DOTween.To(() => transform.position, p =>
                    {
                        transform.position = p;
                        if (autoScaleChange)
                        {
                            UpdateScale();
                        }
                    }, position,
                delay).SetEase(ease);
            await TaskHelper.Wait(CurrentAnim);
            CurrentAnim = null;
            if (switchIdle) SwitchTo("Idle");
        }

        /// <summary>
        /// Arcs to position. The offset height*3*(1-t)*t tops out at 0.75*height at the midpoint.
        /// It shows tiao at the start and, by default, Idle at the end.
        /// </summary>
        public async Task JumpTo(Vector3 position, float height, float delay, Ease ease = Ease.Linear,
            bool autoScaleChange = true, bool switchIdle = true)
        {
            if (CurrentAnim != null)
            {
                CurrentAnim.Kill(false);
                CurrentAnim = null;
            }

            position.z = 42 + Camera.main.WorldToViewportPoint(new Vector3(0, position.y, 0)).y;
            if (Unit.Id.Contains("九头蛇头"))
            {
                position.z += int.Parse(Unit.Id.Substring(Unit.Id.Length - 1));
            }

            Vector3 startPos = transform.position;

            SwitchTo("tiao");
            CurrentAnim = DOTween.To(() => 0f
                    , theta =>
                    {
                        Vector3 deltaStartPos = (position - startPos) * theta;
                        Vector3 heightPos = new Vector3(0f, height * 3 * (1 - theta) * theta, 0f);
                        transform.position = startPos + deltaStartPos + heightPos;
                        if (autoScaleChange)
                        {
                            UpdateScale();
                        }
                    }, 1f
                    , delay)
                .SetEase(ease);
            await TaskHelper.Wait(CurrentAnim);
            if (switchIdle) SwitchTo("Idle");
        }

        /// <summary>
        /// Swings along half an ellipse from the current spot to position, centred on their
        /// midpoint. The long semi-axis is half the distance along the line, the short one a
        /// quarter of that, and isClockWise picks the side.
        /// </summary>
        public async Task CircleTo(Vector3 position, float delay, bool isClockWise,
            bool autoScaleChange = true, bool oldPos = true)
        {
            if (CurrentAnim != null)
            {
                CurrentAnim.Kill(false);
                CurrentAnim = null;
            }

            position.z = 42 + Camera.main.WorldToViewportPoint(new Vector3(0, position.y, 0)).y;
            if (Unit.Id.Contains("九头蛇头"))
            {
                position.z += int.Parse(Unit.Id.Substring(Unit.Id.Length - 1));
            }

            Vector3 midPos = (transform.position - position) / 2 + position;
            Debug.Log(midPos);
            Vector2 xDir = position - midPos;
            xDir = xDir / xDir.magnitude;
            Vector2 yDir = new Vector2(-xDir.y, xDir.x);
            // Starting at -π puts the unit at mid - r*xDir, which is its own position, and the
            // sweep of π ends at mid + r*xDir, the target.
            float startAngle = -Mathf.PI;
            float r = new Vector2(transform.position.x - midPos.x,
                transform.position.y - midPos.y).magnitude;
            CurrentAnim = DOTween.To(() => 0f,
                    rad =>
                    {
                        Vector2 newPos = new Vector2(midPos.x, midPos.y) +
                                         Mathf.Cos(startAngle + (isClockWise ? rad : -rad)) * r * xDir +
                                         Mathf.Sin(startAngle + (isClockWise ? rad : -rad)) * r / 4f * yDir;
                        transform.position =
                            new Vector3(newPos.x, newPos.y, position.z);
                        if (autoScaleChange)
                        {
                            UpdateScale();
                        }
                    }, Mathf.PI,
                    delay)
                .SetEase(Ease.Linear);
            await TaskHelper.Wait(CurrentAnim);
            // Snap exactly to the target and, when oldPos is set, make it the new home.
            transform.position = position;
            if (oldPos) OldPosition = position;
            CurrentAnim = null;
        }

        /// <summary>
        /// Shows the name tag, plus the selection frame in controller mode. 龙王 ids other than 龙王1,
        /// 剑魔之魂 variants, and 剑魔之魂 itself while ghosts exist never show a name.
        /// </summary>
        public void ShowName()
        {
            if (Unit.Id.Contains("龙王") && Unit.Id != "龙王1")
            {
                return;
            }

            if (Unit.Id.Contains("剑魔之魂") && Unit.Id != "剑魔之魂")
            {
                return;
            }

            if (Unit.Id == "剑魔之魂" && Battle.Instance.Ghosts != null && Battle.Instance.Ghosts.Count > 0)
            {
                return;
            }
            transform.Find("Name").gameObject.SetActive(true);
            if (GameManager.Instance.ControllerInputMode)
            {
                transform.Find("Frame").gameObject.SetActive(true);
            }
        }

        public void HideName()
        {
            transform.Find("Name").gameObject.SetActive(false);
            if (transform.Find("Frame").gameObject.activeSelf)
            {
                transform.Find("Frame").gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Slides Name from the Intent's position to 0.6 above it in 0.2 s. The position is snapped
        /// before and after the tween, and the Anim_MoveIn rest point is reset each time, so an
        /// interrupted slide leaves no drift. MoveNameDown does the reverse.
        /// </summary>
        public async Task MoveNameUp()
        {
            Transform intent = transform.Find("Intent");
            transform.Find("Name").DOKill(false);
            transform.Find("Name").localPosition = intent.transform.localPosition;
            transform.Find("Name").GetComponent<Anim_MoveIn>().ResetOldPos();
            await TaskHelper.Wait(transform.Find("Name")
                .DOBlendableLocalMoveBy(new Vector3(0, 0.6f, 0), 0.2f));
            transform.Find("Name").localPosition = intent.transform.localPosition + new Vector3(0, 0.6f, 0);
            transform.Find("Name").GetComponent<Anim_MoveIn>().ResetOldPos();
        }

        public async Task MoveNameDown()
        {
            Transform intent = transform.Find("Intent");
            transform.Find("Name").DOKill(false);
            transform.Find("Name").localPosition = intent.transform.localPosition + new Vector3(0, 0.6f, 0);
            transform.Find("Name").GetComponent<Anim_MoveIn>().ResetOldPos();
            await TaskHelper.Wait(transform.Find("Name").DOBlendableLocalMoveBy(new Vector3(0, -0.6f, 0), 0.2f));
            transform.Find("Name").localPosition = intent.transform.localPosition;
            transform.Find("Name").GetComponent<Anim_MoveIn>().ResetOldPos();
        }

        /// <summary>
        /// Shows a speech bubble with typed-out text. Empty content, or a call while a bubble is in
        /// progress, is ignored. Unit.DialogueCnt works as a ticket: TypeDialogue and HideDialogue
        /// keep the count they started with and stop once a newer dialogue has raised it.
        /// </summary>
        public async Task ShowDialogue(string content = "", Dialogue_ config = null)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            if (dialogueing)
            {
                return;
            }

            dialogueing = true;

            Unit.DialogueCnt += 1;
            transform.Find("Dialogue").gameObject.SetActive(true);

            transform.Find("Dialogue").DOKill(false);
            transform.Find("Dialogue").localScale = Vector3.one;
            // Reset the text to y 0.1 and hide it until TypeDialogue starts, after the 0.18 s
            // pop-in.
            Vector3 v = transform.Find("Dialogue/Text").GetComponent<TextMeshPro>().transform.localPosition;
            v.y = 0.1f;
            transform.Find("Dialogue/Text").GetComponent<TextMeshPro>().transform.localPosition = v;

            transform.Find("Dialogue").GetComponent<DialogueTextController>().SetText(content, Unit.FaceRight);
            transform.Find("Dialogue").Find("Text").gameObject.SetActive(false);

            float start = 0.18f;
            float dialogueGap = 0.18f;
            // The bubble stays up for config.Duration, or 1.7 s without a config.
            float duration = (config != null)?config.Duration:1.7f;

            SkeletonAnimation skAnim = transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();
            // The config's Action plays only from the plain stand pose, so a dialogue doesn't
            // interrupt another animation.
            if (config != null && !string.IsNullOrEmpty(config.Action) && skAnim.AnimationName == ShapeShiftPrefix + "zhanli")
            {
                SetAnim(config.Action, 1f, true);
            }

            transform.Find("Dialogue").DOScale(0.1f, start).From();
            TypeDialogue(Unit.DialogueCnt, content, start, dialogueGap);
            HideDialogue(Unit.DialogueCnt, duration);

            // The busy flag clears after a fixed 2 s, whatever the bubble's duration.
            await TaskHelper.Wait(2f);

            dialogueing = false;
        }

        /// <summary>
        /// Typewriter effect: one character per step, padded with trailing spaces so the text
        /// length always matches the full line. Each step waits min(0.03, duration/length); with
        /// the 0.18 gap and 10 characters that is 0.018 s.
        /// </summary>
        public async void TypeDialogue(int no, string content, float delay, float duration)
        {
            await TaskHelper.Wait(delay);
            if (Unit.DialogueCnt > no || transform == null)
            {
                return;
            }

            string curText = "";
            string spaceTail = "";
            for (var i = 0; i < content.Length; i++)
            {
                spaceTail += " ";
            }

            transform.Find("Dialogue").Find("Text").gameObject.SetActive(true);
            for (var i = 0; i < content.Length; i++)
            {
                if (Unit.DialogueCnt > no || transform == null)
                {
                    return;
                }

                curText += content[i].ToString();
                spaceTail = spaceTail.Substring(1);
                Managers.LanguageUtils.TextMeshChange(
                    transform.Find("Dialogue").Find("Text").GetComponent<TextMeshPro>(), curText + spaceTail, "");
                await TaskHelper.Wait(Mathf.Min(0.03f, duration / content.Length));
            }
        }

        /// <summary>
        /// Fades the bubble after delay, unless the view is gone or a newer dialogue has taken
        /// over.
        /// </summary>
        public async void HideDialogue(int no, float delay)
        {
            await TaskHelper.Wait(delay);
            if (this == null || Unit.DialogueCnt > no || transform == null)
            {
                return;
            }

            transform.Find("Dialogue").GetComponent<Anim_FadeOut>().FadeOut(true);
        }

        /// <summary>
        /// Shows name in a floating text at the intent and waits 0.2 s. It then fades out while
        /// growing to 1.3 over 0.2 s, and is destroyed 0.3 s after that wait.
        /// </summary>
        public async void ShowCard(string name)
        {
            GameObject nameText = Instantiate(Resources.Load("UI/NameText")) as GameObject;
            Managers.LanguageUtils.TextMeshChange(nameText.GetComponent<TextMeshPro>(), name, "");
            nameText.transform.position = transform.Find("Intent").position;
            await TaskHelper.Wait(0.2f);
            DOTween.To(() => 1f, curAlpha =>
            {
                Color c = nameText.GetComponent<TextMeshPro>().color;
                c.a = curAlpha;
                nameText.GetComponent<TextMeshPro>().color = c;
                nameText.transform.localScale = Vector3.one * (1 + (1 - curAlpha) * 0.3f);
            }, 0f, 0.2f).SetEase(Ease.Linear);
            Destroy(nameText, 0.3f);
        }

        /// <summary>
        /// Shows a floating number near the Hit anchor with up to ±0.5 of jitter, taken from the
        /// pool and returned 1.2 s after its type's sequence. 掉血 pops, turns white and arcs
        /// sideways; 没掉血 starts 0.6 to the side and drifts up; 治疗 rises straight. Any other type
        /// just shows and is returned.
        /// </summary>
        public async void ShowDamage(int damage, Color color, int dir, string dmgType, float delay = 0f)
        {
            await TaskHelper.Wait(delay);
            if (this == null)
            {
                return;
            }
            GameObject dmgText = ObjectPoolManager.Instance.GetObject("UI", "DmgText");
            dmgText.GetComponent<TextMeshPro>().text = damage.ToString();
            dmgText.GetComponent<TextMeshPro>().color = color;
            Vector3 startPos = GetPoint("Hit") + new Vector3(0f, 0f, -50f);
            startPos += new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f));
            dmgText.transform.position = startPos;
            dmgText.transform.localScale = new Vector3(1, 1, 1);
            dmgText.transform.DOKill(false);
            if (dmgType == "掉血")
            {
                dmgText.transform.DOScale(new Vector3(2.2f, 2.2f, 2.2f), 0.09f);
                await TaskHelper.Wait(0.2f);
                DOTween.To(
                        () => color,
                        c => dmgText.GetComponent<TextMeshPro>().color = c
                        , new Color(1, 1, 1), 0.4f)
                    .SetEase(Ease.Linear);
                await TaskHelper.Wait(0.05f);
                dmgText.transform.DOScale(new Vector3(0.7f, 0.7f, 2.2f), 0.25f);
                // Arc over t from 0 to 1.5 in 1.2 s: x = dir*1.8*t, mirrored for non-allies, and y
                // = 7t - 9t². It peaks at t = 7/18 with y ≈ 1.36 and ends 9.75 below the start.
                DOTween.To(() => 0f,
                    t => dmgText.transform.position = startPos + new Vector3(
                        (dir * 1.8f * t) * (Unit.IsAlly ? 1 : -1),
                        7 * t - 9 * t * t, 0), 1.5f, 1.2f).SetEase(Ease.Linear);
                await TaskHelper.Wait(0.35f);
                if (dmgText != null) { dmgText.GetComponent<AlphaController>().FadeTo(0, 1.8f); }
            }
            else if (dmgType == "没掉血")
            {
                DOTween.To(() => 0f,
                    t => dmgText.transform.position =
                        startPos + new Vector3(0.6f * (Unit.IsAlly ? 1 : -1) + (dir * 0.15f * t) * (Unit.IsAlly ? 1 : -1), 1.5f * t + 0.5f, 0),
                    1.5f, 1.2f).SetEase(Ease.Linear);

                dmgText.transform.DOScale(new Vector3(1.4f, 1.4f, 1f), 0.09f);
                await TaskHelper.Wait(0.2f);
                dmgText.transform.DOScale(new Vector3(0.7f, 0.7f, 0.7f), 0.25f);
                await TaskHelper.Wait(0.3f);
                if (dmgText != null) { dmgText.GetComponent<AlphaController>().FadeTo(0, 1.8f); }
            }
            else if (dmgType == "治疗")
            {
                dmgText.transform.DOScale(new Vector3(2.2f, 2.2f, 2.2f), 0.09f);
                await TaskHelper.Wait(0.2f);
                // Heal numbers rise by 1.5*t, ending 2.25 above the start.
                DOTween.To(() => 0f,
                    t => dmgText.transform.position = startPos + new Vector3(0, 1.5f * t, 0), 1.5f, 1.2f)
                    .SetEase(Ease.Linear);
                dmgText.transform.DOScale(new Vector3(0.7f, 0.7f, 0.7f), 0.25f);
                await TaskHelper.Wait(0.3f);
                if (dmgText != null) { dmgText.GetComponent<AlphaController>().FadeTo(0, 1.8f); }
            }

            ObjectPoolManager.Instance.ReleaseObject(dmgText, 1.2f);
        }

        /// <summary>
        /// Instantiates UI/&lt;type&gt;Text, shows money near the Hit anchor, raises it 0.5 in 0.3
        /// s, and destroys it after 0.4 s.
        /// </summary>
        public void ShowMoney(int money, string type)
        {
            GameObject moneyText = Instantiate(Resources.Load("UI/" + type + "Text")) as GameObject;
            moneyText.GetComponentInChildren<TextMeshPro>().text = money.ToString();
            moneyText.transform.position = GetPoint("Hit") - new Vector3(0f, 0f, 1f);
            DOTween.To(() => moneyText.transform.position,
                p => moneyText.transform.position = p, moneyText.transform.position + new Vector3(0, 0.5f, 0),
                0.3f).SetEase(Ease.Linear);
            Destroy(moneyText, 0.4f);
        }

        /// <summary>
        /// Destroys the old tooltips and builds new ones, so tooltip content follows each buff
        /// change.
        /// </summary>
        public void RefreshStatus()
        {
            ClearStatus();
            RefreshBuffInfo();
        }

        /// <summary>
        /// Builds hidden tooltip objects: one per pictured buff, with its name and description ('@'
        /// becomes a line break), then one for the current intent card of enemies and summons. They
        /// are stacked in columns beside the collider, and a new column starts before a tooltip
        /// would rise above 93% of the screen height.
        /// </summary>
        public void RefreshBuffInfo()
        {
            List<string> BuffString = Unit.Buffs.Where(b => !string.IsNullOrEmpty(b.Config.Pic))
                .Select(b => "   " + b.Config.Name + "\n" + b.Config.Description?.Replace('@', '\n')).ToList();

            List<string> BuffPic = Unit.Buffs.Where(b => !string.IsNullOrEmpty(b.Config.Pic))
                .Select(b => "buff_" + b.Config.Pic).ToList();
            BuffInfoList = new List<GameObject>();
            float IconOffset = 0.3f;
            foreach (string info in BuffString)
            {
                GameObject infoObj = Instantiate(Resources.Load("UI/InfoText")) as GameObject;
                BuffInfoList.Add(infoObj);
                infoObj.GetComponent<TextHeightController>().SetText(info);
                infoObj.SetActive(false);
                // The icon lookup by IndexOf(info) finds the first buff with that exact text, so
                // identical tooltips share the first one's picture.
                infoObj.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSpriteAsset("Buffs/" + BuffPic[BuffString.IndexOf(info)]);
            }
            // Index where the intent tooltip goes, if one is added.
            int addFutureBegin = BuffInfoList.Count;
            if (Battle.Instance.Enemies.Contains(Unit) || Battle.Instance.Summons.Contains(Unit))
            {
                // There is no intent tooltip for 九头蛇, stunned units, units without a current
                // skill, or enemies flagged StoneLionIsPassed or StoneLionIsSummoned. 剑魔挣脱锁链3
                // shows the card 剑魔现身爆一下 instead.
                if (Unit.Id != "九头蛇" && Unit.GetBuff("击晕") == null)
                {
                    Enemy enemy = Unit as Enemy;

                    string intentCardId = enemy != null && !string.IsNullOrEmpty(enemy.GetCurSkill()) ? enemy.GetCurSkill() : "";
                    if (intentCardId == "剑魔挣脱锁链3")
                    {
                        intentCardId = "剑魔现身爆一下";
                    }

                    if (enemy != null && intentCardId != "" && !enemy.StoneLionIsPassed && !enemy.StoneLionIsSummoned)
                    {
                        var cardConfig = DataManager.Instance.Get<Card_>(intentCardId);

                        Card intentInfoCard;
                        // A display card for a card id is created once and cached in
                        // IntentInfoCardList; it is spawned off-screen at (0, 50, -100) and marked
                        // display-only. Each time, its EnemySource is set to this unit and it is
                        // refreshed before its description is read.
                        if (Battle.Instance.IntentInfoCardList.Any((Card c) => c.Id == cardConfig.id))
                        {
                            intentInfoCard = Battle.Instance.IntentInfoCardList.FirstOrDefault((Card c) =>
                                c.Id == cardConfig.id);
                        }
                        else
                        {
                            intentInfoCard = Battle.CreateCard(cardConfig.id, false);
                            intentInfoCard.Born();
                            intentInfoCard.EnemySource = Unit;
                            intentInfoCard.Spawn(new Vector3(0f, 50f, -100f));
                            intentInfoCard.CardView.ForBattle = false;
                            intentInfoCard.CardView.ForDisplay = true;
                            Battle.Instance.IntentInfoCardList.Add(intentInfoCard);
                        }

                        intentInfoCard.EnemySource = Unit;
                        intentInfoCard.CardView.Refresh();
                        string text = DataManager.GetTextForCurLangById("预告：") + cardConfig.CardName + "\n" + intentInfoCard.CardView.Description;

                        if (!String.IsNullOrEmpty(cardConfig.EnemyIntent))
                        {
                            string enemyIntentPic = DataManager.Instance.Get<Buff_>(cardConfig.EnemyIntent).Pic;
                        }

                        GameObject infoObj = Instantiate(Resources.Load("UI/InfoText")) as GameObject;
                        BuffInfoList.Add(infoObj);
                        infoObj.GetComponent<TextHeightController>().SetText(text);
                        infoObj.SetActive(false);
                        infoObj.transform.Find("Icon").gameObject.SetActive(false);
                    }
                }
            }

            // Start height that centres the first column on the collider centre; see
            // GetMinBuffHeight.
            float buffHeight =
                GetMinBuffHeight(BuffInfoList, GetCollider().transform.TransformPoint(GetCollider().center).y);
            float dShift = 0f;
            bool fIsFirst = true;
            // Enemies and ghosts get tooltips on their left; everyone else gets them on their
            // right.
            float directionX = Battle.Instance.Enemies.Contains(Unit) || Battle.Instance.Ghosts.Contains(Unit)
                ? -1f
                : 1f;
            float dX = 0f;
            float yTop = Camera.main.ViewportToWorldPoint(new Vector3(0, 0.93f, 0)).y;
            foreach (GameObject infoObj in BuffInfoList)
            {
                Vector2 infoScale = infoObj.transform.Find("Quad").GetComponent<SpriteRenderer>().size;
                Vector3 buffPosVector = transform.InverseTransformPoint(buffPos.position);
                buffPosVector.x = buffPosVector.x * -directionX;
                // x: 0.5 plus half the tooltip width plus half the collider's world width,
                // measured from the collider centre, plus the offset of earlier columns. y: the
                // running height plus half this tooltip's height. z: -40.
                Vector3 infoPos = GetCollider().transform.TransformPoint(GetCollider().center) +
                                  new Vector3(
                                      dX + directionX *
                                      (0.5f + infoScale.x / 2f + GetCollider().size.x *
                                          GetCollider().transform.lossyScale.x / 2f),
                                      buffHeight + infoScale.y / 2 + (
                                          BuffInfoList.IndexOf(infoObj) == addFutureBegin && !fIsFirst ? dShift : 0f),
                                      -40);
                // A tooltip that would reach above yTop starts a new column, shifted by its width
                // plus 0.25. The start height of that column is recomputed for the tooltips after
                // this one.
                if (infoPos.y > yTop)
                {
                    dX += directionX * (0.25f + infoScale.x);
                    buffHeight =
                        GetMinBuffHeight(
                            BuffInfoList.Where(obj => BuffInfoList.IndexOf(obj) > BuffInfoList.IndexOf(infoObj)).ToList(),
                            GetCollider().transform.TransformPoint(GetCollider().center).y);
                    fIsFirst = true;

                    infoPos = GetCollider().transform.TransformPoint(GetCollider().center) +
                              new Vector3(
                                  dX + directionX *
                                  (0.5f + infoScale.x / 2f + GetCollider().size.x *
                                      GetCollider().transform.lossyScale.x / 2f),
                                  buffHeight + infoScale.y / 2 + (
                                      BuffInfoList.IndexOf(infoObj) == addFutureBegin && !fIsFirst ? dShift : 0f),
                                  -40);
                }

                infoObj.transform.position = infoPos;
                // The icon goes in the top-left corner of the tooltip quad, moved inward by
                // IconOffset scaled by the object's x scale.
                infoObj.transform.Find("Icon").position =
                    infoObj.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.center +
                    new Vector3(-infoScale.x / 2, infoScale.y / 2, 0) + new Vector3(
                        IconOffset * infoObj.transform.localScale.x,
                        -IconOffset * infoObj.transform.localScale.x - 0.03f,
                        -0.1f);

                // Stack the next tooltip above this one; the last tooltip adds nothing.
                if (BuffInfoList.IndexOf(infoObj) < BuffInfoList.Count - 1)
                {
                    buffHeight += infoScale.y + (BuffInfoList.IndexOf(infoObj) == addFutureBegin && !fIsFirst ? dShift : 0f);
                    fIsFirst = false;
                }
            }
        }

        /// <summary>
        /// Returns the downward offset that centres a column. Heights are summed until the next one
        /// would exceed twice the room between centralHeight and yTop, and half the sum is
        /// returned, negated. With room 4 and heights 3, 3, 3, the limit is 8, the sum stops at 6,
        /// and the result is -3.
        /// </summary>
        public float GetMinBuffHeight(List<GameObject> buffInfoList, float centralHeight)
        {
            float yTop = Camera.main.ViewportToWorldPoint(new Vector3(0, 0.93f, 0)).y;
            float died = 0;
            foreach (GameObject infoObj in buffInfoList)
            {
                Vector2 infoScale = infoObj.transform.Find("Quad").GetComponent<SpriteRenderer>().size;
                if (died + infoScale.y > (yTop - centralHeight) * 2)
                {
                    break;
                }

                died += infoScale.y;
            }

            return -died / 2;
        }

        /// <summary>
        /// Shows all tooltips, except for 剑魔之魂 while ghosts exist, which shows none.
        /// </summary>
        public void ShowBuffInfo()
        {
            if (Unit.Id == "剑魔之魂" && Battle.Instance.Ghosts != null && Battle.Instance.Ghosts.Count > 0)
            {
                return;
            }
            HideBuffInfo();
            foreach (GameObject Obj in BuffInfoList)
            {
                Obj.SetActive(true);
            }
        }

        public void HideBuffInfo()
        {
            foreach (GameObject Obj in BuffInfoList)
            {
                Obj.SetActive(false);
            }
        }

        public void ShowIntentInfo()
        {
            if (intentInfoObj != null)
            {
                intentInfoObj.SetActive(true);
            }
        }

        public void HideIntentInfo()
        {
            if (intentInfoObj != null)
            {
                intentInfoObj.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys the tooltip objects outright rather than pooling them.
        /// </summary>
        public void ClearStatus()
        {
            if (BuffInfoList.Count > 0)
            {
                foreach (GameObject go in BuffInfoList)
                {
                    Destroy(go);
                }

                BuffInfoList.Clear();
            }

            if (intentInfoObj != null)
            {
                Destroy(intentInfoObj);
                intentInfoObj = null;
            }
        }

        /// <summary>
        /// Finds a named anchor under Avatar/Spine, trying in this order: for Top on a stunned
        /// unit, the prefixed and then plain TopPos2; the prefixed name itself; the prefixed name +
        /// Pos; the plain name + Pos; the view's own position for Bottom; HitPos otherwise. With
        /// prefix 2_, Hit tries 2_Hit, then 2_HitPos, then HitPos.
        /// </summary>
        public Vector3 GetPoint(string posName, bool ignoreOffset = false)
        {
            Transform spine = transform.Find("Avatar").Find("Spine");
            Vector3 offset = Vector3.zero;
            // Units with 潜行 return a point scattered by up to ±3 in x and ±1 in y, unless
            // ignoreOffset is set.
            if (Unit.GetBuff("潜行") != null && !ignoreOffset)
            {
                offset = new Vector3(Utils.随机数(-3f, 3f), Utils.随机数(-1f, 1f), 0);
            }

            Vector3 result;
            if (posName == "Top" && Unit.GetBuff("击晕") != null && spine.Find(ShapeShiftPrefix + posName + "Pos2") != null)
            {
                result = spine.Find(ShapeShiftPrefix + posName + "Pos2").position + offset;
            }
            else if (posName == "Top" && Unit.GetBuff("击晕") != null && spine.Find(posName + "Pos2") != null)
            {
                result = spine.Find(posName + "Pos2").position + offset;
            }
            else if (spine.Find(ShapeShiftPrefix + posName) != null)
            {
                result = spine.Find(ShapeShiftPrefix + posName).position + offset;
            }
            else if (spine.Find(ShapeShiftPrefix + posName + "Pos") != null)
            {
                result = spine.Find(ShapeShiftPrefix + posName + "Pos").position + offset;
            }
            else if (spine.Find(posName + "Pos") != null)
            {
                result = spine.Find(posName + "Pos").position + offset;
            }
            else if (posName == "Bottom")
            {
                result = transform.position + offset;
            }
            else
            {
                result = spine.Find("HitPos").position + offset;
            }

            return result;
        }

        /// <summary>
        /// The BoxCollider of the Spine object, used for hover tests, the selection frame, tooltip
        /// placement and charge distances. Null when there is no Spine child.
        /// </summary>
        public BoxCollider GetCollider()
        {
            if (transform.Find("Avatar").Find("Spine") == null) return null;
            return transform.Find("Avatar").Find("Spine").GetComponent<BoxCollider>();
        }

        public SkeletonAnimation GetSpineAnimation()
        {

            return transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();

        }

        public GameObject GetSpineEffect(string name)
        {

            return transform.Find("Avatar").Find("Spine").Find(name).gameObject;

        }

        public GameObject GetAvatarEffect(string name)
        {
            Debug.Log(name);
            return transform.Find("Avatar").Find(name).gameObject;

        }

        /// <summary>
        /// Lights one slot per entry in Battle.Instance.Ammos, with that ammo's sprite and text,
        /// and hides the remaining slots. Then refreshes every hand card.
        /// </summary>
        public void RefreshShot()
        {
            Transform shotPos = transform.Find("ShotPos");
            for (var i = 0; i < shotPos.childCount; i += 1)
            {
                if (i < Battle.Instance.Ammos.Count)
                {
                    shotPos.GetChild(i).Find("Icon").gameObject.SetActive(true);
                    shotPos.GetChild(i).Find("Icon").GetComponent<SpriteRenderer>().sprite =
                        ResHelper.GetAsset<Sprite>("Ammos/弹药（" + Battle.Instance.Ammos[i] + "）");
                    shotPos.GetChild(i).GetComponent<BuffTextController>().RefreshText((Battle.Instance.Ammos[i]));
                }
                else
                {
                    shotPos.GetChild(i).Find("Icon").gameObject.SetActive(false);
                }
            }
            // Refresh Card
            if (Battle.Instance.Hand != null)
            {
                foreach (Card card in Battle.Instance.Hand)
                {
                    card.CardView.Refresh(null, true);
                }
            }
        }

        /// <summary>
        /// Pushes a new ammo in at slot 0. For every slot below the cap (RunManager.Shot outside
        /// battle, ShotCap in battle), slot i shows Ammos[i-1] and slides in over delay seconds
        /// from one gap to its right, where slot i-1 sits, since slots are laid out right to left.
        /// Slot 0 stays hidden until all the slides finish, then shows ammo.
        /// </summary>
        public async Task LoadShot(string ammo, bool outOfBattle, float delay)
        {
            Transform shotPos = transform.Find("ShotPos");
            List<Task> AnimIcons = new List<Task>();
            for (var i = Battle.Instance.Ammos.Count; i >= 1; i--)
            {
                if (i < (outOfBattle ? RunManager.Instance.Shot : Battle.Instance.ShotCap))
                {
                    Transform shotChild = shotPos.GetChild(i);
                    shotChild.Find("Icon").gameObject.SetActive(true);
                    shotChild.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                        ResHelper.GetAsset<Sprite>("Ammos/弹药（" + Battle.Instance.Ammos[i - 1] + "）");
                    shotChild.Find("Icon").localPosition = new Vector3(shotHorizontalGap * shotChild.Find("Icon").lossyScale.x, 0, -0.02f);
                    AnimIcons.Add(TaskHelper.Wait(
                        DOTween.To(() => shotChild.Find("Icon").localPosition,
                                p => shotChild.Find("Icon").localPosition = p
                                , new Vector3(0, 0, -0.02f), delay)
                            .SetEase(Ease.Linear)));
                }
            }

            shotPos.GetChild(0).Find("Icon").gameObject.SetActive(false);
            await Task.WhenAll(AnimIcons);
            shotPos.GetChild(0).Find("Icon").gameObject.SetActive(true);
            shotPos.GetChild(0).Find("Icon").GetComponent<SpriteRenderer>().sprite =
                ResHelper.GetAsset<Sprite>("Ammos/弹药（" + ammo + "）");
        }

        /// <summary>
        /// Moves every ammo one slot toward slot 0: the last filled slot is hidden, and slot i
        /// shows Ammos[i+1], sliding in from one gap to its left. The indices assume Ammos still
        /// holds the fired entry at index 0 when this runs.
        /// </summary>
        public async Task FireShot(float delay)
        {
            Transform shotPos = transform.Find("ShotPos");
            List<Task> AnimIcons = new List<Task>();
            shotPos.GetChild(Battle.Instance.Ammos.Count - 1).Find("Icon").gameObject.SetActive(false);
            for (var i = 0; i < Battle.Instance.Ammos.Count - 1; i++)
            {
                Transform shotChild = shotPos.GetChild(i);
                shotChild.Find("Icon").gameObject.SetActive(true);
                shotChild.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetAsset<Sprite>("Ammos/弹药（" + Battle.Instance.Ammos[i + 1] + "）");
                shotChild.Find("Icon").localPosition = new Vector3(-shotHorizontalGap * shotChild.Find("Icon").lossyScale.x, 0, -0.02f);
                AnimIcons.Add(TaskHelper.Wait(
                    DOTween.To(() => shotChild.Find("Icon").localPosition,
                            p => shotChild.Find("Icon").localPosition = p
                            , new Vector3(0, 0, -0.02f), delay)
                        .SetEase(Ease.Linear)));
            }

            await Task.WhenAll(AnimIcons);
        }

        /// <summary>
        /// Adds empty slots and lays out all slots again for the cap.
        /// </summary>
        public void AddShotCap(int shot, bool outOfBattle = false)
        {
            Transform shotPos = transform.Find("ShotPos");
            for (var i = 0; i < shot; i++)
            {
                GameObject shotIcon = Instantiate(Resources.Load("UI/Shot"), shotPos) as GameObject;
                shotIcon.transform.Find("Icon").gameObject.SetActive(false);
            }
            RefreshShotCap(outOfBattle);
        }

        /// <summary>
        /// Fits the ammo slots to the cap: extra slots are destroyed, extra ammo is trimmed from
        /// the end, and the remaining slots are laid out right to left around the centre. With a
        /// cap of 3 and a gap of 0.3, slots 0, 1 and 2 sit at 0.3, 0 and -0.3.
        /// </summary>
        public void RefreshShotCap(bool outOfBattle)
        {
            Transform shotPos = transform.Find("ShotPos");
            int shotMax = outOfBattle ? RunManager.Instance.Shot : Battle.Instance.ShotCap;
            Debug.Log(shotMax);
            for (var i = 0; i < shotPos.childCount; i++)
            {
                // Destroy takes effect at the end of the frame, so childCount and the indices here
                // are unaffected.
                if (i >= shotMax)
                {
                    Destroy(shotPos.GetChild(i).gameObject);
                }
            }

            while (Battle.Instance.Ammos.Count > shotMax)
            {
                Battle.Instance.Ammos.RemoveAt(Battle.Instance.Ammos.Count - 1);
            }

            for (var i = 0; i < shotMax; i++)
            {
                Transform shotChild = shotPos.GetChild(i);
                shotChild.localPosition = new Vector3((shotMax - 1) * shotHorizontalGap / 2 - shotHorizontalGap * i, 0,
                    0);
                for (var j = 1; j <= 3; j++)
                {
                    shotChild.Find("Shot" + j.ToString()).gameObject.SetActive(false);
                }

                // Frames: Shot1 on the last slot, Shot3 on slot 0, and Shot2 on the slots between.
                // With a cap of 1, the single slot gets Shot1.
                if (i == shotMax - 1)
                {
                    shotChild.Find("Shot1").gameObject.SetActive(true);
                }
                else if (i == 0)
                {
                    shotChild.Find("Shot3").gameObject.SetActive(true);
                }
                else
                {
                    shotChild.Find("Shot2").gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Adds hidden charm pips and lays them out again for the cap.
        /// </summary>
        public void AddCharmCap(int charm, bool outOfBattle = false)
        {
            Transform charmPos = transform.Find("CharmPos");
            for (var i = 0; i < charm; i++)
            {
                GameObject charmIcon = Instantiate(Resources.Load("UI/Charm"), charmPos) as GameObject;
                charmIcon.transform.Find("Icon").gameObject.SetActive(false);
            }

            RefreshCharmCap(outOfBattle);
        }

        /// <summary>
        /// Charm pips run left to right from x 0, 0.35 apart, and the first CurCharm pips are lit.
        /// Taking the minimum with childCount means a cap above the number of pips doesn't index
        /// past them.
        /// </summary>
        public void RefreshCharmCap(bool outOfBattle)
        {
            Transform charmPos = transform.Find("CharmPos");
            int charmMax = outOfBattle ? RunManager.Instance.Charm : Battle.Instance.CharmCap;
            for (var i = 0; i < charmPos.childCount; i++)
            {
                if (i >= charmMax)
                {
                    Destroy(charmPos.GetChild(i).gameObject);
                }
            }

            for (var i = 0; i < Mathf.Min(charmPos.childCount, charmMax); i++)
            {
                charmPos.GetChild(i).localPosition = new Vector3(charmHorizontalGap * i, 0, 0);
                if (i < Battle.Instance.CurCharm)
                {
                    charmPos.GetChild(i).Find("Icon").gameObject.SetActive(true);
                }
                else
                {
                    charmPos.GetChild(i).Find("Icon").gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Lights the first charm pips from the charm argument rather than from CurCharm.
        /// </summary>
        public void SetCharm(int charm, bool outOfBattle)
        {
            RefreshCharmCap(outOfBattle);
            Transform charmPos = transform.Find("CharmPos");
            for (var i = 0; i < charmPos.childCount; i++)
            {
                if (i < charm)
                {
                    charmPos.GetChild(i).Find("Icon").gameObject.SetActive(true);
                }
                else
                {
                    charmPos.GetChild(i).Find("Icon").gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Adds san pips with their icon and glow off, then lays them out again.
        /// </summary>
        public void AddSanCap(int san, bool outOfBattle = false)
        {
            Transform sanPos = transform.Find("SanPos");
            for (var i = 0; i < san; i++)
            {
                GameObject sanIcon = Instantiate(Resources.Load("UI/San"), sanPos) as GameObject;
                sanIcon.transform.Find("Icon").gameObject.SetActive(false);
                sanIcon.transform.Find("Glow").gameObject.SetActive(false);
            }

            RefreshSanCap(outOfBattle);
        }

        public void RefreshSanCap(bool outOfBattle)
        {
            Transform sanPos = transform.Find("SanPos");
            int sanMax = outOfBattle ? RunManager.Instance.San : Battle.Instance.SanCap;
            for (var i = 0; i < sanPos.childCount; i++)
            {
                if (i >= sanMax)
                {
                    Destroy(sanPos.GetChild(i).gameObject);
                }
            }

            for (var i = 0; i < Mathf.Min(sanPos.childCount, sanMax); i++)
            {
                sanPos.GetChild(i).localPosition = new Vector3(sanHorizontalGap * i, 0, 0);
            }
        }

        /// <summary>
        /// Icons are counted down from the cap: with a cap of 5 and san 2, the first 3 icons are
        /// lit. Each icon that turns on or off spawns 失控值增加 or 失控值减少, attached to this view.
        /// </summary>
        public void SetSan(int san, bool outOfBattle)
        {
            RefreshSanCap(outOfBattle);
            Transform sanPos = transform.Find("SanPos");
            int sanMax = outOfBattle ? RunManager.Instance.San : Battle.Instance.SanCap;
            for (var i = 0; i < sanPos.childCount; i++)
            {
                GameObject icon = sanPos.GetChild(i).Find("Icon").gameObject;
                if (i < sanMax - san)
                {
                    if (!icon.activeSelf)
                    {
                        AnimOnPoint("失控值增加", icon.transform.position, true);
                    }

                    sanPos.GetChild(i).Find("Icon").gameObject.SetActive(true);
                }
                else
                {
                    if (icon.activeSelf)
                    {
                        AnimOnPoint("失控值减少", icon.transform.position, true);
                    }

                    sanPos.GetChild(i).Find("Icon").gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Adds blood pips under BloodPos and centres all of them right to left, 0.35 apart.
        /// </summary>
        public void AddBlood(int blood)
        {
            float bloodHorizontalGap = 0.35f;
            Transform bloodPos = transform.Find("BloodPos");
            for (var i = 0; i < blood; i++)
            {
                GameObject bloodIcon = Instantiate(Resources.Load("UI/Blood"), bloodPos) as GameObject;
                bloodIcon.transform.Find("Icon").gameObject.SetActive(false);
            }

            for (var i = 0; i < bloodPos.childCount; i++)
            {
                bloodPos.GetChild(i).localPosition =
                    new Vector3((bloodPos.childCount - 1) * bloodHorizontalGap / 2 - bloodHorizontalGap * i, 0, 0);
            }
        }

        /// <summary>
        /// Updates the first min(BloodCap, 5) Blood markers under BloodSword, with an effect on
        /// each change. The number is shown as text only when the cap is above 5 and CurBlood is at
        /// least 5.
        /// </summary>
        public void SetBlood(int blood)
        {
            Transform bloodPos = transform.Find("BloodSword");
            Transform bloodTextPos = bloodPos.Find("BloodText");
            for (var i = 0; i < Mathf.Min(Battle.Instance.BloodCap, 5); i++)
            {
                GameObject H = bloodPos.GetChild(i).Find("Blood").gameObject;
                if (i < blood)
                {
                    if (!H.activeSelf)
                    {
                        AnimOnPoint("怒气条增加", H.transform.position + new Vector3(0, 0, -0.1f), true);
                    }

                    H.SetActive(true);
                }
                else
                {
                    if (H.activeSelf)
                    {
                        AnimOnPoint("怒气条减少", H.transform.position + new Vector3(0, 0, -0.1f), true);
                    }

                    H.SetActive(false);
                }
            }

            if (Battle.Instance.BloodCap <= 5 || Battle.Instance.CurBlood < 5)
            {
                bloodTextPos.gameObject.SetActive(false);
            }
            else
            {
                bloodTextPos.gameObject.SetActive(true);
                bloodTextPos.GetComponent<TextMeshPro>().text = blood.ToString();
            }
        }

        // 更新武器
        public void SetWeapon(string weapon, int count)
        {
            // The chosen weapon's entry gets children 0 and 2 on and child 1 off; every other
            // active entry gets the opposite. Inactive entries are left alone.
            Transform weaponPos = transform.Find("WeaponPos");
            for (var i = 0; i < weaponPos.childCount; i++)
            {
                Transform weaponShot = weaponPos.GetChild(i);
                if (weaponShot.name == weapon)
                {
                    weaponShot.GetChild(0).gameObject.SetActive(true);
                    weaponShot.GetChild(1).gameObject.SetActive(false);
                    weaponShot.GetChild(2).gameObject.SetActive(true);
                }
                else if (weaponShot.name != weapon && weaponShot.gameObject.activeSelf)
                {
                    weaponShot.GetChild(0).gameObject.SetActive(false);
                    weaponShot.GetChild(1).gameObject.SetActive(true);
                    weaponShot.GetChild(2).gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// For 九头蛇头 ids, sets 1.3 s cross-fades between zhanli, jiyun and aida. Then replaces the
        /// skeleton's AnimationState with a new one built on that data; a fresh AnimationState
        /// starts with empty tracks.
        /// </summary>
        public void SetMix()
        {
            Debug.Log(Unit.Id);
            SkeletonAnimation skAnim = transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();
            Spine.AnimationStateData stateData = skAnim.AnimationState.Data;
            if (Unit.Id.Contains("九头蛇头"))
            {
                float mixDuration = 1.3f;
                stateData.SetMix(ShapeShiftPrefix + "zhanli", ShapeShiftPrefix + "jiyun", mixDuration);
                stateData.SetMix(ShapeShiftPrefix + "jiyun", ShapeShiftPrefix + "zhanli", mixDuration);
                stateData.SetMix(ShapeShiftPrefix + "aida", ShapeShiftPrefix + "jiyun", mixDuration);
                stateData.SetMix(ShapeShiftPrefix + "jiyun", ShapeShiftPrefix + "aida", mixDuration);
            }

            skAnim.state = new Spine.AnimationState(stateData);
        }

        /// <summary>
        /// Lights the Avatar children 特效1 to 特效3 up to the 灵魂碎片 stack, which counts as 0 without
        /// the buff.
        /// </summary>
        public void SetSoulCharge()
        {
            int soulStack = Unit.GetBuff("灵魂碎片") != null ? Unit.GetBuff("灵魂碎片").Stack : 0;
            for (var i = 1; i <= 3; i++)
            {
                if (i <= soulStack)
                {
                    GetAvatarEffect("特效" + i.ToString()).SetActive(true);
                }
                else
                {
                    GetAvatarEffect("特效" + i.ToString()).SetActive(false);
                }
            }
        }

        public void BowlCopyStatus()
        {
            if (!Battle.Instance.Enemies.Any((Enemy e) => e.Id == "碗妖"))
            {
                return;
            }

            Enemy bowlMan = Battle.Instance.Enemies.First((Enemy e) => e.Id == "碗妖");
        }

        public void ShowDragonAlert()
        {
            DragonAlertEfx.Play();
        }

        public void HideDragonAlert()
        {
            DragonAlertEfx.Stop();
        }

        /// <summary>
        /// Talisman position on an ellipse raised 2 units: x = 1.4 cos, y = 2 + 0.6 sin, and z uses
        /// the same 0.6 sin, so height and depth move together. Angle 0 gives (1.4, 2, 0), and π/2
        /// gives (0, 2.6, 0.6).
        /// </summary>
        public Vector3 GetTallismanPos(float angle)
        {

            return new Vector3(xRadius * Mathf.Cos(angle),
                yRadius * Mathf.Sin(angle) + 2,
                yRadius * Mathf.Sin(angle));
        }

        /// <summary>
        /// Lifts the unit 1.6 at once, holds for 0.36 s, and drops back to OldPosition in 0.12 s.
        /// The listed units don't move.
        /// </summary>
        public async void HungAnim()
        {
            if (Unit.Id == "鲤鱼精" || Unit.Id.Contains("九头蛇") || Unit.Id.Contains("石敢当") || Unit.Id == "国王" ||
                Unit.Id == "大树")
            {
                return;
            }

            await MoveTo(transform.position + new Vector3(0f, 1.6f, 0), 0f);
            await TaskHelper.Wait(0.36f);
            if (this != null)
            {
                await MoveTo(OldPosition, 0.12f);
            }
        }

        /// <summary>
        /// Shifts 0.167 right at once and, after 0.08 s, moves back in 0.03 s. AddAnim calls it on
        /// every enemy when 九头蛇 gets aida.
        /// </summary>
        public async void HydraKnockBackAnim()
        {
            await MoveTo(transform.position + new Vector3(0.167f, 0f, 0), 0f);
            await TaskHelper.Wait(0.08f);
            if (this != null)
            {
                await MoveTo(OldPosition, 0.03f);
            }
        }

        /// <summary>
        /// Shifts 0.5 in +x at once whatever the facing, then after 0.24 s moves back to
        /// OldPosition in 0.1 s. Skipped for the same units as HungAnim.
        /// </summary>
        public async void KnockBackAnim()
        {
            if (Unit.Id == "鲤鱼精" || Unit.Id.Contains("九头蛇") || Unit.Id.Contains("石敢当") || Unit.Id == "国王" ||
                Unit.Id == "大树")
            {
                return;
            }

            await MoveTo(transform.position + new Vector3(0.5f, 0, 0), 0f);
            await TaskHelper.Wait(0.24f);
            if (this != null)
            {
                await MoveTo(OldPosition, 0.1f);
            }
        }
    }
}
