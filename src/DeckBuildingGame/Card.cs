/*
 * Models one card instance during a battle, from loading its configuration through playing it,
 * resolving targets, computing numbers and updating its on-screen face. Born loads the Card_ and
 * CardEffect_ rows for Id and resets per-play state, and Spawn or Copy attach a CardView prefab.
 * Use drives a play: it may hand off to a variant card built from Id plus a suffix (卍, α, γ, β),
 * and otherwise plays AtkAnim and then runs Combo passes of AreaHit, which hits each unit from the
 * PreTargets cache built by GetTargets; Hit applies GetDamage, armor, healing and buffs. Follow-up
 * cards named in Config.Son run through CheckCanUseMore and UseMore, and AfterUse settles
 * animations, buff triggers and hand views. The Show*, Get*Cost and CanAfford helpers read the
 * shared Battle.Instance and RunManager.Instance state to show and check what the card would do.
 */
using Spine.Unity;
using Spine;
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    /// <summary>
    /// One object holds both the looked-up configuration and many mutable counters and flags. Born
    /// resets part of this state, InitFromInfo restores part of it from a CardInfo, and Educate
    /// passes part of it to follow-up cards, so a new field that must survive re-creation or reach
    /// children needs handling in those methods.
    /// </summary>
    public class Card
    {
        /// <summary>
        /// Exposes CardView.CardRefreshState.Normal under the name None.
        /// </summary>
        public static class CardState { public const CardView.CardRefreshState None = CardView.CardRefreshState.Normal; }
        // 视图对象引用
        public CardView CardView;
        
        // 卡牌基础标识
        public string Id;
        /// <summary>
        /// When non-empty, Born also loads the Card_ row for this id into OneMoreTimeConfig; the
        /// upgrade branch of AddSpawnedTask rewrites it to the upgraded id.
        /// </summary>
        public string OneMoreTimeId;
        /// <summary>
        /// Read only in AddSpawnedTask's upgrade branch, which renames its Id when an upgraded row
        /// exists.
        /// </summary>
        public Card OldCard;
        /// <summary>
        /// -1 means unset. Born parses the 携带数量 keyword only while the value is still -1, so a
        /// count restored by InitFromInfo before Born is kept.
        /// </summary>
        public int Stacks = -1;
        
        // 配置相关
        public Card_ Config;
        /// <summary>
        /// Filled by Born only when OneMoreTimeId is set; otherwise it keeps whatever it held
        /// before.
        /// </summary>
        public Card_ OneMoreTimeConfig;
        /// <summary>
        /// Born falls back to a new empty CardEffect_ when Config.Effect is empty, so the effect
        /// code reads its fields without a null check.
        /// </summary>
        public CardEffect_ EfxConfig;
        
        // 状态计数器
        public int No;
        /// <summary>
        /// Permanent cost offset summed in GetCost. Educate overwrites a child card's value so that
        /// the child's cost starts from this card's current cost.
        /// </summary>
        public int CostModifier;
        /// <summary>
        /// Added to Config.Shot by GetShot, together with ShotModifierCurTurn.
        /// </summary>
        public int ShotModifier;
        /// <summary>
        /// Added to Config.San by GetSan, together with SanModifierCutTurn.
        /// </summary>
        public int SanModifier;
        public int Kills;
        public int Offers;
        public int UseCnt;
        /// <summary>
        /// Per-turn cost offset: cleared by TurnEnd, set negative by AddSpawnedTask for spawns that
        /// should be free or one cheaper this turn.
        /// </summary>
        public int CostModifierCurTurn;
        /// <summary>
        /// Cost offset for a single play: AfterUse and UseTwice clear it, and AddSpawnedTask sets
        /// it when a card goes into the draw pile at zero cost.
        /// </summary>
        public int CostModifierOutOfHand;
        /// <summary>
        /// Flat damage added near the end of GetDamage and ShowDamage, after the clamp at zero and
        /// before the multipliers; TurnEnd clears it and UseTwice copies it to the α card.
        /// </summary>
        public int AttackModifierCurTurn;
        public int ShotModifierCurTurn;
        public int SanModifierCutTurn;
        /// <summary>
        /// Number of passes through the hit loop in Use. Born takes it from Config.Combo and adds
        /// the casting enemy's 多重攻击 stacks for attack intents; UseTwice may overwrite it on the α
        /// card.
        /// </summary>
        public int Combo;
        /// <summary>
        /// Size of the last target list GetTargets produced, set on most of its return paths.
        /// </summary>
        public int AoeCnt;
        /// <summary>
        /// Number of hits in this play that dealt positive damage; CheckCanUseMore resets it and
        /// Hit increments it. The 造成伤害 condition in UseMore replays the child that many times.
        /// </summary>
        public int DmgCnt;
        /// <summary>
        /// Largest single damage in this play, reset by CheckCanUseMore and raised by Hit; the 过火
        /// condition in CanUseMore compares it with a threshold.
        /// </summary>
        public int DmgPoint;
        /// <summary>
        /// Chain-lightning state for the 闪电链 and 顺劈闪电链 target types. ThunderBoltCurHit is the unit
        /// the chain currently sits on, and the position fields below record where it stands so
        /// GetTargets can search for the nearest next unit and PlayHitAnim can draw the bolt.
        /// </summary>
        public Enemy ThunderBoltCurHit;
        /// <summary>
        /// OldPosition of ThunderBoltCurHit, captured when it became current; the 顺劈闪电链 search
        /// measures x distances from it.
        /// </summary>
        public Vector3 ThunderBoltCurHitPosition;
        /// <summary>
        /// Previous link of the chain; GetTargets moves ThunderBoltCurHit here before advancing.
        /// </summary>
        public Enemy ThunderBoltLastHit;
        /// <summary>
        /// World Hit point of the current link, the end of the drawn bolt.
        /// </summary>
        public Vector3 ThunderBoltCurPos;
        /// <summary>
        /// Start point of the drawn bolt: the source's Fire point on the first link, then the
        /// previous link's Hit point.
        /// </summary>
        public Vector3 ThunderBoltLastPos;
        /// <summary>
        /// Scale on base damage, armor and heal, and on ShowDamage for cards outside the hand. Born
        /// sets it to 1.001 and Educate multiplies a child's value by the parent's, so nested
        /// children compound it.
        /// </summary>
        public float Mul;
        /// <summary>
        /// Multiplier on each CardSpawned count in AddSpawnedTask; Born sets it to 1.
        /// </summary>
        public int SpawnCntModifier;
        /// <summary>
        /// Turns left on a card whose ApproachToUse has a 倒计时 entry; TurnEnd counts it down and
        /// plays the card when it reaches 0.
        /// </summary>
        public int Counter;
        /// <summary>
        /// Index of the hit being resolved. Born sets -1 and Hit increments it first, so the first
        /// hit sees 0; chain targeting uses -1 to mean "no hit yet", SingleShot projectiles fire
        /// only at 0, and ChooseEfx picks the effect entry with it.
        /// </summary>
        public int HitIdx;
        /// <summary>
        /// Position of the animation picked from a 随机 or 不重复 action list in AtkAnim; ChooseEfx
        /// reuses it so the chosen effect lines up with the chosen animation.
        /// </summary>
        public int ActionIdx;
        /// <summary>
        /// Flat damage added in GetDamage and ShowDamage when nonzero; Born resets it to 0.
        /// </summary>
        public int TreasureHunt;

        // 状态标志
        public bool IsDownTheWind;
        /// <summary>
        /// CheckCanUseMore clears it before the hits. While false, Hit adds the 透骨钉BUFF extra
        /// damage; the 掉血了 condition needs it true.
        /// </summary>
        public bool IsPenetrated;
        /// <summary>
        /// Hit clears it before calling GetHarm, which receives this card; if it is true after
        /// damage is done, the 精准射击 blind and the card's Config.Buff list are skipped.
        /// </summary>
        public bool IsDodged;
        /// <summary>
        /// Set by UseBlood and copied to children by Educate; AfterUse then fires the player's
        /// buffs triggered by 消耗怒气.
        /// </summary>
        public bool IsBlood;
        public bool IsPotion;
        public bool IsLocked;
        /// <summary>
        /// Set by GetDamage when a 盗贼 range attack rolls its maximum; Hit uses it to apply the 精准射击
        /// blind.
        /// </summary>
        public bool isMax;
        /// <summary>
        /// When true, AfterUse skips the AnyTime pass over enemies, summons and player; Educate
        /// copies it to children.
        /// </summary>
        public bool IsAnyTime;
        public bool IsReservedCurTurn;
        public bool IsReservedCurDraw;
        /// <summary>
        /// Set by Born from the 固有 keyword or restored by InitFromInfo; Born never clears it, so a
        /// restored true stays.
        /// </summary>
        public bool IsInitial;
        /// <summary>
        /// Set from the 自动消散 keyword, from CardInfo, or by AddSpawnedTask for 并且虚无 spawns.
        /// </summary>
        public bool IsFleeting;
        public bool IsLitUp;
        public bool IsLitUp2;
        /// <summary>
        /// 变大 keyword: damage and armor are doubled and BaseCost adds 1. Educate copies it to
        /// children.
        /// </summary>
        public bool IsBig;
        /// <summary>
        /// 变小 keyword: damage and armor are halved (integer halving in ShowDamage and armor) and
        /// BaseCost drops by 1 when the printed cost is at least 1.
        /// </summary>
        public bool IsSmall;
        /// <summary>
        /// Sends Use to UseOutCast for weapon cards, and makes IsAiming and GetTargets read the
        /// Target of the Id plus γ row.
        /// </summary>
        public bool IsOutCast;
        /// <summary>
        /// Set in Use after UseWeapon switched weapons; GetDamage's 刺杀 bonus after a switch needs
        /// it and more than one stack.
        /// </summary>
        public bool CanChangeWeapon;
        /// <summary>
        /// Marks a card played from another flow (variant cards, TurnEnd auto-play). UseMore then
        /// aims children at the first unit from GetTargets instead of the explicit target, which
        /// may be null for such plays.
        /// </summary>
        public bool IsAncestor;
        
        // 异步操作相关
        public Task Anim;
        /// <summary>
        /// Completed with true in AfterUse and with false when the hit loop stops early. It is
        /// passed to JumpAnimFinale and MeleeAnimFinale, which receive it alongside the track
        /// entry.
        /// </summary>
        public TaskCompletionSource<bool> InUse;
        /// <summary>
        /// Set when an animation moved the source toward its target; AfterUse and the early exits
        /// in Use then await MeleeAnim and call MeleeReturn.
        /// </summary>
        public bool IsMelee;
        /// <summary>
        /// Tail of a melee, summon or 快刀乱刺 clip after its hit event; awaited before the source
        /// returns to its spot.
        /// </summary>
        public Task MeleeAnim;
        /// <summary>
        /// Completed with true by Use once the weapon branch is decided and before any hit.
        /// TrySetResult makes repeated completion on the different paths harmless.
        /// </summary>
        public TaskCompletionSource<bool> WeaponCheckComplete { get; set; }
        
        // 目标和来源
        public Unit Locked;
        /// <summary>
        /// Unit whose buffs ShowDamage reads; when null it uses the player.
        /// </summary>
        public Unit EnemySource;
        /// <summary>
        /// Units that met Config.Condition, filled by CheckCanUseMore and read by the 目标 and 我
        /// branches of UseMore.
        /// </summary>
        public List<Unit> ValidTargets;
        /// <summary>
        /// Cache for GetTargets: while non-null it is returned unchanged. Use clears it after each
        /// combo pass and AfterUse clears it on every hand card, so the next pass or preview
        /// resolves again.
        /// </summary>
        public List<Unit> PreTargets;
        /// <summary>
        /// Animations already used on this card, so 不重复 actions do not repeat the previous pick.
        /// </summary>
        public List<string> UsedActions;
        
        // 状态变更标志
        public bool changedWeapon;
        /// <summary>
        /// Set by Use when a weapon switch ends the play because the card cannot continue.
        /// </summary>
        public bool isDiscarded;
        /// <summary>
        /// Hit point of the previous chain hit, passed to ProjectileAnim as the start of the next
        /// 闪电链 projectile.
        /// </summary>
        public Vector3 LastHitTarget;

        // 卡牌生命周期方法
        public virtual void Born(Enemy enemy = null)
        {
            // Born needs Id (and Stacks when preset) already set and prepares the card for play.
            // Passing the casting enemy lets its 多重攻击 stacks add to Combo for attack intents.
            // Fields such as IsLocked, IsInitial and the size flags are only set here, never
            // cleared, so values restored earlier by InitFromInfo survive.
            PreTargets = null;
            UsedActions = new List<string>();
            Config = DataManager.Instance.Get<Card_>(Id);
            
            // 加载配置数据
            if (!string.IsNullOrEmpty(OneMoreTimeId))
                OneMoreTimeConfig = DataManager.Instance.Get<Card_>(OneMoreTimeId);
                
            EfxConfig = !string.IsNullOrEmpty(Config.Effect) 
                ? DataManager.Instance.Get<CardEffect_>(Config.Effect) 
                : new CardEffect_();
                
            // 初始化连击数
            Combo = Config.Combo;
            // Example: Config.Combo 2, intent containing 攻击, enemy with 多重攻击 at 3 stacks → Combo
            // 5.
            if (!string.IsNullOrEmpty(Config.EnemyIntent) && Config.EnemyIntent.Contains("攻击") && enemy != null 
                && enemy.GetBuff("多重攻击") != null)
            {
                Combo += enemy.GetBuff("多重攻击").Stack;
            }

            // 初始化状态变量
            AoeCnt = 1;
            SpawnCntModifier = 1;
            // With Mul at 1.001, floor(Mul × 8) is floor(8.008) = 8, so whole-number values pass
            // through BaseDamage, BaseArmor and BaseHeal unchanged.
            Mul = 1.001f;
            Counter = 0;
            
            // 处理计数器
            if (Config.ApproachToUse.Contains("倒计时"))
            {
                // ApproachToUse is split on full-width commas; each entry containing 倒计时 has its
                // first three characters dropped and the rest parsed, so an entry 倒计时3 gives
                // Counter 3, and a later matching entry overwrites an earlier one. int.Parse
                // throws when the rest is not a number.
                foreach (string s in Config.ApproachToUse.Split('，'))
                {
                    if (s.Contains("倒计时"))
                        Counter = int.Parse(s.Substring(3));
                }
            }

            // 重置各种状态
            ActionIdx = -1;
            HitIdx = -1;
            ValidTargets = new List<Unit>();
            // IsLocked, IsInitial, IsFleeting, IsBig and IsSmall are left alone here, so flags
            // restored by InitFromInfo are kept.
            IsPotion = IsBlood = IsAnyTime = IsDownTheWind = isMax = false;
            Anim = MeleeAnim = null;
            Locked = EnemySource = null;
            ThunderBoltCurHit = ThunderBoltLastHit = null;
            // A fresh completion source per Born; any earlier one is dropped without being
            // completed here.
            InUse = new TaskCompletionSource<bool>();
            
            // 关键词处理
            if (KeywordHelper.HasKeyword(Config.Keyword, "固有")) IsInitial = true;
            if (KeywordHelper.HasKeyword(Config.Keyword, "自动消散")) IsFleeting = true;
            if (KeywordHelper.HasKeyword(Config.Keyword, "变大")) IsBig = true;
            if (KeywordHelper.HasKeyword(Config.Keyword, "变小")) IsSmall = true;
            
            // 处理携带数量关键词
            if (KeywordHelper.HasKeyword(Config.Keyword, "携带数量") && Stacks == -1)
            {
                // Only when Stacks is still -1: the first keyword containing 携带数量 has its four
                // characters removed, so 携带数量2 gives Stacks 2.
                string stack = Config.Keyword.First(keyword => keyword.Contains("携带数量"));
                Stacks = int.Parse(stack.Substring(4));
            }
            
            TreasureHunt = 0;
            IsAncestor = false;
        }
        
        /// <summary>
        /// Copies persisted fields from a CardInfo. Call it before Born, since Born looks up Config
        /// from the Id set here and keeps the restored Stacks.
        /// </summary>
        public void InitFromInfo(CardInfo info)
        {
            Id = info.Id;
            No = info.No;
            CostModifier = info.CostModifier;
            CostModifierOutOfHand = info.CostModifierOutOfHand;
            ShotModifier = info.ShotModifier;
            Kills = info.Kills;
            Offers = info.Offers;
            Stacks = info.Stacks;
            UseCnt = info.UseCnt;
            IsLocked = info.IsLocked;
            IsInitial = info.IsInitial;
            IsFleeting = info.IsFleeting;
            IsBig = info.IsBig;
            IsSmall = info.IsSmall;
        }

        // 卡牌生成与视图相关
        public void Spawn(Vector3 spawnPosition, Transform parent = null)
        {
            // Builds the battle view: instantiates the card prefab, links the view to this card,
            // records the prefab scale as BaseScale before AllRefresh can change it, and adds the
            // card id to the play history. Config must be loaded (Born) first.
            var go = UnityEngine.Object.Instantiate(
                ResHelper.GetAsset<GameObject>("Prefabs/Card"), 
                spawnPosition, 
                Quaternion.identity, 
                parent
            );
            CardView = go.GetComponent<CardView>();
            CardView.Card = this;
            CardView.BaseScale = CardView.transform.localScale;
            CardView.AllRefresh();
            GameManager.Instance.PlayHistory.AddSeenCard(Config.id);
        }
        
        public GameObject Copy(Vector3 spawnPosition, Transform parent = null)
        {
            // Builds a detached display copy: the view gets a new Card created by
            // Battle.CreateCard from a CardInfo of this card, not this instance, and its CardView
            // component is disabled before the GameObject is returned.
            var go = UnityEngine.Object.Instantiate(
                ResHelper.GetAsset<GameObject>("Prefabs/Card"), 
                spawnPosition, 
                Quaternion.identity, 
                parent
            );
            var cardView = go.GetComponent<CardView>();
            cardView.Card = Battle.CreateCard(new CardInfo(this));
            cardView.BaseScale = go.transform.localScale;
            cardView.AllRefresh();
            cardView.enabled = false;
            return go;
        }

        // 战斗相关核心方法
        public bool IsHitPositionNeedTarget(string hitPosition, bool isAreaHit)
        {
            // Decides whether an effect position is bound to a unit. The four checks on
            // hitPosition mean "not bound"; then unit-bound words in EfxConfig.HitPosition mean
            // "bound"; anything else returns isAreaHit. Use calls it with true and negates it, Hit
            // calls it with false, so a position in neither list gets a projectile from neither.
            if (hitPosition.Contains("面前") || hitPosition.Contains("场景中间") || 
                hitPosition.Contains("敌方中心") || hitPosition.Contains("国王激光命中"))
                return false;
                
            if (EfxConfig.HitPosition.Contains("身上") || EfxConfig.HitPosition.Contains("直线往前") ||
                EfxConfig.HitPosition.Contains("乱射") || EfxConfig.HitPosition.Contains("瞎逼打") || 
                EfxConfig.HitPosition.Contains("狗腿") || EfxConfig.HitPosition.Contains("脚下"))
                return true;
                
            return isAreaHit;
        }
        
        public bool CheckUseTwice()
        {
            // Reads the 连击 keyword with its two characters dropped. 'x' qualifies once
            // usedWeaponCount is above 0, a number N once usedWeaponCount reaches N; example: 连击2
            // with usedWeaponCount 2 returns true. Ids containing α are excluded, so the α card
            // that UseTwice plays does not qualify again.
            var connectString = Config.Keyword?.FirstOrDefault(keyword => keyword.Contains("连击"))?.Substring(2);
            return connectString != null && !Config.id.Contains("α") && (
                connectString == "x" ? Battle.Instance.usedWeaponCount > 0 : 
                int.Parse(connectString) <= Battle.Instance.usedWeaponCount
            );
        }

        // 卡牌使用核心逻辑
        public virtual async Task Use(Unit source, Unit target = null, bool conduct = false)
        {
            // 处理特殊卡牌效果
            if (Id.Contains("魂火效果"))
                Battle.Instance.fireHold = true;
            // Use plays the card from source onto target (null lets GetTargets pick). Order: 出牌前
            // children, preparation delay, then one of the variant routes (blood, twice, outcast,
            // soul) which replaces everything after it; otherwise weapon handling, cast effect,
            // attack animation, Combo hit passes, children, sanity cost and AfterUse. conduct is
            // passed to AfterUse, where it skips the Anim wait. Here: if paying this card would
            // leave sanity at exactly 0, potion use is blocked.
            if (SanAfterUse(Battle.Instance.CurSan) == 0)
                Battle.Instance.CantUsePotion = true;
            // A pending ghost swap from earlier is cleared at the start so only one raised during
            // this play stops the combo loop.
            if (Battle.Instance.IsGhostChanged)
                Battle.Instance.IsGhostChanged = false;

            // 处理出牌前效果
            Task sonTask = null;
            // 出牌前 children run and finish before this card's preparation delay; -1 marks a
            // non-combo call.
            if (Config.SonTiming == "出牌前")
            {
                Debug.Log("出牌前");
                sonTask = UseMore(source, target, -1);
                await sonTask;
            }

            Debug.Log(source.Id + " is using a card " + Id + " on " + target?.Id);
            // Preparation delay from the config, before any animation or branch.
            await TaskHelper.Wait(Config.PreparationTime);

            // 决定具体使用方式
            if (Config.Blood > 0 && Config.Blood <= Battle.Instance.CurBlood) {
                // Blood cost takes precedence when affordable: the 卍 variant plays through
                // UseBlood, and this card's own hits, CostSan and AfterUse are not run.
                await UseBlood(source, target);
                return;
            }

            // Weapon cards release WeaponCheckComplete before handing off to the α variant
            // (CheckUseTwice) or the γ variant (IsOutCast), so a caller waiting on it is released
            // on those paths too.
            if (!string.IsNullOrEmpty(Config.Weapon)) {
                if (CheckUseTwice()) {
                    WeaponCheckComplete?.TrySetResult(true);
                    await UseTwice(source, target);
                    return;
                }
                if (IsOutCast) {
                    WeaponCheckComplete?.TrySetResult(true);
                    await UseOutCast(source, target);
                    return;
                }
            }

            // The first keyword containing 灵魂收割 has its four characters dropped and the rest
            // converted, e.g. 灵魂收割10 → 10; Convert.ToInt32 throws on non-numeric text.
            int souls = 0;
            if (Config.Keyword != null) {
                foreach (string str in Config.Keyword) {
                    if (!string.IsNullOrEmpty(str) && str.Contains("灵魂收割")) {
                        souls = Convert.ToInt32(str.Substring(4));
                        break;
                    }
                }
            }

            // Soul variant β replaces the play when a target is given and its current HP is at or
            // below the harvest value; example: value 10, target at 8 HP.
            if (souls != 0 && target != null && target.CurHp <= souls) {
                await UseSoul(source, target);
                return;
            }

            // Only for the 盗贼 hero. UseWeapon returns true when it had to switch to the card's
            // weapon; the play then stops unless the card has 疾影 or the source has 应变, in which
            // case it goes on and attacks with the new weapon. When the weapon already matches,
            // UseWeapon spends durability and returns false.
            if (!string.IsNullOrEmpty(Config.Weapon) && RunManager.Instance.HeroColor == "盗贼") {
                bool changeBuff = source.Buffs.Any((Buff buff) => buff.Id == "应变");
                if (await UseWeapon(source, target)) {
                    changedWeapon = true;
                    bool canChange = ((Config.Keyword != null && 
                                     Config.Keyword.Contains("疾影")) || changeBuff);
                    CanChangeWeapon = canChange;
                    isDiscarded = !canChange;
                    
                    WeaponCheckComplete?.TrySetResult(true);
                    if (!canChange) return;
                }
            }

            // Reached by every path that goes on to attack; TrySetResult ignores the call if it
            // was already completed above.
            WeaponCheckComplete?.TrySetResult(true);

            // 执行基础攻击动画和逻辑
            if (!string.IsNullOrEmpty(Config.Name))
                source.UnitView?.ShowCard(Config.Name);
                
            // 快刀乱刺 skips the generic cast effect and opening animation; its own Spine clips play
            // inside the loop.
            if (!Id.Contains("快刀乱刺"))
            {
                PlayMetaFireAnim(source, target);
                // 随机 and 不重复 actions choose a new animation per combo pass, so they are animated
                // inside the loop instead of once here.
                if (string.IsNullOrEmpty(Config.Action) || (!Config.Action.Contains("随机") && !Config.Action.Contains("不重复")))
                    await AtkAnim(source, target);
            }

            // For timings other than 连击, the follow-up condition is evaluated once before any hit,
            // so DmgCnt and DmgPoint collect over all passes; for 连击 it is evaluated again at the
            // start of each pass.
            Debug.Log("execute here");

            // 处理连击
            if (Config.SonTiming != "连击")
                CheckCanUseMore(source, target);

            // 立即 children start without being awaited and run alongside the hits; the task is
            // awaited near the end of Use.
            if (Config.SonTiming == "立即")
                sonTask = UseMore(source, target);

            // Delay between the opening animation and the first hit.
            await TaskHelper.Wait(EfxConfig.HitDelay);

            // 快刀乱刺 first moves the source into position against the explicit target, or the first
            // resolved one, if both it and the source are alive.
            if (Id.Contains("快刀乱刺"))
            {
                var targetsList = GetTargets(source, target);
                if (targetsList.Count > 0 && targetsList[0].Alive() && source.Alive())
                {
                    await source.UnitView.SpecialMeleeAnimPrologue(
                        target ?? targetsList[0], 
                        Config.MovePattern, 
                        !string.IsNullOrEmpty(Config.Target) && Config.Target.Contains("全体"), 
                        HitIdx
                    );
                }
            }

            // 开始连击循环
            for (var i = 0; i < Combo; i++)
            {
                // Each pass: optional per-pass animation, optional projectile, hits through
                // AreaHit, 连击 children, cache reset, delay, then exit checks; source death, battle
                // end, the 剑魔 blade state or a ghost swap end the loop early.
                if (Config.SonTiming == "连击")
                    CheckCanUseMore(source, target);

                if (!string.IsNullOrEmpty(Config.Action))
                {
                    if ((Config.Action.Contains("随机") || Config.Action.Contains("不重复")) && !Id.Contains("快刀乱刺"))
                        await AtkAnim(source, target);
                }

                // 快刀乱刺特殊处理
                if (Id.Contains("快刀乱刺"))
                {
                    Battle.Instance.fastHit = true;
                    // 快刀乱刺 plays one clip per block of five hits, at i = 0, 5, 10 …; the clip
                    // number is the remaining hit count capped at 5. Example: Combo 7 plays
                    // kuaidaoluanci5 at i 0 and kuaidaoluanci2 at i 5. The first clip replaces
                    // track 0, later ones are queued after it, and IsMelee is set only for the
                    // final clip.
                    if (i % 5 == 0)
                    {
                        var skeletonAnim = source.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>().AnimationState;
                        TrackEntry animEntry = null;
                        
                        // 第一次使用和后续使用的动画设置不同
                        if (i == 0)
                        {
                            if (Combo - i <= 5)
                            {
                                PlaySpecialMetaFireAnim(source, DataManager.Instance.Get<CardEffect_>("快刀乱刺" + (Combo - i)));
                                animEntry = skeletonAnim.SetAnimation(0, "kuaidaoluanci" + (Combo - i), false);
                                IsMelee = true;
                            }
                            else
                            {
                                PlaySpecialMetaFireAnim(source, DataManager.Instance.Get<CardEffect_>("快刀乱刺5"));
                                animEntry = skeletonAnim.SetAnimation(0, "kuaidaoluanci5", false);
                            }
                        }
                        else
                        {
                            if (Combo - i <= 5)
                            {
                                PlaySpecialMetaFireAnim(source, DataManager.Instance.Get<CardEffect_>("快刀乱刺" + (Combo - i)));
                                animEntry = skeletonAnim.AddAnimation(0, "kuaidaoluanci" + (Combo - i), false, 0f);
                                IsMelee = true;
                            }
                            else
                            {
                                PlaySpecialMetaFireAnim(source, DataManager.Instance.Get<CardEffect_>("快刀乱刺5"));
                                animEntry = skeletonAnim.AddAnimation(0, "kuaidaoluanci5", false, 0f);
                            }
                        }
                        
                        // MeleeAnim keeps the clip's full run, while the pass continues as soon as
                        // the clip fires its hit event.
                        MeleeAnim = TaskHelper.Wait(animEntry);
                        await TaskHelper.WaitEvent(animEntry, "hit");
                    }
                }

                // 处理投射物
                if (!string.IsNullOrEmpty(EfxConfig.HitPosition) && !IsHitPositionNeedTarget(EfxConfig.HitPosition, true))
                {
                    // Projectiles not bound to a unit fire here: every pass, or with SingleShot
                    // only while HitIdx is still -1, which is the first pass.
                    if (HitIdx == -1 || !EfxConfig.SingleShot)
                        await source.UnitView.ProjectileAnim(null, EfxConfig);
                }

                Battle.Instance.浴火计数 = 0;
                // AreaHit resolves targets (the cache was cleared at the end of the previous pass)
                // and hits each one.
                await AreaHit(source, target);

                // 连击 children run after each pass with its index; UseMore zeroes their hit delay
                // for indexes above 0.
                if (Config.SonTiming == "连击")
                    await UseMore(source, target, i);

                // Clearing the cache makes the next pass pick targets again, so random targets may
                // change and chains move to the next link.
                PreTargets = null;
                await TaskHelper.Wait(Config.Delay);

                // 检查战斗是否结束
                if (!source.Alive() || Battle.Instance.PlayerState == BattleState.End) {
                    // On source death or battle end the play ends: InUse gets false and a moved
                    // source comes back, but children, sanity cost and AfterUse are skipped.
                    InUse.TrySetResult(false);
                    if (IsMelee) {
                        if (MeleeAnim != null)
                            await MeleeAnim;
                        if (source.UnitView != null)
                            await source.UnitView.MeleeReturn();
                    }
                    return;
                }

                // 剑魔特殊处理
                if (Battle.Instance.Config.Monster1 == "4_B_剑魔" && Battle.Instance.PlayerState == BattleState.BladeEnd)
                {
                    // In the 4_B_剑魔 fight the BladeEnd state ends the play the same way; if the
                    // resolved targets include 剑魔之魂, it is killed, the player state goes back to
                    // Normal and the end check runs.
                    InUse.TrySetResult(false);
                    if (IsMelee) {
                        if (MeleeAnim != null)
                            await MeleeAnim;
                        if (source.UnitView != null)
                            await source.UnitView.MeleeReturn();
                    }
                    var deadEnemy = GetTargets(source, target).FirstOrDefault(u => u.Id == "剑魔之魂");
                    if (deadEnemy == null) return;
                    await deadEnemy.Die();
                    Battle.Instance.PlayerState = BattleState.Normal;
                    await deadEnemy.CheckEnd();
                    return;
                }

                // Spends one stack of the one-shot attack buffs after every pass, so they boost a
                // single pass each.
                await AfterAreaHit(source);

                // A ghost swap raised during the pass stops the remaining passes; the flag is
                // cleared so the next card is unaffected.
                if (Battle.Instance.IsGhostChanged) {
                    Battle.Instance.IsGhostChanged = false;
                    break;
                }
            }

            Battle.Instance.fastHit = false;

            // 特殊卡牌清理逻辑
            if (Id == "剑魔挣脱锁链3")
            {
                // 剑魔挣脱锁链3 removes souls 4 to 7 from DragonTails and fades out each one found;
                // earlier stages are handled in AfterUse by deactivating the object.
                var enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "剑魔之魂4");
                if (enemy != null) {
                    Battle.Instance.DragonTails.Remove(enemy);
                    enemy.UnitView.gameObject.GetComponent<Anim_FadeOut>().FadeOut(true);
                }

                enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "剑魔之魂5");
                if (enemy != null) {
                    Battle.Instance.DragonTails.Remove(enemy);
                    enemy.UnitView.gameObject.GetComponent<Anim_FadeOut>().FadeOut(true);
                }

                enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "剑魔之魂6");
                if (enemy != null) {
                    Battle.Instance.DragonTails.Remove(enemy);
                    enemy.UnitView.gameObject.GetComponent<Anim_FadeOut>().FadeOut(true);
                }

                enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "剑魔之魂7");
                if (enemy != null) {
                    Battle.Instance.DragonTails.Remove(enemy);
                    enemy.UnitView.gameObject.GetComponent<Anim_FadeOut>().FadeOut(true);
                }
            }

            // 使用衍生卡
            if (Config.SonTiming == "正常" || Config.SonTiming == "五行循环")
                sonTask = UseMore(source, target);

            // 正常 and 五行循环 children run after all passes; the timing values are exclusive, so
            // sonTask holds at most one task to await here.
            if (sonTask != null) await sonTask;

            Debug.Log("execute here");
            // Sanity is paid after all hits and children, then AfterUse settles the play.
            await CostSan(source, target);
            await AfterUse(source, target, conduct);
        }
        
        /// <summary>
        /// Plays the source's attack animation selected by Config.MovePattern and, for most
        /// patterns, returns when the clip fires its "hit" event so damage lands in step with it;
        /// clip tails are stored in Anim or MeleeAnim for AfterUse. Units without a view, or alive
        /// and held by 水牢, play nothing.
        /// </summary>
        public async Task AtkAnim(Unit source, Unit target)
        {
            if (source.UnitView == null) return;

            // 被水牢困住的单位不再播放攻击动画
            if (source.Alive() && source.GetBuff("水牢") != null)
                return;

            // Defaults to the whole Config.Action string; list actions replace it below.
            string action = Config.Action;
            
            // 处理动作选择
            if (!string.IsNullOrEmpty(Config.Action))
            {
                // 随机: the text after the two-character prefix is split on full-width commas and
                // one entry is picked uniformly; ActionIdx records its position for ChooseEfx.
                if (Config.Action.Contains("随机"))
                {
                    var tempList = Config.Action.Substring(2).Split('，');
                    ActionIdx = Utils.随机数(0, tempList.Length);
                    action = tempList[ActionIdx];
                    Debug.Log(action);
                }
                else if (Config.Action.Contains("不重复"))
                {
                    // 不重复: after the three-character prefix, entries equal to the last used action
                    // are removed before the pick. Example: list a，b，c after b → a or c. ActionIdx
                    // is the position in the full list, and the pick is recorded in UsedActions.
                    var tempList = Config.Action.Substring(3).Split('，');
                    var list = tempList.Where((string a) => UsedActions.Count == 0 || a != UsedActions[UsedActions.Count - 1]).ToList();
                    action = list[Utils.随机数(0, list.Count)];
                    ActionIdx = tempList.ToList().IndexOf(action);
                    Debug.Log(action);
                    UsedActions.Add(action);
                }
            }

            // 特殊动作处理
            if (action == "touzhi" && Battle.Instance != null && Battle.Instance.Hand != null) {
                // touzhi becomes touzhi1 while any hand card has 机关手.
                List<Card> hand = Battle.Instance.Hand;
                if (hand.Any(c => KeywordHelper.HasKeyword(c.Config.Keyword, "机关手")))
                    action = "touzhi1";
            }

            // 蓄力 and 引导 cards use the variant clip whose name ends in 3, e.g. action x becomes x3.
            if (KeywordHelper.HasKeyword(Config.Keyword, "蓄力") || KeywordHelper.HasKeyword(Config.Keyword, "引导"))
                action += "3";

            // Resolves (or reuses from cache) the targets so the animation heads for the same unit
            // AreaHit will hit.
            var targets = GetTargets(source, target);

            // 处理保护队友机制
            if (Config.Target != "指向但是不放")
            {
                // For pointed types not aligned to 手牌: no target means no animation. When the
                // first resolved unit is not the aimed one and has 保护队友, it plays the protect
                // animation toward the aimed unit and loses one stack.
                if (Config.Target == "指向" || Config.Target == "顺劈")
                {
                    if (Config.Alignment != "手牌")
                    {
                        if (targets.Count == 0)
                            return;
                            
                        if (target != null && target != targets[0] && targets[0].GetBuff("保护队友") != null) {
                            targets[0].UnitView.ProtectAnim(target);
                            await targets[0].GetBuff("保护队友").AddStack(-1);
                        }
                    }
                }
                
                // A 符尸 with 保护队友 in first place also plays the protect animation and spends a
                // stack, for any target type except 指向但是不放.
                if (targets.Count > 0 && targets[0].GetBuff("保护队友") != null && targets[0].Id == "符尸") {
                    targets[0].UnitView.ProtectAnim(target);
                    await targets[0].GetBuff("保护队友").AddStack(-1);
                }
            }

            // 根据不同MovePattern执行不同的动作动画
            if ((!string.IsNullOrEmpty(Config.MovePattern) && Config.MovePattern.Contains("近战")) || Config.MovePattern == "献祭" || Config.MovePattern == "背刺")
            {
                // Melee-style patterns need a living first target and a living source. Spine units
                // move to the target in the prologue and the card waits for the hit event; the
                // remaining clip becomes MeleeAnim so AfterUse can bring the source back after it.
                if (targets.Count == 0 || !targets[0].Alive() || !source.Alive())
                    return;
                    
                if (source.Config.Spine)
                {
                    TrackEntry entry = await source.UnitView.MeleeAnimPrologue(
                        targets[0], 
                        action, 
                        Config.MovePattern, 
                        !string.IsNullOrEmpty(Config.Target) && Config.Target.Contains("全体"), 
                        HitIdx
                    );
                    IsMelee = true;
                    if (entry?.Animation != null) {
                        MeleeAnim = TaskHelper.Wait(entry);
                        Debug.Log(Id + " and " + entry.Animation.Name + " and " + entry.AnimationTime.ToString() + " and " + entry.AnimationEnd.ToString());
                        await TaskHelper.WaitEvent(entry, "hit");
                    }
                }
            }
            else if (Config.MovePattern == "跳")
            {
                // Jump: waits for the hit event, then keeps the landing in Anim, passing InUse to
                // the finale along with the entry.
                if (targets.Count == 0 || !targets[0].Alive())
                    return;
                    
                if (source.Config.Spine)
                {
                    TrackEntry entry = await source.UnitView.JumpAnimPrologue(
                        targets[0], 
                        action, 
                        !string.IsNullOrEmpty(Config.Target) && Config.Target.Contains("全体")
                    );
                    await TaskHelper.WaitEvent(entry, "hit");
                    Anim = source.UnitView.JumpAnimFinale(InUse, entry);
                }
            }
            else if (Config.MovePattern == "滚石")
            {
                // Rolling stone: after the prologue the finale is started with InUse and the
                // entry, and the method goes on without waiting for a hit event.
                if (targets.Count == 0 || !targets[0].Alive())
                    return;
                    
                if (source.Config.Spine)
                {
                    TrackEntry entry = await source.UnitView.RollingStoneAnimPrologue(targets[0], action);
                    source.UnitView.MeleeAnimFinale(InUse, entry);
                }
            }
            else if (Config.MovePattern == "施法" && (!KeywordHelper.HasKeyword(Config.Keyword, "点心") || 
                     source.GetBuff("蓄力") == null))
            {
                // 施法 is skipped for 点心 cards while the source has 蓄力. Spine units wait for the hit
                // event and keep the finale in Anim; others play an idle clip and wait 0.1 s.
                if (source.Config.Spine)
                {
                    TrackEntry entry = source.UnitView.CastAnimPrologue(action, 1f);
                    await TaskHelper.WaitEvent(entry, "hit");
                    Debug.Log(Id + "execute here");
                    Anim = source.UnitView.CastAnimFinale(entry);
                }
                else
                {
                    Anim = source.UnitView.IdleAnim(action);
                    await TaskHelper.Wait(0.1f);
                }
            }
            else if (Config.MovePattern == "召唤")
            {
                // Summon is treated as melee so AfterUse awaits the finale and calls MeleeReturn.
                if (source.Config.Spine)
                {
                    TrackEntry entry = await source.UnitView.SummonAnimPrologue(action);
                    await TaskHelper.WaitEvent(entry, "hit");
                    IsMelee = true;
                    MeleeAnim = source.UnitView.SummonAnimFinale(entry);
                }
                else
                {
                    Anim = source.UnitView.IdleAnim(action);
                    await TaskHelper.Wait(0.1f);
                }
            }
            else if (Config.MovePattern == "反击")
            {
                // Counter-attack: the cast clip starts and its finale goes into Anim with no
                // hit-event wait.
                if (source.Config.Spine)
                {
                    TrackEntry entry = source.UnitView.CastAnimPrologue(action, 2.8f);
                    Anim = source.UnitView.CastAnimFinale(entry);
                }
                else
                {
                    Anim = source.UnitView.IdleAnim(action);
                    await TaskHelper.Wait(0.1f);
                }
            }
            else if (Config.MovePattern == "震地")
            {
                // Earthquake is awaited in full before any hit.
                Anim = source.UnitView.EarthquakeAnim(action);
                await Anim;
            }
            else if (!string.IsNullOrEmpty(Config.MovePattern) && Config.MovePattern.Contains("冲撞"))
            {
                // Charge walks forward through the target list to the first living unit; if none
                // is alive, nothing plays. Only 犀牛精冲撞 passes that unit to the finale.
                if (targets.Count == 0)
                    return;
                    
                var hitTarget = targets[0];
                while (!hitTarget.Alive() && targets.IndexOf(hitTarget) < targets.Count - 1) {
                    hitTarget = targets[targets.IndexOf(hitTarget) + 1];
                }
                
                if (!hitTarget.Alive())
                    return;
                    
                await source.UnitView.ChargeAnimPrologue(hitTarget, action, 1f);
                Anim = source.UnitView.ChargeAnimFinale(Config.MovePattern == "犀牛精冲撞" ? hitTarget : null);
            }
            else if (Config.MovePattern == "摇晃")
            {
                Anim = source.UnitView.摇晃Anim();
                await TaskHelper.Wait(0.6f);
            }
            else if (Config.MovePattern == "射击" || Config.MovePattern == "小射击")
            {
                // Shooting: Spine units wait for the hit event of the shoot clip and keep the
                // finale in Anim; others start a generic shot and wait 0.2 s.
                if (source.Config.Spine)
                {
                    await TaskHelper.WaitEvent(source.UnitView.ShootAnimPrologue(action), "hit");
                    Anim = source.UnitView.ShootAnimFinale(Config.MovePattern);
                }
                else
                {
                    Anim = source.UnitView.ShootAnim(action, Config.MovePattern);
                    await TaskHelper.Wait(0.2f);
                }
            }
            else if (!string.IsNullOrEmpty(Config.MovePattern) && Config.MovePattern.Contains("前移"))
            {
                // Step forward; the text after the two-character 前移 is parsed as a float, e.g.
                // 前移1.5 → 1.5, and bare 前移 uses 0.4.
                if (source.Config.Spine)
                {
                    float mul = Config.MovePattern.Length > 2 ? Utils.ParseFloat(Config.MovePattern.Substring(2)) : 0.4f;
                    TrackEntry entry = await source.UnitView.GoAheadAnimPrologue(action, mul, 0.02f);
                    Debug.Log(action);
                    await TaskHelper.WaitEvent(entry, "hit");
                    Anim = source.UnitView.GoAheadAnimFinale(entry, 0.04f);
                }
                else
                {
                    Anim = source.UnitView.ForwardAttackAnim(action);
                    await TaskHelper.Wait(0.1f);
                }
            }
            else if (Config.MovePattern == "追击")
            {
                // Pursuit uses the step-forward clip with a larger distance argument and no Spine
                // check.
                TrackEntry entry = await source.UnitView.GoAheadAnimPrologue(action, 3.5f, 0.07f);
                Debug.Log(action);
                await TaskHelper.WaitEvent(entry, "hit");
                Anim = source.UnitView.GoAheadAnimFinale(entry, 0.05f);
            }
            else if (Config.MovePattern == "后移")
            {
                // Step back: same shape as step forward, with the back clips for Spine units.
                if (source.Config.Spine)
                {
                    TrackEntry entry = await source.UnitView.GoBackAnimPrologue(action);
                    await TaskHelper.WaitEvent(entry, "hit");
                    Anim = source.UnitView.GoBackAnimFinale(entry);
                }
                else
                {
                    Anim = source.UnitView.ForwardAttackAnim(action);
                    await TaskHelper.Wait(0.1f);
                }
            }
            
            AfterAnim();
        }
        
        public async Task AfterAnim()
        {
            // Awaits Anim when one was stored; completes at once otherwise.
            if (Anim != null)
                await Anim;
        }
        
        /// <summary>
        /// Consumes per-attack source buffs after each pass, for cards not aimed at 自己: 暴击 and 临时神力
        /// need Atk or HPDec at 0 or above, 重击 and 中邪 also count random-range attacks (Atk -1 with
        /// an 攻击 tag and a 伤害 keyword). 临时神力 is removed outright, the others lose one stack.
        /// </summary>
        public async Task AfterAreaHit(Unit source)
        {
            // 处理暴击、重击、临时神力、中邪buff的消耗
            if (source.GetBuff("暴击") != null && (Config.Atk >= 0 || Config.HPDec >= 0) && Config.Target != "自己")
                await source.GetBuff("暴击").AddStack(-1);

            if (source.GetBuff("重击") != null && 
                (Config.Atk >= 0 || 
                 Config.HPDec >= 0 || 
                 (Config.Atk == -1 && Config.Tag != null && 
                  Config.Tag.Contains("攻击") && 
                  Config.Keyword != null && 
                  Config.Keyword.Any((string c) => c.Contains("伤害")))) && 
                Config.Target != "自己")
                await source.GetBuff("重击").AddStack(-1);

            if (source.GetBuff("临时神力") != null && 
                (Config.Atk >= 0 || Config.HPDec >= 0) && 
                Config.Target != "自己")
                await source.RemoveBuff(source.GetBuff("临时神力"));

            if (source.GetBuff("中邪") != null && 
                (Config.Atk >= 0 || 
                 Config.HPDec >= 0 || 
                 (Config.Atk == -1 && Config.Tag != null && 
                  Config.Tag.Contains("攻击") && 
                  Config.Keyword != null && 
                  Config.Keyword.Any((string c) => c.Contains("伤害")))) && 
                Config.Target != "自己")
                await source.GetBuff("中邪").AddStack(-1);
        }
        
        /// <summary>
        /// Settles a finished play: completes InUse, waits for the tail of the animation, handles
        /// boss stage cards, brings the source back, runs 最后 children and end-of-play buff
        /// triggers, refreshes intents and AnyTime hooks, and redraws the hand. conduct only skips
        /// the Anim wait.
        /// </summary>
        public virtual async Task AfterUse(Unit source, Unit target, bool conduct = false)
        {
            // 清理魂火状态
            if (Id.Contains("魂火效果"))
                Battle.Instance.fireHold = false;

            // The out-of-hand discount covers a single play.
            CostModifierOutOfHand = 0;
            InUse.TrySetResult(true);
            Debug.Log("Card " + Id + " enters afteruse");
            
            if (Anim != null && !conduct)
                await Anim;
                
            // 处理特定卡牌的后置逻辑
            switch (Id)
            {
                // Stage cards deactivate the matching DragonTails unit and drop it from the list;
                // when no unit with that id is found, nothing happens.
                case "龙王进入二阶段":
                {
                    var enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "龙王2");
                    if (enemy != null) {
                        Battle.Instance.DragonTails.Remove(enemy);
                        enemy.UnitView.gameObject.SetActive(false);
                    }
                    break;
                }
                    
                case "龙王进入三阶段":
                {
                    var enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "龙王3");
                    if (enemy != null) {
                        Battle.Instance.DragonTails.Remove(enemy);
                        enemy.UnitView.gameObject.SetActive(false);
                    }
                    break;
                }
                    
                case "龙王进入四阶段":
                {
                    var enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "龙王4");
                    if (enemy != null) {
                        Battle.Instance.DragonTails.Remove(enemy);
                        enemy.UnitView.gameObject.SetActive(false);
                    }
                    break;
                }

                // Turns on stage clips 1 to 3, one clip name per index.
                case "九尾狐加狐灵":
                    for (var i = 1; i <= 3; i++)
                        source.UnitView.SetAnim("zhanli_jieduan_" + i + "_on", 1f);
                    break;
                    
                case "九尾狐减狐灵1":
                case "九尾狐减狐灵2":
                case "九尾狐减狐灵3":
                {
                    // The last character of the id picks the clip, so 九尾狐减狐灵2 plays
                    // zhanli_jieduan_2_off.
                    char c = Id[Id.Length - 1];
                    source.UnitView.SetAnim("zhanli_jieduan_" + c + "_off", 1f);
                    break;
                }
                    
                case "九尾狐引爆魂魄":
                    for (var i = 1; i <= 3; i++)
                        source.UnitView.SetAnim("zhanli_jieduan_" + i + "_off", 1f);
                    break;
                    
                case "剑魔挣脱锁链1":
                {
                    var enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "剑魔之魂2");
                    if (enemy != null) {
                        Battle.Instance.DragonTails.Remove(enemy);
                        enemy.UnitView.gameObject.SetActive(false);
                    }
                    break;
                }
                    
                case "剑魔挣脱锁链2":
                {
                    var enemy = Battle.Instance.DragonTails.FirstOrDefault(e => e.Id == "剑魔之魂3");
                    if (enemy != null) {
                        Battle.Instance.DragonTails.Remove(enemy);
                        enemy.UnitView.gameObject.SetActive(false);
                    }
                    break;
                }
            }
            
            // 弩箭机关检查
            if (Id.Contains("弩箭机关打随机")) {
                // 弩箭机关打随机 cards spend one 幸运 stack per play, when the source has it.
                Buff buff = source.GetBuff("幸运");
                if (buff != null)
                    await buff.AddStack(-1);
            }

            // 处理近战归位
            if (IsMelee) {
                // Moved units come back: melee waits for MeleeAnim, then MeleeReturn runs if the
                // view still exists.
                if (MeleeAnim != null)
                {
                    Debug.Log("Card " + Id + " is waiting melee anim");
                    await MeleeAnim;
                }
                if (source.UnitView != null)
                {
                    Debug.Log("Card " + Id + " enters melee returns");
                    await source.UnitView.MeleeReturn();
                }
            }
            else if (Config.MovePattern == "施法" && source == Battle.Instance.Player && source.UnitView != null && source.GetBuff("水牢") == null) {
                // A player who cast with 施法 while displaced (x or y differs from OldPosition)
                // walks back with yidong and ends on zhanli, unless held by 水牢.
                if (!StringHelper.IsEqual(source.UnitView.transform.position.x, source.UnitView.OldPosition.x) || 
                    !StringHelper.IsEqual(source.UnitView.transform.position.y, source.UnitView.OldPosition.y)) {
                    Debug.Log(Id + "enters here");
                    source.UnitView.SetAnim("yidong");
                    await source.UnitView.MoveTo(source.UnitView.OldPosition);
                    source.UnitView.SetAnim("zhanli");
                }
            }

            // 特殊状态检查
            if (!string.IsNullOrEmpty(Config.Weapon))
                await Battle.Instance.CheckWeapon();

            // 最后 children run after the source is back and the weapon check is done.
            if (Config.SonTiming == "最后")
                await UseMore(source, target);
            
            // 处理最后阶段触发的buff
            if (IsBlood)
            {
                // Indexes run backwards so a trigger that removes its own buff does not shift the
                // buffs still to visit.
                for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
                {
                    Buff buff = Battle.Instance.Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "消耗怒气"))
                    {
                        await buff.UseMore(null, false);
                    }
                }
            }
            
            // With CurCharm at 2 or more, buffs triggered by Mod场上至少有两个召唤物 fire after each play.
            if (Battle.Instance.CurCharm >= 2)
            {
                for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
                {
                    Buff buff = Battle.Instance.Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "Mod场上至少有两个召唤物"))
                    {
                        await buff.UseMore(null, false);
                    }
                }
            }
            
            // 震天雷特殊处理
            if (Config.ApproachToUse.Contains("炸在手里")) {
                // Rewrites Config.Son after every play of a 炸在手里 card back to the enemy-hit child;
                // TurnEnd switches it to the in-hand child just before an automatic play. 炸在手里+
                // also contains 炸在手里, so both ifs run for upgraded cards and the second one
                // decides.
                Config.Son = "震天雷炸敌人";
            }
            
            if (Config.ApproachToUse.Contains("炸在手里+")) {
                Config.Son = "震天雷炸敌人+";
            }

            // 刷新所有单位的意图
            foreach (Enemy enemy in Battle.Instance.Enemies)
                enemy.RefreshIntent(false);
                
            foreach (Enemy summon in Battle.Instance.Summons)
                summon.RefreshIntent(false);

            // 处理AnyTime效果
            if (!IsAnyTime)
            {
                // Intents are refreshed first, then each enemy, summon and the player get their
                // AnyTime hook, in that order; IsAnyTime cards skip the hooks.
                foreach (Enemy enemy in Battle.Instance.Enemies)
                    await enemy.AnyTime();
                    
                foreach (Enemy summon in Battle.Instance.Summons)
                    await summon.AnyTime();
                    
                if (Battle.Instance.Player != null)
                    await Battle.Instance.Player.AnyTime();
            }
            
            Battle.Instance.CheckAmmoGlow();
            
            // 快滚特殊效果处理
            if (Config.Tag != null && Config.Tag.Contains("快滚") && Battle.Instance.CurWeapon == "弩箭" && Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] > 0) {
                // 快滚 cards with the 弩箭 weapon spawn one 快速射击 into hand per shot left, upgraded
                // when this card's id has '+'. Example: 2 shots left → two spawns. The count is
                // reread each iteration.
                for (int i = 0; i < Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex]; i++) {
                    await SpawnSelf("快速射击", Config.id.Contains("+"));
                }
            }
            
            // 刷新所有手牌的视图
            if (Battle.Instance != null && Battle.Instance.Hand != null) {
                // Each hand card is redrawn and its PreTargets cleared so its next preview
                // resolves targets with the new battle state.
                foreach (Card hand in Battle.Instance.Hand) {
                    hand.CardView.Refresh();
                    hand.CardView.RefreshStatus(false);
                    hand.PreTargets = null;
                }
            }
        }
        
        /// <summary>
        /// End-of-turn hook for a card in hand: counts down 倒计时, auto-plays cards whose
        /// ApproachToUse asks for it, and clears the per-turn modifiers.
        /// </summary>
        public virtual async Task TurnEnd()
        {
            // 处理回合结束触发的卡牌功能
            if (Config.ApproachToUse.Contains("倒计时") && Counter > 0)
                Counter--;

            // Plays at turn end for 回合结束 and 炸在手里 cards, and for 倒计时 cards whose Counter is 0
            // after the countdown. Example: Counter 1 drops to 0 and the card fires in the same
            // call; a card already at 0 fires too.
            if (Config.ApproachToUse.Contains("回合结束") || Config.ApproachToUse.Contains("炸在手里") || 
                (Config.ApproachToUse.Contains("倒计时") && Counter == 0)) {
                    
                // 震天雷回合结束处理
                if (Config.ApproachToUse.Contains("炸在手里")) {
                    // The in-hand child replaces Config.Son and cached targets are cleared before
                    // the automatic play; AfterUse switches Son back afterwards.
                    Config.Son = "震天雷炸在手里";
                    PreTargets?.Clear();
                }
                
                if (Config.ApproachToUse.Contains("炸在手里+")) {
                    Config.Son = "震天雷炸在手里+";
                    PreTargets?.Clear();
                }

                // 使用卡牌
                Battle.Instance.Hand.Remove(this);
                // Removed from Hand before Use starts, so checks keyed on Hand.Contains(this) (蓄力
                // and weapon blocks in GetTargets, 左撇子 cost) no longer apply; IsAncestor makes
                // children aim at resolved targets since no target is given.
                IsAncestor = true;
                // Use starts without being awaited so the hand can stretch and drop the card in
                // parallel; it is awaited before the card goes into the returned pile.
                Task useTask = Use(Battle.Instance.Player, null);
                
                if (Id == "灵魂标记") {
                    Debug.Log("猪准备飞了");
                }
                
                await Battle.Instance.StretchHand(this, false);
                List<CardInfo> pile = await Battle.Instance.RemoveHand(this, false);
                await useTask;
                // When RemoveHand returns null, the card is not added to any pile.
                pile?.Add(new CardInfo(this));
                
                // 心魔卡特殊处理
                if (KeywordHelper.HasKeyword(Config.Keyword, "心魔")) {
                    // 心魔 cards come back: a fresh copy of the same id is born, spawned at screen
                    // centre (viewport 0.5, 0.5, depth 10), added to hand and the hand laid out
                    // again.
                    Card newCard = Battle.CreateCard(Id);
                    newCard.Born();
                    Vector3 position = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
                    position.z = 10f;
                    newCard.Spawn(position);
                    newCard.CardView.Refresh();
                    Battle.Instance.Hand.Add(newCard);
                    await Battle.Instance.RefreshHand(0.4f, false);
                }
            }
            
            // 重置卡牌状态
            CostModifierCurTurn = 0;
            // Per-turn modifiers are cleared for every card, whether or not it played.
            AttackModifierCurTurn = 0;
            ShotModifierCurTurn = 0;
            
            if (CardView != null)
                CardView.Refresh();
        }
        
        public virtual async Task UseBlood(Unit source, Unit target)
        {
            // Pays Config.Blood, marks the card, then plays the 卍 variant row with this card's
            // scaling, cost and flags passed on by Educate.
            await Battle.Instance.SetBlood(Battle.Instance.CurBlood - Config.Blood);
            IsBlood = true;
            
            Card bro = Battle.CreateCard(Id + "卍");
            bro.Born();
            
            await Educate(bro);
            bro.IsAncestor = true;
            await bro.Use(source, target, false);
        }
        
        public virtual async Task UseTwice(Unit source, Unit target)
        {
            // Plays the α variant row instead of this card. Educate passes scaling, cost and
            // flags; IsAncestor makes its children aim at resolved targets.
            Card bro = Battle.CreateCard(Id + "α");
            bro.Born();
            
            await Educate(bro);
            bro.IsAncestor = true;
            
            // 处理连击计数
            if (Config.Keyword != null && Config.Keyword.Contains("连击x"))
                bro.Combo = Battle.Instance.usedWeaponCount + 1;
                
            // Exact 连击x keyword: the α card's Combo becomes usedWeaponCount + 1, e.g. 2 weapon
            // cards used before → 3 passes. The turn's attack bonus is copied before the play.
            bro.AttackModifierCurTurn = AttackModifierCurTurn;
            await bro.Use(source, target);
            
            // Counted and cleared only after the α play finishes.
            CostModifierOutOfHand = 0;
            Battle.Instance.CurUseTwice++;
        }
        
        public virtual async Task UseOutCast(Unit source, Unit target)
        {
            // Plays the γ variant row in place of this card, after Educate.
            Debug.Log(source.Id + " is using a card " + Id + "γ");
            
            Card bro = Battle.CreateCard(Id + "γ");
            bro.Born();
            
            await Educate(bro);
            bro.IsAncestor = true;
            await bro.Use(source, target);
        }
        
        public virtual async Task UseSoul(Unit source, Unit target)
        {
            // Plays the β variant row in place of this card, after Educate.
            Card bro = Battle.CreateCard(Id + "β");
            bro.Born();
            
            await Educate(bro);
            bro.IsAncestor = true;
            await bro.Use(source, target);
        }
        
        public virtual async Task<bool> UseWeapon(Unit source, Unit target)
        {
            // Returns true only when it switched weapons, passing this card to ChangeWeapon;
            // otherwise it spends durability and returns false, and non-weapon cards return false
            // at once.
            if (string.IsNullOrEmpty(Config.Weapon))
                return false;
                
            if (Battle.Instance.CurWeapon != Config.Weapon)
            {
                await Battle.Instance.ChangeWeapon(Config.Weapon, false, false, this);
                return true;
            }
            
            // 武器使用消耗
            if (Battle.Instance.Player.GetBuff("猎杀时刻") == null && 
                (Config.Keyword == null || !Config.Keyword.Contains("无损")))
            {
                // Durability is kept under 猎杀时刻 or with the exact 无损 keyword. With 行云流水不掉耐久, three
                // stacks of 行云流水 are spent instead of a shot from the current weapon's count.
                if (Battle.Instance.Player.GetBuff("行云流水不掉耐久") != null)
                {
                    await Battle.Instance.Player.GetBuff("行云流水").AddStack(-3);
                }
                else
                {
                    Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex]--;
                }
            }
            return false;
        }
        
        public async Task CostSan(Unit source, Unit target)
        {
            // Spends sanity only when GetSan is positive; with 集中精神 on the player and a 法术 tag,
            // one stack of that buff is spent instead. Example: CurSan 10, GetSan 3 → SetSan(7).
            Debug.Log($"cost San: {(source == null ? "NA" : source.Config.Name)}: {(target == null ? "NA" : target.Config.Name)}: {GetSan()}");
            
            if (GetSan() > 0)
            {
                Buff fo;
                if ((fo = Battle.Instance.Player.GetBuff("集中精神")) != null && StringHelper.IsValidTag("法术", Config.Tag))
                {
                    Debug.Log("CostSan: Focus");
                    await fo.AddStack(-1);
                }
                else
                {
                    Debug.Log("CostSan: SetSan");
                    await Battle.Instance.SetSan(SanAfterUse(Battle.Instance.CurSan));
                }
            }
        }
        
        public virtual async Task UseMore(Unit source, Unit target, int isCombo = -1, bool isConduct = false)
        {
            // Plays the child cards listed in Config.Son (full-width commas). Each child is
            // created, born and passed this card's scaling and flags by Educate, then used
            // according to Config.Condition. isCombo above 0 zeroes the child's hit delay;
            // isConduct is passed on to the child's Use.
            bool force = false;
            
            // 牛头人技能计数处理
            if (Config.id == "牛头人踩地板" || Config.id == "牛头人顶")
            {
                // 牛头人踩地板 and 牛头人顶 count uses on the casting enemy; every second use forces 牛头人举锤
                // as the child and resets the count, even when Son is empty or the source is dead.
                if (source is Enemy enemy)
                {
                    enemy.牛头人使用技能次数++;
                    if (enemy.牛头人使用技能次数 >= 2)
                    {
                        force = true;
                        enemy.牛头人使用技能次数 = 0;
                    }
                }
            }
            
            // Nothing plays without children or when the source is dead, unless forced above.
            if ((string.IsNullOrEmpty(Config.Son) || !source.Alive()) && !force)
                return;

            int weight = 0;
            var cnt = 0;
            string cardId = Config.Son;
            
            // 特殊处理牛头人卡牌
            if (force)
                cardId = "牛头人举锤";
                
            // 五行循环 picks one index uniformly among the entries; the loop below then plays only the
            // entry at that index.
            var cardCnt = cardId.Split('，').Length;
            
            // 五行循环特殊处理
            if (Config.SonTiming == "五行循环")
                weight = UnityEngine.Random.Range(0, cardCnt);
                
            var cards = cardId.Split('，');
            
            if (Config.Condition == "随机选一个")
            {
                // 随机选一个 picks one entry with the run's 通用项种子 generator and plays it with no
                // target; conditions are not checked.
                var card = cards[RunManager.Instance.通用项种子.Next(cards.Length)];
                Card obj = Battle.CreateCard(card);
                obj.Born();
                await Educate(obj);
                if (isCombo > 0) obj.EfxConfig.HitDelay = 0f;
                await obj.Use(source, null, isConduct);
            }
            else
            {
                // 处理每一张衍生卡
                foreach (var card in cards)
                {
                    // cnt is 1-based, so entry k matches weight k - 1.
                    cnt++;
                    // 五行循环检查
                    if (Config.SonTiming == "五行循环" && weight != cnt - 1) continue;
                    
                    Card obj = Battle.CreateCard(card);
                    obj.Born();
                    await Educate(obj);
                    if (isCombo > 0) obj.EfxConfig.HitDelay = 0f;
                    
                    // Targets come from this card's GetTargets, which returns the cached
                    // PreTargets while they are set.
                    List<Unit> targets = GetTargets(source, target);
                    
                    // 各种条件检查
                    if (!string.IsNullOrEmpty(Config.Condition) && Config.Condition == "神风无影" && IsDownTheWind) {
                        // 神风无影 is a separate if: when IsDownTheWind is set the child plays here.
                        // The chain below still runs, and CanUseMore returns false for 神风无影, so
                        // the child plays once.
                        Unit ux = IsAncestor ? (targets.Count > 0 ? targets[0] : null) : target;
                        Debug.Log(IsAncestor + ", " + source?.Id + ", " + target?.Id + ", " + targets.Count);
                        Debug.Log("Is about to use " + obj.Id + " on " + (ux == null ? null : ux.Id));
                        await obj.Use(source, ux, isConduct);
                    }
                    
                    // 目标 conditions play the child once for each resolved target that
                    // CheckCanUseMore put into ValidTargets.
                    if (!string.IsNullOrEmpty(Config.Condition) && Config.Condition.Contains("目标")) {
                        foreach (var tar in targets.Where(t => ValidTargets.Contains(t))) {
                            Debug.Log("Is about to use " + obj.Id + "on " + tar.Id);
                            await obj.Use(source, tar, isConduct);
                        }
                    }
                    else if (!string.IsNullOrEmpty(Config.Condition) && Config.Condition.Contains("我")) {
                        // 我 conditions play the child once when the source itself passed in
                        // CheckCanUseMore.
                        if (ValidTargets.Contains(source)) {
                            Debug.Log(IsAncestor + ", " + source?.Id + ", " + target?.Id + ", " + targets.Count);
                            Debug.Log("Is about to use " + obj.Id + " on " + (IsAncestor ? (targets.Count > 0 ? targets[0] : null) : target)?.Id);
                            // Ancestor cards aim at the first resolved unit (null when none),
                            // other cards at the explicit target.
                            await obj.Use(source, IsAncestor ? (targets.Count > 0 ? targets[0] : null) : target, isConduct);
                        }
                    }
                    else if (!string.IsNullOrEmpty(Config.Condition) && Config.Condition == "造成伤害") {
                        // 造成伤害 replays the child once per damaging hit: 3 hits with damage above 0
                        // → 3 plays.
                        for (var j = 0; j < DmgCnt; j++) {
                            await obj.Use(source, IsAncestor ? (targets.Count > 0 ? targets[0] : null) : target, isConduct);
                        }
                    }
                    else if (!string.IsNullOrEmpty(Config.Condition) && Config.Condition.Contains("武器是")) {
                        // 武器是X compares the text after the three-character prefix with the current
                        // weapon.
                        if (Config.Condition.Substring(3) == Battle.Instance.CurWeapon)
                            await obj.Use(source, target, isConduct);
                    }
                    else if (!string.IsNullOrEmpty(Config.Condition) && Config.Condition == "没切过武器") {
                        // 没切过武器 plays only while no weapon switch happened in the battle state's
                        // current tracking.
                        if (!Battle.Instance.weaponChanged)
                            await obj.Use(source, target, isConduct);
                    }
                    else if (CanUseMore(Config.Condition, source, target)) {
                        // Any other condition goes through CanUseMore with the explicit target; an
                        // empty condition always passes.
                        Debug.Log(IsAncestor + ", " + source?.Id + ", " + target?.Id + ", " + targets.Count);
                        Debug.Log("Is about to use " + obj.Id + " on " + (IsAncestor ? (targets.Count > 0 ? targets[0] : null) : target)?.Id);
                        await obj.Use(source, IsAncestor ? (targets.Count > 0 ? targets[0] : null) : target, isConduct);
                    }
                }
            }
        }
        
        public virtual async Task Educate(Card son)
        {
            // Passes state to a child: Mul compounds and CostModifier is set so the child's
            // BaseCost plus CostModifier equals this card's current cost. Example: parent GetCost
            // 1, child BaseCost 3 → CostModifier -2. A BaseCost of -1 is treated as 0.
            son.Mul *= Mul;
            son.CostModifier = GetCost() - Mathf.Max(0, son.BaseCost());
            son.IsBlood = IsBlood;
            son.IsDownTheWind = IsDownTheWind;
            son.IsAnyTime = IsAnyTime;
            son.IsBig = IsBig;
            son.IsSmall = IsSmall;
            await Task.CompletedTask;
        }
        
        public bool CanUseMore(string condition, Unit source, Unit target)
        {
            // Evaluates one condition string against the battle, source and target; empty passes,
            // unknown text fails. The checks are separate ifs, so an exact match that fails still
            // falls through to the substring checks below.
            if (string.IsNullOrEmpty(condition))
                return true;
                
            // 检查各种条件
            if (condition == "是敌人" && Battle.Instance.Enemies != null && Battle.Instance.Enemies.Contains(target))
                return true;
                
            if (condition == "满怒" && Battle.Instance.BloodCap > 0 && Battle.Instance.CurBlood >= Battle.Instance.BloodCap)
                return true;
                
            if (condition == "怒气大于等于2点" && Battle.Instance.CurBlood >= 2)
                return true;
                
            if (condition == "怒气等于0点" && Battle.Instance.CurBlood == 0)
                return true;
                
            if (condition == "有行动力" && Battle.Instance.CurCost > 0)
                return true;
                
            if (condition == "有3行动力" && Battle.Instance.CurCost > 2)
                return true;
                
            if (condition == "没有行动力" && Battle.Instance.CurCost == 0)
                return true;
                
            if (condition == "没有3行动力" && Battle.Instance.CurCost < 3)
                return true;
                
            // 失控值为0 means CurSan equals SanCap.
            if (condition == "失控值为0" && Battle.Instance.CurSan == Battle.Instance.SanCap)
                return true;
                
            // Integer halving: MaxHp 15 → passes at 7 HP or less.
            if (condition == "半血以下" && source.CurHp <= source.MaxHp / 2)
                return true;
                
            if (condition == "满血mod" && source.CurHp == source.MaxHp)
                return true;
                
            // Integer fifth: MaxHp 23 → passes at 4 HP or less.
            if (condition == "五分之一血以下" && source.CurHp <= source.MaxHp / 5)
                return true;
                
            // 满行动力 is a fixed threshold of 5 cost points.
            if (condition == "满行动力" && Battle.Instance.CurCost >= 5)
                return true;
                
            if (condition.Contains("生命值不大于"))
            {
                // 生命值不大于N: the six-character prefix is dropped and the target's HP compared with
                // N; the target must be non-null.
                int health = int.Parse(condition.Substring(6));
                if (target.CurHp <= health)
                    return true;
            }
            
            if (condition.Contains("过火"))
            {
                // 过火N: the largest single damage this play, DmgPoint, must reach N.
                int threshold = int.Parse(condition.Substring(2));
                if (DmgPoint >= threshold)
                    return true;
            }
            
            if (condition == "为满血" && target.CurHp == target.MaxHp)
                return true;
                
            if (condition == "不满血" && target.CurHp < target.MaxHp)
                return true;
                
            if (condition == "掉血了" && IsPenetrated)
                return true;
                
            // 敌人不止一个 also fails when the first enemy is a 九头蛇 or 碗妖 unit.
            if (condition == "敌人不止一个" && Battle.Instance.Enemies.Count > 1 
                && !Battle.Instance.Enemies[0].Id.Contains("九头蛇") && !Battle.Instance.Enemies[0].Id.Contains("碗妖"))
                return true;
                
            if (condition == "场上没有召唤物" && Battle.Instance.CurCharm == 0)
                return true;
                
            if (condition == "场上有灵蛇")
            {
                // Either the base or the upgraded 灵蛇 summon satisfies 场上有灵蛇.
                if (Battle.Instance.Summons.Any((Enemy s) => s.Id == "灵蛇"))
                    return true;
                    
                if (Battle.Instance.Summons.Any((Enemy s) => s.Id == "灵蛇+"))
                    return true;
            }
            
            if (condition == "要攻击")
            {
                // 要攻击 reads the target enemy's current skill row and passes when its intent
                // contains 攻击 and the target is not stunned by 击晕.
                Enemy enemy = target as Enemy;
                if (!string.IsNullOrEmpty(enemy.GetCurSkill()))
                {
                    Card_ Config = DataManager.Instance.Get<Card_>(enemy.GetCurSkill());
                    if (!string.IsNullOrEmpty(Config.EnemyIntent) && Config.EnemyIntent.Contains("攻击") && enemy.GetBuff("击晕") == null)
                        return true;
                }
            }
            
            if (condition == "要不攻击")
            {
                // 要不攻击 passes for a non-empty intent without 攻击, or for a stunned target; an empty
                // intent on an unstunned target fails.
                Enemy enemy = target as Enemy;
                if (!string.IsNullOrEmpty(enemy.GetCurSkill()))
                {
                    Card_ Config = DataManager.Instance.Get<Card_>(enemy.GetCurSkill());
                    if ((!string.IsNullOrEmpty(Config.EnemyIntent) && !Config.EnemyIntent.Contains("攻击")) || enemy.GetBuff("击晕") != null)
                        return true;
                }
            }
            
            if (condition == "空弹夹" && Battle.Instance.CurShot == 0)
                return true;
                
            // 几率P passes with probability P, e.g. 几率0.3 passes when Random.value is below 0.3.
            if (condition.Contains("几率") && UnityEngine.Random.value < Utils.ParseFloat(condition.Substring(2)))
                return true;
                
            if (condition == "是施法者mod" && Battle.Instance.Enemies != null && source == target)
                return true;
                
            if (condition == "没有护甲" && source.CurArmor == 0)
                return true;
                
            // 带 conditions check buff stacks: 我带… reads the source after a two-character prefix,
            // 带… the target after one character. StringHelper splits each entry into a buff name
            // and required count, and the buff's Stack must reach that count.
            if (condition.Contains("带"))
            {
                string buffName = condition.Substring(condition.Contains("我") ? 2 : 1);
                Unit unit = condition.Contains("我") ? source : target;
                
                if (buffName.Contains("或"))
                {
                    // Alternatives joined by 或 pass if any one holds. For 九头蛇头 units, 易伤 and 虚弱
                    // are looked up on the 九头蛇 body instead.
                    string[] tempBuffs = buffName.Split('或');
                    
                    for (var tempIdx = 0; tempIdx < tempBuffs.Length; tempIdx++)
                    {
                        string tempBuff = tempBuffs[tempIdx];
                        Unit tempUnit = unit;
                        
                        if (tempUnit.Id.Contains("九头蛇头") && (tempBuff == "易伤" || tempBuff == "虚弱"))
                        {
                            tempUnit = Battle.Instance.Enemies.FirstOrDefault(e => e.Id == "九头蛇");
                        }
                        
                        Buff buffObj = tempUnit.Buffs.FirstOrDefault(b => b.Id == StringHelper.GetBuffName(tempBuff));
                        if (buffObj != null && buffObj.Stack >= StringHelper.GetBuffCnt(tempBuff))
                            return true;
                    }
                }
                else
                {
                    Unit tempUnit = unit;
                    // For a single buff, 伤口 on a 九头蛇头 is looked up on the 九头蛇 body.
                    if (tempUnit.Id.Contains("九头蛇头") && buffName == "伤口")
                    {
                        tempUnit = Battle.Instance.Enemies.FirstOrDefault(e => e.Id == "九头蛇");
                    }
                    
                    Buff buff = tempUnit.Buffs.FirstOrDefault(b => b.Id == StringHelper.GetBuffName(buffName));
                    if (buff != null && buff.Stack >= StringHelper.GetBuffCnt(buffName))
                        return true;
                }
            }
            
            return false;
        }
        
        public void CheckCanUseMore(Unit source, Unit target)
        {
            // Resets the per-play follow-up bookkeeping (ValidTargets, IsPenetrated, DmgCnt,
            // DmgPoint) and records which units meet the condition. Returns at once when there is
            // no Son, leaving the old values.
            if (string.IsNullOrEmpty(Config.Son))
                return;
                
            ValidTargets = new List<Unit>();
            IsPenetrated = false;
            DmgCnt = 0;
            DmgPoint = 0;
            
            if (!string.IsNullOrEmpty(Config.Condition))
            {
                if (Config.Condition.Contains("目标") || Config.Condition.Contains("过火"))
                {
                    // 目标 and 过火 conditions test each resolved target with the first two characters
                    // dropped, e.g. 目标带易伤 tests each target with 带易伤.
                    foreach (var unit in GetTargets(source, target).Where(t => CanUseMore(Config.Condition.Substring(2), source, t)))
                    {
                        ValidTargets.Add(unit);
                    }
                }
                else if (Config.Condition.Contains("我") && CanUseMore(Config.Condition.Substring(1), source, source))
                {
                    // 我 conditions test the source against itself with the first character
                    // dropped, e.g. 我带X becomes 带X applied to the source.
                    ValidTargets.Add(source);
                }
            }
        }
        
        public virtual bool IsAiming()
        {
            // Whether the player must drag this card onto a unit; AimingLayer and the hand UI
            // build on it.
            string target = Config.Target;
            // While the player holds 蓄力, hand cards without 底牌 do not aim.
            if (Battle.Instance != null && Battle.Instance.Player.GetBuff("蓄力") != null && 
                !KeywordHelper.HasKeyword(Config.Keyword, "底牌") && Battle.Instance.Hand.Contains(this))
                return false;
                
            if (IsOutCast)
            {
                // Outcast cards take the Target of their γ row when it has one.
                Card_ temp = DataManager.Instance.Get<Card_>(Id + "γ");
                if (temp.Target != null)
                    target = temp.Target;
            }
            
            // 盗贼 hand cards for another weapon do not aim unless they have 疾影 or the player has
            // 应变, since playing them switches weapons.
            bool temporary = Battle.Instance.Player.Buffs.Any((Buff buff) => buff.Id == "应变");
            
            if (!string.IsNullOrEmpty(Config.Weapon) && Battle.Instance != null && !temporary)
            {
                if (Config.Keyword == null || !Config.Keyword.Contains("疾影"))
                {
                    if (Battle.Instance.CurWeapon != Config.Weapon && 
                        RunManager.Instance.HeroColor == "盗贼" && 
                        !KeywordHelper.HasKeyword(Config.Keyword, "底牌") && 
                        Battle.Instance.Hand.Contains(this))
                        return false;
                }
            }
            
            // Pointed types aim unless Alignment is 手牌.
            if (target == "指向" || target == "指向宠物" || target == "顺劈" || 
                target == "指向但是不放" || target == "闪电链" || target == "顺劈闪电链")
            {
                if (Config.Alignment != "手牌")
                {
                    if (Battle.Instance != null && Battle.Instance.Hand.Contains(this) && Battle.Instance.Enemies.Count > 0)
                    {
                        // While any enemy has 潜行 and the card is in hand, enemy-pointed types aim
                        // only when Alignment is 双方; 指向宠物 is not affected.
                        if (Battle.Instance.Enemies.Any((Enemy e) => e.GetBuff("潜行") != null))
                        {
                            if (target == "指向" || target == "顺劈" || target == "指向但是不放" || 
                                target == "闪电链" || target == "顺劈闪电链")
                            {
                                return Config.Alignment == "双方";
                            }
                        }
                    }
                    return true;
                }
            }
            
            return false;
        }
        
        public virtual string[] AimingLayer()
        {
            // Layer names a drag may land on: null when not aiming, only Player for 双方 cards while
            // an enemy has 潜行, Enemy and Player for other 双方 cards, Enemy for enemy-pointed types,
            // and Summon otherwise, e.g. for 指向宠物.
            if (!IsAiming())
                return null;
                
            if (Config.Alignment == "双方")
            {
                if (Battle.Instance.Enemies.Count > 0)
                {
                    if (Battle.Instance.Enemies.Any((Enemy e) => e.GetBuff("潜行") != null))
                    {
                        return new string[] { "Player" };
                    }
                }
                return new string[] { "Enemy", "Player" };
            }
            
            if (Config.Target == "指向" || Config.Target == "顺劈" || Config.Target == "指向但是不放" || 
                Config.Target == "闪电链" || Config.Target == "顺劈闪电链")
                return new string[] { "Enemy" };
                
            return new string[] { "Summon" };
        }
        
        public List<Unit> GetAlignments(Unit source)
        {
            // Builds the candidate pool from Config.Alignment relative to the source's side: 敌人 is
            // the other side, 自己人 the source's side, 双方 everyone, 宠物 only summons. An unknown
            // alignment gives an empty list.
            List<Unit> list = new List<Unit>();
            
            if (Config.Alignment == "宠物")
            {
                list.AddRange(Battle.Instance.Summons);
            }
            else
            {
                switch (Config.Alignment)
                {
                    case "敌人":
                        // The player's side is summons plus player; the other side is the enemies.
                        if (source.IsAlly)
                        {
                            list.AddRange(Battle.Instance.Enemies);
                            break;
                        }
                        list.AddRange(Battle.Instance.Summons);
                        list.Add(Battle.Instance.Player);
                        break;
                        
                    case "自己人":
                        if (!source.IsAlly)
                        {
                            list.AddRange(Battle.Instance.Enemies);
                            break;
                        }
                        list.AddRange(Battle.Instance.Summons);
                        list.Add(Battle.Instance.Player);
                        break;
                        
                    case "双方":
                        list.AddRange(Battle.Instance.Enemies);
                        list.AddRange(Battle.Instance.Summons);
                        list.Add(Battle.Instance.Player);
                        break;
                }
                
                // 清除最大生命为负数的单位
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    // Units with negative MaxHp are dropped from the pool; the 宠物 branch skips
                    // this filter.
                    if (list[i].MaxHp < 0)
                        list.RemoveAt(i);
                }
            }
            
            return list;
        }
        
        public virtual List<Unit> GetTargets(Unit source, Unit target = null)
        {
            // Resolves the units this card affects and caches them in PreTargets; AoeCnt is set to
            // the count on most paths. A non-null cache is returned unchanged, so callers who need
            // fresh picks clear PreTargets first. Pointed types return early with the aimed or a
            // random unit; the rest draw from GetAlignments.
            string targetType = Config.Target;
            
            // 检查蓄力状态
            if (Battle.Instance != null && source == Battle.Instance.Player && 
                Battle.Instance.Player.GetBuff("蓄力") != null && 
                !KeywordHelper.HasKeyword(Config.Keyword, "底牌") && 
                Battle.Instance.Hand.Contains(this))
            {
                // While the player holds 蓄力, hand cards without 底牌 resolve nothing and the cache
                // is dropped, so previews show no targets.
                PreTargets = null;
                return new List<Unit>();
            }
            
            if (source == Battle.Instance.Player && IsOutCast)
            {
                // Outcast cards played by the player use the γ row's target type when it has one.
                Card_ temp = DataManager.Instance.Get<Card_>(Id + "γ");
                if (temp.Target != null)
                    targetType = temp.Target;
            }
            
            // 检查武器限制
            if (!string.IsNullOrEmpty(Config.Weapon) && Battle.Instance != null && 
                source == Battle.Instance.Player && Battle.Instance.CurWeapon != Config.Weapon && 
                RunManager.Instance.HeroColor == "盗贼" && 
                !KeywordHelper.HasKeyword(Config.Keyword, "底牌") && 
                Battle.Instance.Hand.Contains(this))
            {
                // 盗贼 hand cards for another weapon resolve nothing, matching IsAiming.
                PreTargets = null;
                return new List<Unit>();
            }
            
            if (PreTargets != null)
            {
                // Cached list returned as is; AoeCnt follows its size.
                AoeCnt = PreTargets.Count;
                return PreTargets;
            }
            
            PreTargets = new List<Unit>();
            
            // Pointed types, and chain types before their first hit (HitIdx -1), use the aimed
            // unit or pick one.
            if ((targetType == "指向" && Config.Alignment != "手牌") || targetType == "指向宠物" || targetType == "顺劈" || 
                targetType == "随机后锁定" || targetType == "指向但是不放" || 
                (targetType == "闪电链" && HitIdx == -1) || (targetType == "顺劈闪电链" && HitIdx == -1))
            {
                if (target == null)
                {
                    // No aim given: enemy-pointed types pick a random enemy. With 碗妖的碗 present,
                    // only living enemies whose HpBase child is active qualify, and with none
                    // qualifying target stays null.
                    if ((targetType == "指向" && Config.Alignment != "宠物") || targetType == "顺劈" || 
                        targetType == "指向但是不放" || (targetType == "闪电链" && HitIdx == -1) || 
                        (targetType == "顺劈闪电链" && HitIdx == -1))
                    {
                        if (Battle.Instance.Enemies.Count > 0)
                        {
                            if (Battle.Instance.Enemies.Any((Enemy e) => e.Id == "碗妖的碗"))
                            {
                                List<Unit> list = Battle.Instance.Enemies.Where((Enemy enemy) => 
                                    enemy.Alive() && enemy.UnitView != null && enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf)
                                    .Cast<Unit>().ToList();
                                    
                                if (list.Count > 0)
                                    target = list[Utils.随机数(0, list.Count)];
                            }
                            else
                            {
                                target = Battle.Instance.Enemies[Utils.随机数(0, Battle.Instance.Enemies.Count)];
                            }
                        }
                    }
                    else if (targetType == "随机后锁定")
                    {
                        // 随机后锁定: a summon follows Battle.Marked, or with 碗妖的碗 present a visible
                        // marked enemy; others reuse Locked, target the 九头蛇 body, pick among
                        // visible 碗妖 units, or lock a random enemy so later calls hit the same
                        // one. Units added straight to PreTargets skip the block below and are
                        // returned at the end.
                        if (Battle.Instance.Summons.Contains(source) && Battle.Instance.Marked != null)
                        {
                            if (Battle.Instance.Enemies.Any((Enemy e) => e.Id == "碗妖的碗"))
                            {
                                List<Unit> list = Battle.Instance.Enemies.Where((Enemy enemy) => 
                                    enemy.Alive() && enemy.UnitView != null && 
                                    enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf && 
                                    enemy.GetBuff("标记") != null).Cast<Unit>().ToList();
                                    
                                if (list.Count > 0)
                                    PreTargets.Add(list[Utils.随机数(0, list.Count)]);
                            }
                            else
                            {
                                PreTargets.Add(Battle.Instance.Marked);
                            }
                        }
                        else if (Locked != null)
                        {
                            target = Locked;
                        }
                        else if (Battle.Instance.Enemies.Count > 0)
                        {
                            if (Battle.Instance.Enemies.Any((Enemy e) => e.Id.Contains("九头蛇")))
                            {
                                PreTargets.Add(Battle.Instance.Enemies.FirstOrDefault((Enemy e) => e.Id == "九头蛇"));
                            }
                            else if (Battle.Instance.Enemies.Any((Enemy e) => e.Id == "碗妖的碗"))
                            {
                                List<Unit> list = Battle.Instance.Enemies.Where((Enemy enemy) => 
                                    enemy.Alive() && enemy.UnitView != null && 
                                    enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf).Cast<Unit>().ToList();
                                    
                                if (list.Count > 0)
                                    PreTargets.Add(list[Utils.随机数(0, list.Count)]);
                            }
                            else
                            {
                                Locked = Battle.Instance.Enemies[Utils.随机数(0, Battle.Instance.Enemies.Count)];
                                target = Locked;
                            }
                        }
                    }
                    else if (targetType != "指向宠物" && Battle.Instance.Summons.Count > 0)
                    {
                        // Remaining no-aim cases, such as a 指向 card with 宠物 alignment, pick a
                        // random summon; 指向宠物 without aim picks nothing.
                        target = Battle.Instance.Summons[Utils.随机数(0, Battle.Instance.Summons.Count)];
                    }
                }
                
                if (target != null)
                {
                    PreTargets.Add(target);
                    
                    // 处理顺劈逻辑
                    if (targetType == "顺劈" && Battle.Instance.Enemies.Count > 1)
                    {
                        // 顺劈 adds the other enemy closest along x (by OldPosition) to the main
                        // target, skipping 九头蛇头 units. Example: main at x 2, others at 0 and 3.5 →
                        // the one at 3.5, distance 1.5.
                        float nearest = -1f;
                        Unit closest = null;
                        
                        foreach (Enemy enemy in Battle.Instance.Enemies.Where((Enemy enemy) => enemy != (target as Enemy))
                            .Where((Enemy enemy) => !enemy.Id.Contains("九头蛇头")))
                        {
                            float distance = Mathf.Abs(enemy.UnitView.OldPosition.x - target.UnitView.OldPosition.x);
                            if (nearest < 0f || distance < nearest)
                            {
                                nearest = distance;
                                closest = enemy;
                            }
                        }
                        
                        if (closest != null)
                            PreTargets.Add(closest);
                    }
                    
                    // 处理保护队友逻辑
                    if (targetType != "指向" || Config.Alignment != "宠物")
                    {
                        // Except for a pet-aligned 指向, when the target is an enemy, the first
                        // other enemy with 保护队友 takes its place in the list; a 顺劈 partner already
                        // added stays.
                        foreach (Enemy enemy in Battle.Instance.Enemies.Where((Enemy enemy) => enemy.GetBuff("保护队友") != null && 
                                 enemy != (target as Enemy) && Battle.Instance.Enemies.Contains(target)))
                        {
                            PreTargets.Remove(target);
                            PreTargets.Add(enemy);
                            break;
                        }
                    }
                    
                    // 处理闪电链效果
                    if (targetType == "闪电链")
                    {
                        // Chain start: the bolt runs from the source's Fire point to this target's
                        // Hit point, and the target's OldPosition anchors later nearest-unit
                        // searches.
                        ThunderBoltLastPos = source.UnitView.GetPoint("Fire");
                        ThunderBoltCurHit = target as Enemy;
                        ThunderBoltCurHitPosition = ThunderBoltCurHit.UnitView.OldPosition;
                        ThunderBoltCurPos = target.UnitView.GetPoint("Hit");
                    }
                    
                    if (targetType == "顺劈闪电链")
                    {
                        ThunderBoltLastPos = source.UnitView.GetPoint("Fire");
                        ThunderBoltCurHit = target as Enemy;
                        ThunderBoltCurHitPosition = ThunderBoltCurHit.UnitView.OldPosition;
                        ThunderBoltCurPos = target.UnitView.GetPoint("Hit");
                    }
                    
                    // Pointed results return here; AoeCnt is not updated on this path.
                    return PreTargets;
                }
            }
            
            if (targetType == "治疗波")
            {
                // 治疗波 lists the player, every enemy except the source, then the source; none of
                // the later branches match this type, so the list is returned as built.
                PreTargets.Add(Battle.Instance.Player);
                foreach (Enemy enemy in Battle.Instance.Enemies.Where((Enemy enemy) => enemy != (source as Enemy)))
                    PreTargets.Add(enemy);
                PreTargets.Add(source);
            }
            
            if (targetType == "自己")
            {
                PreTargets.Add(source);
                AoeCnt = PreTargets.Count;
                return PreTargets;
            }
            
            if (targetType == "主角")
            {
                PreTargets.Add(Battle.Instance.Player);
                AoeCnt = PreTargets.Count;
                return PreTargets;
            }
            
            // 获取阵营目标列表
            List<Unit> alignments = GetAlignments(source);
            // An empty pool returns whatever was gathered so far, with AoeCnt set to its size.
            if (alignments.Count == 0)
            {
                if (!string.IsNullOrEmpty(targetType) && targetType.Contains("全体"))
                    AoeCnt = 0;
                AoeCnt = PreTargets.Count;
                return PreTargets;
            }
            
            // 处理各种目标类型
            if (targetType == "全体")
            {
                // 全体 takes every unit in the pool except 九头蛇头 parts.
                foreach (Unit unit in alignments.Where((Unit unit) => !unit.Id.Contains("九头蛇头")))
                    PreTargets.Add(unit);
            }
            else if (!string.IsNullOrEmpty(targetType) && targetType.Contains("ID等于"))
            {
                // ID等于X drops the four-character prefix and takes every unit whose Id equals X.
                foreach (Unit unit in alignments.Where((Unit unit) => unit.Id == targetType.Substring(4)))
                    PreTargets.Add(unit);
            }
            else if (targetType == "随机" || (targetType == "闪电链" && HitIdx >= 0))
            {
                // 随机, and chains after their first hit: summons follow Marked, pools with any 九头蛇
                // unit target the body (chains pick nothing there), pools with 碗妖的碗 pick among
                // living units with an active HpBase, and others pick uniformly. Chains exclude
                // the unit they sit on.
                if (Battle.Instance.Summons.Contains(source) && Battle.Instance.Marked != null)
                {
                    if (Battle.Instance.Enemies.Any((Enemy e) => e.Id == "碗妖的碗"))
                    {
                        List<Unit> list = Battle.Instance.Enemies.Where((Enemy enemy) => 
                            enemy.Alive() && enemy.UnitView != null && 
                            enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf && 
                            enemy.GetBuff("标记") != null).Cast<Unit>().ToList();
                        
                        if (list.Count > 0)
                            PreTargets.Add(list[Utils.随机数(0, list.Count)]);
                    }
                    else
                    {
                        PreTargets.Add(Battle.Instance.Marked);
                    }
                }
                else if (alignments.Any((Unit e) => e.Id.Contains("九头蛇")))
                {
                    if (targetType != "闪电链")
                        PreTargets.Add(alignments.FirstOrDefault((Unit e) => e.Id == "九头蛇"));
                }
                else if (alignments.Any((Unit e) => e.Id == "碗妖的碗"))
                {
                    List<Unit> list = new List<Unit>();
                    
                    foreach (Unit unit in alignments.Where((Unit enemy) => 
                        enemy.Alive() && enemy.UnitView != null && 
                        enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf))
                    {
                        if (targetType != "闪电链" || ThunderBoltCurHit == null || unit != ThunderBoltCurHit)
                        {
                            list.Add(unit);
                        }
                    }
                    
                    if (list.Count > 0)
                    {
                        PreTargets.Add(list[Utils.随机数(0, list.Count)]);
                        // After a chain jump, the current link becomes the last and the new pick
                        // becomes current, with its OldPosition and Hit point recorded.
                        if (targetType == "闪电链" && ThunderBoltCurHit != null)
                        {
                            ThunderBoltLastHit = ThunderBoltCurHit;
                            ThunderBoltLastPos = ThunderBoltCurPos;
                            ThunderBoltCurHit = PreTargets[0] as Enemy;
                            ThunderBoltCurHitPosition = ThunderBoltCurHit.UnitView.OldPosition;
                            ThunderBoltCurPos = ThunderBoltCurHit.UnitView.GetPoint("Hit");
                        }
                    }
                }
                else
                {
                    if (targetType == "闪电链" && ThunderBoltCurHit != null && alignments.Contains(ThunderBoltCurHit))
                    {
                        // Removing the current link from the pool keeps the chain from hitting the
                        // same unit twice in a row.
                        alignments.Remove(ThunderBoltCurHit);
                    }
                    
                    if (alignments.Count > 0)
                    {
                        PreTargets.Add(alignments[Utils.随机数(0, alignments.Count)]);
                    }
                    
                    if (targetType == "闪电链" && ThunderBoltCurHit != null && PreTargets.Count > 0)
                    {
                        ThunderBoltLastHit = ThunderBoltCurHit;
                        ThunderBoltLastPos = ThunderBoltCurPos;
                        ThunderBoltCurHit = PreTargets[0] as Enemy;
                        ThunderBoltCurHitPosition = ThunderBoltCurHit.UnitView.OldPosition;
                        ThunderBoltCurPos = ThunderBoltCurHit.UnitView.GetPoint("Hit");
                    }
                }
                
                // 目标是主角且场上有符尸时，改为符尸承受
                if (PreTargets.Count > 0 && PreTargets[0] == Battle.Instance.Player && Battle.Instance.Summons.Count > 0)
                {
                    // A random pick that lands on the player is moved to the first 符尸 summon when
                    // one exists.
                    if (Battle.Instance.Summons.Any((Enemy s) => s.Id == "符尸"))
                    {
                        PreTargets.RemoveAt(0);
                        PreTargets.Add(Battle.Instance.Summons.First((Enemy s) => s.Id == "符尸"));
                    }
                }
            }
            else if (targetType == "顺劈闪电链" && HitIdx >= 0)
            {
                // 顺劈闪电链：跳到离上一个命中目标最近的单位
                if (Battle.Instance.Summons.Contains(source) && Battle.Instance.Marked != null)
                {
                    // 顺劈闪电链 after its first hit jumps to the unit nearest along x to the current
                    // link's recorded position, excluding the current link. Example: current link
                    // at x 1, candidates at 0.2 and 2.5 → the one at 0.2. Marked rules for summons
                    // apply first; pools containing any 九头蛇 unit pick nothing.
                    if (Battle.Instance.Enemies.Any((Enemy e) => e.Id == "碗妖的碗"))
                    {
                        List<Unit> list = Battle.Instance.Enemies.Where((Enemy enemy) => 
                            enemy.Alive() && enemy.UnitView != null && 
                            enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf && 
                            enemy.GetBuff("标记") != null).Cast<Unit>().ToList();
                        
                        if (list.Count > 0)
                        {
                            float nearest = -1f;
                            Unit closest = null;
                            foreach (Unit unit in list.Where((Unit enemy) => enemy != ThunderBoltCurHit))
                            {
                                float distance = Mathf.Abs(unit.UnitView.OldPosition.x - ThunderBoltCurHitPosition.x);
                                if (nearest < 0f || distance < nearest)
                                {
                                    nearest = distance;
                                    closest = unit;
                                }
                            }
                            if (closest != null)
                                PreTargets.Add(closest);
                        }
                    }
                    else
                    {
                        PreTargets.Add(Battle.Instance.Marked);
                    }
                }
                else if (!alignments.Any((Unit e) => e.Id.Contains("九头蛇")))
                {
                    if (alignments.Any((Unit e) => e.Id == "碗妖的碗"))
                    {
                        List<Unit> list = new List<Unit>();
                        
                        foreach (Unit unit in alignments.Where((Unit enemy) => 
                            enemy.Alive() && enemy.UnitView != null && 
                            enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf))
                        {
                            if (ThunderBoltCurHit == null || unit != ThunderBoltCurHit)
                            {
                                list.Add(unit);
                            }
                        }
                        
                        if (list.Count > 0)
                        {
                            float nearest = -1f;
                            Unit closest = null;
                            foreach (Unit unit in list.Where((Unit enemy) => enemy != ThunderBoltCurHit))
                            {
                                float distance = Mathf.Abs(unit.UnitView.OldPosition.x - ThunderBoltCurHitPosition.x);
                                if (nearest < 0f || distance < nearest)
                                {
                                    nearest = distance;
                                    closest = unit;
                                }
                            }
                            if (closest != null)
                                PreTargets.Add(closest);
                                
                            if (ThunderBoltCurHit != null)
                            {
                                ThunderBoltLastHit = ThunderBoltCurHit;
                                ThunderBoltLastPos = ThunderBoltCurPos;
                                ThunderBoltCurHit = PreTargets[0] as Enemy;
                                ThunderBoltCurHitPosition = ThunderBoltCurHit.UnitView.OldPosition;
                                ThunderBoltCurPos = ThunderBoltCurHit.UnitView.GetPoint("Hit");
                            }
                        }
                    }
                    else
                    {
                        if (ThunderBoltCurHit != null && alignments.Contains(ThunderBoltCurHit))
                        {
                            alignments.Remove(ThunderBoltCurHit);
                        }
                        
                        if (alignments.Count > 0)
                        {
                            float nearest = -1f;
                            Unit closest = null;
                            foreach (Unit unit in alignments)
                            {
                                float distance = Mathf.Abs(unit.UnitView.OldPosition.x - ThunderBoltCurHitPosition.x);
                                // Ties keep the earlier unit, since only a strictly smaller
                                // distance replaces it.
                                if (unit != ThunderBoltCurHit && (nearest < 0f || distance < nearest))
                                {
                                    nearest = distance;
                                    closest = unit;
                                }
                            }
                            if (closest != null)
                                PreTargets.Add(closest);
                        }
                        
                        if (ThunderBoltCurHit != null && PreTargets.Count > 0)
                        {
                            ThunderBoltLastHit = ThunderBoltCurHit;
                            ThunderBoltLastPos = ThunderBoltCurPos;
                            ThunderBoltCurHit = PreTargets[0] as Enemy;
                            ThunderBoltCurHitPosition = ThunderBoltCurHit.UnitView.OldPosition;
                            ThunderBoltCurPos = ThunderBoltCurHit.UnitView.GetPoint("Hit");
                        }
                    }
                }
                
                // 目标是主角且场上有符尸时，改为符尸承受
                if (PreTargets.Count > 0 && PreTargets[0] == Battle.Instance.Player && Battle.Instance.Summons.Count > 0)
                {
                    if (Battle.Instance.Summons.Any((Enemy s) => s.Id == "符尸"))
                    {
                        PreTargets.RemoveAt(0);
                        PreTargets.Add(Battle.Instance.Summons.First((Enemy s) => s.Id == "符尸"));
                    }
                }
            }
            else if (targetType == "随机除了自己")
            {
                // 随机除了自己: like 随机 but the source is left out of the random pick; the 九头蛇 body rule
                // still applies.
                if (Battle.Instance.Summons.Contains(source) && Battle.Instance.Marked != null)
                {
                    if (Battle.Instance.Enemies.Any((Enemy e) => e.Id == "碗妖的碗"))
                    {
                        List<Unit> list = Battle.Instance.Enemies.Where((Enemy enemy) => 
                            enemy.Alive() && enemy.UnitView != null && 
                            enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf && 
                            enemy.GetBuff("标记") != null).Cast<Unit>().ToList();
                        
                        if (list.Count > 0)
                            PreTargets.Add(list[Utils.随机数(0, list.Count)]);
                    }
                    else
                    {
                        PreTargets.Add(Battle.Instance.Marked);
                    }
                }
                else if (alignments.Any((Unit e) => e.Id.Contains("九头蛇")))
                {
                    PreTargets.Add(alignments.FirstOrDefault((Unit e) => e.Id == "九头蛇"));
                }
                else if (alignments.Any((Unit e) => e.Id == "碗妖的碗"))
                {
                    List<Unit> list = alignments.Where((Unit enemy) => 
                        enemy != source && enemy.Alive() && enemy.UnitView != null && 
                        enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf).ToList();
                    
                    if (list.Count > 0)
                        PreTargets.Add(list[Utils.随机数(0, list.Count)]);
                }
                else
                {
                    if (alignments.Contains(source))
                        alignments.Remove(source);
                        
                    if (alignments.Count > 0)
                        PreTargets.Add(alignments[Utils.随机数(0, alignments.Count)]);
                }
            }
            else if (targetType == "全体除了自己")
            {
                // 全体除了自己 is 全体 without the source.
                foreach (Unit unit in alignments.Where((Unit unit) => !unit.Id.Contains("九头蛇头"))
                    .Where((Unit unit) => unit != source))
                    PreTargets.Add(unit);
            }
            else if (targetType == "全体除了主目标")
            {
                // 全体除了主目标 is 全体 without the explicit target; with no target given, nothing is
                // excluded.
                foreach (Unit unit in alignments.Where((Unit unit) => !unit.Id.Contains("九头蛇头"))
                    .Where((Unit unit) => unit != target))
                    PreTargets.Add(unit);
            }
            else if (targetType == "会攻击的宠物")
            {
                // 会攻击的宠物 keeps units whose first non-empty skill row has Atk at 0 or above.
                foreach (Unit unit in alignments.Where((Unit unit) => {
                    string skill = unit.Config.Skill.First(s => !string.IsNullOrEmpty(s));
                    Card_ cardConfig = DataManager.Instance.Get<Card_>(skill);
                    return cardConfig.Atk >= 0;
                }))
                    PreTargets.Add(unit);
            }
            else if (targetType == "最近")
            {
                // 最近 takes the first unit in pool order, not by distance; with 碗妖的碗 present, the
                // first living visible unit other than the source.
                if (alignments.Any((Unit e) => e.Id == "碗妖的碗"))
                {
                    List<Unit> list = alignments.Where((Unit enemy) => 
                        enemy != source && enemy.Alive() && enemy.UnitView != null && 
                        enemy.UnitView.transform.Find("HpBase").gameObject.activeSelf).ToList();
                    
                    if (list.Count > 0)
                        PreTargets.Add(list[0]);
                }
                else
                {
                    PreTargets.Add(alignments[0]);
                }
            }
            else if (targetType == "最新")
            {
                // 最新 takes the last unit in the pool.
                PreTargets.Add(alignments[alignments.Count - 1]);
            }
            
            if (PreTargets.Count == 0)
                Debug.Log("全体只有自己");
                
            AoeCnt = PreTargets.Count;
            return PreTargets;
        }
        
        public virtual async Task AreaHit(Unit source, Unit target)
        {
            Debug.Log(source.Id + " is using a card " + Id + " on " + target?.Id);
            // Hits each resolved unit in order, settles 炎火计数 on every unit, fires a shot when the
            // card uses any, and starts its card spawns.
            List<Unit> targets = GetTargets(source, target);
            
            foreach (Unit unit in targets)
            {
                Unit hitTarget = unit;
                
                // A dead unit is skipped, but after the battle has ended the whole call stops
                // here, skipping the settlement below.
                if (!hitTarget.Alive())
                {
                    if (Battle.Instance.PlayerState != BattleState.End)
                        continue;
                    return;
                }
                
                // In the 4_R_两个鬼魂 fight, reaching a ghost stops the call before hitting it.
                if (Battle.Instance.Ghosts != null && Battle.Instance.Ghosts.Contains(hitTarget) && Battle.Instance.Config.Monster1 == "4_R_两个鬼魂")
                    return;
                    
                await Hit(source, hitTarget);
                
                // 处理厚甲buff
                if (hitTarget.GetBuff("厚甲") != null)
                {
                    // After a damaging hit, 厚甲 raises armor to at least its stack count: armor 2
                    // with 3 stacks → 3, armor 5 stays 5.
                    if (Config.Atk >= 0 || Config.Atk == -1 && Config.Tag != null && Config.Tag.Contains("攻击") && 
                        Config.Keyword != null && Config.Keyword.Any((string c) => c.Contains("伤害")))
                    {
                        Buff buff = hitTarget.GetBuff("厚甲");
                        hitTarget.CurArmor = hitTarget.CurArmor < buff.Stack ? buff.Stack : hitTarget.CurArmor;
                        await hitTarget.UnitView.UpdateHp(false);
                    }
                }
                
                // A battle end during the hits stops the call before settlement and spawns.
                if (Battle.Instance.PlayerState == BattleState.End)
                    return;
            }
            
            // 处理炎火计数buff
            foreach (Unit unit in Battle.Instance.GetAllUnits())
            {
                // Each unit's first 炎火计数 buff with a nonzero stack is removed, then its stack is
                // dealt as damage to that unit.
                Unit hitTarget = unit;
                
                for (int i = hitTarget.Buffs.Count - 1; i >= 0; i--)
                {
                    if (hitTarget.Buffs[i].Id == "炎火计数" && hitTarget.Buffs[i].Stack != 0)
                    {
                        int fireStack = hitTarget.Buffs[i].Stack;
                        await hitTarget.RemoveBuff(hitTarget.Buffs[i]);
                        await hitTarget.GetHarm(fireStack, false);
                        break;
                    }
                }
            }
            
            // FireShot runs once per AreaHit, i.e. once per combo pass for shot cards.
            if (GetShot() > 0)
                await Battle.Instance.FireShot();
                
            // Spawns start without being awaited; AddSpawned tracks the task in Battle.SpawnList.
            AddSpawned(source);
        }
        
        public virtual async Task Hit(Unit source, Unit target)
        {
            // Applies the card to one unit: plays fire and projectile effects, then damage with
            // its on-hit extras, armor, healing and the card's buffs, stopping once the target
            // dies. A dead target is not counted.
            if (!target.Alive())
                return;
                
            Debug.Log(source.Id + " is using a card " + Id + " on " + target.Id + " and Config.Target is: " + Config.Target);
            HitIdx++;
            
            // 指向但是不放 cards only count the hit.
            if (Config.Target == "指向但是不放")
                return;
                
            PlayFireAnim(source);
            
            // 处理投射物动画
            if (!string.IsNullOrEmpty(EfxConfig.HitPosition) && IsHitPositionNeedTarget(EfxConfig.HitPosition, false))
            {
                // SingleShot projectiles fly only on the first hit (HitIdx 0). Chain projectiles
                // start from the previous hit point, and the point is then updated to this
                // target's.
                if ((HitIdx == 0 || !EfxConfig.SingleShot) && source.UnitView != null)
                {
                    if (Config.Target == "闪电链" || Config.Target == "顺劈闪电链")
                    {
                        await source.UnitView.ProjectileAnim(target, EfxConfig, LastHitTarget);
                        LastHitTarget = target.UnitView.GetPoint("Hit");
                    }
                    else
                    {
                        await source.UnitView.ProjectileAnim(target, EfxConfig);
                    }
                }
            }
            
            // 检查潜行状态
            if ((source == Battle.Instance.Player || (Battle.Instance.Summons != null && Battle.Instance.Summons.Contains(source))) && 
                Battle.Instance.Enemies != null && Battle.Instance.Enemies.Count > 0)
            {
                // While any enemy has 潜行, player-side hits on single enemies stop after the
                // projectile; 全体 cards still land.
                if (Battle.Instance.Enemies.Any((Enemy e) => e.GetBuff("潜行") != null) && 
                    Config.Alignment == "敌人" && !string.IsNullOrEmpty(Config.Target) && !Config.Target.Contains("全体"))
                {
                    return;
                }
            }
            
            // Pre-hit buffs go on before GetDamage, so target buffs it reads (such as 易伤) already
            // count for this hit.
            await AddBuffBeforeHit(target);
            
            // 处理黑风老祖特殊效果
            if (Id.Contains("黑风老祖灵魂冲击"))
            {
                // 黑风老祖灵魂冲击 spends one 灵魂碎片 stack from the source per hit.
                await source.GetBuff("灵魂碎片").AddStack(-1);
                source.UnitView.SetSoulCharge();
            }
            
            // 处理攻击伤害
            if (Config.Atk >= 0 || Config.HPDec >= 0 || (Config.Atk == -1 && Config.Tag != null && Config.Tag.Contains("攻击") && 
                Config.Keyword != null && Config.Keyword.Any((string c) => c.Contains("伤害"))))
            {
                // Damaging cards: fixed Atk or HPDec at 0 or above, or random-range attacks.
                // GetDamage also has side effects (isMax, spawns, trigger buffs, consuming 射击标记),
                // so it is called once per hit.
                int damage = GetDamage(source, target);
                
                if (damage > 0) DmgCnt++;
                if (damage > DmgPoint) DmgPoint = damage;
                
                // Wound and ammo buffs are sampled before GetHarm, so their extras follow the
                // state at the moment of attack even if GetHarm changes it.
                bool woundTriggered = target.GetBuff("伤口") != null;
                bool burnAmmoLoaded = source.GetBuff("燃烧弹") != null;
                bool noctilucentAmmoLoaded = source.GetBuff("夜光弹") != null;
                
                IsDodged = false;
                
                // 成就检查
                if (damage >= 100 && TypeHelper.CardName(Config.Type) == "PoisonBurst")
                    AchievementManager.Instance.ChangeAchievementStatus("毒爆很疼");
                
                // The HPDec flag and this card are passed to GetHarm; 毒爆很疼 is unlocked above for
                // PoisonBurst cards at 100 or more damage.
                await target.GetHarm(damage, Config.HPDec > 0, this, source);
                
                // 附加效果处理
                if (source.GetBuff("重击") != null && target.Alive())
                    await target.AddBuff("击晕", 1, 0, false, false);
                    
                // 处理触发敌人伤口的效果
                if (source.Alive() && woundTriggered && TypeHelper.CardName(Config.Type) != "Carnage")
                {
                    // Buffs triggered by 触发敌人伤口 fire when the target had 伤口, except for Carnage
                    // cards.
                    for (int i = source.Buffs.Count - 1; i >= 0; i--)
                    {
                        Buff buff = source.Buffs[i];
                        if (StringHelper.IsValidTrigger(buff, "触发敌人伤口"))
                            await buff.UseMore(null, false);
                    }
                }
                
                // 处理血槽牙效果
                if (source.Alive() && source.GetBuff("血槽牙") != null)
                {
                    // 血槽牙 heals damage × stacks: 7 damage at 2 stacks heals 14. The method returns
                    // if the source is dead afterwards.
                    int stack = source.GetBuff("血槽牙").Stack;
                    int lifeSteal = Mathf.FloorToInt(damage * stack);
                    await source.GetHealing(lifeSteal);
                    
                    if (!source.Alive())
                        return;
                }
                
                // 处理透骨钉效果
                if (target.Alive() && source.GetBuff("透骨钉BUFF") != null && !IsPenetrated)
                    await target.GetHarm(6, true);
                    
                // The 透骨钉BUFF extra above needs IsPenetrated false; 钩镰BUFF adds 5 more damage when
                // this hit dealt 8 or more.
                if (target.Alive() && source.GetBuff("钩镰BUFF") != null && damage >= 8)
                    await target.GetHarm(5);
                    
                // 处理特殊弹药效果
                if (target.Alive() && burnAmmoLoaded && source != target && CanShot())
                    await target.AddBuff("燃烧", 5, 0, false, false);
                    
                if (target.Alive() && noctilucentAmmoLoaded && source != target && CanShot())
                    await target.AddBuff("易伤", 3, 0, false, false);
                    
                // 处理各种状态效果
                if (target.Alive() && source.GetBuff("慢性毒药") != null && source != target)
                    await target.AddBuff("虚弱", source.GetBuff("慢性毒药").Stack, 0, false, false);
                    
                if (target.Alive() && source.GetBuff("毒牙") != null && source != target)
                    await target.AddBuff("中毒", source.GetBuff("毒牙").Stack, 0, false, false);
                    
                // 毒液浸泡效果
                if (target.Alive() && Battle.Instance.Player.GetBuff("毒液浸泡") != null && 
                    Battle.Instance.Summons.Contains(source) && source != target)
                {
                    // 毒液浸泡 on the player makes every summon hit add 2 中毒.
                    ItemManager.Instance.TriggerGlow("毒液浸泡");
                    await target.AddBuff("中毒", 2, 0, false, false);
                }
                
                // 粘液效果
                if (target.Alive() && Battle.Instance.Player.GetBuff("粘液") != null && 
                   (source.Id.Contains("玉蟾") || source.Id.Contains("壁虎")) && 
                   Battle.Instance.Summons.Contains(source) && source != target)
                {
                    // 粘液 adds 4 中毒 for 玉蟾 or 壁虎 summon hits.
                    ItemManager.Instance.TriggerGlow("粘液");
                    await target.AddBuff("中毒", 4, 0, false, false);
                }
                
                // 将来源单位buff配置的攻击附带buff加到目标上
                if (target.Alive() && source != target)
                {
                    // Each source buff with a BuffViaAtk entry adds that buff to the target with
                    // the source buff's stack count; GetBuff returns the first buff with that id.
                    for (int i = source.Buffs.Count - 1; i >= 0; i--)
                    {
                        Buff buff = source.GetBuff(source.Buffs[i].Id);
                        if (buff != null && !string.IsNullOrEmpty(buff.Config.BuffViaAtk))
                        {
                            Debug.Log("is " + buff.Id);
                            await target.AddBuff(buff.Config.BuffViaAtk, buff.Stack, 0, false, false);
                        }
                    }
                }
                
                // 处理三花聚顶效果
                if (source.GetBuff("三花聚顶生成器") != null && source != target && CanShot())
                {
                    // 三花聚顶 moves to the unit just hit: it gains one stack and every other enemy
                    // loses the buff.
                    if (target.Alive())
                        await target.AddBuff("三花聚顶", 1, 0, false, false);
                        
                    foreach (Enemy enemy in Battle.Instance.Enemies)
                    {
                        if (enemy != target)
                        {
                            Buff buff = enemy.GetBuff("三花聚顶");
                            if (buff != null)
                                await enemy.RemoveBuff(buff);
                        }
                    }
                }
                
                // 狐狸三姐妹特殊效果
                if (Battle.Instance.Config.Monster1 == "3_R_狐狸三姐妹" && target.Alive() && 
                    source != target && source == Battle.Instance.Player && target.GetBuff("头牌") == null)
                {
                    // In 3_R_狐狸三姐妹, player hits move 头牌 to the hit enemy the same way, when it
                    // does not already have it.
                    await target.AddBuff("头牌", 1, 0, false, false);
                    
                    foreach (Enemy enemy in Battle.Instance.Enemies)
                    {
                        if (enemy != target)
                        {
                            Buff buff = enemy.GetBuff("头牌");
                            if (buff != null)
                                await enemy.RemoveBuff(buff);
                        }
                    }
                }
                
                // 其他各种状态效果
                if (target.Alive() && source.GetBuff("淬毒") != null && source != target)
                    await target.AddBuff("中毒", source.GetBuff("淬毒").Stack, 0, false, false);
                    
                if (target.Alive() && source.GetBuff("涂毒") != null && source != target)
                    await target.AddBuff("中毒", 3, 0, false, false);
                    
                if (target.Alive() && source.GetBuff("攻击挂灾祸") != null && source != target)
                    await target.AddBuff("灾祸", source.GetBuff("攻击挂灾祸").Stack, 0, false, false);
                
                if (target.Alive() && source.GetBuff("攻击附带燃烧2耶") != null && source != target)
                    await target.AddBuff("燃烧", source.GetBuff("攻击附带燃烧2耶").Stack * 2, 0, false, false);
                
                // 齿刃2段 adds 伤口 at twice its stacks, then the trigger buff is removed so it applies
                // once.
                if (target.Alive() && source.GetBuff("齿刃2段") != null && source != target)
                {
                    ItemManager.Instance.TriggerGlow("齿刃");
                    await target.AddBuff("伤口", source.GetBuff("齿刃2段").Stack * 2, 0, false ,false);
                    await source.RemoveBuff(source.GetBuff("齿刃2段"));
                }
                
                // Negative 临时神力 on the target lowers its later damage, since GetDamage adds the
                // stack value.
                if (target.Alive() && source.GetBuff("伤害降低2临时力量") != null && source != target)
                    await target.AddBuff("临时神力", -source.GetBuff("伤害降低2临时力量").Stack * 2, 0, false, false);
                
                if (target.Alive() && source.GetBuff("劝善") != null && source != target)
                    await target.AddBuff("临时神力", -source.GetBuff("劝善").Stack, 0, false, false);
                
                if (target.Alive() && source.GetBuff("浸油") != null && source != target)
                    await target.AddBuff("燃烧", source.GetBuff("浸油").Stack, 0, false, false);
                
                // 处理攻击造成伤害后的触发buff
                if (source.Alive())
                {
                    // 攻击造成伤害 triggers fire after all the on-hit extras.
                    for (int i = source.Buffs.Count - 1; i >= 0; i--)
                    {
                        Buff buff = source.Buffs[i];
                        if (StringHelper.IsValidTrigger(buff, "攻击造成伤害"))
                            await buff.UseMore(null, false);
                    }
                }
            }
            else
            {
                // Non-damaging cards only play the hit effect and sound.
                PlayHitAnim(target);
            }
            
            // Armor and healing stages are skipped for a negative Config value; each stage stops
            // if the target died in the one before.
            if (!target.Alive())
                return;
                
            // 处理护甲效果
            if (Config.Armor >= 0)
                await target.GetBlock(GetArmor(source));
                
            if (!target.Alive())
                return;
                
            // 处理治疗效果
            if (Config.Heal >= 0)
            {
                int heal = GetHeal(source);
                // For 龙妹 heroes, 剑魔吸魂回血 heals 75 % cut down by the int cast: 10 → 7.
                if (Config.id == "剑魔吸魂回血" && RunManager.Instance.HeroColor == "龙妹")
                    heal = (int)(heal * 0.75f);
                await target.GetHealing(heal);
            }
            
            if (!target.Alive())
                return;
                
            // 最后处理精准射击致盲
            if (!IsDodged)
            {
                // 精准射击 cards that rolled their maximum blind the target; both this and Config.Buff
                // are skipped when the hit was dodged.
                if (StringHelper.IsValidTag("精准射击", Config.Tag) && isMax)
                    await target.AddBuff("致盲", 1, 0, false, false);
                    
                await AddBuff(source, target);
            }
        }
        
        public virtual int BaseDamage(Unit source, Unit target)
        {
            // Raw damage before buffs. Random-range attacks (Atk -1, 攻击 tag, a keyword such as
            // 伤害3-8) roll between the bounds; fixed attacks use Atk, or HPDec when Atk is
            // negative. The result is floor(Mul × value).
            if (Config.Atk == -1 && Config.Tag != null && Config.Tag.Contains("攻击") && Config.Keyword != null)
            {
                if (Config.Keyword.Any((string c) => c.Contains("伤害")))
                {
                    string hurt = Config.Keyword.First(c => c.Contains("伤害")).Substring(2);
                    int min = int.Parse(hurt.Split('-')[0]);
                    // max is exclusive: 伤害3-8 gives min 3, max 9, matching
                    // Roll3DiceWithSingleRandom's cap at maxAtk - 1.
                    int max = int.Parse(hurt.Split('-')[1]) + 1;
                    
                    // 射界 stacks, the 射击训练 shoot count and 涂毒箭头 (5 per stack on 快速射击) raise only
                    // the upper bound.
                    if (source.GetBuff("射界") != null)
                        max += source.GetBuff("射界").Stack;
                        
                    // 处理快速射击特殊加成
                    if (Id.Contains("快速射击") && RunManager.Instance != null && RunManager.Instance.Items != null) {
                        if (RunManager.Instance.Items.Any((Item it) => it.Config.Lalala == "射击训练" || it.Config.Lalala2 == "射击训练"))
                            max += RunManager.Instance.ShootCnt;
                    }
                    
                    // 涂毒箭头加成
                    Buff buff = source.GetBuff("涂毒箭头");
                    if (buff != null && source != target && Config.id.Contains("快速射击"))
                        max += buff.Stack * 5;
                        
                    // 幸运特殊计算
                    if (source.GetBuff("幸运") != null) {
                        // 幸运 skips the roll and takes the top value; a 赌命射击 tag adds stacks × its
                        // last digit first. Example: 伤害3-8, 幸运 2 stacks, tag ending in 3 → max 9 +
                        // 6 = 15 → floor(1.001 × 14) = 14.
                        if (Config.Tag.FirstOrDefault(s => s.StartsWith("赌命射击")) != null) {
                            string temp = Config.Tag.FirstOrDefault(s => s.StartsWith("赌命射击"));
                            max += source.GetBuff("幸运").Stack * int.Parse(temp.Substring(temp.Length - 1));
                        }
                        return Mathf.FloorToInt(Mul * (max - 1));
                    }
                    
                    // The roll uses the run's 随机伤害种子 generator.
                    int roll = Roll3DiceWithSingleRandom(min, max, RunManager.Instance.随机伤害种子);
                    return Mathf.FloorToInt(Mul * roll);
                }
            }
            // Fixed damage: Atk when at 0 or above, otherwise HPDec.
            return Mathf.FloorToInt(Mul * ((Config.Atk >= 0) ? Config.Atk : Config.HPDec));
        }

        public static int Roll3DiceWithSingleRandom(int minAtk, int maxAtk, System.Random rand)
        {
            // Sums three dice whose sizes split the range, which gives a centre-weighted result.
            // Example minAtk 3, maxAtk 9: length 5, dice sizes 3, 1 and 1, so values 0–3, 0–1, 0–1
            // plus 3 give 3–8, with middle values more likely. A single-value range (5, 6) has
            // length 0 and returns 5.
            var rangeTotalLength = maxAtk - minAtk - 1;

            var dice2and3Length = Mathf.FloorToInt(rangeTotalLength / 3.0f);
            var dice1Length = Mathf.FloorToInt(rangeTotalLength / 3.0f);
            var dice0Length = rangeTotalLength - dice2and3Length - dice1Length;

            // One draw feeds all three dice: bits 16–23, 8–15 and 0–7 of the non-negative seed,
            // each reduced modulo its die size plus one.
            int seed = rand.Next();
            int dice0Value = ((seed >> 16) & 0xFF) % (dice0Length + 1);
            int dice1Value = ((seed >> 8) & 0xFF) % (dice1Length + 1);
            var dice2and3Value = (seed & 0xFF) % (dice2and3Length + 1);

            // The cap keeps the result at or below maxAtk - 1, the inclusive top of the range.
            return Mathf.Min(dice0Value + dice1Value + dice2and3Value + minAtk, maxAtk - 1);
        }
        
        public virtual int GetDamage(Unit source, Unit target)
        {
            // Full damage for one hit, applied in a fixed order: base roll, roll checks, enemy
            // scaling, flat bonuses, clamp at 0, thrown-item bonuses, the turn bonus, source
            // multipliers, target multipliers, then rounding. Flat bonuses come before
            // multipliers: 6 base + 4 刺杀 = 10, doubled by 头牌 → 20.
            int rolled = BaseDamage(source, target);
            var damage = (float) rolled;
            // For 盗贼 range attacks, maxRoll is the inclusive top rebuilt with the bonuses
            // BaseDamage used; a roll equal to it sets isMax and, for 正中彩头 tags, spawns another
            // copy into hand.
            if (Config.CardColor == "盗贼" && Config.Atk == -1 && Config.Tag != null && Config.Tag.Contains("攻击") && Config.Keyword != null) {
                if (Config.Keyword.Any((string c) => c.Contains("伤害"))) {
                    string range = Config.Keyword.First(c => c.Contains("伤害")).Substring(2);
                    int maxRoll = int.Parse(range.Split('-')[1]);
                    if (source.GetBuff("射界") != null) {
                        maxRoll += source.GetBuff("射界").Stack;
                    }
                    if (source.GetBuff("幸运") != null) {
                        if (Config.Tag.FirstOrDefault(s => s.StartsWith("赌命射击")) != null) {
                            string gambleTag = Config.Tag.FirstOrDefault(s => s.StartsWith("赌命射击"));
                            maxRoll += source.GetBuff("幸运").Stack * int.Parse(gambleTag.Substring(gambleTag.Length - 1));
                        }
                    }
                    if (Id.Contains("快速射击") && RunManager.Instance != null && RunManager.Instance.Items != null && 
                        RunManager.Instance.Items.Any((Item it) => it.Config.Lalala == "射击训练" || it.Config.Lalala2 == "射击训练")) {
                        maxRoll += RunManager.Instance.ShootCnt;
                    }
                    Buff buff = source.GetBuff("涂毒箭头");
                    if (buff != null && source != target && Config.id.Contains("快速射击")) {
                        maxRoll += buff.Stack * 5;
                    }
                    if (Config.Tag != null && Config.Tag.Contains("正中彩头") && rolled == maxRoll)
                    {
                        SpawnSelf(Config.id);
                    }
                    if (rolled == maxRoll) { isMax = true; }
                }
            }
            // A roll equal to the range minimum fires the player's 弩箭最低伤害 triggers.
            if (Config.Keyword != null) {
                if (Config.Keyword.Any((string c) => c.Contains("伤害"))) {
                    string lowRange = Config.Keyword.First(c => c.Contains("伤害")).Substring(2);
                    int minRoll = int.Parse(lowRange.Split('-')[0]);
                    if (rolled == minRoll) {
                        LowestBuff();
                    }
                }
            }
            // Enemy scaling: floor 9 adds 10 %; ascension 0 adds a floored share from
            // GetAscensionData(100); normal fights at ascension 4 or more and BOSS or 大BOSS fights
            // at 5 or more add their table shares.
            if (Battle.Instance.Enemies.Contains(source) && RunManager.Instance.Map.CurrentFloor == 9)
            {
                damage += damage * 0.1f;
            }
            if (Battle.Instance.Enemies.Contains(source) && RunManager.Instance.AscensionLevel == 0)
            {
                damage += Mathf.FloorToInt(damage * Utils.ParseFloat(RunManager.Instance.GetAscensionData(100)));
            }
            if (Battle.Instance.Enemies.Contains(source) && string.IsNullOrEmpty(Battle.Instance.Config.Type) && RunManager.Instance.AscensionLevel >= 4)
            {
                damage += damage * Utils.ParseFloat(RunManager.Instance.GetAscensionData(4));
            }
            if (Battle.Instance.Enemies.Contains(source) && Battle.Instance.Config.Type == "BOSS" && RunManager.Instance.AscensionLevel >= 5)
            {
                damage += damage * Utils.ParseFloat(RunManager.Instance.GetAscensionData(5));
            }
            if (Battle.Instance.Enemies.Contains(source) && Battle.Instance.Config.Type == "大BOSS" && RunManager.Instance.AscensionLevel >= 5)
            {
                damage += damage * Utils.ParseFloat(RunManager.Instance.GetAscensionData(5));
            }
            // 闪击N adds N against a target at full HP; text that does not parse adds 0.
            if (target != null && target.CurHp == target.MaxHp && Config.Tag != null && Config.Tag
                    .Any((string tag) => tag.Contains("闪击")))
            {
                int parsed;
                int blitzBonus = int.TryParse(Config.Tag.FirstOrDefault((string tag) => tag.Contains("闪击"))?.Substring(2), out parsed)
                    ? parsed
                    : 0;
                damage += blitzBonus;
            }
            // Size doubles or halves damage dealt to others.
            if (IsBig && source != target) damage *= 2;
            if (IsSmall && source != target) damage *= 0.5f;
            // Hero-specific cuts: 多头怪 for 巫女, 老瞎眼 and 剑魔吸魂伤害 with 灵魂汲取 for 龙妹.
            Buff multiHeadBuff = source.GetBuff("多头怪");
            bool isOldBlindEye = source.Id == "老瞎眼";
            Buff soulDrainBuff = source.GetBuff("灵魂汲取");
            if (multiHeadBuff != null && RunManager.Instance.HeroColor == "巫女")
            {
                damage *= 0.65f;
            }
            if (isOldBlindEye && RunManager.Instance.HeroColor == "龙妹")
            {
                damage *= 0.72f;
            }
            if (soulDrainBuff != null && RunManager.Instance.HeroColor == "龙妹" && Id == "剑魔吸魂伤害")
            {
                damage *= 0.75f;
            }
            if (TreasureHunt != 0)
            {
                damage += TreasureHunt;
            }
            // Summons add AltAtk, then multiply by AltMul.
            if (Battle.Instance.Summons.Contains(source))
            {
                damage += (source as Enemy).AltAtk;
                damage *= (source as Enemy).AltMul;
            }
            Buff mightBuff = source.GetBuff("神力");
            // 神力 and 临时神力 add their stacks, or stacks × Config.Data for Finale cards when exactly
            // one ammo remains; 剑魔吸魂伤害 is unaffected.
            if (mightBuff != null && source != target && (Id == null || !Id.Contains("剑魔吸魂伤害")))
            {
                damage += mightBuff.Stack * ((TypeHelper.CardName(Config.Type) == "Finale" && Battle.Instance.Ammos.Count == 1 ) ? int.Parse(Config.Data) : 1);
            }
            Buff tempMightBuff = source.GetBuff("临时神力");
            if (tempMightBuff != null && source != target && (Id == null || !Id.Contains("剑魔吸魂伤害")))
            {
                damage += tempMightBuff.Stack * ((TypeHelper.CardName(Config.Type) == "Finale" && Battle.Instance.Ammos.Count == 1 ) ? int.Parse(Config.Data) : 1);
            }
            // 刺杀 adds 4, except after a weapon switch, where it needs CanChangeWeapon and more
            // than one stack, and except for 弩箭机关打随机.
            Buff assassinBuff = source.GetBuff("刺杀");
            if (assassinBuff != null && source != target)
            {
                if (changedWeapon)
                {
                    if (CanChangeWeapon && assassinBuff.Stack > 1)
                    {
                        damage += 4f;
                    }
                }
                else if (!Id.Contains("弩箭机关打随机"))
                {
                    damage += 4f;
                }
            }
            if (Battle.Instance.Player.GetBuff("镀银") != null && Config.Weapon == "铁镐")
            {
                // 镀银 gives 铁镐 cards Crystal / 50 in whole units: 130 → 2.
                damage += RunManager.Instance.Crystal / 50;
            }
            if (source.GetBuff("中邪") != null && source != target)
            {
                Buff hauntBuff = Battle.Instance.Player.GetBuff("鬼上身");
                damage += damage * ((hauntBuff != null) ? 1f : 0.5f);
            }
            Buff sharpBuff = source.GetBuff("锋利");
            if (sharpBuff != null && source != target && source.GetBuff("龙") != null)
            {
                damage += sharpBuff.Stack;
            }
            if (Id == "砍" || Id == "砍+")
            {
                if (RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "夯实基础"))
                {
                    damage += 3;
                }
            }
            if (Id.Contains("戳刺") && RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "狠心"))
            {
                damage += 7;
            }
            if (source.GetBuff("利爪") != null && Config.id.Contains("爪击"))
            {
                damage += 2;
            }
            Buff dislocateBuff = source.GetBuff("脱臼");
            if (dislocateBuff != null && source != target)
            {
                damage -= dislocateBuff.Stack;
            }
            if (source.GetBuff("破胆") != null && source != target)
            {
                damage -= 4f;
            }
            // 猎杀 adds 4 for player or summon hits on the marked unit.
            if (source == Battle.Instance.Player || Battle.Instance.Summons.Contains(source))
            {
                if (Battle.Instance.Player.GetBuff("猎杀") != null && target == Battle.Instance.Marked && target != null)
                {
                    ItemManager.Instance.TriggerGlow("猎杀");
                    damage += 4f;
                }
            }
            if (source.Id.Contains("灵蛇") && Battle.Instance.Player.GetBuff("驯蛇诀") != null)
            {
                damage += 2f;
            }
            if (source.GetBuff("阴阳转化") != null && source != target)
            {
                if (StringHelper.IsValidTag("法术", Config.Tag))
                {
                    damage += 2f;
                }
                else
                {
                    damage -= 2f;
                }
            }
            Buff favorBuff = source.GetBuff("受宠");
            if (favorBuff != null && source != target)
            {
                damage += favorBuff.Stack * 2;
            }
            Buff vigorBuff = source.GetBuff("充沛");
            if (vigorBuff != null && source != target)
            {
                damage += vigorBuff.Stack;
            }
            // 积少成多 adds 2 when the card costs 0.
            if (source.GetBuff("积少成多") != null && GetCost() == 0 && source != target)
            {
                damage += 2f;
            }
            if (source.GetBuff("轻盈") != null && Battle.Instance.CurShot == 0 && source != target && StringHelper.IsValidTag("打架", Config.Tag))
            {
                damage += 4f;
            }
            Buff stinkBuff = source.GetBuff("臭");
            if (stinkBuff != null && source != target && StringHelper.IsValidTag("打架", Config.Tag))
            {
                damage += stinkBuff.Stack;
            }
            Buff ruinBuff = source.GetBuff("毁灭");
            // 毁灭 adds 3 per stack on 终结 cards and plays its trigger effect.
            if (ruinBuff != null && source != target && KeywordHelper.HasKeyword(Config.Keyword, "终结"))
            {
                damage += ruinBuff.Stack * 3f;
                ruinBuff.InstantEfx(ruinBuff.EfxConfig.TriggerSound, ruinBuff.EfxConfig.TriggerEffect);
            }
            Buff dualWieldBuff = source.GetBuff("双持");
            if (dualWieldBuff != null && source != target && Config.Weapon == "匕首")
            {
                damage += dualWieldBuff.Stack * 2f;
            }
            Buff eyesightBuff = source.GetBuff("眼力");
            if (eyesightBuff != null && source != target && CanShot())
            {
                damage += eyesightBuff.Stack * ((TypeHelper.CardName(Config.Type) == "Finale" && Battle.Instance.Ammos.Count == 1 ) ? int.Parse(Config.Data) : 1);
            }
            Buff alchemyBuff = source.GetBuff("黄白术");
            if (alchemyBuff != null && source != target && StringHelper.IsValidTag("投掷物", Config.Tag))
            {
                damage += alchemyBuff.Stack;
            }
            // Shot ammo buffs on the source: 铅弹 adds 5 and 炎火弹 8 per stack; ShotXToMul cards take
            // none.
            if (CanShot() && TypeHelper.CardName(Config.Type) != "ShotXToMul")
            {
                Buff stoneShotBuff = source.GetBuff("石弹");
                if (stoneShotBuff != null && source != target)
                {
                    damage += 0;
                }
                Buff leadShotBuff = source.GetBuff("铅弹");
                if (leadShotBuff != null && source != target)
                {
                    damage += leadShotBuff.Stack * 5;
                }
                Buff fireShotBuff = source.GetBuff("炎火弹");
                if (fireShotBuff != null && source != target)
                {
                    damage += fireShotBuff.Stack * 8;
                }
                Buff stoneBuff = source.GetBuff("石头");
                if (stoneBuff != null && source != target)
                {
                    damage += 0;
                }
            }
            // The clamp sits before thrown-item bonuses, so a negative sum does not eat into them.
            if (damage < 0f)
            {
                damage = 0f;
            }
            // Thrown items and 震天雷 cards: 火药增强 adds 2, and each 机关手 card in hand adds 2, or 4 when
            // its id has '+'.
            if (StringHelper.IsValidTag("投掷物", Config.Tag) || Config.id == "震天雷炸敌人" || Config.id == "震天雷炸在手里" || Config.id == "震天雷炸敌人+" || Config.id == "震天雷炸在手里+")
            {
                if (RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "火药增强"))
                {
                    damage += 2;
                }
                if (Battle.Instance != null && Battle.Instance.Hand != null)
                {
                    int mechanismBonus = 0;
                    foreach (Card card in Battle.Instance.Hand)
                    {
                        if (KeywordHelper.HasKeyword(card.Config.Keyword, "机关手"))
                        {
                            mechanismBonus += card.Id.Contains("+") ? 4 : 2;
                        }
                    }
                    Debug.Log(mechanismBonus);
                    damage += mechanismBonus;
                }
            }
            damage += AttackModifierCurTurn;
            // Doublings multiply together: 属性双倍 and 头牌 on one source give ×4.
            if (source.GetBuff("属性双倍") != null && source != target)
            {
                damage *= 2f;
            }
            if (source.GetBuff("会心一击") != null && KeywordHelper.HasKeyword(Config.Keyword, "蓄力") && source != null)
            {
                damage *= 2f;
            }
            if (source.GetBuff("头牌") != null && source != target)
            {
                damage *= 2f;
            }
            if (Battle.Instance.Player.GetBuff("偏爱") != null && Battle.Instance.Summons.Count == 1 && Battle.Instance.Summons.Contains(source))
            {
                damage *= 2f;
            }
            if (source == Battle.Instance.Player && RunManager.Instance.Items.Any((Item it) => it.Id == "方天画戟") && GetCost() >= 2)
            {
                damage *= 2f;
            }
            if (source == Battle.Instance.Player && RunManager.Instance.Items.Any((Item it) => it.Id == "青冥剑") && target != null && target.CurHp * 2 <= target.MaxHp)
            {
                damage += damage * 0.5f;
            }
            Buff fullClipBuff = source.GetBuff("弹夹满时造成伤害提升25%哦");
            if (fullClipBuff != null && source != target && Battle.Instance.Ammos.Count == Battle.Instance.ShotCap)
            {
                damage += damage * fullClipBuff.Stack * 0.25f;
            }
            // 概率暴击 doubles with a 25 % chance.
            if (source.GetBuff("概率暴击") != null && source != target && Utils.随机数(0f, 1f) <= 0.25f)
            {
                damage *= 2f;
            }
            if (source.GetBuff("暴击") != null && source != target)
            {
                damage += damage * 1f;
            }
            if (source.GetBuff("重击") != null && source != target)
            {
                damage += damage * 1f;
            }
            if (source.GetBuff("幻觉：火") != null && source != target)
            {
                damage += damage;
            }
            // 虚弱 cuts 25 %, or 40 % for units other than the run's player when the player has 灵虚丹.
            if (source.GetBuff("虚弱") != null && source != target)
            {
                if (source != RunManager.Instance.Player && RunManager.Instance.Player.GetBuff("灵虚丹") != null)
                {
                    damage -= damage * 0.4f;
                }
                else
                {
                    damage -= damage * 0.25f;
                }
            }
            if (source.GetBuff("幻觉：冰") != null && source != target)
            {
                damage -= damage * 0.5f;
            }
            if (source.GetBuff("草鬼附身") != null && source != target)
            {
                damage += damage * 0.4f;
            }
            if (target != null)
            {
                // 易伤 on the target adds 33.34 %, or 50 % when the source has 碎灵丹.
                if (target.GetBuff("易伤") != null && source != target)
                {
                    damage += damage * ((source.GetBuff("碎灵丹") != null) ? 0.5f : 0.3334f);
                }
                if (target.GetBuff("中邪") != null && source != target)
                {
                    Buff targetHauntBuff = Battle.Instance.Player.GetBuff("鬼上身");
                    damage += damage * ((targetHauntBuff != null) ? 1f : 0.5f);
                }
                if (target.GetBuff("易伤蝎毒") != null && source != target)
                {
                    damage += damage;
                }
                if (target.GetBuff("幻觉：火") != null && source != target)
                {
                    damage += damage;
                }
                if (target.GetBuff("冰甲") != null && source != target)
                {
                    damage -= damage * 0.5f;
                }
                if (target.GetBuff("幻觉：冰") != null && source != target)
                {
                    damage -= damage * 0.5f;
                }
                if (target.GetBuff("草鬼附身") != null && source != target)
                {
                    damage += damage * 0.2f;
                }
                // 瞄准 adds 33.4 % per stack on shots, or 75 % per stack with 天眼 on the source.
                Buff aimBuff = target.GetBuff("瞄准");
                if (aimBuff != null && source != target && CanShot())
                {
                    damage += damage * aimBuff.Stack * ((source.GetBuff("天眼") != null) ? 0.75f : 0.334f);
                }
                // 射击标记 adds 100 % per stack and is removed here, so computing the damage spends
                // it.
                Buff shotMarkBuff = target.GetBuff("射击标记");
                if (shotMarkBuff != null && source != target && CanShot())
                {
                    damage += damage * shotMarkBuff.Stack;
                    target.RemoveBuff(shotMarkBuff);
                }
                if (target.GetBuff("模糊") != null && source != target)
                {
                    damage *= 0.5f;
                }
                if (target.GetBuff("魂伤") != null && source != target)
                {
                    // 魂伤 adds a share of the target's MaxHp: 10 % in 大BOSS fights, 20 % otherwise.
                    damage += target.MaxHp * ((Battle.Instance.Config.Type == "大BOSS") ? 0.1f : 0.2f);
                }
            }
            // Positive results below 1 become 1; others are floored. Example: 0.6 → 1, 7.9 → 7.
            if (damage > 0.001f && damage < 1f)
            {
                return 1;
            }
            return Mathf.FloorToInt(damage);
        }
        
        private async void LowestBuff()
        {
            // Fires the player's 弩箭最低伤害 triggers, iterating backwards; GetDamage starts it without
            // waiting.
            for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
            {
                Buff buff = Battle.Instance.Player.Buffs[i];
                if (StringHelper.IsValidTrigger(buff, "弩箭最低伤害"))
                {
                    await buff.UseMore(null, false);
                }
            }
        }
        
        private async Task SpawnSelf(string name, bool isUpdate = false)
        {
            // isUpdate appends '+' when missing, e.g. (快速射击, true) spawns 快速射击+. The spawned cards
            // are added to hand and the hand laid out again.
            if (!name.Contains("+") & isUpdate)
            {
                name += "+";
            }
            var list = await Battle.Instance.SpawnCards(new List<string> { name }, true, false);
            foreach (var e in list)
            {
                Battle.Instance.AddHand(e, false);
            }
            Battle.Instance.RefreshHand(0.4f, false);
        }
        
        /// <summary>
        /// Predicts the number shown on the card face. It follows GetDamage's modifier order but
        /// reads buffs from EnemySource or the player, takes ammo from position ammoOrder, and
        /// applies target 伤口, 裂伤 and 滑溜溜. isbigger adds the upper-bound bonuses to show the top of
        /// a range; it does not consume 射击标记 or play effects.
        /// </summary>
        public virtual int ShowDamage(int baseDamage, Unit target, int ammoOrder = 1, bool isbigger = false)
        {
            // Size is applied to the integer first, so halving rounds down: 7 → 3.
            if (IsBig) baseDamage *= 2;
            if (IsSmall) baseDamage /= 2;
            if (Id == "砍" || Id == "砍+")
            {
                if (RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "夯实基础"))
                {
                    baseDamage += 3;
                }
            }
            // Outside battle or after it ends, only size and 夯实基础 apply.
            if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
            {
                return baseDamage;
            }
            float damage = baseDamage;
            if (CardInfoManager.Instance != null && this == CardInfoManager.Instance.ShowedCard)
            {
                Debug.Log(damage);
            }
            // Buff owner: EnemySource for enemy intent cards, otherwise the player.
            Unit unit = ( EnemySource ?? Battle.Instance.Player );
            // Battle modifiers apply only to views flagged ForBattle.
            if (CardView != null && CardView.ForBattle)
            {
                // Mul counts only for cards not in hand.
                if (Battle.Instance.Hand == null || !Battle.Instance.Hand.Contains(this))
                {
                    damage *= Mul;
                }
                // 蛮力 adds 50 % when this card costs at least 2 now, except on views already marked
                // Used.
                if (CardView.RefreshState != CardView.CardRefreshState.Used && Battle.Instance.Player.GetBuff("蛮力") != null && Battle.Instance.CurCost - CostAfterUse(Battle.Instance.CurCost) >= 2)
                {
                    damage += damage * 0.5f;
                }
                if (unit.GetBuff("多头怪") != null && RunManager.Instance.HeroColor == "巫女")
                {
                    damage *= 0.65f;
                }
                if (TreasureHunt != 0)
                {
                    damage += TreasureHunt;
                }
                Buff mightBuff = unit.GetBuff("神力");
                if (mightBuff != null && unit != target)
                {
                    damage += mightBuff.Stack * ((TypeHelper.CardName(Config.Type) == "Finale" && Battle.Instance.Ammos.Count == 1 ) ? int.Parse(Config.Data) : 1);
                }
                Buff tempMightBuff = unit.GetBuff("临时神力");
                if (tempMightBuff != null && unit != target)
                {
                    damage += tempMightBuff.Stack * ((TypeHelper.CardName(Config.Type) == "Finale" && Battle.Instance.Ammos.Count == 1 ) ? int.Parse(Config.Data) : 1);
                }
                // The upper-bound bonuses below apply only when isbigger is set.
                Buff rangeBuff = unit.GetBuff("射界");
                if (rangeBuff != null && unit != target && isbigger)
                {
                    damage += rangeBuff.Stack;
                }
                Buff luckBuff = unit.GetBuff("幸运");
                if (luckBuff != null && Config.Tag.FirstOrDefault(s => s.StartsWith("赌命射击")) != null && isbigger)
                {
                    string temp = Config.Tag.FirstOrDefault(s => s.StartsWith("赌命射击"));
                    damage += luckBuff.Stack * int.Parse(temp.Substring(temp.Length - 1));
                }
                Buff poisonArrowBuff = unit.GetBuff("涂毒箭头");
                if (poisonArrowBuff != null && unit != target && Config.id.Contains("快速射击") && isbigger)
                {
                    damage += poisonArrowBuff.Stack * 3;
                }
                if (Id.Contains("快速射击") && RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Config.Lalala == "射击训练" || it.Config.Lalala2 == "射击训练") && isbigger)
                {
                    damage += RunManager.Instance.ShootCnt;
                }
                // 刺杀 shows a flat 4 here.
                Buff assassinBuff = unit.GetBuff("刺杀");
                if (assassinBuff != null && unit != target)
                {
                    damage += 4;
                }
                if (Battle.Instance.Player.GetBuff("镀银") != null && Config.Weapon == "铁镐")
                {
                    damage += RunManager.Instance.Crystal / 50;
                }
                if (unit.GetBuff("中邪") != null && unit != target)
                {
                    Buff hauntBuff = Battle.Instance.Player.GetBuff("鬼上身");
                    damage += damage * ((hauntBuff != null) ? 1f : 0.5f);
                }
                Buff sharpBuff = unit.GetBuff("锋利");
                if (sharpBuff != null && unit != target && unit.GetBuff("龙") != null)
                {
                    damage += sharpBuff.Stack;
                }
                if (Id.Contains("戳刺") && RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "狠心"))
                {
                    damage += 7;
                }
                if (unit.GetBuff("利爪") != null && Config.id.Contains("爪击"))
                {
                    damage += 2;
                }
                Buff dislocateBuff = unit.GetBuff("脱臼");
                if (dislocateBuff != null && unit != target)
                {
                    damage -= dislocateBuff.Stack;
                }
                if (unit.GetBuff("破胆") != null && unit != target)
                {
                    damage -= 4;
                }
                if (unit == Battle.Instance.Player || Battle.Instance.Summons.Contains(unit))
                {
                    if (Battle.Instance.Player.GetBuff("猎杀") != null && target == Battle.Instance.Marked && target != null)
                    {
                        damage += 4;
                    }
                }
                if (unit.Id.Contains("灵蛇") && Battle.Instance.Player.GetBuff("驯蛇诀") != null)
                {
                    damage += 2;
                }
                if (unit.GetBuff("阴阳转化") != null && unit != target)
                {
                    if (StringHelper.IsValidTag("法术", Config.Tag))
                    {
                        damage += 2;
                    }
                    else
                    {
                        damage -= 2;
                    }
                }
                Buff favorBuff = unit.GetBuff("受宠");
                if (favorBuff != null && unit != target)
                {
                    damage += favorBuff.Stack * 2;
                }
                Buff vigorBuff = unit.GetBuff("充沛");
                if (vigorBuff != null && unit != target)
                {
                    damage += vigorBuff.Stack;
                }
                if (unit.GetBuff("积少成多") != null && GetCost() == 0 && unit != target)
                {
                    damage += 2;
                }
                if (unit.GetBuff("轻盈") != null && Battle.Instance.CurShot == 0 && unit != target && StringHelper.IsValidTag("打架", Config.Tag))
                {
                    damage += 4;
                }
                Buff stinkBuff = unit.GetBuff("臭");
                if (stinkBuff != null && unit != target && StringHelper.IsValidTag("打架", Config.Tag))
                {
                    damage += stinkBuff.Stack;
                }
                Buff ruinBuff = unit.GetBuff("毁灭");
                if (ruinBuff != null && unit != target && KeywordHelper.HasKeyword(Config.Keyword, "终结"))
                {
                    damage += ruinBuff.Stack * 3;
                }
                Buff dualWieldBuff = unit.GetBuff("双持");
                if (dualWieldBuff != null && unit != target && Config.Weapon == "匕首")
                {
                    damage += dualWieldBuff.Stack * 2;
                }
                Buff eyesightBuff = unit.GetBuff("眼力");
                if (eyesightBuff != null && unit != target && CanShot())
                {
                    damage += eyesightBuff.Stack * ((TypeHelper.CardName(Config.Type) == "Finale" && Battle.Instance.Ammos.Count == 1 ) ? int.Parse(Config.Data) : 1);
                }
                Buff alchemyBuff = unit.GetBuff("黄白术");
                if (alchemyBuff != null && unit != target && StringHelper.IsValidTag("投掷物", Config.Tag))
                {
                    damage += alchemyBuff.Stack;
                }
                // Ammo bonus comes from the ammo at position ammoOrder (1-based), only when at
                // least as many ammo are loaded as the card shoots.
                if (unit != target && CanShot() && TypeHelper.CardName(Config.Type) != "ShotXToMul" && Battle.Instance.Ammos.Count > 0 && Battle.Instance.Ammos.Count >= GetShot())
                {
                    switch (Battle.Instance.Ammos[ammoOrder - 1])
                    {
                        case "石弹":
                            damage += 0;
                            break;
                        case "铅弹":
                            damage += 5;
                            break;
                        case "炎火弹":
                            damage += 8;
                            break;
                        case "石头":
                            damage += 0;
                            break;
                    }
                }
                if (damage < 0f)
                {
                    damage = 0f;
                }
                if (StringHelper.IsValidTag("投掷物", Config.Tag) || Config.id == "震天雷炸敌人" || Config.id == "震天雷炸在手里" || Config.id == "震天雷炸敌人+" || Config.id == "震天雷炸在手里+")
                {
                    if (RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "火药增强"))
                    {
                        damage += 2;
                    }
                    if (Battle.Instance != null && Battle.Instance.Hand != null)
                    {
                        int mechanismBonus = Battle.Instance.Hand.Where((Card hand) => KeywordHelper.HasKeyword(hand.Config.Keyword, "机关手")).Sum((Card hand) => hand.Id.Contains("+") ? 4 : 2);
                        damage += mechanismBonus;
                    }
                }
                damage += AttackModifierCurTurn;
                if (unit.GetBuff("属性双倍") != null && unit != target)
                {
                    damage *= 2;
                }
                if (unit.GetBuff("会心一击") != null && KeywordHelper.HasKeyword(Config.Keyword, "蓄力") && unit != null)
                {
                    damage *= 2;
                }
                if (unit.GetBuff("头牌") != null && unit != target)
                {
                    damage *= 2;
                }
                if (Battle.Instance.Player.GetBuff("偏爱") != null && Battle.Instance.Summons.Count == 1 && Battle.Instance.Summons.Contains(unit))
                {
                    damage *= 2;
                }
                if (RunManager.Instance.Items.Any((Item it) => it.Id == "方天画戟") && GetCost() >= 2)
                {
                    damage *= 2;
                }
                if (RunManager.Instance.Items.Any((Item it) => it.Id == "青冥剑") && target != null && target.CurHp * 2 <= target.MaxHp)
                {
                    damage += damage * 0.5f;
                }
                Buff fullClipBuff = unit.GetBuff("弹夹满时造成伤害提升25%哦");
                if (fullClipBuff != null && unit != target && Battle.Instance.Ammos.Count == Battle.Instance.ShotCap)
                {
                    damage += damage * fullClipBuff.Stack * 0.25f;
                }
                if (unit.GetBuff("暴击") != null && unit != target)
                {
                    damage += damage * 1f;
                }
                if (unit.GetBuff("重击") != null && unit != target)
                {
                    damage += damage * 1f;
                }
                if (unit.GetBuff("幻觉：火") != null && unit != target)
                {
                    damage += damage;
                }
                if (unit.GetBuff("虚弱") != null && unit != target)
                {
                    if (unit != RunManager.Instance.Player && RunManager.Instance.Player.GetBuff("灵虚丹") != null)
                    {
                        damage -= damage * 0.4f;
                    }
                    else
                    {
                        damage -= damage * 0.25f;
                    }
                }
                if (unit.GetBuff("幻觉：冰") != null && unit != target)
                {
                    damage -= damage * 0.5f;
                }
                if (unit.GetBuff("草鬼附身") != null && unit != target)
                {
                    damage += damage * 0.4f;
                }
                if (target != null)
                {
                    if (target.GetBuff("易伤") != null && unit != target)
                    {
                        damage += damage * ((unit.GetBuff("碎灵丹") != null) ? 0.5f : 0.3334f);
                    }
                    if (target.GetBuff("中邪") != null && unit != target)
                    {
                        Buff targetHauntBuff = Battle.Instance.Player.GetBuff("鬼上身");
                        damage += damage * ((targetHauntBuff != null) ? 1f : 0.5f);
                    }
                    if (target.GetBuff("易伤蝎毒") != null && unit != target)
                    {
                        damage += damage;
                    }
                    if (target.GetBuff("幻觉：火") != null && unit != target)
                    {
                        damage += damage;
                    }
                    if (target.GetBuff("冰甲") != null && unit != target)
                    {
                        damage -= damage * 0.5f;
                    }
                    if (target.GetBuff("幻觉：冰") != null && unit != target)
                    {
                        damage -= damage * 0.5f;
                    }
                    if (target.GetBuff("草鬼附身") != null && unit != target)
                    {
                        damage += damage * 0.2f;
                    }
                    Buff aimBuff = target.GetBuff("瞄准");
                    // 瞄准 boosts only the first ammo.
                    if (aimBuff != null && unit != target && CanShot() && ammoOrder == 1)
                    {
                        damage += damage * aimBuff.Stack * ((unit.GetBuff("天眼") != null) ? 0.75f : 0.334f);
                    }
                    Buff shotMarkBuff = target.GetBuff("射击标记");
                    if (shotMarkBuff != null && unit != target && CanShot())
                    {
                        damage += damage * shotMarkBuff.Stack;
                    }
                    if (target.GetBuff("模糊") != null && unit != target)
                    {
                        damage *= 0.5f;
                    }
                    if (target.GetBuff("魂伤") != null && unit != target)
                    {
                        damage += target.MaxHp * ((Battle.Instance.Config.Type == "大BOSS") ? 0.1f : 0.2f);
                    }
                    Buff slipperyBuff = target.GetBuff("滑溜溜");
                    // 滑溜溜 subtracts its stacks, clamped at 0.
                    if (slipperyBuff != null && unit != target)
                    {
                        damage -= slipperyBuff.Stack;
                        if (damage < 0f)
                        {
                            damage = 0f;
                        }
                    }
                    // Floored before wound stacks, so 伤口 and 裂伤 add whole points; 滑溜溜旧版 then caps
                    // the total at 3.
                    damage = Mathf.FloorToInt(damage);
                    Buff woundBuff = target.GetBuff("伤口");
                    if (woundBuff != null)
                    {
                        damage += woundBuff.Stack;
                    }
                    Buff lacerationBuff = target.GetBuff("裂伤");
                    if (lacerationBuff != null)
                    {
                        damage += lacerationBuff.Stack;
                    }
                    if (target.GetBuff("滑溜溜旧版") != null && damage > 3f)
                    {
                        damage = 3f;
                    }
                }
            }
            // Same rounding as GetDamage.
            if (damage > 0.001f && damage < 1f)
            {
                return 1;
            }
            if (Id == "粑粑雷")
            {
                Debug.Log(damage);
            }
            return Mathf.FloorToInt(damage);
        }
        
        public virtual int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            // Second display path; here identical to ShowDamage.
            return ShowDamage(baseDamage, target, ammoOrder);
        }
        
        public virtual int BaseArmor()
        {
            // floor(Mul × Config.Armor); with Mul 1.001, 5 stays 5.
            return Mathf.FloorToInt(Mul * Config.Armor);
        }
        
        public virtual int GetArmor(Unit source)
        {
            // Actual block: base, size, 坚韧 stacks, 夯实基础 +3 on 挡, ×2 for 头牌, integer half for 破防,
            // +2 for 强固 on 铁镐, at least 0. Example: base 5, 坚韧 2, 破防 → 7 / 2 = 3.
            int armor = BaseArmor();
            if (IsBig) armor *= 2;
            if (IsSmall) armor /= 2;
            Buff buff = source.GetBuff("坚韧");
            if (buff != null)
            {
                armor += buff.Stack;
            }
            if (Id == "挡" || Id == "挡+")
            {
                if (RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "夯实基础"))
                {
                    armor += 3;
                }
            }
            if (source.GetBuff("头牌") != null)
            {
                armor *= 2;
            }
            if (source.GetBuff("破防") != null)
            {
                armor /= 2;
            }
            if (Battle.Instance != null && Battle.Instance.Player.GetBuff("强固") != null && Config.Weapon == "铁镐")
            {
                armor += 2;
            }
            if (armor < 0)
            {
                armor = 0;
            }
            return armor;
        }

        public virtual int ShowArmor(int baseArmor)
        {
            // Display block, reading the player's buffs; 坚韧 and 破防 apply only for battle views or
            // 烟雾缭绕. AddBuff also passes 烟雾缭绕 stack counts through here. 头牌 is not applied.
            if (Battle.Instance == null)
            {
                return baseArmor;
            }
            int armor = baseArmor;
            if (IsBig) armor *= 2;
            if (IsSmall) armor /= 2;
            if (Id == "挡" || Id == "挡+")
            {
                if (RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Id == "夯实基础"))
                {
                    armor += 3;
                }
            }
            Unit player = Battle.Instance.Player;
            if ((CardView != null && CardView.ForBattle) || Id == "烟雾缭绕")
            {
                if (player != null)
                {
                    Buff buff = player.GetBuff("坚韧");
                    if (buff != null)
                    {
                        armor += buff.Stack;
                    }
                    if (player.GetBuff("破防") != null)
                    {
                        armor /= 2;
                    }
                }
            }
            if (Battle.Instance != null)
            {
                if (player?.GetBuff("强固") != null && Config.Weapon == "铁镐")
                {
                    armor += 2;
                }
            }
            if (armor >= 0)
            {
                return armor;
            }
            return 0;
        }
        
        public virtual int AltArmor(int baseArmor)
        {
            return ShowArmor(baseArmor);
        }
        
        public virtual int BaseHeal()
        {
            // floor(Mul × Config.Heal).
            return Mathf.FloorToInt(Mul * Config.Heal);
        }
        
        public int GetHeal(Unit source)
        {
            // 头牌 on the source doubles healing.
            int heal = BaseHeal();
            if (source.GetBuff("头牌") != null)
            {
                heal *= 2;
            }
            return heal;
        }
        
        public virtual int ShowHeal(int baseHeal)
        {
            // 涌动 shows healing × 1.5 floored: 5 → 7.
            int heal = baseHeal;
            if (Battle.Instance.Player.GetBuff("涌动") != null)
            {
                heal = Mathf.FloorToInt(heal * 1.5f);
            }
            return heal;
        }
        
        public virtual int AltHeal(int baseHeal)
        {
            return ShowHeal(baseHeal);
        }
        
        public virtual int ShowEnergy(int baseEnergy)
        {
            return baseEnergy;
        }
        
        public virtual int AltEnergy(int baseEnergy)
        {
            return ShowEnergy(baseEnergy);
        }
        
        public virtual int ShowCnt(int baseCnt)
        {
            // 快刀乱刺 shows usedWeaponCount + 1 as its hit count.
            if (Battle.Instance != null && Id.Contains("快刀乱刺"))
            {
                return Battle.Instance.usedWeaponCount + 1;
            }
            return baseCnt;
        }
        
        public async void PlayMetaFireAnim(Unit source, Unit target)
        {
            // After EfxConfig.CastDelay: glows the talent item, plays the fire sound, then places
            // CastEffect by CastPosition — 脚下 at the source's feet, 身上偏移 at its Hit point plus a
            // random offset of up to 0.3, 目标身上 and 目标脚下 on the first resolved target, else the
            // source's Hit point. Use does not wait for it.
            await TaskHelper.Wait(EfxConfig.CastDelay);
            if (!string.IsNullOrEmpty(Config.GlowOnTalent))
            {
                ItemManager.Instance.TriggerGlow(Config.GlowOnTalent);
            }
            if (!string.IsNullOrEmpty(EfxConfig.FireSound))
            {
                SfxManager.Instance.PlaySfx(EfxConfig.FireSound);
            }
            if (string.IsNullOrEmpty(EfxConfig.CastEffect))
            {
                return;
            }
            switch (EfxConfig.CastPosition)
            {
                case "脚下":
                    if (source.UnitView != null)
                    {
                        source.UnitView.AnimOnPoint(EfxConfig.CastEffect, source.UnitView.transform.position, true, true, false, false);
                    }
                    return;
                case "身上偏移":
                {
                    Vector3 hitPoint = source.UnitView.GetPoint("Hit", true);
                    Vector3 offset = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(-0.3f, 0.3f));
                    if (source.UnitView != null)
                    {
                        source.UnitView.AnimOnPoint(EfxConfig.CastEffect, hitPoint + offset, true, true, false, false);
                    }
                    return;
                }
                case "目标身上":
                    // GetTargets here reads or fills the same cache AreaHit uses.
                    if (GetTargets(source, target).Count > 0 && GetTargets(source, target)[0].UnitView != null)
                    {
                        GetTargets(source, target)[0].UnitView.AnimOnPoint(EfxConfig.CastEffect, GetTargets(source, target)[0].UnitView.GetPoint("Hit", false), true, true, false, false);
                    }
                    return;
                case "目标脚下":
                    if (GetTargets(source, target).Count > 0 && GetTargets(source, target)[0].UnitView != null)
                    {
                        GetTargets(source, target)[0].UnitView.AnimOnPoint(EfxConfig.CastEffect, GetTargets(source, target)[0].UnitView.transform.position, true, true, false, false);
                    }
                    return;
                default:
                    if (source.UnitView != null)
                    {
                        source.UnitView.AnimOnPoint(EfxConfig.CastEffect, source.UnitView.GetPoint("Hit", true), true, true, false, false);
                    }
                    return;
            }
        }
        
        public async void PlaySpecialMetaFireAnim(Unit source, CardEffect_ efxConfig)
        {
            // Waits this card's CastDelay but places the cast effect from the passed config at the
            // source's Hit point.
            await TaskHelper.Wait(EfxConfig.CastDelay);
            if (!string.IsNullOrEmpty(Config.GlowOnTalent))
            {
                ItemManager.Instance.TriggerGlow(Config.GlowOnTalent);
            }
            source.UnitView.AnimOnPoint(efxConfig.CastEffect, source.UnitView.GetPoint("Hit", true), true, true, false, false);
        }
        
        public void PlayChargeAnim(Unit source)
        {
            // Charge effect at the source's Hit point; ChooseEfx picks from comma lists.
            if (string.IsNullOrEmpty(EfxConfig.ChargeEffect))
            {
                return;
            }
            if (source.UnitView != null)
            {
                source.UnitView.AnimOnPoint(ChooseEfx(EfxConfig.ChargeEffect), source.UnitView.GetPoint("Hit", false), false, false, false, true);
            }
        }
        
        public void PlayFireAnim(Unit source)
        {
            // Fire effect at the source's Fire point; ChooseEfx picks from comma lists.
            if (string.IsNullOrEmpty(EfxConfig.FireEffect))
            {
                return;
            }
            if (source.UnitView != null)
            {
                source.UnitView.AnimOnPoint(ChooseEfx(EfxConfig.FireEffect), source.UnitView.GetPoint("Fire", false), false, false, false, false);
            }
        }
        
        public virtual void PlayHitAnim(Unit target, bool isSummon = false)
        {
            // Chain types draw a bolt between ThunderBoltCurPos and ThunderBoltLastPos; others
            // play the effect on the Hit point, or on Bottom when isSummon.
            if (!string.IsNullOrEmpty(EfxConfig.HitSound))
            {
                SfxManager.Instance.PlaySfx(ChooseEfx(EfxConfig.HitSound));
            }
            if (string.IsNullOrEmpty(EfxConfig.HitEffect))
            {
                return;
            }
            if (Config.Target == "闪电链" || Config.Target == "顺劈闪电链")
            {
                target.UnitView.ThunderBoltAnim(ChooseEfx(EfxConfig.HitEffect), ThunderBoltCurPos, ThunderBoltLastPos);
                return;
            }
            target.UnitView.AnimOnPoint(ChooseEfx(EfxConfig.HitEffect), target.UnitView.GetPoint(isSummon ? "Bottom" : "Hit", false), false, false, false, false);
        }
        
        public async Task AddSpawnedTask(Unit target)
        {
            // Creates the cards listed in Config.CardSpawned and sends them to hand, discard or
            // draw pile according to Config.SpawnPosition, then redraws the hand.
            if (Config.CardSpawned == null)
            {
                return;
            }
            List<string> cardIds = new List<string>();
            foreach (string entry in Config.CardSpawned)
            {
                // Count per entry: doubled when the passed unit has 头牌; 999 means fill the hand up
                // to DrawCap (DrawCap 10, hand 7 → 3); then × SpawnCntModifier.
                int cardCnt = StringHelper.GetCardCnt(entry);
                if (target.GetBuff("头牌") != null)
                {
                    cardCnt *= 2;
                }
                if (cardCnt == 999)
                {
                    cardCnt = Mathf.Max(0, Battle.Instance.DrawCap - Battle.Instance.Hand.Count);
                }
                cardCnt *= SpawnCntModifier;
                for (int i = 0; i < cardCnt; i++)
                {
                    string cardName = StringHelper.GetCardName(entry);
                    // 任意一张 entries draw a random card: the text after four characters is a tag,
                    // and a trailing '+' restricts to upgraded ids ending in '+' or '+1'.
                    if (cardName.Contains("任意一张"))
                    {
                        string tag = cardName.Substring(4);
                        List<Card_> candidates;
                        if (tag[tag.Length - 1] == '+')
                        {
                            candidates = DataManager.Instance.GetAll<Card_>().Where((Card_ c) => c.id.EndsWith("+") || c.id.EndsWith("+1")).ToList();
                            tag = tag.Substring(0, tag.Length - 1);
                        }
                        else
                        {
                            candidates = DataManager.Instance.GetAll<Card_>().Where((Card_ c) => !c.id.Contains("+")).ToList();
                        }
                        // An empty tag means any rarity 1–4 card of the hero's colour; otherwise
                        // any card carrying the tag.
                        candidates = candidates.Where((Card_ c) => string.IsNullOrEmpty(tag) && c.Rarity >= 1 && c.Rarity <= 4 && c.CardColor == Battle.Instance.Player.HeroConfig.CardColor || StringHelper.IsValidTag(tag, c.Tag)).ToList();
                        if (candidates.Count > 0)
                        {
                            cardIds.Add(candidates[Utils.随机数(0, candidates.Count)].id);
                        }
                    }
                    else
                    {
                        cardIds.Add(cardName);
                    }
                }
            }
            // SpawnCards receives whether SpawnPosition mentions 手牌 and the opposite value.
            List<Card> cardList = await Battle.Instance.SpawnCards(cardIds, Config.SpawnPosition.Contains("手牌"), !Config.SpawnPosition.Contains("手牌"));
            await TaskHelper.Wait(0.35f);
            foreach (Card card in cardList)
            {
                // Each spawned card takes the next run-wide No.
                card.No = RunManager.Instance.No++;
                if (Config.SpawnPosition.Contains("手牌"))
                {
                    // A full hand sends the spawn to the discard pile instead.
                    if (Battle.Instance.Hand.Count >= Battle.Instance.DrawCap)
                    {
                        Battle.Instance.DiscardCard(card, false);
                    }
                    else
                    {
                        Debug.Log(card.Id);
                        // The spawned view is rebound to a card rebuilt through Battle.CreateCard
                        // from a CardInfo and born, which is then added to hand.
                        Card newCard = Battle.CreateCard(new CardInfo(card), true);
                        newCard.Born();
                        card.CardView.Card = newCard;
                        newCard.CardView = card.CardView;
                        newCard.CardView.AllRefresh();
                        Battle.Instance.AddHand(newCard, false);
                        Debug.Log(newCard.Id);
                        if (Config.SpawnPosition.Contains("并且降低到0费"))
                        {
                            // 并且降低到0费 sets CostModifierCurTurn to -max(0, BaseCost): cost 2 → -2.
                            newCard.CostModifierCurTurn = -Mathf.Max(0, newCard.BaseCost());
                            newCard.CardView.Refresh();
                        }
                        if (Config.SpawnPosition.Contains("并且本回合减1费"))
                        {
                            newCard.CostModifierCurTurn = -1;
                            newCard.CardView.Refresh();
                        }
                        if (Config.SpawnPosition.Contains("并且虚无"))
                        {
                            newCard.IsFleeting = true;
                            newCard.CardView.Refresh();
                        }
                        if (Config.SpawnPosition.Contains("并升级"))
                        {
                            string newId = "";
                            // 古董 cards step a numeric suffix: X → X+1, X+3 → X+4, stopping at +12;
                            // other cards without '+' get '+'. The id changes only when
                            // DataManager has the new row, and OneMoreTimeId and OldCard.Id
                            // follow.
                            if (newCard.Config.Tag != null && newCard.Config.Tag.Contains("古董") && !newCard.Id.Contains("+12"))
                            {
                                newId = !newCard.Id.Contains("+") ? newCard.Id + "+1" : newCard.Id.Split('+')[0] + "+" + (int.Parse(newCard.Id.Split('+')[1]) + 1);
                            }
                            else if (!card.Id.Contains("+"))
                            {
                                newId = newCard.Id + "+";
                            }
                            if (DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id == newId))
                            {
                                newCard.Id = newId;
                                if (!string.IsNullOrEmpty(newCard.OneMoreTimeId))
                                {
                                    newCard.OneMoreTimeId = newId;
                                }
                                if (newCard.OldCard != null && DataManager.Instance.GetAll<Card_>().Any((Card_ ci) => ci.id == newCard.OldCard.Id + "+"))
                                {
                                    newCard.OldCard.Id = newId;
                                }
                                newCard.CardView.AllRefresh();
                            }
                        }
                        Battle.Instance.RefreshHand(0.15f, true);
                    }
                }
                else if (Config.SpawnPosition == "弃牌堆")
                {
                    // 弃牌堆 is an exact match and 抽牌堆 a substring; the card is stored as a CardInfo
                    // at a random spot in the pile, flown to its counter, and its view destroyed.
                    Battle.Instance.RandomAdd(Battle.Instance.DiscardPile, new CardInfo(card));
                    RunManager.Instance.CardFly(card.CardView.transform.position, Battle.Instance.DiscardCntText.transform.parent.position, card);
                    UnityEngine.Object.Destroy(card.CardView.gameObject);
                }
                else if (Config.SpawnPosition.Contains("抽牌堆"))
                {
                    if (Config.SpawnPosition.Contains("并且降低到0费"))
                    {
                        // For the draw pile, 并且降低到0费 uses the out-of-hand modifier.
                        card.CostModifierOutOfHand = -Mathf.Max(0, card.BaseCost());
                        card.CardView.Refresh();
                    }
                    Battle.Instance.RandomAdd(Battle.Instance.DrawPile, new CardInfo(card));
                    RunManager.Instance.CardFly(card.CardView.transform.position, Battle.Instance.DrawCntText.transform.parent.position, card);
                    UnityEngine.Object.Destroy(card.CardView.gameObject);
                }
            }
            if (Battle.Instance != null && Battle.Instance.Hand != null)
            {
                foreach (Card handCard in Battle.Instance.Hand)
                {
                    handCard.CardView.Refresh();
                    handCard.CardView.RefreshStatus(false);
                }
            }
        }
        
        public async void AddSpawned(Unit target)
        {
            // Keeps the spawn task in Battle.SpawnList while it runs and removes it when done.
            var task = AddSpawnedTask(target);
            Battle.Instance.SpawnList.Add(task);
            await task;
            if (Battle.Instance.SpawnList.Contains(task))
            {
                Battle.Instance.SpawnList.Remove(task);
            }
        }
        
        public async Task AddBuffBeforeHit(Unit target)
        {
            if (Config.BuffBeforeHit == null)
            {
                return;
            }
            foreach (string entry in Config.BuffBeforeHit)
            {
                // Each entry may list alternatives split by '/', one picked at random;
                // StringHelper splits it into buff name and count.
                List<string> options = entry.Split('/').ToList();
                string buff = options[Utils.随机数(0, options.Count)];
                string buffName = StringHelper.GetBuffName(buff);
                int buffCnt = StringHelper.GetBuffCnt(buff);
                await target.AddBuff(buffName, buffCnt);
                Debug.Log("the buff added would be " + buffCnt + " stack(s) of " + buffName);
            }
        }
        
        public virtual async Task AddBuff(Unit source, Unit target)
        {
            if (Config.Buff == null)
            {
                return;
            }
            foreach (string entry in Config.Buff)
            {
                // Same random pick per entry as AddBuffBeforeHit. 善 and 恶 entries are skipped; 头牌
                // on the source doubles counts, 烟雾缭绕 counts go through ShowArmor, and granting 幸运
                // sets Battle.isAddCount.
                List<string> options = entry.Split('/').ToList();
                string buff = options[Utils.随机数(0, options.Count)];
                string buffName = StringHelper.GetBuffName(buff);
                int buffCnt = StringHelper.GetBuffCnt(buff);
                if (buffName != "善" && buffName != "恶")
                {
                    if (source.GetBuff("头牌") != null)
                    {
                        buffCnt *= 2;
                    }
                    if (buffName == "烟雾缭绕")
                    {
                        buffCnt = ShowArmor(buffCnt);
                    }
                    await target.AddBuff(buffName, buffCnt);
                    Debug.Log("the buff added would be " + buffCnt + " stack(s) of " + buffName);
                    if (buffName == "幸运")
                    {
                        Battle.Instance.isAddCount = true;
                    }
                }
            }
        }
        
        public virtual bool CanAfford()
        {
            // Whether the card can be played now: blocked when the turn cannot end, the card is
            // locked, a player buff forbids its tag, or the hero-colour rule fails; otherwise the
            // cost must fit CurCost and any Premise must hold.
            if (!Battle.Instance.CanEndTurn)
            {
                return false;
            }
            if (IsLocked)
            {
                return false;
            }
            if (Battle.Instance.Player.GetBuff("本回合不能再出牌") != null)
            {
                return false;
            }
            if (Battle.Instance.Player.GetBuff("剑没了") != null && CanShot())
            {
                return false;
            }
            if (Battle.Instance.Player.GetBuff("灵魂锁链 阴") != null && StringHelper.IsValidTag("技能", Config.Tag))
            {
                return false;
            }
            if (Battle.Instance.Player.GetBuff("灵魂锁链 阳") != null && StringHelper.IsValidTag("攻击", Config.Tag))
            {
                return false;
            }
            if (Battle.Instance.Player.GetBuff("过热效果") != null && StringHelper.IsValidTag("射击", Config.Tag))
            {
                return false;
            }
            if (!CanAffordByColor())
            {
                return false;
            }
            // BaseCost -1 marks an unplayable card. The Premise is waived when NotForChange is
            // false, i.e. a 盗贼 card for another weapon.
            if (BaseCost() != -1 && GetCost() <= Battle.Instance.CurCost && (string.IsNullOrEmpty(Config.Premise) || !NotForChange() ||  CanAffordByPremise()))
            {
                return true;
            }
            return false;
        }
        
        private bool CanAffordByColor()
        {
            switch (Config.CardColor)
            {
                // Heroes without a colour rule pass.
                case "和尚":
                    return CanAffordByMonk();
                case "道士":
                    return CanAffordByTaoist();
                case "龙妹":
                    return CanAffordByDragon();
                case "巫女":
                    return CanAffordByShaman();
                default:
                    return true;
            }
        }
        
        private bool CanAffordByMonk()
        {
            // Harmony cards need HarmonyCap at least Config.Cost, DisHarmony cards DisHarmonyCap.
            switch (Config.CostType)
            {
                case "Harmony":
                    return Battle.Instance.HarmonyCap >= Config.Cost;
                case "DisHarmony":
                    return Battle.Instance.DisHarmonyCap >= Config.Cost;
                default:
                    return true;
            }
        }
        
        private bool CanAffordByTaoist()
        {
            // Needs enough loaded shots for the card.
            return GetShot() <= Battle.Instance.CurShot;
        }
        
        private bool CanAffordByDragon()
        {
            // 龙 form blocks 底牌 cards; 人 form with CurSan 0 blocks them too.
            if (Battle.Instance.Player.GetBuff("龙") != null && KeywordHelper.HasKeyword(Config.Keyword, "底牌"))
            {
                return false;
            }
            if (Battle.Instance.Player.GetBuff("人") != null && Battle.Instance.CurSan == 0 && KeywordHelper.HasKeyword(Config.Keyword, "底牌"))
            {
                return false;
            }
            // Sanity-costing cards and cards with a cooldown are blocked at CurSan 0; GetCooldown
            // creates a card to read SkillCD.
            if (GetSan() > 0 && Battle.Instance.CurSan == 0)
            {
                return false;
            }
            // In the 直接变龙状态 battle state, cards in GameManager's 主动技能列表 are blocked.
            if (Battle.Instance.直接变龙状态 && GameManager.Instance.主动技能列表.Contains(Id))
            {
                return false;
            }
            if (KeywordHelper.HasKeyword(Config.Keyword, "真身") && Battle.Instance.Player.GetBuff("人") != null)
            {
                return false;
            }
            if (GetCooldown() > 0 && Battle.Instance.CurSan == 0)
            {
                return false;
            }
            return true;
        }
        
        private bool CanAffordByShaman()
        {
            // Summon cards need a free slot below CharmMax unless the player has 喂食; 指向宠物 needs at
            // least one summon.
            if (TypeHelper.CardName(Config.Type) == "Summon" && Battle.Instance.Summons.Count >= Battle.Instance.CharmMax && Battle.Instance.Player.GetBuff("喂食") == null)
            {
                return false;
            }
            if (Config.Target == "指向宠物" && Battle.Instance.Summons.Count == 0)
            {
                return false;
            }
            return true;
        }
        
        private bool CanAffordByPremise()
        {
            var digitCount = 0;
            // Digits are read from index 3 until the first non-digit; the rest of the string is
            // the resource name. A 少 at index 1 makes the amount a minimum, anything else a
            // maximum. Example: digits 12 and resource 弹 as a minimum need CurShot ≥ 12.
            for (int i = 3; i < Config.Premise.Length; i++)
            {
                if (Config.Premise[i] < '0' || Config.Premise[i] > '9')
                {
                    break;
                }
                digitCount++;
            }
            int amount = int.Parse(Config.Premise.Substring(3, digitCount));
            // “至少”为下限，否则为上限
            bool atLeast = Config.Premise[1] == '少';
            string resource = Config.Premise.Substring(3 + digitCount);
            switch (resource)
            {
                case "怒":
                    if (atLeast ? Battle.Instance.CurBlood < amount : Battle.Instance.CurBlood > amount)
                        return false;
                    break;
                case "甲":
                    if (atLeast ? Battle.Instance.Player.CurArmor < amount : Battle.Instance.Player.CurArmor > amount)
                        return false;
                    break;
                case "疯狂":
                    // 疯狂 is measured as SanCap - CurSan.
                    if (atLeast ? Battle.Instance.SanCap - Battle.Instance.CurSan < amount : Battle.Instance.SanCap - Battle.Instance.CurSan > amount)
                        return false;
                    break;
                case "狗":
                    if (atLeast ? Battle.Instance.CurCharm < amount : Battle.Instance.CurCharm > amount)
                        return false;
                    break;
                case "种狗":
                    // 种狗 counts distinct summon ids, dropping the last character when the id
                    // contains '+', so X and X+ are one kind; only minimums are checked.
                    if (atLeast)
                    {
                        var kinds = new List<string>();
                        foreach (Enemy summon in Battle.Instance.Summons)
                        {
                            string summonId = summon.Id;
                            if (summonId.Contains("+"))
                            {
                                summonId = summonId.Substring(0, summonId.Length - 1);
                            }
                            if (!kinds.Contains(summonId))
                            {
                                kinds.Add(summonId);
                            }
                        }
                        if (kinds.Count < amount)
                            return false;
                    }
                    break;
                case "弹":
                    if (atLeast ? Battle.Instance.CurShot < amount : Battle.Instance.CurShot > amount)
                        return false;
                    break;
                case "弹夹":
                    if (atLeast ? Battle.Instance.ShotCap < amount : Battle.Instance.ShotCap > amount)
                        return false;
                    break;
                case "费":
                    if (atLeast)
                    {
                        // 扭曲 waives the 费 minimum.
                        if (Battle.Instance.CurCost < amount && Battle.Instance.Player.GetBuff("扭曲") == null)
                            return false;
                    }
                    else if (Battle.Instance.CurCost > amount)
                    {
                        return false;
                    }
                    break;
                case "牌":
                {
                    // Hand size excludes this card, and for minimums also one 底牌 card when
                    // present. Example: 5 cards with a 底牌 → 3 counted.
                    bool hasBottomCard = Battle.Instance.Hand.Any((Card c) => KeywordHelper.HasKeyword(c.Config.Keyword, "底牌"));
                    if (atLeast)
                    {
                        if (Battle.Instance.Hand.Count - 1 < amount)
                            return false;
                        if (hasBottomCard && Battle.Instance.Hand.Count - 2 < amount)
                            return false;
                    }
                    else if (Battle.Instance.Hand.Count - 2 > amount || (!hasBottomCard && Battle.Instance.Hand.Count - 1 > amount))
                    {
                        return false;
                    }
                    break;
                }
                case "空格":
                    // Free potion slots are PotionMax - PotionBtns.Count; a minimum fails with
                    // fewer free slots than the amount.
                    if (atLeast ? PotionManager.Instance.PotionBtns.Count > PotionManager.Instance.PotionMax - amount : PotionManager.Instance.PotionBtns.Count < PotionManager.Instance.PotionMax - amount)
                        return false;
                    break;
                case "碎银":
                    if (atLeast ? RunManager.Instance.Crystal < amount : RunManager.Instance.Crystal > amount)
                        return false;
                    break;
                case "弩":
                {
                    // 弩箭 cards in hand minus one for this card.
                    int crossbowCards = Battle.Instance.Hand.Count((Card c) => c.Config.Weapon == "弩箭") - 1;
                    if (atLeast ? crossbowCards < amount : crossbowCards > amount)
                        return false;
                    break;
                }
            }
            return true;
        }
        
        private bool NotForChange()
        {
            // False only for the 盗贼 player holding a card for a different weapon, without 应变 or
            // 疾影.
            if (Battle.Instance.Player.Id != "盗贼")
            {
                return true;
            }
            if (Battle.Instance.Player.GetBuff("应变") != null || KeywordHelper.HasKeyword(Config.Keyword, "疾影"))
            {
                return true;
            }
            if (Battle.Instance.CurWeapon != Config.Weapon && !string.IsNullOrEmpty(Config.Weapon))
            {
                return false;
            }
            return true;
        }
        
        public virtual bool CanBlood()
        {
            // Blood cost payable, or a 终结 card with at least 5 blood.
            return (Config.Blood > 0 && Battle.Instance.CurBlood >= Config.Blood) || (KeywordHelper.HasKeyword(Config.Keyword, "终结") && Battle.Instance.CurBlood >= 5);
        }
        
        public virtual bool CanShot()
        {
            // Uses shots, or its type name contains ShotX.
            return GetShot() > 0 || TypeHelper.CardName(Config.Type).Contains("ShotX");
        }
        
        public virtual bool CantUseWeapon()
        {
            // For 盗贼 only: 猎杀时刻 blocks cards for another weapon, and 不会切回匕首 blocks 匕首 cards.
            if (RunManager.Instance.HeroColor != "盗贼")
            {
                return false;
            }
            if (Battle.Instance.Player.GetBuff("猎杀时刻") != null && Config.Weapon != null && Config.Weapon != Battle.Instance.CurWeapon)
            {
                return true;
            }
            if (Battle.Instance.Player.GetBuff("不会切回匕首") != null && Config.Weapon == "匕首")
            {
                return true;
            }
            return false;
        }
        
        public virtual int BaseCost()
        {
            // For battle views of weapon cards whose 连击 condition holds, the cost comes from the α
            // row, which is created and born on each call. Size: +1 big, -1 small when this card's
            // printed cost is at least 1; Cost 2 big → 3, Cost 0 small → 0.
            if (Battle.Instance != null && Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && !string.IsNullOrEmpty(Config.Weapon) && CheckUseTwice())
            {
                Card card = Battle.CreateCard(Id + "α");
                card.Born();
                return card.Config.Cost + (IsBig ? 1 : ((IsSmall && Config.Cost >= 1) ? -1 : 0));
            }
            return Config.Cost + (IsBig ? 1 : ((IsSmall && Config.Cost >= 1) ? -1 : 0));
        }
        
        public virtual int GetCooldown()
        {
            // Creates and births a card on each call only to read SkillCD.
            Card card = Battle.CreateCard(Id);
            card.Born();
            return card.Config.SkillCD;
        }
        
        public virtual int GetCost(bool isShowingDiffWeapon = false)
        {
            // Final cost shown and paid, clamped at 0. 残血 at half HP or below, 恩赐, and 玄元丹 for 法术
            // make battle views free outright; otherwise base plus the three modifiers, then buff
            // adjustments for battle views. Example: base 2, CostModifier -1, 飞爪 2 → -1 → 0.
            if (Battle.Instance != null)
            {
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.CurHp * 2 <= Battle.Instance.Player.MaxHp && KeywordHelper.HasKeyword(Config.Keyword, "残血"))
                {
                    return 0;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("恩赐") != null)
                {
                    return 0;
                }
                if (Battle.Instance.PlayerState != BattleState.End && StringHelper.IsValidTag("法术", Config.Tag) && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("玄元丹") != null)
                {
                    return 0;
                }
            }
            int cost = BaseCost() + CostModifier + CostModifierCurTurn + CostModifierOutOfHand;
            if (Battle.Instance != null)
            {
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && GetShot() > 0 && Battle.Instance.Player.GetBuff("伏击") != null)
                {
                    cost++;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.CurBlood >= 5 && KeywordHelper.HasKeyword(Config.Keyword, "终结"))
                {
                    cost -= 3;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("封印：攻") != null && StringHelper.IsValidTag("攻击", Config.Tag))
                {
                    cost++;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("飞爪") != null && StringHelper.IsValidTag("攻击", Config.Tag))
                {
                    cost -= Battle.Instance.Player.GetBuff("飞爪").Stack;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("先祖保佑") != null && StringHelper.IsValidTag("先祖牌", Config.Tag))
                {
                    cost -= Battle.Instance.Player.GetBuff("先祖保佑").Stack;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("万法自然") != null && KeywordHelper.HasKeyword(Config.Keyword, "引导"))
                {
                    cost -= Battle.Instance.Player.GetBuff("万法自然").Stack;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("警惕") != null && Id.Contains("害怕"))
                {
                    cost -= Battle.Instance.Player.GetBuff("警惕").Stack;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("封印：防") != null && StringHelper.IsValidTag("非攻击", Config.Tag) && !KeywordHelper.HasKeyword(Config.Keyword, "底牌"))
                {
                    cost++;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Config.Type == "本回合切换过武器减费用" && Battle.Instance.weaponChanged)
                {
                    cost += int.Parse(Config.Data);
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && Battle.Instance.Player.GetBuff("绕背袭击") != null)
                {
                    cost--;
                }
                // 左撇子: the first card in hand costs 1 less, the last 1 more unless 底牌; a
                // single-card hand gets both.
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && !CardView.ForDisplay && Battle.Instance.Player.GetBuff("左撇子") != null)
                {
                    if (Battle.Instance.Hand != null && Battle.Instance.Hand.IndexOf(this) == 0)
                    {
                        cost--;
                    }
                    if (!KeywordHelper.HasKeyword(Config.Keyword, "底牌") && Battle.Instance.Hand != null && Battle.Instance.Hand.IndexOf(this) == Battle.Instance.Hand.Count - 1)
                    {
                        cost++;
                    }
                }
                // A card for another weapon costs 0 unless isShowingDiffWeapon asks for the real
                // figure.
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && !CardView.ForDisplay && !string.IsNullOrEmpty(Config.Weapon) && Config.Weapon != Battle.Instance.CurWeapon)
                {
                    cost = (isShowingDiffWeapon ? cost : 0);
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && !CardView.ForDisplay && Config.Type == "弩箭形态0费" && !string.IsNullOrEmpty(Config.Weapon) && Config.Weapon == Battle.Instance.CurWeapon)
                {
                    cost = 0;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && !CardView.ForDisplay && Battle.Instance.Player.GetBuff("强袭触发器") != null && !string.IsNullOrEmpty(Config.Weapon) && Config.Weapon == "铁镐")
                {
                    cost = 0;
                }
                if (Battle.Instance.PlayerState != BattleState.End && CardView != null && CardView.ForBattle && !CardView.ForDisplay && Battle.Instance.usedWeaponCount > 0 && Config.Tag != null && Config.Tag.Contains("连击减费"))
                {
                    cost -= Battle.Instance.usedWeaponCount;
                }
            }
            // 一鼓作气 adds 2 to 底牌 cards, also outside battle.
            if (RunManager.Instance != null && KeywordHelper.HasKeyword(Config.Keyword, "底牌") && RunManager.Instance.HasEffect("一鼓作气"))
            {
                cost += 2;
            }
            return Mathf.Max(cost, 0);
        }
        
        public virtual int GetShot()
        {
            // Resource use: config value plus permanent and per-turn modifiers; the *AfterUse
            // helpers give the pool left after paying, e.g. CurSan 4, GetSan 3 → 1.
            return Config.Shot + ShotModifier + ShotModifierCurTurn;
        }
        
        public virtual int GetSan()
        {
            return Config.San + SanModifier + SanModifierCutTurn;
        }
        
        public virtual int CostAfterUse(int curCost)
        {
            return curCost - GetCost();
        }
        
        public virtual int ShotAfterUse(int curShot)
        {
            return curShot - GetShot();
        }
        
        public virtual int SanAfterUse(int curSan)
        {
            return curSan - GetSan();
        }
        
        private string ChooseEfx(string effect)
        {
            // Full-width comma lists pick one entry: by ActionIdx for 随机 or 不重复 actions, so effect
            // and animation match, else by HitIdx in hit order. Example: a，b，c on the second hit
            // (HitIdx 1) gives b.
            if (!effect.Contains("，"))
            {
                return effect;
            }
            string[] effects = effect.Split('，');
            if (!string.IsNullOrEmpty(Config.Action) && (Config.Action.Contains("随机") || Config.Action.Contains("不重复")))
            {
                return effects[ActionIdx];
            }
            return effects[HitIdx];
        }
        
        public void RefreshWeaponColor()
        {
            // Redraws the cost text and weapon icons. 盗贼 cards for another weapon show their real
            // cost behind a grey tag; otherwise a colour tag marks a cost below or above BaseCost.
            // CostXToDo shows X and BaseCost -1 shows nothing.
            if (Battle.Instance.CurWeapon != "" && Config.CardColor == "盗贼" && Config.Weapon != null && Config.Weapon != Battle.Instance.CurWeapon)
            {
                int cost = GetCost(true);
                CardView.CostText.text = "<color=#666666>" + ((TypeHelper.CardName(Config.Type) == "CostXToDo") ? "X" : ((BaseCost() == -1) ? "" : cost.ToString()));
            }
            else
            {
                int cost = GetCost();
                CardView.CostText.text = ((cost < BaseCost()) ? "<color=#b4e36a>" : ((cost > BaseCost()) ? "<color=#d7524d>" : "")) + ((TypeHelper.CardName(Config.Type) == "CostXToDo") ? "X" : ((BaseCost() == -1) ? "" : cost.ToString()));
            }
            // Each weapon maps to an icon path; cards without one of these weapons stop after the
            // cost text.
            string weaponPath = Config.Weapon switch
            {
                "铁镐" => "Weapon/gao/gao",
                "匕首" => "Weapon/dao/dao",
                "弩箭" => "Weapon/nu/nu",
                _ => "",
            };
            if (weaponPath == "")
            {
                return;
            }
            // With no weapon chosen, the plain icon shows; otherwise plain when it matches, grey
            // plus the Switch marker when it does not.
            if (Battle.Instance.CurWeapon == "")
            {
                CardView.transform.Find(weaponPath).gameObject.SetActive(true);
                CardView.transform.Find(weaponPath + "_gray").gameObject.SetActive(false);
                return;
            }
            CardView.transform.Find(weaponPath).gameObject.SetActive(Config.Weapon == Battle.Instance.CurWeapon);
            CardView.transform.Find(weaponPath + "_gray").gameObject.SetActive(Config.Weapon != Battle.Instance.CurWeapon);
            CardView.transform.Find("Switch").gameObject.SetActive(Config.Weapon != Battle.Instance.CurWeapon);
        }
    }
}
