using System;
using System.Collections.Generic;
using System.Linq;
using DeckBuildingGame;
using Steamworks;
using UnityEngine;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>Job 7: every card row played in a loaded battle through the game's own Battle (its queue, then UseFromHand),
    /// the selection screens a card opens answered by the pointer; then the rules of each card family on the state it changes.</summary>
    public class CardPlayTests
    {
        /// <summary>
        /// These read the singletons on every use, so each test sees the instances of the host it
        /// entered.
        /// </summary>
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static HandSelectionManager Hsm => HandSelectionManager.Instance;
        static DisplayManager Dm => DisplayManager.Instance;

        static readonly string[] Heroes = { "侍卫", "道士", "巫女", "龙妹", "盗贼", "和尚" };
        /// <summary>
        /// xUnit's MemberData wants rows of object[]; this gives one test case per hero.
        /// </summary>
        public static IEnumerable<object[]> HeroNames => Heroes.Select(h => new object[] { h });
        /// <summary>An enemy's skill: an intent, and no hero's colour (怪物, or none for the skills phase 1 added).</summary>
        static bool IsEnemySkill(Card_ c) => !string.IsNullOrEmpty(c.EnemyIntent) && !Heroes.Contains(c.CardColor);
        /// <summary>The hero whose battle plays a row: its colour; status, curse and son rows are played by 侍卫.</summary>
        static string HeroOf(Card_ c) => Heroes.Contains(c.CardColor) ? c.CardColor : "侍卫";
        /// <summary>盗贼's free DLC: the Steam stand-in answers it not installed unless the test installs it.</summary>
        const uint 盗贼Dlc = (uint)SteamManager.DLC.盗墓贼沙儿;

        /// <summary>
        /// All three must hold: the answering starts only once the 确认 button is up and something
        /// awaits the selection.
        /// </summary>
        static bool Selecting() => B.PlayerState == BattleState.Select && Hsm.ConfirmBtn.activeSelf && Hsm.SelectionConfirmed != null;
        static bool Picking() => Dm.IsShowed && Dm.AllowPicking > 0 && Dm.ListedCards.Count > 0 && Dm.SelectionConfirmed != null;

        /// <summary>The card on top of the draw pile, then the game's own draw (by a card when asked).</summary>
        static Card ToHand(GameHost h, string id, bool byCard = false)
        {
            // A fresh No identifies the drawn card, because the hand may already hold copies with
            // the same id.
            int no = Run.No++;
            // Index 0 is the top of the draw pile, so the next draw takes this card.
            B.DrawPile.Insert(0, new CardInfo(id, no));
            var draw = B.DrawHand(byCard);
            // The wait also stops if the draw task faults, so its exception shows instead of a
            // timeout.
            h.RunUntil(() => B.Hand.Any(c => c.No == no) || draw.IsFaulted, 5, "the draw of " + id);
            // The task wraps the error in an AggregateException, so the inner one is rethrown.
            if (draw.IsFaulted) throw draw.Exception.InnerException;
            h.Run(0.2f);
            return B.Hand.First(c => c.No == no);
        }

        static Card InHand(string id) => B.Hand.First(c => c.Id == id);
        static GameObject Face(Card c) => c.CardView.transform.Find("CardBase").gameObject;

        /// <summary>The card played as the player plays it: clicked (CardView picks it up), then a click over the trigger line (on its
        /// target, for an aiming card); then the screens the card opens, answered as the player
        /// does: a hand selection by the pointer on each card (press) and a click on 确认; a pile display by a click on the shown
        /// card (and on 确认 when it asks for more than one).</summary>
        static void Play(GameHost h, Card card, Unit target = null, Func<List<Card>, IEnumerable<Card>> pick = null)
        {
            Input.SetPointer(card.CardView.gameObject); h.Run(0.5f); // the pointer to the card first: the hand makes room for it
            h.Click(card.CardView.gameObject);
            if (card.IsAiming()) h.Click(target.UnitView.transform.Find("Avatar/Spine").gameObject);
            else { Input.SetPointer(new Vector3(Screen.width / 2f, Screen.height * 0.6f)); h.Key(KeyCode.Mouse0); }
            // At most 6 screens are answered per card; the loop leaves as soon as none is open.
            for (int step = 0; step < 6; step++)
            {
                h.RunUntil(() => PlayersTurn() || Selecting() || Picking() || B.PlayerState == BattleState.End, 20, "the use of " + card.Id);
                if (Selecting())
                {
                    // A count under 500 is taken as it stands, a count over 6660 loses 6660 (6662
                    // picks 2), and anything between picks 1.
                    int n = Hsm.SelectionCnt < 500 ? Hsm.SelectionCnt : Hsm.SelectionCnt > 6660 ? Hsm.SelectionCnt - 6660 : 1;
                    // Only cards the selection lets the player pick are offered to the chooser.
                    var shown = B.Hand.Where(c => c.CardView.CanSelect).ToList();
                    foreach (var c in (pick ?? (l => l.Take(n)))(shown).ToList())
                    {
                        Input.SetPointer(c.CardView.gameObject); h.Run(0.1f); // Battle.CheckHoverHand makes it HoverHand
                        Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
                        Input.ReleaseKey(KeyCode.Mouse0); EngineLoop.Frame();
                    }
                    h.Click(Hsm.ConfirmBtn);
                }
                else if (Picking())
                {
                    // Clicks made while the click delay runs are not taken.
                    h.RunUntil(() => Run.ClickDelay <= 0, 2, "the display's click delay");
                    var chosen = (pick ?? (l => l.Take(Dm.AllowPicking)))(Dm.ListedCards.ToList()).ToList();
                    foreach (var c in chosen) h.Click(Face(c));
                    // A single pick closes the display by itself; more than one pick, or a
                    // removal, needs 确认.
                    if (Dm.AllowPicking > 1 || Dm.IsRemove) h.Click(Dm.ConfirmBtn);
                }
                else break;
                h.Run(0.3f);
            }
        }

        static void EndTurn(GameHost h)
        {
            int turn = B.TurnCnt;
            h.Key(KeyCode.E); // 结束回合
            // && binds tighter than ||: either the next player's turn or the end of the battle.
            h.RunUntil(() => B.TurnCnt == turn + 1 && PlayersTurn() || B.PlayerState == BattleState.End, 30, "the next turn");
        }

        static Unit TargetOf(Card card)
        {
            var aim = card.AimingLayer();
            // An aiming layer naming Enemy targets the first enemy, one naming Summon the first
            // summon, any other the player, and no layer means no target.
            return aim == null ? null : aim.Contains("Enemy") ? B.Enemies.FirstOrDefault() : aim.Contains("Summon") ? B.Summons.FirstOrDefault() : B.Player;
        }

        static List<string> NewExceptions(int from) =>
            EngineLoop.Exceptions.Skip(from).Select(e => e.GetType().Name + " " + e.Message + " " + (e.StackTrace ?? "").Split('\n').FirstOrDefault(l => l.Contains("/src/"))?.Trim()).Distinct().ToList();

        static void Sturdy()
        {
            // 999 HP outlasts any card or enemy turn in these runs.
            foreach (var e in B.Enemies) { e.MaxHp = 999; e.CurHp = 999; }
            B.Player.MaxHp = 999; B.Player.CurHp = 999;
            // ToList first, because RemoveBuff changes Buffs while they are walked.
            foreach (var b in B.Player.Buffs.Where(b => b.Config.Debuff).ToList()) _ = B.Player.RemoveBuff(b); // e.g. 呼吸's 憋气, which doubles each turn
        }

        /// <summary>A fresh turn when the hand is full, a draw pile to draw from, units that outlive any card; for 巫女 one summon on
        /// the field (cards aim at it or count it) and no more than fit (more would open the turn end's release screen).</summary>
        static void Reset(GameHost h, string hero)
        {
            if (hero == "巫女" && B.Summons.Count > 1) { foreach (var s in B.Summons.Skip(1).ToList()) _ = s.Die(); h.Run(0.5f); } // before the turn's end (引蛇出洞+ plays every 灵蛇 in the piles)
            // Seven or more cards in the hand: the turn is ended for a fresh one.
            if (B.Hand.Count > 6) EndTurn(h);
            var deck = Run.Player.HeroConfig.InitialDeck;
            while (B.DrawPile.Count < 6) B.DrawPile.Add(new CardInfo(deck[Run.No % deck.Length], Run.No++));
            Sturdy();
            if (hero != "巫女") return;
            // The turn end can bring summons back, so they are cut down to one again.
            foreach (var s in B.Summons.Skip(1).ToList()) _ = s.Die();
            h.Run(0.5f);
            // With no summon left, full energy pays for a new 灵蛇.
            if (B.Summons.Count == 0) { B.SetCost(B.CostCap); Play(h, ToHand(h, "灵蛇")); h.Run(0.7f); }
        }

        /// <summary>A conditional card's condition, met as play would meet it.</summary>
        static void MeetCondition(GameHost h, Card card)
        {
            switch (TypeHelper.CardName(card.Config.Type))
            {
                case "BloodXToUse": _ = B.SetBlood(int.Parse(card.Config.Data)); break; // 怒气 equal to Data
                case "BuffToUse": _ = B.Player.AddBuff(card.Config.Data, 1); break; // the buff named by Data
                case "NoAtkToUse": // no attack card left in the hand
                    // ToList first, because the loop removes from the hand it walks.
                    foreach (var c in B.Hand.Where(c => c != card && StringHelper.IsValidTag("攻击", c.Config.Tag)).ToList()) { B.Hand.Remove(c); B.DiscardHand(c); }
                    break;
            }
            h.Run(0.2f);
        }

        /// <summary>Each card row of the hero, drawn into the hand and played as the player plays it, one battle for all of them.
        /// A row that can't be played (cost -1: status and curse cards, the codex's locked card) must be refused and stay in the hand.</summary>
        [Theory]
        [MemberData(nameof(HeroNames))]
        public void EveryCardRowIsPlayedFromTheHandAndTheTurnStaysPlayable(string hero)
        {
            // The DLC is installed before the battle is entered and uninstalled in finally, so
            // later tests find it absent.
            if (hero == "盗贼") SteamApps.SetDlcInstalledForTest(盗贼Dlc, true);
            GameHost h = null;
            var failures = new List<string>();
            // The rows are read before the loop so that the last assertion can check there were
            // any.
            var rows = DataManager.Instance.GetAll<Card_>().Where(c => !IsEnemySkill(c) && HeroOf(c) == hero).ToList();
            try
            {
                h = EnterBattle("山贼", hero);
                foreach (var row in rows)
                {
                    int ex = EngineLoop.Exceptions.Count;
                    string why = null;
                    Card card = null;
                    try
                    {
                        Reset(h, hero);
                        card = ToHand(h, row.id, TypeHelper.CardName(row.Type) == "CriticalPoint"); // 机不可失！ wants to be drawn by a card
                        MeetCondition(h, card);
                        // The energy is at least the cap and at least the card's own cost.
                        B.SetCost(Math.Max(B.CostCap, card.GetCost()));
                        bool playable = card.BaseCost() != -1;
                        // A row of cost -1 must be unaffordable and a playable row affordable; a
                        // mismatch fails the row without playing it.
                        if (card.CanAfford() != playable) why = "affordable: " + card.CanAfford();
                        else
                        {
                            Play(h, card, TargetOf(card));
                            h.Run(0.5f);
                            if (!PlayersTurn()) why = "the turn isn't the player's: " + B.PlayerState;
                            else if (card.UseCnt != (playable ? 1 : 0)) why = $"used {card.UseCnt} times";
                            else if (!playable && !B.Hand.Contains(card)) why = "left the hand";
                        }
                    }
                    catch (Exception e) { why = e.Message.Split('\n')[0]; }
                    var exs = NewExceptions(ex);
                    // Failures are gathered rather than thrown, so one run reports every row.
                    if (why != null || exs.Count > 0) failures.Add($"{row.id}: {why} {string.Join(" | ", exs)}");
                    // After a failure or the end of the battle the next row gets a fresh battle,
                    // so it starts from a known state.
                    if (why != null || B.PlayerState == BattleState.End) { h.Dispose(); h = EnterBattle("山贼", hero); }
                }
            }
            finally { h?.Dispose(); SteamApps.SetDlcInstalledForTest(盗贼Dlc, false); }
            Assert.False(failures.Any(), string.Join("\n", failures));
            Assert.NotEmpty(rows);
        }

        /// <summary>Each enemy skill row, used by an enemy that has it for a turn (the game's own OverriddenSkill, as 定身符 sets it):
        /// its intent shows, it acts at the turn's end and the next turn is the player's. Summoning skills act in 山魈's troop,
        /// which has 召唤点 slots. Left to their owners: 扑咬 and 火麒麟踩踏 are summons' skills (played when the 巫女's summons act,
        /// SummonsFamily and the 巫女 rows), 剑魔现身 needs the 剑魔 boss's buffs and units (no rows: not a chapter-1 fight).</summary>
        [Fact]
        public void EveryEnemySkillRowIsUsedByAnEnemyAtItsTurn()
        {
            var skip = new[] { "扑咬", "火麒麟踩踏", "剑魔现身" };
            var h = EnterBattle("山魈");
            var failures = new List<string>();
            try
            {
                foreach (var row in DataManager.Instance.GetAll<Card_>().Where(c => IsEnemySkill(c) && !skip.Contains(c.id)).ToList())
                {
                    int ex = EngineLoop.Exceptions.Count;
                    string why = null;
                    try
                    {
                        Sturdy();
                        // 山魈 is preferred because its troop has the 召唤点 slots; otherwise the first
                        // enemy is used.
                        var enemy = B.Enemies.FirstOrDefault(e => e.Id == "山魈") ?? B.Enemies[0];
                        enemy.OverriddenSkill = row.id;
                        enemy.ShowIntent();
                        // The intent's child named by the row's EnemyIntent must be the one shown.
                        h.RunUntil(() => enemy.Intent.gameObject.activeSelf && enemy.Intent.transform.Find(row.EnemyIntent).gameObject.activeSelf, 2, "the intent " + row.EnemyIntent);
                        EndTurn(h);
                        // A battle that ends counts as a pass; only a turn left to anyone but the
                        // player fails.
                        if (B.PlayerState != BattleState.End && !PlayersTurn()) why = "the turn isn't the player's";
                    }
                    catch (Exception e) { why = e.Message.Split('\n')[0]; }
                    var exs = NewExceptions(ex);
                    if (why != null || exs.Count > 0) failures.Add($"{row.id}: {why} {string.Join(" | ", exs)}");
                    // Summoning rows need 山魈, so the battle is rebuilt once it is gone.
                    if (why != null || B.PlayerState == BattleState.End || !B.Enemies.Any(e => e.Id == "山魈")) { h.Dispose(); h = EnterBattle("山魈"); }
                }
            }
            finally { h.Dispose(); }
            Assert.False(failures.Any(), string.Join("\n", failures));
        }

        // ---- the rules of each family, on the state the cards change ----

        /// <summary>Damage goes to armour first; 以秽为刃 hits once more for each status or curse card in the hand (Combo).</summary>
        [Fact]
        public void DamageAndCombo()
        {
            using var h = EnterBattle("山贼", "龙妹");
            var bandit = B.Enemies.Single();
            _ = bandit.GetBlock(5); h.Run(0.3f);
            Play(h, InHand("砍"), bandit); // 6: 5 on the armour, 1 on the body
            // 6 against 5 armour: 1 hits the body, 20 - 1 = 19.
            Assert.Equal((0, 20 - 1), (bandit.CurArmor, bandit.CurHp));
            ToHand(h, "酒醉"); ToHand(h, "酒醉");
            var blade = ToHand(h, "以秽为刃");
            Play(h, blade, bandit); // 4, three times
            // One hit plus one per 酒醉 in the hand makes 3.
            Assert.Equal(3, blade.Combo);
            // 3 hits of 4: 19 - 12 = 7.
            Assert.Equal(19 - 12, bandit.CurHp);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>金钟罩: 2 armour and 1 more for each card left in the hand; 不动如山 keeps the energy and gives its son 连击护甲 (3)
        /// once per point of energy; the enemy's blow then takes the armour first.</summary>
        [Fact]
        public void Block()
        {
            using var h = EnterBattle("山贼", "和尚");
            var me = B.Player;
            var bell = ToHand(h, "金钟罩");
            // The cards left in the hand once 金钟罩 is played.
            int others = B.Hand.Count - 1;
            Play(h, bell);
            Assert.Equal(2 + others, me.CurArmor);
            int energy = B.CurCost, armour = me.CurArmor;
            Play(h, ToHand(h, "不动如山"));
            Assert.Equal((energy, armour + 3 * energy), (B.CurCost, me.CurArmor));
            int hp = me.CurHp;
            armour = me.CurArmor;
            EndTurn(h); // 劈砍 7 against the armour; the armour goes at the turn's start
            Assert.Equal((hp, 0), (me.CurHp, me.CurArmor));
            // The armour covered the whole 7, which is why the HP is unchanged.
            Assert.True(armour >= 7);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>翻检 draws 2 and discards the one picked of them (the others can't be picked); 弃甲 discards the picked card and
        /// gives 6 armour.</summary>
        [Fact]
        public void DrawAndDiscard()
        {
            SteamApps.SetDlcInstalledForTest(盗贼Dlc, true);
            try
            {
                using var h = EnterBattle("山贼", "盗贼");
                int hand = B.Hand.Count, draw = B.DrawPile.Count;
                var before = B.Hand.ToList();
                Card dropped = null;
                // Both shown cards must be the new draws; the second is dropped.
                Play(h, ToHand(h, "翻检"), null, shown => { Assert.Equal(2, shown.Count); Assert.Empty(shown.Intersect(before)); return new[] { dropped = shown[1] }; });
                // The hand: +1 for 翻检, -1 to play it, +2 drawn, -1 discarded; the draw pile: the 2
                // drawn.
                Assert.Equal((hand + 1, draw - 2), (B.Hand.Count, B.DrawPile.Count));
                Assert.DoesNotContain(dropped, B.Hand);
                Assert.Contains(B.DiscardPile, ci => ci.No == dropped.No);

                var target = B.Hand[0];
                Play(h, ToHand(h, "弃甲"), null, shown => new[] { target });
                Assert.DoesNotContain(target, B.Hand);
                Assert.Contains(B.DiscardPile, ci => ci.No == target.No);
                // From no armour to 6.
                Assert.Equal(6, B.Player.CurArmor);
                Assert.Empty(EngineLoop.Exceptions);
            }
            finally { SteamApps.SetDlcInstalledForTest(盗贼Dlc, false); }
        }

        /// <summary>焚刃 exhausts the two cards picked and hits once per card (its son 连击伤害, 3); 淬体 exhausts itself (消散) and
        /// raises the hero's max HP for good.</summary>
        [Fact]
        public void Exhaust()
        {
            using var h = EnterBattle("山贼", "侍卫");
            var bandit = B.Enemies.Single();
            var two = B.Hand.Take(2).ToList();
            Play(h, ToHand(h, "焚刃"), bandit, shown => two);
            // 3 × 2 = 6: 20 - 6 = 14.
            Assert.Equal(20 - 3 * 2, bandit.CurHp);
            // Exactly the two picked cards are exhausted, and 焚刃 is not.
            Assert.Equal(two.Select(c => c.No).OrderBy(n => n), B.ExhaustPile.Select(ci => ci.No).OrderBy(n => n));
            Assert.All(two, c => Assert.DoesNotContain(c, B.Hand));

            int max = B.Player.MaxHp;
            var body = ToHand(h, "淬体");
            Play(h, body);
            // The max HP rises by 4.
            Assert.Equal(max + 4, B.Player.MaxHp);
            Assert.Contains(B.ExhaustPile, ci => ci.No == body.No);
            Assert.DoesNotContain(B.DiscardPile, ci => ci.No == body.No);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>速符 (道士) makes the picked card cost 1 less this turn only; 点化 (龙妹) makes it cost 1 less for good: the discarded
        /// card keeps it.</summary>
        [Fact]
        public void CostChangesForTheTurnAndForGood()
        {
            using (var h = EnterBattle("山贼", "道士"))
            {
                var kick = InHand("踢");
                Play(h, ToHand(h, "速符"), null, shown => new[] { kick });
                // 踢 costs 1; the turn's -1 makes it 0.
                Assert.Equal((0, -1), (kick.GetCost(), kick.CostModifierCurTurn));
                EndTurn(h);
                Assert.Equal((1, 0), (kick.GetCost(), kick.CostModifierCurTurn));
                // The discarded card carries no lasting change.
                Assert.Equal(0, B.DiscardPile.Concat(B.DrawPile).Single(ci => ci.No == kick.No).CostModifier);
            }
            using (var h = EnterBattle("山贼", "龙妹"))
            {
                var cut = InHand("砍");
                Play(h, ToHand(h, "点化"), null, shown => new[] { cut });
                Assert.Equal((0, -1), (cut.GetCost(), cut.CostModifier));
                EndTurn(h);
                // The lasting -1 stays on the card in the piles.
                Assert.Equal(-1, B.DiscardPile.Concat(B.DrawPile).Single(ci => ci.No == cut.No).CostModifier);
                Assert.Empty(EngineLoop.Exceptions);
            }
        }

        /// <summary>灵蛇 summons its unit (a summon, a charm); 分灵 clones the summon aimed at, 献祭 kills it; at the turn's end each
        /// summon acts on its intent (扑咬, 3 on the enemy).</summary>
        [Fact]
        public void Summons()
        {
            using var h = EnterBattle("山贼", "巫女");
            var bandit = B.Enemies.Single();
            Play(h, ToHand(h, "灵蛇")); h.Run(0.7f);
            // Assert.Single fails on any count but one and returns that summon.
            var snake = Assert.Single(B.Summons);
            Assert.Equal(("灵蛇", 1), (snake.Id, B.CurCharm));
            Assert.Equal("扑咬", snake.GetCurSkill());
            Play(h, ToHand(h, "分灵"), snake); h.Run(0.7f);
            Assert.Equal(new[] { "灵蛇", "灵蛇" }, B.Summons.Select(s => s.Id));
            Assert.Equal(2, B.CurCharm);
            Play(h, ToHand(h, "献祭"), snake); h.Run(0.5f);
            Assert.DoesNotContain(snake, B.Summons);
            // One summon left, 1 charm, 1 summon death counted.
            Assert.Equal((1, 1, 1), (B.Summons.Count, B.CurCharm, B.SummonDieCnt));
            EndTurn(h);
            // The remaining snake's 扑咬: 20 - 3 = 17.
            Assert.Equal(20 - 3, bandit.CurHp);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>号令: each summon acts on its intent now; a dead one still listed (引魂香 leaves them until the turn's end) is passed over.
        /// 蓄谋 with a 底牌 card alone in the draw pile shows nothing to pick and leaves the top bar unlocked.</summary>
        [Fact]
        public void OrderPassesOverADeadSummonAndPlotOverALoneBottomCard()
        {
            using (var h = EnterBattle("山贼", "巫女"))
            {
                var bandit = B.Enemies.Single();
                Play(h, ToHand(h, "灵蛇")); h.Run(0.7f);
                Play(h, ToHand(h, "分灵"), B.Summons[0]); h.Run(0.7f);
                // HP 0 but still in the list, as 引魂香 leaves it.
                B.Summons[0].CurHp = 0;
                Play(h, ToHand(h, "号令"));
                // Only the living snake bites: 20 - 3 = 17.
                Assert.Equal(20 - 3, bandit.CurHp);
                Assert.Contains(B.DiscardPile, ci => ci.Id == "号令");
            }
            using (var h = EnterBattle("山贼", "道士"))
            {
                var plot = ToHand(h, "蓄谋");
                B.DrawPile.Clear();
                // The only card in the draw pile.
                B.DrawPile.Add(new CardInfo("重整架势", Run.No++));
                Play(h, plot);
                Assert.False(Run.IsTopUILocked);
                Assert.Empty(EngineLoop.Exceptions);
            }
        }

        /// <summary>Each hero's resource: 蓄怒 fills 怒气 and 怒斩 spends it (a hit per point); 倾泻 spends the 道士's shots (a hit per
        /// shot) and 装填 loads 石弹; 定神 restores 理智 and 狂龙乱舞 spends the 失控值 (a hit per point, 理智 back to full).
        /// (召唤物's charm: Summons.)</summary>
        [Fact]
        public void ResourcesBloodShotsSan()
        {
            using (var h = EnterBattle("山贼", "侍卫"))
            {
                var bandit = B.Enemies.Single();
                Play(h, ToHand(h, "蓄怒"));
                Assert.Equal(2, B.CurBlood);
                Play(h, ToHand(h, "怒斩"), bandit); // all of it spent: a hit per point; then each hit gives one back, as any 侍卫 hit does
                Assert.Equal((2, 20 - 2 * 3), (B.CurBlood, bandit.CurHp));
            }
            using (var h = EnterBattle("山贼", "道士"))
            {
                var bandit = B.Enemies.Single();
                int shots = B.CurShot;
                Assert.Equal((3, 3), (shots, B.ShotCap));
                Play(h, ToHand(h, "倾泻"), bandit);
                // 3 shots of 3: 20 - 9 = 11.
                Assert.Equal((0, 20 - shots * 3), (B.CurShot, bandit.CurHp));
                Play(h, ToHand(h, "装填"));
                Assert.Equal(2, B.CurShot);
                Assert.Equal(new[] { "石弹", "石弹" }, B.Ammos.Take(B.CurShot));
            }
            using (var h = EnterBattle("山贼", "龙妹"))
            {
                var bandit = B.Enemies.Single();
                Assert.Equal((5, 5), (B.CurSan, B.SanCap));
                _ = B.SetSan(1); h.Run(0.2f); // 4 points out of control
                Play(h, ToHand(h, "定神"));
                // 1 + 2 = 3.
                Assert.Equal(3, B.CurSan);
                Play(h, ToHand(h, "狂龙乱舞"), bandit);
                // 失控值 of 5 - 3 = 2 gives two hits of 3: 20 - 6 = 14.
                Assert.Equal((5, 20 - 2 * 3), (B.CurSan, bandit.CurHp));
                Assert.Empty(EngineLoop.Exceptions);
            }
        }

        /// <summary>毒刺 (中毒攻击) hits 4 and gives as much 中毒; the enemy takes its stacks at its turn's end, then one stack goes;
        /// 毒上加毒 doubles it; 引爆灾祸's row puts 灾祸3 on the target.</summary>
        [Fact]
        public void BuffsAndTheirTriggers()
        {
            using var h = EnterBattle("山贼", "巫女");
            var bandit = B.Enemies.Single();
            Play(h, ToHand(h, "毒刺"), bandit);
            Assert.Equal(20 - 4, bandit.CurHp);
            Assert.Equal(4, bandit.GetBuff("中毒").Stack);
            EndTurn(h);
            // 16 - 4 = 12, and the stacks go from 4 to 3.
            Assert.Equal((16 - 4, 3), (bandit.CurHp, bandit.GetBuff("中毒").Stack));
            Play(h, ToHand(h, "毒上加毒"), bandit);
            // 3 doubled is 6.
            Assert.Equal(6, bandit.GetBuff("中毒").Stack);
            Play(h, ToHand(h, "引爆灾祸"), bandit);
            Assert.Equal(3, bandit.GetBuff("灾祸").Stack);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>藏锋 puts the picked hand card on top of the draw pile; 预知 shows 3 draw-pile cards (DisplayManager): the one
        /// clicked goes to the hand, the others to the discard pile; 生砍 (a son card) makes a 砍 in the hand.</summary>
        [Fact]
        public void CardsCreatedOrMovedBetweenPiles()
        {
            using var h = EnterBattle("山贼", "道士");
            var kick = InHand("踢");
            Play(h, ToHand(h, "藏锋"), null, shown => new[] { kick });
            Assert.DoesNotContain(kick, B.Hand);
            // Index 0 is the top of the draw pile.
            Assert.Equal(kick.No, B.DrawPile[0].No);

            int hand = B.Hand.Count, draw = B.DrawPile.Count, discard = B.DiscardPile.Count;
            Card picked = null;
            Play(h, ToHand(h, "预知"), null, shown => { Assert.Equal(3, shown.Count); Assert.True(Dm.TitleText.gameObject.activeSelf); return new[] { picked = shown[2] }; });
            Assert.False(Dm.IsShowed);
            Assert.Equal((hand + 1, draw - 3, discard + 1 + 2), (B.Hand.Count, B.DrawPile.Count, B.DiscardPile.Count)); // 预知 itself is discarded too
            // The card clicked is the one added last.
            Assert.Equal(picked.Id, B.Hand.Last().Id);

            int cuts = B.Hand.Count(c => c.Id == "砍");
            Play(h, ToHand(h, "生砍"));
            h.RunUntil(() => B.Hand.Count(c => c.Id == "砍") == cuts + 1, 5, "生砍's 砍 in the hand"); // spawned after the use ends
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>倾力斩 costs X: it spends all the energy and its son 连击伤害 (3) hits once per point spent.</summary>
        [Fact]
        public void XCost()
        {
            using var h = EnterBattle("山贼", "侍卫");
            var bandit = B.Enemies.Single();
            var x = ToHand(h, "倾力斩");
            Assert.Equal("X", x.CardView.CostText.text);
            // 4 energy gives 4 hits of 3: 20 - 12 = 8.
            B.SetCost(4);
            Play(h, x, bandit);
            Assert.Equal((0, 20 - 4 * 3), (B.CurCost, bandit.CurHp));
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
