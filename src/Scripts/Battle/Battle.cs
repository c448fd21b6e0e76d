/*
 * Builds and populates the enemy and summon sides of a battle. EnemiesInit reads a troop prefab:
 * its children become starting enemies, tail parts, minion landing slots or small-boss landing
 * slots. It may hide units until EnemyLanding shows them, plays their entry animations and starts
 * the opening dialogue. During the fight, AddEnemy fills free minion or small-boss slots and runs
 * the scripted transitions in its special cases. AddSummon and CloneSummon place player summons
 * into slots marked free by an enabled Placeholder collider, raise the charm count and fire
 * summon-triggered buffs on the Player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using Stopwatch = System.Diagnostics.Stopwatch;
using Newtonsoft.Json;
using Steamworks;

namespace DeckBuildingGame {

    public partial class Battle : MonoBehaviour {

        // Add one or several enemy(s) with additional logic
        public async Task AddEnemy(string summonName, int summonCnt, Card card, 
            bool pushFront = false, bool pushOut = false, 
            bool isBoss = false, int healthPoint = 0) {
            // The wolf king swallows the player
            if (summonName == "狼王的肚子") {
                // The wolf king is taken to be whatever sits at Enemies[0]; the list is kept
                // sorted by home x, so this is the leftmost enemy.
                WolfKing = Enemies[0];
                if (WolfKing.GetBuff("标记") != null) {
                    await WolfKing.RemoveBuff(WolfKing.GetBuff("标记"));
                }

                Player.UnitView.SetAnim("shuizhongzhanli", 1, false);
                Vector3 startPos = Player.UnitView.transform.position;
                Vector3 endPos = WolfKing.UnitView.GetPoint("Hit");

                await TaskHelper.Wait(0.2f);

                // Overshoots the target by 15% of the distance. For example, from x=0 toward a hit
                // point at x=10, the player moves to x=11.5 while shrinking.
                Player.UnitView.MoveTo(startPos + (endPos - startPos) * 1.15f, 0.6f);
                Camera.main.GetComponent<CameraShakeController>().CameraShake(2.3f, 0.5f, 30);
                Player.UnitView.transform.DOBlendableScaleBy(new Vector3(-0.45f, -0.45f, 0), 0.6f);

                await RunManager.Instance.BlackCurtain.GetComponent<AlphaController>().FadeTo(1, 1);

                // The wolf king is parked at x=30 and then taken out of Enemies, so it is no
                // longer part of the enemy list. Execution then falls through to the summon loop
                // below with the same summonName.
                Enemies[0].UnitView.transform.position = new Vector3(30, 0, 0);
                Enemies.RemoveAt(0);

                // Scene change
                WolfBgd = ResHelper.Instantiate("游戏内场景/狼王肚子场景");
                RunManager.Instance.Background.SetActive(false);
                // Not awaited, so the curtain fades back in while the fall animation below plays.
                RunManager.Instance.BlackCurtain.GetComponent<AlphaController>().FadeTo(0, 1);

                // Player falls into the belly
                Player.UnitView.transform.position = WolfBgd.transform.Find("Pos0").position;
                Player.UnitView.MoveTo(WolfBgd.transform.Find("Pos1").position, 0.2f);
                // Each of the three hops grows the player by 0.15 on x and y. Together they undo
                // the -0.45 shrink applied during the swallow.
                await TaskHelper.Wait(Player.UnitView.transform.DOBlendableScaleBy(new Vector3(0.15f, 0.15f, 0), 0.2f));
                Player.UnitView.MoveTo(WolfBgd.transform.Find("Pos2").position, 0.2f);
                await TaskHelper.Wait(Player.UnitView.transform.DOBlendableScaleBy(new Vector3(0.15f, 0.15f, 0), 0.2f));
                Player.UnitView.MoveTo(Player.UnitView.OldPosition, 0.2f);
                await TaskHelper.Wait(Player.UnitView.transform.DOBlendableScaleBy(new Vector3(0.15f, 0.15f, 0), 0.2f));

                Player.UnitView.SetAnim("si", 1, false);
                await TaskHelper.Wait(0.5f);
                Player.UnitView.SetAnim("silezaizhanqilai", 1, true);
            }
            
            // The loop stops at whichever comes first: the requested count runs out or MinionCnt
            // reaches MinionCap. Any remaining summons are dropped silently.
            Debug.Log($"Summon minion: {summonCnt} {summonName}");
            
            // Main Logic
            while (summonCnt > 0 && MinionCnt < MinionCap) {
                summonCnt--;

                Enemy minion = new Enemy();
                // The minion is added to Enemies before its slot is chosen. Because of this, every
                // slot search below excludes the minion itself (e != minion).
                Enemies.Add(minion);
                
                // Pos = 0
                int pos = 0;
                
                // The blade boss
                if (summonName == "剑魔") {
                    // The -1 passed to Born comes before the extra health is added. Each unit of
                    // healthPoint adds 40 max HP, so healthPoint 2 gives +80, and current HP is
                    // then filled to the new max.
                    minion.Born(summonName, -1);
                    minion.MaxHp += 40 * healthPoint;
                    minion.CurHp = minion.MaxHp;
                    
                    // Linear search for the lowest slot index that no other enemy holds. If slots
                    // 0 and 1 are taken, pos ends at 2.
                    while (pos < MinionCap && Enemies.Any(e => e != minion && e.summonPos == pos)) {
                        pos++;
                    }

                    minion.summonPos = pos;
                    
                    // Switch to stage 2 
                    if (healthPoint == 0) {
                        BladeBgd = ResHelper.Instantiate("游戏内场景/场景剑魔二阶段");
                        RunManager.Instance.Background.SetActive(false);
                        minion.InterpolatedSkill = "剑魔砍";
                    }
                    
                    await minion.Spawn(pushOut 
                        ? Enemies[0].UnitView.transform.position
                        : (MinionPositions[pos] + (pushFront ? new Vector3(5, 0, 0) : Vector3.zero)), false, true);
                    
                    await TaskHelper.Wait(0.5f);
                }
                // The spider king
                else if (summonName == "国王飞升") {
                    // Before replacing the enemy whose Id is "国王", its "神力" stack is saved, so the
                    // new form can receive the same stack after the old one dies.
                    Enemy king = Enemies.FirstOrDefault(e => e.Id == "国王");
                    int strBuffCnt = king.GetBuff("神力") != null ? king.GetBuff("神力").Stack : 0;
                    
                    // MaxHp is copied before Born, and Born receives the king's current HP, so the
                    // new form starts with the king's exact health.
                    minion.MaxHp = king.MaxHp;
                    minion.Born(summonName, king.CurHp, true);
                    
                    while (pos < MinionCap && Enemies.Any(e => e != minion 
                                                              && e.summonPos == pos)) {
                        pos++;
                    }
                    
                    minion.summonPos = pos;
                    
                    // Transform
                    GameObject smoke = king.UnitView.transform.Find("Avatar")
                        .Find("Spine").Find("开场放大用的").Find("会变大的烟").gameObject;

                    // Fades every Anim_FadeOut under the smoke's grandparent except the smoke
                    // itself, so only the smoke stays visible through the transformation.
                    foreach (Anim_FadeOut fade in smoke.transform.parent.parent
                                 .GetComponentsInChildren<Anim_FadeOut>()) {
                        if (fade.gameObject != smoke) {
                            fade.FadeOut();
                        }
                    }
                    
                    // The smoke is detached from the king's hierarchy so it survives the king
                    // being moved away and killed. It is also pulled 20 units back on z.
                    smoke.transform.parent = null;
                    smoke.transform.position += new Vector3(0, 0, -20);
                    
                    // Show animation on enemy
                    RunManager.Instance.AnimOnPoint("国王二阶段啦", 
                        king.UnitView.GetPoint("Hit") + new Vector3(0, 0, -25));
                    
                    smoke.transform.DOBlendableScaleBy(new Vector3(20, 20, 0), 1);
                    
                    // Spawn king
                    await minion.Spawn(pushOut 
                            ? Enemies[0].UnitView.transform.position
                            : (MinionPositions[pos] + (pushFront ? new Vector3(5, 0, 0) : Vector3.zero)),
                        false, true);
                    
                    // The old king is moved to x=30, its "领袖直接死" buff is removed, and then it
                    // dies. The buff is removed before Die is called.
                    king.UnitView.transform.position = new Vector3(30, 0, 0);

                    await king.RemoveBuff(king.GetBuff("领袖直接死"));
                    
                    king.Die(false);
                    
                    // Scene change
                    KingBgd = ResHelper.Instantiate("游戏内场景/场景国王二阶段");
                    RunManager.Instance.Background.SetActive(false);
                    
                    // Buff init
                    if (strBuffCnt > 0) {
                        await minion.AddBuff("神力", strBuffCnt);
                    }
                    
                    await TaskHelper.Wait(0.5f);

                    smoke.GetComponent<Anim_FadeOut>().FadeOut();
                    // Destroy is delayed 0.5 seconds so the fade started on the previous line can
                    // play out.
                    Destroy(smoke, 0.5f);
                }
                // Smaller boss
                else if (isBoss) {
                    minion.Born(summonName);
                    
                    // Small bosses use negative slot numbers counting down from -1. Every enemy
                    // created by EnemiesInit holds -1, so the first free small-boss slot found is
                    // usually -2.
                    pos = -1;
                    
                    while (pos >= -SmallBossCap && Enemies.Any(e => e != minion 
                                                                    && e.summonPos == pos)) {
                        pos--;
                    }
                    
                    minion.summonPos = pos;

                    // Here healthPoint overrides current HP directly; unlike the blade boss
                    // branch, it is not a multiplier.
                    if (healthPoint != 0) {
                        minion.CurHp = healthPoint;
                    }
                    
                    // Negative slot numbers map into SmallBossPositions by absolute value minus 2:
                    // -2 uses index 0 and -3 uses index 1.
                    await minion.Spawn(pushOut 
                    ? Enemies[0].UnitView.transform.position
                    : (SmallBossPositions[Mathf.Abs(pos) - 2] + (pushFront ? new Vector3(5, 0, 0) : Vector3.zero)), false, true);
                }
                // Normal minion
                else {
                    minion.Born(summonName);
                    
                    // Find an empty pos
                    while (pos < MinionCap && Enemies.Any(e => e != minion 
                                                               && e.summonPos == pos)) {
                        pos++;
                    }

                    minion.summonPos = pos;
                    
                    // Spawn
                    await minion.Spawn(pushOut 
                        ? Enemies[0].UnitView.transform.position
                        : (MinionPositions[pos] + (pushFront ? new Vector3(5, 0, 0) : Vector3.zero)), false, true);
                }
                
                // Pushed spawns start at an offset point or at the leftmost enemy. They then jump
                // to their slot, and OldPosition is updated so the sort at the end of the method
                // sees their home position.
                if (pushFront || pushOut) {
                    minion.UnitView.JumpTo(MinionPositions[pos], 2, 0.35f, switchIdle:true);
                    minion.UnitView.OldPosition = MinionPositions[pos];

                    minion.UnitView.UpdateScale();
                }

                // animation on parent card
                card.PlayHitAnim(minion);
                
                // This unit's HP bar is hidden when it is summoned.
                if (minion.Id == "小猴子") {
                    minion.UnitView.transform.Find("HpBase").gameObject.SetActive(false);
                }
                
                // refresh intent, from history
                if (!OnEnemyTurn) minion.RefreshCurSkill();
                // InitIntent always runs. The skill refresh and intent display are skipped during
                // the enemy turn.
                minion.InitIntent();
                if (!OnEnemyTurn) minion.ShowIntent();

                // Add buff
                if (minion.Config.Buff != null) {
                    // Each config buff entry is a string that StringHelper splits into a buff name
                    // and a stack count.
                    foreach (string buff in minion.Config.Buff) {
                        string buffName = StringHelper.GetBuffName(buff);
                        int buffCnt = StringHelper.GetBuffCnt(buff);
                        await minion.AddBuff(buffName, buffCnt);
                        
                        Debug.Log($"the buff added would be {buffCnt} stack(s) of {buffName}");
                    }
                }

                // MinionCnt rises once per summon in every branch, including the boss branches, so
                // all of them count toward MinionCap.
                MinionCnt++;
            }

            // Sort minions by pos
            Enemies.Sort((em1, em2) => em1.UnitView.OldPosition.x.CompareTo(em2.UnitView.OldPosition.x));
        }

        /// <summary>
        /// This is async void and is called without await, so AddSummon continues while the unit
        /// walks from its spawn point to its slot. After a 0.3 second wait it turns around, walks
        /// to the slot in 0.3 seconds, then turns back.
        /// </summary>
        private async void SummonReturn(Enemy newSummon, int summonPos) {
            await TaskHelper.Wait(0.3f);
            
            newSummon.UnitView.TurnBack();
            newSummon.UnitView.SwitchTo("yidong");
            await newSummon.UnitView.MoveTo(SummonPositions[summonPos].position, 0.3f, switchIdle: true);
            
            newSummon.UnitView.TurnBack();
            newSummon.UnitView.SwitchTo("Idle");
        }
        
        // Multiple summon at once, each into the first free summon spot
        public async Task AddSummon(string summonName, int summonCnt, Card card, 
            bool isSummonPattern=false, int hp = 0, int atk = 0, int mul = 1, 
            Vector3 prePos = default(Vector3)) {
            // Summoning stops when the count runs out, when CurCharm reaches CharmMax, or when no
            // free slot remains.
            Debug.Log($"Summon {summonCnt} {summonName}s");
            // Main Logic
            while (summonCnt > 0 && CurCharm < CharmMax) {
                summonCnt--;
                // A slot is free while its Placeholder collider is enabled. For "符尸", the
                // single-slot result is replaced with the start of a run of three free slots.
                int summonPos = await GetSummonPos();
                if (summonName == "符尸") {
                    summonPos = GetTripleSummonPos();
                }

                Debug.Log($"summon pos is: " + summonPos);
                if (summonPos == -1) {
                    break;
                }
                
                Enemy newSummon = new Enemy();
                Summons.Add(newSummon);
                
                newSummon.Born(summonName);
                // The extra hp is added before multiplying. With base HP 5, hp 3 and mul 2, CurHp
                // becomes 16. MaxHp is only multiplied when mul is greater than 1.
                newSummon.CurHp = (newSummon.CurHp + hp) * mul;
                if (mul > 1) newSummon.MaxHp *= mul;
                newSummon.AltAtk = atk;
                newSummon.AltMul = mul;

                if (summonName == "符尸") {
                    // A "符尸" uses three slots. It sits in the last one (start + 2), and the two
                    // before it are also marked taken. A free run starting at 1 places the unit at
                    // 3 and disables 1 and 2 as well.
                    summonPos += 2;
                    
                    SummonPositions[summonPos - 1].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
                    SummonPositions[summonPos - 2].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
                }
                
                newSummon.summonPos = summonPos;
                // Disabling the Placeholder collider is what marks a slot as taken for later
                // GetSummonPos and GetTripleSummonPos calls.
                SummonPositions[summonPos].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
                
                // Vector3.zero means no starting point was given, so a summon cannot be spawned
                // exactly at the origin this way. With a starting point, the unit appears there
                // and SummonReturn walks it to the slot, while OldPosition already holds the slot.
                if (prePos != Vector3.zero) {
                    await newSummon.Spawn(prePos, true);
                    
                    newSummon.UnitView.OldPosition = SummonPositions[summonPos].position;
                    newSummon.UnitView.UpdateScale();
                    SummonReturn(newSummon, summonPos);
                }
                else {
                    await newSummon.Spawn(SummonPositions[summonPos].position, true);
                }
                
                // refresh intent, from history
                newSummon.RefreshCurSkill();
                newSummon.InitIntent();
                newSummon.ShowIntent();

                // animation on parent card
                card.PlayHitAnim(newSummon);

                // If the one first summoned, wait for a while
                if (isSummonPattern) {
                    // With isSummonPattern, each summon in the batch is followed by a 0.5 second
                    // pause.
                    await TaskHelper.Wait(0.5f);
                }
                
                // add charm
                SetCharm(CurCharm + 1, false, (prePos != Vector3.zero) ? 0.6f : 0);
                
                // Add buff
                if (newSummon.Config.Buff != null) {
                    foreach (string buff in newSummon.Config.Buff) {
                        string buffName = StringHelper.GetBuffName(buff);
                        int buffCnt = StringHelper.GetBuffCnt(buff);
                        await newSummon.AddBuff(buffName, buffCnt);
                        
                        Debug.Log($"the buff added would be {buffCnt} stack(s) of {buffName}");
                    }
                }
                
                // add battlecry
                if (!string.IsNullOrEmpty(newSummon.Config.BattleCry)) {
                    // A battlecry is a card created from the config name and used with the new
                    // summon as its argument.
                    Card card1 = CreateCard(newSummon.Config.BattleCry);
                    card1.Born();
                    card1.IsAncestor = true;
                    await card1.Use(newSummon);
                }

                // Trigger summon related effects
                for (int j = Player.Buffs.Count - 1; j >= 0; j--) {
                    if (j >= Player.Buffs.Count) {
                        j--;
                        continue;
                    }
                    
                    Buff buffSelf = Player.Buffs[j];

                    if (!StringHelper.IsValidTrigger(buffSelf, "召唤")) continue;
                    await buffSelf.UseMore();
                }
                
                // Summon names containing either of these substrings also fire the buffs that have
                // the "召唤采蜜" trigger. This happens after the generic "召唤" trigger.
                if (summonName.Contains("鬼蛾") || summonName.Contains("胡蜂")) {
                    // Trigger summon related effects
                    for (int j = Player.Buffs.Count - 1; j >= 0; j--) {
                        if (j >= Player.Buffs.Count) {
                            j--;
                            continue;
                        }
                        
                        Buff buffSelf = Player.Buffs[j];

                        if (!StringHelper.IsValidTrigger(buffSelf, "召唤采蜜")) continue;
                        await buffSelf.UseMore();
                    }
                }

                if (summonName.Contains("蜘蛛")) SpiderSummonCnt++;

                // use skills if initiative
                if (newSummon.GetBuff("先手") != null) {
                    await newSummon.SelfUse();

                    // if dead, die
                    if (!newSummon.Alive()) {
                        await newSummon.Die(false);
                    }
                    else {
                        newSummon.ShowIntent();
                    }
                }
            }
        }

        /// <summary>
        /// Copies an existing summon into one new slot. It returns early when charm is full or no
        /// slot is free. Charm is raised before the copy is born, whereas AddSummon raises it after
        /// spawning.
        /// </summary>
        public async Task CloneSummon(Enemy summon, Card card) {
            Debug.Log($"Summon a clone of {summon.Id}");

            if (CurCharm >= CharmMax) return;
            
            int summonPos = await GetSummonPos();
            if (summon.Id == "符尸") {
                summonPos = GetTripleSummonPos();
            }
            if (summonPos == -1) {
                return;
            }
                
            Enemy newSummon = new Enemy();
            Summons.Add(newSummon);

            SetCharm(CurCharm + 1, false);
            
            // The copy starts with the source's current HP. MaxHp is copied only when the source's
            // MaxHp is not negative.
            newSummon.Born(summon.Id, summon.CurHp);
            
            if (summon.MaxHp >= 0) {
                newSummon.MaxHp = summon.MaxHp;
            }
            
            newSummon.AltAtk = summon.AltAtk;
            newSummon.AltMul = summon.AltMul;

            await TaskHelper.Wait(0.5f);
            
            if (summon.Id == "符尸") {
                summonPos += 2;
                SummonPositions[summonPos - 1].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
                SummonPositions[summonPos - 2].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
            }
            newSummon.summonPos = summonPos;
            SummonPositions[summonPos].Find("Placeholder").GetComponent<BoxCollider>().enabled = false;
            
            await newSummon.Spawn(SummonPositions[summonPos].position, true);
            
            // refresh intent, from history
            newSummon.RefreshCurSkill();
            newSummon.InitIntent();
            newSummon.ShowIntent();

            // animation on parent card
            card.PlayHitAnim(newSummon);
            
            // Clone buffs
            foreach (Buff buff in summon.Buffs) {
                await newSummon.AddBuff(buff.Id, buff.Stack);
                
                Debug.Log($"the buff added would be {buff.Stack} stack(s) of {buff.Id}");
            }
            
            // add battlecry
            if (!string.IsNullOrEmpty(newSummon.Config.BattleCry)) {
                Card card1 = CreateCard(newSummon.Config.BattleCry);
                card1.Born();
                card1.IsAncestor = true;
                await card1.Use(newSummon);
            }

            // Trigger summon related effects
            for (int j = Player.Buffs.Count - 1; j >= 0; j--) {
                if (j >= Player.Buffs.Count) {
                    j--;
                    continue;
                }
                
                Buff buffSelf = Player.Buffs[j];

                if (!StringHelper.IsValidTrigger(buffSelf, "召唤")) continue;
                await buffSelf.UseMore();
            }

            if (summon.Id.Contains("蜘蛛")) SpiderSummonCnt++;

            // use skills if initiative
            if (newSummon.GetBuff("先手") != null) {
                await newSummon.SelfUse();

                // if dead, die
                if (!newSummon.Alive()) {
                    await newSummon.Die(false);
                    return;
                }

                newSummon.ShowIntent();
            }
        }

        /// <summary>
        /// Returns the lowest start index of three consecutive slots whose Placeholder colliders
        /// are all enabled, or -1 if there is none. With CharmMax 5, the starts checked are 0, 1
        /// and 2.
        /// </summary>
        private int GetTripleSummonPos() {
            for (int i = 0; i + 2 < CharmMax; i++) {
                if (Enumerable.Range(i, 3).All(k => SummonPositions[k].Find("Placeholder").GetComponent<BoxCollider>().enabled)) {
                    return i;
                }
            }
            
            return -1;
        }

        /// <summary>
        /// Returns the first slot below CharmMax with an enabled Placeholder collider, or -1 when
        /// all slots are taken.
        /// </summary>
        public async Task<int> GetSummonPos(bool isQuery = false) {
            for (int i = 0; i < CharmMax; i++) {
                if (SummonPositions[i].Find("Placeholder").GetComponent<BoxCollider>().enabled == true) {
                    return i;
                }
            }
            
            return -1;
        }

        // Initialize enemies (exclude summons)
        public async Task EnemiesInit(Troop_ levelConfig) {
            // initialize the list
            Enemies = new List<Enemy>();
            // The unit lists and per-turn dead-summon records are replaced with empty lists at the
            // start of each battle.
            Summons = new List<Enemy>();
            Ghosts = new List<Enemy>();
            DragonTails = new List<Enemy>();
            
            DeadSummonsCurTurn = new List<string>();
            DeadSummonsLastTurn = new List<string>();
            
            IntentInfoCardList = new List<Card>();
            
            // Every child of the troop prefab named in Monster1 is read in order. The name of each
            // child decides whether it is a marker or an enemy.
            GameObject refObj = ResHelper.GetAsset<GameObject>("Troops/" + levelConfig.Monster1);

            for (int i = 0; i < refObj.transform.childCount; i++)
            {
                GameObject obj = refObj.transform.GetChild(i).gameObject;

                // Read object from prefab and initialize enemies
                if (obj.name == "GameObject") {
                    // init water point:
                    if (obj.transform.Find("WaterPos") != null) {
                        // A child named "GameObject" only supplies the optional WaterPos point,
                        // which is stored in RiverLordPos.
                        RiverLordPos = obj.transform.Find("WaterPos").position;
                    }
                }

                // parse a minion landing point
                else if (obj.name.Contains("召唤点")) {
                    // Each minion landing child raises MinionCap by one and adds a slot. The
                    // slot's z is 42 plus the viewport y of its height, so points higher on screen
                    // get a larger z. For example, a viewport y of 0.3 gives local z + 42.3.
                    MinionCap++;
                    
                    // parse minion pos coord:
                    MinionPositions.Add(
                        obj.transform.localPosition + 
                        new Vector3(0, 0, 
                        42 + Camera.main.WorldToViewportPoint
                            (new Vector3(0, obj.transform.localPosition.y, 0)).y));
                }
                // parse a smaller boss landing point
                else if (obj.name.Contains("分身点")) {
                    // Small-boss landing children work the same way, filling SmallBossPositions
                    // and raising SmallBossCap.
                    SmallBossCap++;
                    
                    // parse minion pos coord:
                    SmallBossPositions.Add(
                        obj.transform.localPosition + new Vector3(0, 0, 
                            42 + Camera.main.WorldToViewportPoint
                                (new Vector3(0, obj.transform.localPosition.y, 0)).y));
                }
                
                // add each enemies
                else {
                    Enemy enemy = new Enemy();

                    // The dragon's tail is a part of the dragon
                    
                    if ((levelConfig.Monster1 == "2_B_龙王" && obj.name != "龙王1")
                        || (levelConfig.Monster1 == "4_B_剑魔" && obj.name.Contains("剑魔之魂") && obj.name != "剑魔之魂")) {
                        
                        // Tail parts go into DragonTails instead of Enemies. For "2_B_龙王" this is
                        // every child other than "龙王1"; for "4_B_剑魔" it is children whose name
                        // contains "剑魔之魂" but is not exactly that name.
                        DragonTails.Add(enemy);
                    }
                    else {
                        Enemies.Add(enemy);
                    }
                    
                    enemy.Born(obj.name);
                    // Every prefab enemy gets slot -1. This is the slot the small-boss search in
                    // AddEnemy skips past.
                    enemy.summonPos = -1;
                    
                    Vector3 pos = obj.transform.localPosition + new Vector3(0, 0, 42);

                    switch (enemy.Config.Landing) {
                        case "普通":
                            await enemy.Spawn(pos, false);

                            // Normal landers keep their home in OldPosition but are placed at
                            // viewport x=2, beyond the right edge of the screen, before the
                            // landing animation.
                            Vector3 pos1 = enemy.UnitView.OldPosition;
                            
                            pos1.x = Camera.main.ViewportToWorldPoint(new Vector3(2, 0, 0)).x;
                            enemy.UnitView.transform.position = pos1;
                            break;
                        
                        case "不动":
                            await enemy.Spawn(pos, false);
                            enemy.UnitView.SetAnim("zhanli", 1, false);
                            break;
                        
                        case "隐藏":
                        case "幽灵隐藏":
                            await enemy.Spawn(pos, false);
                            // Hidden landing types spawn inactive. EnemyLanding activates them
                            // later.
                            enemy.UnitView.gameObject.SetActive(false);
                            break;
                    }

                    if (levelConfig.EnteranceDelay > 0) {
                        // When there is an entrance delay, every enemy starts inactive, whatever
                        // its landing type, until EnemyLanding runs.
                        enemy.UnitView.gameObject.SetActive(false);
                    }
                    
                    // Add buff
                    if (enemy.Config.Buff != null) {
                        foreach (string buff in enemy.Config.Buff) {
                            string buffName = StringHelper.GetBuffName(buff);
                            int buffCnt = StringHelper.GetBuffCnt(buff);
                            await enemy.AddBuff(buffName, buffCnt);
                        
                            Debug.Log($"the buff added would be {buffCnt} stack(s) of {buffName}");
                        }
                    }
                }
            }

            // Sort enemies by pos
            Enemies.Sort((em1, em2) => em1.UnitView.OldPosition.x.CompareTo(em2.UnitView.OldPosition.x));

            // If there is any HYDRA, init hydra's properties
            if (Enemies.Any(e => e.Id == "九头蛇")) {
                // Only the first enemy with this Id gets the extra property setup.
                Enemy hydra = Enemies.First(e => e.Id == "九头蛇");

                await HydraProperty(hydra);
            }
        }

        // Landing animation for each enemy
        public async Task EnemyLanding(Troop_ levelConfig) {
            // A missing or broken entrance effect is logged and ignored, so the landing still goes
            // ahead. The pooled effect is released after its particle duration or 20 seconds,
            // whichever is longer.
            if (!string.IsNullOrWhiteSpace(levelConfig.EnteranceVfx)) {
                try {
                    // Instantiate the effect
                    string effPath = DataManager.Instance.Get<CardEffect_>(levelConfig.EnteranceVfx).CastEffect;
                    GameObject eff = ObjectPoolManager.Instance.GetObject("Effects", effPath);
                
                    ObjectPoolManager.Instance.ReleaseObject(eff,
                        Mathf.Max(20, eff.GetComponent<ParticleSystem>().main.duration));
                } catch (Exception e) {
                    Debug.LogError(e.StackTrace);
                    Debug.LogError("Failed to get entrance vfx: " + levelConfig.EnteranceVfx);
                }
            }
            
            // Delay
            if (levelConfig.EnteranceDelay > 0) {
                // EnteranceDelay is in seconds, so 1.5 waits 1500 ms.
                await Task.Delay((int)(levelConfig.EnteranceDelay * 1000));
            }
            
            // A copy of the list is iterated, so changes to Enemies during the awaited animations
            // do not break the loop.
            List<Enemy> enemiesCp = Enemies.ToList();

            foreach (Enemy obj in enemiesCp) {
                Enemy enemy = obj;

                // Every enemy is activated here, which undoes the hiding applied in EnemiesInit
                // for hidden types and entrance delays.
                enemy.UnitView.gameObject.SetActive(true);

                switch (enemy.Config.Landing) {
                    case "普通":
                        await enemy.UnitView.LandingAnim();
                        break;
                    
                    case "不动":
                    case "隐藏":
                        enemy.UnitView.SetAnim("beizhaohuan", 1, true);
                        break;
                    
                    case "幽灵隐藏":
                        // The summon animation loops only for "女幽灵". For "男幽灵", it is followed by
                        // a non-looping standing animation once it finishes.
                        await TaskHelper.Wait(enemy.UnitView.SetAnim("beizhaohuan", 1, enemy.Id == "女幽灵"));

                        if (enemy.Id == "男幽灵") {
                            enemy.UnitView.SetAnim("bianan-zhanli", 1, false, true);
                        }
                        break;
                }
                
                // Init intent
                enemy.InitIntent();
            }

            var tailsCp = DragonTails.ToList();

            // Tail parts land the same way as enemies but have no ghost case. A tail with a ghost
            // landing type is only activated.
            foreach (Enemy obj in tailsCp)
            {
                Enemy enemy = obj;

                enemy.UnitView.gameObject.SetActive(true);

                switch (enemy.Config.Landing)
                {
                    case "普通":
                        await enemy.UnitView.LandingAnim();
                        break;

                    case "不动":
                    case "隐藏":
                        enemy.UnitView.SetAnim("beizhaohuan", 1, true);
                        break;
                }

                // Init intent
                enemy.InitIntent();
            }

            // Begin battle dialogue
            await ShowDialogue("", "战斗开始");
        }
    }
}
