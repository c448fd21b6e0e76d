using System;
using System.Linq;
using DeckBuildingGame;
using TMPro;
using UnityEngine;
using Xunit;
using static Game.Tests.GameHost;

namespace Game.Tests
{
    /// <summary>Job 6: a battle node, played through the game's own Battle (cards by the stand-in pointer and keys, turns, enemy intents, win and loss).</summary>
    public class BattleTests
    {
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        // pointer points far over CardView's trigger line (21% of the screen's height) and under its release line (7%)
        static readonly Vector3 Above = new Vector3(0, 500, 0), Below = new Vector3(0, -10, 0);

        /// <summary>
        /// All is true on an empty list, so once the last enemy is gone this no longer holds the
        /// wait in EndTurn back.
        /// </summary>
        static bool IntentsShown() => B.Enemies.All(e => Intent(e).activeSelf);

        /// <summary>Hover the card, press the button, drag it over the trigger line, release (CardView.Update).</summary>
        static void DragAndRelease(GameHost h, Card card)
        {
            // The short run over the card lets the hover register before the press, and the single
            // frames after press and release give CardView one Update with each key state.
            Input.SetPointer(card.CardView.gameObject); h.Run(0.1f);
            Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
            Input.SetPointer(Above); h.Run(0.1f);
            Input.ReleaseKey(KeyCode.Mouse0); EngineLoop.Frame();
            h.RunUntil(PlayersTurn, 10, "the card's use");
        }

        /// <summary>An aiming card played as the player plays it: the card clicked (CardView picks it up), then its target.</summary>
        static void PlayOn(GameHost h, Card card, Unit target)
        {
            h.Click(card.CardView.gameObject);
            h.Click(target.UnitView.transform.Find("Avatar/Spine").gameObject);
            // End also stops the wait, because the blow can kill the last enemy (the boss test
            // plays this way).
            h.RunUntil(() => PlayersTurn() || B.PlayerState == BattleState.End, 10, "the card's use");
        }

        static void EndTurn(GameHost h, Action act)
        {
            // The turn is read before the action, so the wait needs exactly one more turn, not
            // just any player's turn.
            int turn = B.TurnCnt;
            act();
            // && binds tighter than ||: either the next turn has come with every intent shown, or
            // the battle has ended, as when the enemy's blow kills the player.
            h.RunUntil(() => B.TurnCnt == turn + 1 && PlayersTurn() && IntentsShown() || B.PlayerState == BattleState.End, 20, "the next turn");
        }

        /// <summary>
        /// First throws when no card with that id is in the hand, which fails the test at the
        /// lookup.
        /// </summary>
        static Card InHand(string id) => B.Hand.First(c => c.Id == id);
        static GameObject Intent(Enemy e) => e.UnitView.transform.Find("Intent").gameObject;

