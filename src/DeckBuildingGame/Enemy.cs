/*
 * Runs a monster's turn cycle and its intent icon. Born resets per-battle state from the Unit_
 * config and scales HP and armor. RefreshCurSkill picks the next skill each turn. RefreshIntent
 * applies situational overrides and draws the icon and number. SelfUse plays the skill and
 * advances TurnCnt. GetCurSkill resolves the shared skill fields in the order InterpolatedSkill,
 * OverriddenSkill, then CurSkill, and writes the winner back into CurSkill. InitIntent must run
 * before any Show, Hide or Refresh call, because those read Intent and text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using Random = System.Random;
using Object = UnityEngine.Object;

namespace DeckBuildingGame {
    public class Enemy : Unit {

        //这是用不到的变量，留着备用而已
        public int summonPos; //0:unknown 1:ground 2:sky 3:ground&&sky(紫猫大王)
        //生成金币
        public int Money;
        //生成水晶
        public int Crystal;
        //初始技能次数（0到3）
        public int InitialSkill;
        //初始行动回合数，防止行动型怪物 开场就重复执行首回合技能
        public int InitialTurn;
        //怪物回合计数
        public int TurnCnt;
        //怪物回合计数用来特殊处理大王的啊啊啊
        public int GeneralSummonTurn;
        //怪物技能
        public int SpiderSummonTurn;
        /// <summary>
        /// -1 means unset. RefreshCurSkill sets it and uses it to time the kick override.
        /// </summary>
        public int HorseFaceSummonTurn;
        /// <summary>
        /// In SummonAtk, AltAtk is added first and the sum is multiplied by AltMul. Born resets
        /// them to 0 and 1, so they have no effect by default.
        /// </summary>
        public int AltAtk;
        public int AltMul;

        /// <summary>
        /// Set by ShowIntent and cleared by HideIntent and InitIntent. SelfUse plays the skill only
        /// if this was true when it started.
        /// </summary>
        public bool IntentIsShowed;
        /// <summary>
        /// Set when the general has no 兵力 buff and cleared when it resummons. Both branches that
        /// read it pick the same skill.
        /// </summary>
        public bool GeneralIsAngered;

        /// <summary>
        /// SelfUse turns a set StoneLionIsSummoned into this flag on the following use. While this
        /// is true, that use plays no skill, and ShowIntent hides the icon while two or more
        /// enemies remain.
        /// </summary>
        public bool StoneLionIsPassed;
        public bool StoneLionIsSummoned;
        /// <summary>
        /// Set after "鱼怪女祭司复活前空过" is used. On the next RefreshCurSkill it forces the revive skill
        /// and is then cleared.
        /// </summary>
        public bool MermaidPriestIsPassed;

        //强制赋值的技能
        public string OverriddenSkill;
        //技能线路
        public string InterpolatedSkill;
        //上一个技能的编号
        public int LastSkill;
        //技能
        public string CurSkill;
        //技能编号
        public int CurSkillNum;
        //僵尸回合
        public int ZombieTurn;

        /// <summary>
        /// Looked up under UnitView by InitIntent. Child objects named after each EnemyIntent type
        /// are toggled beneath it.
        /// </summary>
        public SpriteRenderer Intent;
        /// <summary>
        /// Built in Born with one weight per entry in SkillList. Indices from GetRandom index
        /// SkillList directly.
        /// </summary>
        public PseudoRandomHelper SkillRandom;
        /// <summary>
        /// Entries that are null or empty are removed in Born, so indices follow the filtered list
        /// rather than the raw config.
        /// </summary>
        public List<string> SkillList;

        /// <summary>
        /// The number label under Intent. RefreshIntent leaves it active when it hides the other
        /// children.
        /// </summary>
        private TMPro.TextMeshPro text;

        /// <summary>
        /// Caches the Card_ config of the last intent shown, so that repeated refreshes of the same
        /// skill skip the lookup.
        /// </summary>
        private Card_ oldCardConfig;

        public int 牛头人使用技能次数;

        /// <summary>
        /// 怪物诞生
        /// </summary>
        /// <param name="id"></param>
        /// <param name="curHp"></param>
        /// <param name="isRevived"></param>
        public override void Born(string id, int curHp = -1, bool isRevived = false) {
            // Every skill-timing field is reset here, so a revived unit (isRevived) also restarts
            // its cycle and only keeps its HP handling different.
            Id = id;
            IsDead = false;
            DialogueCnt = 0;
            HeroConfig = new Hero_();
            Config = DataManager.Instance.Get<Unit_>(id);
            InitialSkill = 0;
            LastSkill = -1;
            CurSkill = null;
            CurSkillNum = -1;
            GeneralSummonTurn = -1; // 如果是特殊怪才会重置;
            SpiderSummonTurn = -1; //同理
            HorseFaceSummonTurn = -1;
            AltAtk = 0;
            AltMul = 1;
            GeneralIsAngered = false;
            StoneLionIsSummoned = false;
            StoneLionIsPassed = false;
            MermaidPriestIsPassed = false;
            // Records the battle turn at birth. The 黑风老祖 rule counts its first action turn from
            // this value rather than from the battle's turn count.
            InitialTurn = Battle.Instance.TurnCnt;
            TurnCnt = 0;
            // 复制技能列表（或者空列表）
            SkillList = Config.Skill != null ? Config.Skill.Where(s => !string.IsNullOrEmpty(s)).ToList() : new List<string>();
            //初始化技能次数 InitialSkill为了确定开局怪物的出招，防止不同步的出招
            InitialSkill =
                Config.SkillPattern == "随机起点" ? RunManager.Instance.随机意图种子.Next(0, SkillList.Count) :
                Config.SkillPattern == "狐狸精随机起点" && Battle.Instance.Enemies.Count > 1 ? Battle.Instance.Enemies[0].InitialSkill :
                InitialSkill;

            //Initialise skillRandom
            List<float> weights = new List<float>();
            // All weights start equal at 1, so the first weighted pick is uniform until
            // UpdateFrequency changes them.
            for (int i = 0; i < SkillList.Count; i++) {
                weights.Add(1f);
            }
            SkillRandom = new PseudoRandomHelper(weights);

            // 设置最大和当前血量
            if (!isRevived) {
                // A negative config Hp gives a MaxHp of -5. CurHp is then taken from -Config.Hp
                // further down.
                MaxHp = Config.Hp < 0 ? -5 : (Config.Hp);
                // Scaling and fluctuation apply only to units already in Enemies. Summons keep
                // their config HP.
                if (Battle.Instance.Enemies.Contains(this)) {
                    if (Config.ModByAscension) {
                        // The multipliers compound in order. For example, base 100 on floor 9
                        // becomes 115; with ascension ≥ 7 in a normal or elite fight and a ratio
                        // of 0.1 it becomes 126.5, which is floored to 126.
                        float hp = MaxHp;
                        if (RunManager.Instance.Map.CurrentFloor == 9) {
                            hp += hp * 0.15f;
                        }
                        if (RunManager.Instance.AscensionLevel == 0) {
                            hp += Mathf.FloorToInt(hp * Utils.ParseFloat(RunManager.Instance.GetAscensionData(100)));
                        }
                        if (string.IsNullOrEmpty(Battle.Instance.Config.Type) || Battle.Instance.Config.Type == "精锐") {
                            if (RunManager.Instance.AscensionLevel >= 7) {
                                hp += hp * Utils.ParseFloat(RunManager.Instance.GetAscensionData(7));
                            }
                        }
                        if (Battle.Instance.Config.Type == "BOSS" && RunManager.Instance.AscensionLevel >= 8) {
                            hp += hp * Utils.ParseFloat(RunManager.Instance.GetAscensionData(8));
                        }
                        if (Battle.Instance.Config.Type == "大BOSS" && RunManager.Instance.AscensionLevel >= 8) {
                            hp += hp * Utils.ParseFloat(RunManager.Instance.GetAscensionData(8));
                        }
                        MaxHp  = (int) Mathf.Floor(hp);
                    }
                    // The swing is the system ratio × MaxHp × Utils.随机数(-1, 1), rounded to the
                    // nearest integer.
                    if (Config.HPFluctuation) {
                        MaxHp += Mathf.RoundToInt(Utils.ParseFloat(GameManager.GetSystemData("怪物血量浮动范围")) * MaxHp * Utils.随机数(-1, 1));
                    }
                    // Clamps the result so that scaling or fluctuation can never produce a unit
                    // with no HP.
                    if (MaxHp <= 0) {
                        MaxHp = 1;
                    }
                }
            }
            // A curHp of -1 means no HP was passed in, so the unit starts at full HP.
            if (curHp == -1) {
                CurHp = Config.Hp < 0 ? -Config.Hp : Mathf.Abs(MaxHp);
            } else {
                CurHp = curHp;
            }
            // 如果在召唤物列表里，处理装备效果：
            if (Battle.Instance.Summons.Contains(this)) {
                // && binds tighter than ||, so this reads as (硬甲 and a 赤蝎/玄龟 id) or (驯蛇诀 and a 灵蛇
                // id).
                if (Battle.Instance.Player.GetBuff("硬甲") != null && (Id.Contains("赤蝎") || Id.Contains("玄龟")) || Battle.Instance.Player.GetBuff("驯蛇诀") != null && Id.Contains("灵蛇")) {
                    if (CurHp < -MaxHp) {
                        CurHp++;
                    }
                }
            }

            // 设置护甲
            CurArmor = Config.Armor;
            // Integer math: a MaxHp of 50 adds 1 + 600 / 100 = 7 armor.
            if (Battle.Instance.Enemies.Contains(this) && Battle.Instance.IsElite && RunManager.Instance.AscensionLevel >= 10)
            {
                CurArmor += 1 + (MaxHp * 12 / 100);
            }
            // Summons face right; every other unit faces left.
            if(Battle.Instance.Summons.Contains(this)) {
                FaceRight = true;
            } else {
                FaceRight = false;
            }
            MeetCount();
        }

        /// <summary>
        /// 初始化怪物的意图
        /// </summary>
        public void InitIntent() {
            // Requires UnitView to be spawned already. Both lookups go by child name.
            Intent = UnitView.transform.Find("Intent").GetComponent<SpriteRenderer>();
            text = Intent.transform.Find("Text").GetComponent<TMPro.TextMeshPro>();
            IntentIsShowed = false;
        }

        /// <summary>
        /// 显示敌人的意图图标
        /// </summary>
        public async void ShowIntent() {
            // In this case the icon is refreshed but not shown, and IntentIsShowed keeps its
            // previous value.
            if ((StoneLionIsSummoned || StoneLionIsPassed) && Battle.Instance.Enemies.Count >= 2) { //召唤过奇怪的东西的二石狮一石狮的先祖意图被无视了
                RefreshIntent(false);
                return;
            }
            // Set before the await so that a HideIntent landing during MoveNameUp clears it. The
            // check that follows then aborts the show.
            IntentIsShowed = true;
            await UnitView.MoveNameUp();
            if (!IntentIsShowed) return;
            // Stops any scale tween from a fading hide so that the reset to 1 is not overwritten.
            Intent.transform.DOKill();
            Intent.transform.localScale = Vector3.one;
            if (UnitView != null) {
                // This id uses a much larger depth offset than other units.
                if (Id == "剑魔之魂") {
                    Intent.transform.position = UnitView.GetPoint("Top") + new Vector3(0, Intent.GetComponent<Anim_Wave>().Delta, -1.8f); //居然触发深度遮罩
                } else {
                    Intent.transform.position = UnitView.GetPoint("Top") + new Vector3(0, Intent.GetComponent<Anim_Wave>().Delta, -0.03f);
                }
                Intent.GetComponent<Anim_MoveIn>().ResetOldPos();
                Intent.gameObject.SetActive(true);
                Intent.GetComponent<Anim_FadeIn>().FadeIn();
                if (UnitView != null) {
                    UnitView.AnimOnPoint("预告出现", Intent.transform.position, true);
                }
                // Passing true forces a fresh config lookup instead of reusing oldCardConfig.
                RefreshIntent(true);
            }
        }

        /// <summary>
        /// 隐藏敌人的意图图标
        /// </summary>
        /// <param name="isFading"></param>
        public async void HideIntent(bool isFading = false) {
            Debug.Log("Intent is hidden");
            // Cleared first so that a ShowIntent still awaiting MoveNameUp stops when it resumes.
            IntentIsShowed = false;
            // The name is lowered only on a plain hide of a unit that is not stunned.
            if(isFading == false && GetBuff("击晕") == null && UnitView != null) {
                await UnitView.MoveNameDown();
            }

            // The fading path scales the icon to 1.3 over 0.2s while fading it out. It does not
            // deactivate the object itself.
            if (isFading) {
                Intent.transform.DOKill();
                Intent.transform.localScale = Vector3.one;
                Intent.transform.DOScale(new Vector3(1.3f, 1.3f, 1), 0.2f);
                Intent.GetComponent<Anim_FadeOut>().FadeOut(true);
                if (UnitView != null) {
                    UnitView.AnimOnPoint("预告结束", Intent.transform.position, false);
                }
            } else if (Intent != null) {
                Intent.transform.DOKill();
                Intent.transform.localScale = Vector3.one;
                Intent.gameObject.SetActive(false);
            } else {
                Debug.Log("Intent 不该是 null");
            }
        }

        /// <summary>
        /// 刷新敌人的意图
        /// </summary>
        /// <param name="isInitial"></param>
        public void RefreshIntent(bool isInitial = false) {
            // Each rule below writes OverriddenSkill before the icon is drawn, so later checks
            // through GetCurSkill see the earlier overrides.
            if (GetCurSkill() == "剑魔挣脱锁链3") {
                OverriddenSkill = "剑魔现身爆一下";
            }

            // A stunned unit shows no intent, and none of the override rules below run.
            if (GetBuff("击晕") != null) {
                HideIntent();
                return;
            }

            if (Config.SkillPattern.Contains("山神人") && GetBuff("神罚") != null && CurHp < 80) {
                OverriddenSkill = "山神变猪";
            }

            // Any other enemy below half its MaxHp triggers the override. The suffix is 黑 for Id
            // "妖道1" and 白 otherwise.
            if (Config.SkillPattern.Contains("妖道") && GetBuff("自私") != null) {
                foreach (Enemy enemy in Battle.Instance.Enemies) {
                    if (enemy != this && enemy.CurHp < enemy.MaxHp / 2f) {
                        OverriddenSkill = "妖道" + (Id == "妖道1" ? "黑" : "白") + "杀队友";
                    }
                }
            }

            // Applies only when no override is set yet, so it never replaces one of the rules
            // above.
            if(Config.SkillPattern.Contains("鱼怪女祭司") && Battle.Instance.Ghosts != null && Battle.Instance.Ghosts.Count > 0 && OverriddenSkill == null) {
                OverriddenSkill = "鱼怪女祭司复活前空过";
            }

            // Sets InterpolatedSkill, which GetCurSkill ranks above any override.
            if (Config.SkillPattern.Contains("猫捕头") && Battle.Instance.Enemies.Count > 1 && CurHp < MaxHp / 2f) {
                InterpolatedSkill = "猫捕头吃老鼠";
            }
            
            // Switches between the two howl variants depending on whether three enemies are
            // present. The second check sees the result of the first, so the switch only happens
            // in the direction that applies.
            if (Config.SkillPattern.Contains("狼")) {
                if (GetCurSkill() == "狼嚎" && Battle.Instance.Enemies.Count == 3) {
                    OverriddenSkill = "狼嚎人满了";
                }
                if (GetCurSkill() == "狼嚎人满了" && Battle.Instance.Enemies.Count < 3) {
                    OverriddenSkill = "狼嚎";
                }
            }
            if (Config.SkillPattern.Contains("王八") && GetCurSkill() == "鳖丞相召唤龙虾" && Battle.Instance.Enemies.Count == 3) {
                OverriddenSkill = "鳖丞相喷水";
            }
            if (Config.SkillPattern.Contains("躺八") && GetCurSkill() == "鳖丞相召唤龙虾" && Battle.Instance.Enemies.Count == 3) {
                OverriddenSkill = "鳖丞相撞击";
            }

            // No skill resolved means no icon.
            if (String.IsNullOrEmpty(GetCurSkill())) {
                HideIntent();
                return;
            }

            // oldCardConfig + 'isInitial' 避免连续调该方法的时候出现
            // 白色一闪意图的情况
            if (isInitial || oldCardConfig == null || oldCardConfig.id != GetCurSkill()) {
                oldCardConfig = DataManager.Instance.Get<Card_>(GetCurSkill());
            }
            var cardConfig = oldCardConfig; 

            if (string.IsNullOrEmpty(cardConfig.EnemyIntent)) {
                HideIntent();
                return;
            }

            // Hides every icon variant except the number label. The matching variant is enabled
            // again below.
            for (var i = 0; i < Intent.transform.childCount; i++) {
                var child = Intent.transform.GetChild(i).gameObject;
                if (child != text.gameObject) {
                    child.SetActive(false);
                }
            }

            // A throwaway card is born to this unit to compute the number. A summon uses
            // SummonAtk; an enemy aims at Player; any other unit aims at Marked.
            if (cardConfig.EnemyIntent.Contains("攻击")) {
                var rcard = Battle.CreateCard(GetCurSkill());
                rcard.Born(this);
                // 根据地方是怪还是召唤物来判断
                int dmg = Battle.Instance.Summons.Contains(this)
                    ? ExtraDmgModifierInHarm(SummonAtk())
                    : ExtraDmgModifierInHarm(rcard.GetDamage(this, Battle.Instance.Enemies.Contains(this) ? Battle.Instance.Player : Battle.Instance.Marked));
                // For example, 6 damage with Combo 3 shows "6×3". A Combo of 1 shows only "6".
                text.text = $"{dmg}{(rcard.Combo == 1 ? "" : "×" + rcard.Combo)}";

            } else if (cardConfig.EnemyIntent.Contains("回行动力")) {
                var rcard = Battle.CreateCard(GetCurSkill());
                rcard.Born(null);
                int combo = rcard.Combo;
                text.text = $"{combo}";

            } else {
                text.text = "";
            }

            var type = cardConfig.EnemyIntent;

            // Both the sprite path and the child lookup are built from the EnemyIntent string.
            // Intent needs a child named exactly after each type, or Find returns null.
            Intent.sprite = ResHelper.GetSkillSprite("UI/行动_" + type);
            Intent.transform.Find(type).gameObject.SetActive(true);
            if (UnitView != null) {
                UnitView.RefreshStatus();
            }
        }

        /// <summary>
        /// 计算召唤物的攻击伤害
        /// </summary>
        public int SummonAtk() {
            var cardConfig = DataManager.Instance.Get<Card_>(GetCurSkill());
            // A non-attack skill contributes 0.
            if (!cardConfig.EnemyIntent.Contains("攻击")) {
                return 0;
            }
            Card card = Battle.CreateCard(GetCurSkill());
            card.Born(this);
            int dmg = card.BaseDamage(this, null); // 对方是Null是为了不要召唤物代表敌人进行伤害计算
            // Buffs are added after multiplication, so AltMul never scales them. For example, base
            // 5, AltAtk 1 and AltMul 2 give 12, and a 神力 stack of 3 raises this to 15.
            dmg += AltAtk;
            dmg *= AltMul;
            Buff buff = GetBuff("神力");
            if (buff != null) {
                dmg += buff.Stack;
            }
            Buff buffTempPow = GetBuff("临时神力");
            if (buffTempPow != null) {
                dmg += buffTempPow.Stack;
            }
            if (Id.Contains("灵蛇") && Battle.Instance.Player.GetBuff("驯蛇诀") != null) {
                dmg += 2;
            }
            return dmg;
        }

        /// <summary>
        /// 清点减伤削弱滑溜溜
        /// </summary>
        public int ExtraDmgModifierInHarm(int damage) {
            // A summon's victim is Marked and an enemy's is Player. If Marked is null, the damage
            // is returned unchanged.
            Unit unit = Battle.Instance.Summons.Contains(this) ? Battle.Instance.Marked : Battle.Instance.Player;
            if (unit != null) {
                // Reductions apply in order: subtract the stack and floor at 0, then cap at 3,
                // then zero out if any summon has 牺牲. For example, 8 with a stack of 2 becomes 6,
                // which the cap turns into 3.
                Buff buff1st = unit.GetBuff("滑溜溜");
                if (buff1st != null) {
                    damage -= buff1st.Stack;
                    if (damage < 0) {
                        damage = 0;
                    }
                }
                if (unit.GetBuff("滑溜溜旧版") != null) {
                    if (damage > 3) {
                        damage = 3;
                    }
                }
                if (unit.GetBuff("灵蛇之舞") != null) {
                    if (Battle.Instance.Summons.Any(s => s.GetBuff("牺牲") != null)) {
                        damage = 0;
                    }
                }
            }
            return damage;
        }

        /// <summary>
        /// 获取当前技能
        /// </summary>
        public string GetCurSkill() {
            // The priority is InterpolatedSkill, then OverriddenSkill, then CurSkill. The winner
            // is written into CurSkill, which lets later CurSkill comparisons in RefreshCurSkill
            // see the name of an override from the last turn.
            if(!String.IsNullOrEmpty(InterpolatedSkill)) {
                CurSkill = InterpolatedSkill;
                return InterpolatedSkill;
            }
            if (!String.IsNullOrEmpty(OverriddenSkill)) {
                CurSkill = OverriddenSkill;
                return OverriddenSkill;
            }
            return CurSkill;
        }

        /// <summary>
        /// 刷新接下来要执行的技能
        /// </summary>
        public void RefreshCurSkill() {
            // LastSkill keeps the previous index so the alternating patterns below can avoid or
            // repeat it.
            LastSkill = CurSkillNum;
            // On turn 0 with a first-turn skill, every other rule is skipped. The frequency is
            // updated only if that skill is in SkillList.
            if (TurnCnt == 0 && !String.IsNullOrEmpty(Config.SkillFirstTurn)) {
                if (SkillList.Contains(Config.SkillFirstTurn)) {
                    CurSkillNum = SkillList.IndexOf(Config.SkillFirstTurn);
                    SkillRandom.UpdateFrequency(CurSkillNum);
                }
                CurSkill = Config.SkillFirstTurn;
                Debug.Log(CurSkill);
                return;
            }
            /** 以下每个怪物的技能固定特殊处理 */
            if (Config.SkillPattern.Contains("铁球劫匪")) {
                // C# % keeps the sign, so this matches TurnCnt 2, 7, 12 and so on. At TurnCnt 0,
                // -2 % 5 is -2, which does not match.
                if((TurnCnt + 1 - 3) % 5 == 0) {
                    OverriddenSkill = "铁球劫匪甩铁球";
                    return;
                }
                // Works because GetCurSkill copied the previous turn's override into CurSkill.
                if(CurSkill == "铁球劫匪甩铁球") {
                    OverriddenSkill = "铁球劫匪砸铁球";
                    CurSkillNum = -1;//防止它还能把随机技能的枚数+1
                    return;
                }
            }
            // The stack checks run in sequence on GetCurSkill, so once one of them replaces the
            // skill, the later ones no longer match.
            if (Config.SkillPattern.Contains("九尾狐")) {
                //九尾狐吸魂技能后狐灵加深
                if(GetCurSkill() == "九尾狐加狐灵") {
                    if(GetBuff("狐灵")?.Stack == 1 ){
                        OverriddenSkill = "九尾狐加狐灵2";
                    }
                }
                if(GetCurSkill() == "九尾狐加狐灵") {
                    if(GetBuff("狐灵")?.Stack == 2) {
                        OverriddenSkill = "九尾狐加狐灵3";
                    }
                }
                if(GetCurSkill() == "九尾狐加狐灵") {
                    if(GetBuff("狐灵")?.Stack == 3) {
                        OverriddenSkill = "九尾狐丢火";
                    }
                }

                //九尾狐的周期
                if ((TurnCnt + 1 - 3) % 5 == 0) {
                    OverriddenSkill = "九尾狐的吸魂";
                    return;
                }
                if(CurSkill == "九尾狐的吸魂") {
                    OverriddenSkill = "九尾狐炸";
                    CurSkillNum = -1;
                    return;
                }
            }

            if (Config.SkillPattern.Contains("妖怪和尚")) {
                // The seal skills fall on TurnCnt 1, 5, 9 and on 3, 7, 11. Defence falls on
                // TurnCnt 0, 8, 16 and is checked last.
                if ((TurnCnt + 1 - 2) % 4 == 0) {
                    OverriddenSkill = "妖怪和尚封印攻击";
                    return;
                }
                if ((TurnCnt + 1 - 4) % 4 == 0) {
                    OverriddenSkill = "妖怪和尚封印其他";
                    return;
                }
                if ((TurnCnt + 1 - 1) % 8 == 0) {
                    OverriddenSkill = "妖怪和尚防御";
                    return;
                }
            }

            // From TurnCnt 6 onward, every turn is the escape.
            if(Config.SkillPattern.Contains("宝箱") && TurnCnt + 1 > 6) {
                OverriddenSkill = "宝箱怪逃跑";
                return;
            }

            // Clears any override left over before the rules below run.
            if(Id.Contains("九头蛇头") && OverriddenSkill != null) {
                OverriddenSkill = null;
            }

            // The fixed cycles that follow fire on these TurnCnt values: this one on 2, 6, 10; 水母
            // on 4, 9; 老鼠 on 2, 5, 8; 龙女 on 4, 9; 河神 on 1, 6, 11.
            if (Config.SkillPattern.Contains("火麒麟") && (TurnCnt + 1 - 3) % 4 == 0) {
                OverriddenSkill = "火麒麟自燃";
                return;
            }

            if (Config.SkillPattern.Contains("水母") && (TurnCnt + 1 - 5) % 5 == 0) {
                OverriddenSkill = "水母带电";
                return;
            }

            if (Config.SkillPattern.Contains("老鼠") && (TurnCnt + 1 - 3) % 3 == 0) {
                OverriddenSkill = "老鼠敲锣";
                return;
            }

            if (Config.SkillPattern.Contains("龙女") && (TurnCnt + 1 - 5) % 5 == 0) {
                OverriddenSkill = "龙女唤雨";
                return;
            }

            if (Config.SkillPattern.Contains("河神") && (TurnCnt + 1 - 2) % 5 == 0) {
                OverriddenSkill = "河神洪水";
                return;
            }

            // Neither branch returns, so the base skill is still chosen below. When both apply,
            // the later assignment (the soul strike) wins.
            if (Config.SkillPattern.Contains("黑风老祖")) {
                if (Battle.Instance.TurnCnt - InitialTurn + 1 == 1) {
                    InterpolatedSkill = "黑风老祖诅咒"; //第1个行动回合
                }
                if (GetBuff("灵魂碎片") is { Stack: >= 3 }) {
                    InterpolatedSkill = "黑风老祖灵魂冲击";
                }
            }
            // TurnCnt 0 is reached here only when SkillFirstTurn is empty.
            if (Config.SkillPattern.Contains("大野猪")) {
                if (TurnCnt == 0) {
                    OverriddenSkill = "大猪歇";
                    return;
                }
                if (TurnCnt == 1) {
                    OverriddenSkill = "大猪冲撞";
                    return;
                }
                if (TurnCnt % 3 == 0 && TurnCnt != 0) {
                    OverriddenSkill = "大猪拱地";
                    return;
                }
            }
            if(Config.SkillPattern.Contains("有3张什么牌就放点啥") && Battle.Instance.CurCurse >= 3){
                OverriddenSkill = "有3张什么牌就放的东西";
                Debug.Log("Blast ready");
            }
            if (Config.SkillPattern.Contains("大王")) {
                // A summon needs 兵力, fewer than two 诛仙教 enemies and at least one turn since the
                // last summon. Without 兵力 the general becomes angered and shoots.
                var generalCount = Battle.Instance.Enemies.Count(e => e.Id.Contains("诛仙教"));
                if (generalCount < 2) {
                    if (GeneralSummonTurn == -1 || TurnCnt - GeneralSummonTurn >= 1) {
                        if (GetBuff("兵力") != null) {
                            GeneralIsAngered = false;
                            InterpolatedSkill = "大王补招小兵";
                            GeneralSummonTurn = TurnCnt;
                        }
                    }
                    if (GetBuff("兵力") == null) { // 死了小兵
                        if (GeneralIsAngered) {
                            InterpolatedSkill = "将军射箭";
                        } else {
                            GeneralIsAngered = true;
                            InterpolatedSkill = "将军射箭";
                        }
                    }
                }
            }
            if (Config.SkillPattern.Contains("马面")) {
                // Summons when fewer than two minions are present and at least four turns have
                // passed. A planned kick with no minion left becomes the ball throw.
                var countGeneral = Battle.Instance.Enemies.Count(e => e.Id.Contains("马面的小兵"));
                if (countGeneral < 2) {
                    if (GeneralSummonTurn == -1 || TurnCnt - GeneralSummonTurn >= 4) {
                        GeneralIsAngered = false;
                        InterpolatedSkill = "马面召人";
                        GeneralSummonTurn = TurnCnt;
                    }
                }
                if (GetCurSkill() == "马面踢人" && countGeneral < 1) { // 踩空了的情况就别用踢了，给他传过去一颗球
                    OverriddenSkill = "马面甩球";
                }
            }
            if (Config.SkillPattern.Contains("鬼蜘蛛")) {
                // Summons when at least three turns have passed since the last summon and fewer
                // than four enemies are present.
                if (SpiderSummonTurn == -1 || TurnCnt - SpiderSummonTurn >= 3) {
                    if (Battle.Instance.Enemies.Count < 4) {
                        InterpolatedSkill = "鬼蜘蛛招儿子";
                        SpiderSummonTurn = TurnCnt;
                    }
                }
            }
            if (Config.SkillPattern.Contains("石敢当")) {
                // Left alone after a pass, the offset is rebased. For example, Count 4 at TurnCnt
                // 5 gives 4 - 1 + 1 = 4. An index above 2 is then stepped back by one.
                if (StoneLionIsPassed && Battle.Instance.Enemies.Count < 2) {
                    StoneLionIsPassed = false;
                    InitialSkill = (SkillList.Count - TurnCnt % SkillList.Count) + 1;
                }
                if((InitialSkill + TurnCnt) % SkillList.Count > 2) {
                    InitialSkill = (InitialSkill + SkillList.Count - 1) % SkillList.Count;
                }
                Debug.Log("summon is: " + StoneLionIsSummoned + "pass is: " + StoneLionIsPassed);
            }

            if(Config.SkillPattern.Contains("鱼怪女祭司") && MermaidPriestIsPassed) {
                OverriddenSkill = "鱼怪女祭司复活";
                MermaidPriestIsPassed = false;
            }

            // IsImpAttack is indexed by this unit's position in Enemies. A false entry makes it
            // play and gain one stack of 贪玩.
            if(Config.SkillPattern.Contains("小鬼") && !Battle.Instance.IsImpAttack[Battle.Instance.Enemies.IndexOf(this)]) {
                OverriddenSkill = "小鬼玩耍";
                AddBuff("贪玩", 1);
            }

            if (Config.SkillPattern.Contains("狼王") && TurnCnt > 2) {
                OverriddenSkill = "狼王吞";
            }

            if (Config.SkillPattern.Contains("马面")) {
                // With more than one enemy, this field switches between TurnCnt and -1 on
                // successive calls. The kick therefore fires on every call that sets it.
                if (Battle.Instance.Enemies.Count > 1 && HorseFaceSummonTurn == -1) { //初始召唤一只马面「小兵」后初始化马面踢人回合
                    HorseFaceSummonTurn = TurnCnt;
                } else {
                    HorseFaceSummonTurn = -1;
                }
                if (HorseFaceSummonTurn != -1 && (TurnCnt-HorseFaceSummonTurn)%2 == 0) {
                    OverriddenSkill = "马面踢人";
                }
            }

            if (Config.SkillPattern.Contains("老猴子")) {
                int countNumber = Battle.Instance.Enemies.Count(enemy => enemy.Id == "小猴子");
                // Each small monkey adds 20%; for example, two give a 0.4 chance. This roll and
                // the one that follows use UnityEngine.Random rather than the run's seeded
                // generator.
                if (UnityEngine.Random.Range(0f, 1f) < countNumber / 5d) {
                    InterpolatedSkill = "老猴子招魂";
                }
            }

            if (Config.SkillPattern.Contains("小猴子") && UnityEngine.Random.Range(0f, 1f) < 0.15) {
                InterpolatedSkill = "小猴子撒灰";
            }

            /** 下面是通用的怪物技能组 */
            if (Config.SkillPattern == "乱放" || Config.SkillPattern.Contains("换着放") || Config.SkillPattern.Contains("尽量换着放") || Config.SkillPattern.Contains("真的换着放")) { // 动态权重
                if (Config.SkillPattern == "乱放") { // 非动态权重
                    // A weighted pick from the seeded run generator. UpdateFrequency then adjusts
                    // the weights for later picks.
                    CurSkillNum = SkillRandom.GetRandom(RunManager.Instance.随机意图种子);
                    CurSkill = SkillList[CurSkillNum];
                    SkillRandom.UpdateFrequency(CurSkillNum);
                } else {
                    // Has a 12% chance to repeat the last skill on purpose.
                    if (Config.SkillPattern.Contains("尽量换着放") && LastSkill != -1 && RunManager.Instance.随机意图种子.NextDouble() < 0.12) {
                        CurSkillNum = LastSkill;
                        CurSkill = SkillList[CurSkillNum];
                        SkillRandom.UpdateFrequency(CurSkillNum);
                    } else if (Config.SkillPattern.Contains("换着放")) {
                        // Rerolling cannot avoid a repeat with only one skill, so this falls back
                        // to the fixed rotation.
                        if (SkillList.Count == 1) {
                            Debug.Log("只有一个技能不能强行换着放呀");
                            CurSkillNum = (InitialSkill + TurnCnt) % SkillList.Count;
                            CurSkill = SkillList[CurSkillNum];
                        } else {
                            // Rerolls until the pick differs from the previous index.
                            do {
                                CurSkillNum = SkillRandom.GetRandom(RunManager.Instance.随机意图种子);
                            } while (CurSkillNum == LastSkill);
                            CurSkill = SkillList[CurSkillNum];
                            SkillRandom.UpdateFrequency(CurSkillNum);
                        }
                    } else if (Config.SkillPattern.Contains("真的换着放")) {
                        if (SkillList.Count == 1) {
                            Debug.Log("只有一个技能不能强行换着放呀");
                            CurSkillNum = (InitialSkill + TurnCnt) % SkillList.Count;
                            CurSkill = SkillList[CurSkillNum];
                        } else {
                            string lastSkill = SkillList[LastSkill];
                            CurSkill = SkillList[CurSkillNum];
                            do {
                                CurSkillNum = SkillRandom.GetRandom(RunManager.Instance.随机意图种子);
                                CurSkill = SkillList[CurSkillNum];
                            } while (lastSkill == CurSkill);
                            SkillRandom.UpdateFrequency(CurSkillNum);
                        }
                    }
                }
            } else {
                // A fixed rotation. For example, InitialSkill 1 at TurnCnt 3 with three skills
                // picks index (1 + 3) % 3 = 1.
                CurSkillNum = (InitialSkill + TurnCnt) % SkillList.Count;
                CurSkill = SkillList[CurSkillNum];
            }
        }

        /// <summary>
        /// 怪物自己使用技能（执行技能）
        /// </summary>
        public async Task SelfUse() {
            // Snapshot taken first, because HideIntent clears IntentIsShowed.
            var isIntentShowed = IntentIsShowed;
            if (isIntentShowed) {
                HideIntent(true);
            }
            // The turn after a summon becomes a passed turn, and the skill below is skipped.
            if(StoneLionIsSummoned) {
                StoneLionIsSummoned = false;
                StoneLionIsPassed = true;
            }

            // A skill plays only when the unit is not stunned, not on a passed turn, and its
            // intent was shown.
            if (GetBuff("击晕") == null && !StoneLionIsPassed && isIntentShowed) {
                if(Id.Contains("鱼怪女祭司") &&  Id.Contains("号")) {
                    UnitView.transform.Find("Avatar").Find("Spine").GetComponent<OrbController>().SpeedUp();
                }
                var cardName = GetCurSkill();
                // The displayed override plays the card of the original skill id.
                string curSkillId = (cardName == "剑魔现身爆一下") ? "剑魔挣脱锁链3" : cardName;
                Card card = Battle.CreateCard(curSkillId);
                Debug.Log(card.Id);
                card.Born(this);
                // With the player's 折射 buff, attack and 削弱 skills are skipped entirely. All other
                // skills still play.
                if (Battle.Instance.Player.GetBuff("折射") == null || string.IsNullOrEmpty(card.Config.EnemyIntent) || !(card.Config.EnemyIntent.Contains("攻击") || card.Config.EnemyIntent.Contains("削弱"))) {
                        card.IsAncestor = true; 
                        if (Battle.Instance.Summons.Contains(this)) {
                            // A summon triggers a player animation and waits 0.1s before acting.
                            Battle.Instance.Player.UnitView.SetAnim("chongzigongji", 1,true);
                            await TaskHelper.Wait(0.1f);
                        }
                        // Fire-and-forget: the name moves down 0.5s later, while card.Use is still
                        // awaited.
                        MoveNameDownAfterUse();
                        await card.Use(this);
                        // These flags are read by RefreshCurSkill and ShowIntent on later turns.
                        switch (card.Id) {

                            case "石敢当召唤":
                                StoneLionIsSummoned = true;
                                break;
                            case "鱼怪女祭司复活前空过":
                                MermaidPriestIsPassed = true;
                                break;
                        }
                }
            }

            // An interpolated turn does not advance TurnCnt, so every cycle timed by it is delayed
            // by one turn. The one interpolated skill is kept while stunned.
            if (!String.IsNullOrEmpty(InterpolatedSkill)) {
                InterpolatedSkill = (GetBuff("击晕") != null && InterpolatedSkill == "老猴子分身") ? InterpolatedSkill : null;
            } else {
                TurnCnt++;
            }
            // Overrides last one use. "蝎王变防御" is kept except on a unit whose Id is "蝎王防御".
            if (!String.IsNullOrEmpty(OverriddenSkill)) {
                if (OverriddenSkill == "蝎王变防御") {
                    OverriddenSkill = Id == "蝎王防御" ? null : OverriddenSkill;
                } else {
                    OverriddenSkill = null;
                }
            }
            // Cancels the increment above, so TurnCnt does not advance while this unit is stunned.
            if (GetBuff("击晕") != null && Id == "剑魔之魂") {
                TurnCnt--;
            }
        }

        private async void MoveNameDownAfterUse() {
            // Runs detached from SelfUse. The null check covers a view removed during the wait.
            await TaskHelper.Wait(0.5f);
            if (UnitView != null) {
                UnitView.MoveNameDown();
            }
        }

        /// <summary>
        /// 检查游戏是否结束（胜外之道）
        /// </summary>
        public override async Task CheckEnd() {
            Debug.Log("Is Checking End: " + Battle.Instance.Enemies.Count + ", " + Battle.Instance.Player.Alive());
            // A win requires an empty Enemies list and a living player.
            if (Battle.Instance.Enemies.Count == 0 && Battle.Instance.Player.Alive()) {
                // In this one battle, pending Ghosts hold off the win.
                if (Battle.Instance.Ghosts != null && Battle.Instance.Ghosts.Count > 0 && Battle.Instance.Config.Monster1 == "4_B_剑魔") {
                    return;
                }
                // This is reported on every passing check. Only the IsEnded guard below makes the
                // quit happen once.
                AchievementManager.Instance.OnBattleWin(Battle.Instance.Config.Monster1);
                if (!Battle.Instance.IsEnded) {
                    Battle.Instance.IsEnded = true;
                    await Battle.Instance.BeforeQuitLevel();
                    Battle.Instance.QuitLevel();
                }
            }
        }
    }
}
