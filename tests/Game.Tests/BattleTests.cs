using System;
using System.Linq;
using DeckBuildingGame;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class BattleTests
    {
        readonly ITestOutputHelper o;
        public BattleTests(ITestOutputHelper o) { this.o = o; }
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static DeckBuildingGame.Event Ev => Run?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>();

        static GameHost EnterBattle(string troop = "山贼")
        {
            var h = new GameHost();
            h.RunUntil(() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy, 30, "the main menu");
            h.Click(Menu.NewGameBtn);
            h.RunUntil(() => Menu.HeroPage.activeInHierarchy && !Menu.IsBtnClicked, 5, "the hero page");
            GameManager.Instance.TutorialSteps[0] = 1;
            h.Click(Menu.RockBtn);
            h.RunUntil(() => Ev != null && Ev.Results?.Count > 0, 30, "the opening event");
            Run.Map.选关id = troop;
            h.Click(Ev.Results[2]);
            h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.Count > 0 && Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the open map");
            h.Run(0.3f);
            h.Click(Run.Map.Roads[0]);
            h.RunUntil(() => B.LevelId == troop && B.PlayerState == BattleState.Normal && B.CanEndTurn, 30, "the battle's first turn");
            return h;
        }

        [Fact]
        public void Scratch()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var log = new System.Collections.Generic.List<string>();
            try
            {
                using var h = EnterBattle();
                UnityEngine.Debug.LogTarget = s => { lock (log) log.Add(s); };
                o.WriteLine($"in battle t={sw.Elapsed} frames {Time.frameCount} objs {UnityEngine.Object.FindObjectsOfType<GameObject>(true).Length}");
                string State() => $"hand {string.Join(",", B.Hand.Select(c => c.Id + ":" + c.CardView.RefreshState))} cost {B.CurCost} enemy {B.Enemies.FirstOrDefault()?.CurHp} armor {B.Player.CurArmor} hp {B.Player.CurHp} state {B.PlayerState} hover {B.HoverHand?.Id} queue {B.CardsToUse.Count} turn {B.TurnCnt}";
                o.WriteLine(State());
                var block = B.Hand.First(c => c.Id == "挡");
                Input.SetPointer(block.CardView.gameObject); h.Run(0.1f);
                o.WriteLine("hovered " + State());
                Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
                o.WriteLine("pressed " + State() + " " + block.CardView.RefreshState);
                Input.SetPointer(new Vector3(0, 500, 0)); h.Run(0.2f);
                o.WriteLine("dragged " + State() + " " + block.CardView.RefreshState);
                Input.ReleaseKey(KeyCode.Mouse0); EngineLoop.Frame();
                o.WriteLine("released " + State() + " " + block.CardView.RefreshState);
                h.Run(2);
                o.WriteLine("after " + State());
                var atk = B.Hand.First(c => c.Id == "砍");
                atk.CardView.RefreshState = CardView.CardRefreshState.Used;
                B.CardsToUse.Add(Tuple.Create(atk, (Unit)B.Enemies[0]));
                h.Run(2);
                o.WriteLine("after atk " + State());
                h.Click(B.EndTurnCollider.gameObject);
                h.Run(0.2f);
                o.WriteLine("endturn " + State());
                h.RunUntil(() => B.TurnCnt == 1 && B.PlayerState == BattleState.Normal && B.CanEndTurn, 20, "next turn");
                o.WriteLine("next " + State());
            }
            finally
            {
                foreach (var e in EngineLoop.Exceptions.Distinct().Take(8)) o.WriteLine("EXC " + e);
                foreach (var l in log.TakeLast(40)) o.WriteLine("LOG " + l);
            }
        }
    }
}