        [Fact]
        public void CardsArePlayedFromTheHand_ByPointerAndKeys_CancelledOrRefused()
        {
            using var h = EnterBattle("山贼");
            var enemy = B.Enemies.Single();
            var player = B.Player;
            // The opening state: turn 0, energy 5, a hand of 5, the enemy at 20 HP.
            Assert.Equal((0, 5, 5, 20), (B.TurnCnt, B.CurCost, B.Hand.Count, enemy.CurHp));
            Assert.Equal("劈砍", enemy.GetCurSkill()); // shown: 攻击 7
            Assert.True(Intent(enemy).activeSelf && Intent(enemy).transform.Find("攻击").gameObject.activeSelf);
            Assert.Equal("7", Intent(enemy).transform.Find("Text").GetComponent<TextMeshPro>().text);

            var block = InHand("挡"); // pointer: hover, press, drag over the line, release
            DragAndRelease(h, block);
            // 挡 costs 1 and gives 5 armour: energy 5 goes to 4.
            Assert.Equal((5, 4), (player.CurArmor, B.CurCost));
            Assert.DoesNotContain(block, B.Hand);
            Assert.Contains(B.DiscardPile, ci => ci.Id == "挡");

            var strike = InHand("砍"); // 6 damage on the enemy
            PlayOn(h, strike, enemy);
            // 20 - 6 = 14 HP; energy 4 - 1 = 3.
            Assert.Equal((14, 3), (enemy.CurHp, B.CurCost));

            var card = InHand("挡"); // keys: 选择牌N picks the Nth card up, 确认选牌 plays it over the line
            // The pointer is over the trigger line before the key, so the picked-up card already
            // sits where 确认选牌 plays it.
            Input.SetPointer(Above);
            // Alpha1 to Alpha9 follow each other in KeyCode, so index 0 gives Alpha1.
            h.Key(KeyCode.Alpha1 + B.Hand.IndexOf(card));
            Assert.Equal(CardView.CardRefreshState.Dragged, card.CardView.RefreshState);
            h.Key(KeyCode.Return);
            h.RunUntil(PlayersTurn, 10, "the card's use");
            Assert.DoesNotContain(card, B.Hand);
            // Armour 5 + 5 = 10; energy 3 - 1 = 2.
            Assert.Equal((10, 2), (player.CurArmor, B.CurCost));

            card = B.Hand.First(c => c.Id == "挡"); // a right click puts it back
            Input.SetPointer(card.CardView.gameObject); h.Run(0.1f);
            Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
            Assert.Equal(BattleState.Drag, B.PlayerState);
            Input.PressKey(KeyCode.Mouse1); EngineLoop.Frame();
            // Both buttons are released so no key stays down into the next step; the energy stays
            // at 2.
            Input.ReleaseKey(KeyCode.Mouse1); Input.ReleaseKey(KeyCode.Mouse0); h.Run(0.5f);
            Assert.Equal((BattleState.Normal, CardView.CardRefreshState.Normal, 2), (B.PlayerState, card.CardView.RefreshState, B.CurCost));
            Assert.Contains(card, B.Hand);

            Input.SetPointer(card.CardView.gameObject); h.Run(0.1f); // so does dragging it back under the lower line
            Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
            Input.SetPointer(Above); h.Run(0.1f);
            Input.SetPointer(Below); h.Run(0.1f);
            Input.ReleaseKey(KeyCode.Mouse0); h.Run(0.5f);
            Assert.Equal((BattleState.Normal, CardView.CardRefreshState.Normal, 2), (B.PlayerState, card.CardView.RefreshState, B.CurCost));
            Assert.Contains(card, B.Hand);

            Input.SetPointer(card.CardView.gameObject); h.Run(0.1f); // the energy runs out while it is held over the line: refused
            Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
            Input.SetPointer(Above); h.Run(0.1f);
            // The refusal is checked in the very frame after the energy drops, while the button is
            // still held.
            B.SetCost(0); EngineLoop.Frame();
            Assert.Equal(BattleState.Normal, B.PlayerState);
            Input.ReleaseKey(KeyCode.Mouse0); h.Run(0.5f);
            Assert.Equal("没力气了……", player.UnitView.transform.Find("Dialogue/Text").GetComponent<TextMeshPro>().text);
            int hand = B.Hand.Count; // nor is it picked up again
            DragAndRelease(h, card);
            // The hand count and energy 0 are unchanged, so the second drag was refused too.
            Assert.Equal((hand, 0, CardView.CardRefreshState.Normal), (B.Hand.Count, B.CurCost, card.CardView.RefreshState));
            Assert.Contains(card, B.Hand);
            // Exceptions thrown in frames are collected rather than thrown, so each test asserts
            // the list is empty.
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void EndingTheTurn_TheEnemyActsOnItsIntent_TheNextTurnStarts_ThePlayersDeathOpensTheSummary()
        {
            using var h = EnterBattle("山贼");
            var enemy = B.Enemies.Single();
            var player = B.Player;
            DragAndRelease(h, InHand("挡"));
            Assert.Equal(5, player.CurArmor);

            EndTurn(h, () => h.Click(B.EndTurnCollider.gameObject)); // 劈砍: 7 against 5 armour
            // 劈砍 7 against 5 armour takes 2: 80 - 2 = 78.
            Assert.Equal((1, 78), (B.TurnCnt, player.CurHp));
            Assert.Equal((0, 5, 5), (player.CurArmor, B.CurCost, B.Hand.Count)); // armour gone, energy 4 + 3 up to the cap 5, five new cards
            // The 4 cards left in the hand plus the played 挡.
            Assert.Equal(5, B.DiscardPile.Count);
            Assert.Equal("山贼架刀", enemy.GetCurSkill()); // the next intent: 防御
            Assert.True(Intent(enemy).transform.Find("防御").gameObject.activeSelf);
            Assert.False(Intent(enemy).transform.Find("攻击").gameObject.activeSelf);

            EndTurn(h, () => h.Key(KeyCode.E)); // 结束回合 by key: the enemy blocks 8
            Assert.Equal((2, 78, 8), (B.TurnCnt, player.CurHp, enemy.CurArmor));
            Assert.Equal("劈砍", enemy.GetCurSkill());
            Assert.Equal(new[] { "重整架势" }, B.Hand.Select(c => c.Id)); // the draw pile ran out after its last card
            Assert.Empty(B.DrawPile);
            DragAndRelease(h, InHand("重整架势")); // 洗牌: the discard pile back into the draw pile, then 2 cards
            // 5 + 5 discarded cards and 重整架势 make 11 in the draw pile; 2 drawn leave 9.
            Assert.Equal((2, 9, 0), (B.Hand.Count, B.DrawPile.Count, B.DiscardPile.Count));
            Assert.Equal("重整架势", B.DrawPile.Last().Id); // 底牌: shuffled in at the bottom
            PlayOn(h, InHand("砍"), enemy); // 6 against 8 armour: no damage
            // 8 armour - 6 = 2, and the HP stays at 20.
            Assert.Equal((20, 2), (enemy.CurHp, enemy.CurArmor));

            player.CurHp = 3; // the next 劈砍 kills
            EndTurn(h, () => h.Key(KeyCode.E));
            // The summary opens after the death, so it gets a wait of its own.
            h.RunUntil(() => GameObject.Find("SummaryPanel/Root") != null, 10, "the summary");
            Assert.False(player.Alive());
            Assert.Equal(BattleState.End, B.PlayerState);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void KillingEveryEnemyEndsTheBattleAndOpensTheRewardPanel()
        {
            using var h = EnterBattle("野狗群");
            var dogs = B.Enemies.ToList();
            Assert.Equal(2, dogs.Count);
            EndTurn(h, () => h.Key(KeyCode.E));
            Assert.All(dogs, d => Assert.True(Intent(d).transform.Find("增益").gameObject.activeSelf)); // 狗嚎: 神力2
            EndTurn(h, () => h.Key(KeyCode.E));
            Assert.All(dogs, d => Assert.Equal(2, d.GetBuff("神力").Stack));
            Assert.All(dogs, d => Assert.Equal("7", Intent(d).transform.Find("Text").GetComponent<TextMeshPro>().text)); // 撕咬 5 + 神力 2

            DragAndRelease(h, InHand("重整架势"));
            foreach (var dog in dogs)
            {
                // 6 HP, so one 砍 of 6 kills the dog.
                dog.CurHp = 6;
                PlayOn(h, InHand("砍"), dog);
                Assert.False(dog.Alive());
            }
            h.RunUntil(() => CampManager.Instance.IsShowed, 10, "the reward panel");
            Assert.Equal(BattleState.End, B.PlayerState);
            Assert.Empty(B.Enemies);
            Assert.Empty(B.Hand);
            // One normal fight won in this run.
            Assert.Equal(1, Run.NormalEnemyCnt);
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void TheFinalBossesDeathEndsTheRunWithTheSummary()
        {
            using var h = EnterBattle("蛇妖");
            var boss = B.Enemies.Single();
            // Set before the killing blow, so the boss's death is taken as the last chapter's.
            Run.StageCnt = 3; // the last chapter's boss
            boss.CurHp = 6;
            PlayOn(h, InHand("砍"), boss);
            h.RunUntil(() => GameObject.Find("SummaryPanel/Root") != null, 10, "the summary");
            Assert.True(GameObject.Find("SummaryPanel").GetComponent<SummaryController>().IsVictory);
            Assert.Equal(RunResult.Victory, Run.result);
            Assert.Equal(1, Run.BossEnemyCnt);
            h.RunUntil(() => TaskHelper.TimeScale == 1, 5, "the end of the last blow's slow motion"); // a static the next test would inherit
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void AnActiveSkillIsUsedByItsButtonThenCoolsDown()
        {
            using var h = EnterBattle("山贼", beforeRoad: () => Run.AddSkill("铁布衫")); // as a relic with a SkillID gives it
            var btn = Run.SkillBtns[0];
            Assert.True(btn.activeSelf);
            // One skill was added, so only the first button shows.
            Assert.False(Run.SkillBtns[1].activeSelf);
            Assert.Equal("1", btn.transform.Find("Cost/Text").GetComponent<TextMeshPro>().text);

            h.Click(btn);
            h.RunUntil(PlayersTurn, 10, "the skill's use");
            // 铁布衫 gives 10 armour for 1 energy: 5 goes to 4.
            Assert.Equal((10, 4), (B.Player.CurArmor, B.CurCost));
            Assert.Equal(3, B.SkillCDs[0]);
            Assert.True(btn.transform.Find("Black").gameObject.activeSelf);
            h.Click(btn); h.Run(0.5f); // cooling down: nothing
            Assert.Equal((10, 4), (B.Player.CurArmor, B.CurCost));

            EndTurn(h, () => h.Key(KeyCode.E));
            // One turn end takes the cooldown from 3 to 2.
            Assert.Equal(2, B.SkillCDs[0]);
            Assert.Equal("2", btn.transform.Find("Text").GetComponent<TextMeshPro>().text);
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>The rules under the battle: damage against armour, buffs stacking and ticking at turn end, drawing from an empty pile.</summary>
        [Fact]
        public void Rules_ArmourTakesDamageFirst_BuffsStackAndTickAtTurnEnd_AnEmptyDrawPileDrawsNothing()
        {
            using var h = EnterBattle("毒蛇");
            var snake = B.Enemies[0];
            var player = B.Player;
            // The returned tasks are dropped and the host runs on, so each effect has finished
            // before the next one.
            _ = snake.GetBlock(5); h.Run(0.2f);
            _ = snake.GetHarm(8); h.Run(0.5f);
            // 5 of the 8 go to the armour, 3 to the body: 14 - 3 = 11.
            Assert.Equal((0, 14 - 3), (snake.CurArmor, snake.CurHp));
            _ = snake.GetHarm(2); h.Run(0.5f);
            // No armour is left, so all 2 hit: 14 - 5 = 9.
            Assert.Equal(14 - 5, snake.CurHp);

            EndTurn(h, () => h.Key(KeyCode.E)); // 毒牙 4 each
            // 80 - 8 = 72.
            Assert.Equal(80 - 8, player.CurHp);
            Assert.All(B.Enemies, e => Assert.True(Intent(e).transform.Find("削弱").gameObject.activeSelf)); // 喷毒: 中毒3
            EndTurn(h, () => h.Key(KeyCode.E));
            // 喷毒 deals no damage: the HP stays at 72.
            Assert.Equal(72, player.CurHp);
            var poison = player.Buffs.Single(b => b.Id == "中毒"); // two 中毒3 make one 中毒6
            Assert.Equal(6, poison.Stack);

            Assert.Equal(new[] { "重整架势" }, B.Hand.Select(c => c.Id)); // the pile's last card
            Assert.Empty(B.DrawPile);
            var draw = B.DrawHand(); h.Run(0.5f);
            Assert.True(draw.IsCompleted);
            // DrawHand answers null when the draw pile is empty.
            Assert.Null(draw.Result); // no card, and no reshuffle of the discard pile: that is 重整架势's job
            Assert.Single(B.Hand);

            EndTurn(h, () => h.Key(KeyCode.E)); // the player's turn end: 6 poison, then 5 stacks; then 毒牙 4 each
            // 72 - 6 - 8 = 58, and the stacks go from 6 to 5.
            Assert.Equal(72 - 6 - 8, player.CurHp);
            Assert.Equal(5, poison.Stack);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
