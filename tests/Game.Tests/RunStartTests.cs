using System;
using System.Linq;
using DeckBuildingGame;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
    public class RunStartTests
    {
        readonly ITestOutputHelper o;
        public RunStartTests(ITestOutputHelper o) { this.o = o; }

        void Dump()
        {
            foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
                Walk(root, root.name);
        }
        void Walk(GameObject g, string path)
        {
            if (!g.activeInHierarchy) return;
            var t = g.GetComponent<TMPro.TMP_Text>();
            if (t != null && !string.IsNullOrWhiteSpace(t.text)) o.WriteLine("SHOW " + path + ": " + t.text);
            foreach (Transform c in g.transform) Walk(c.gameObject, path + "/" + c.name);
        }

        [Fact]
        public void ScratchStartRun()
        {
            using var h = new GameHost();
            var log = new System.Collections.Generic.List<string>();
            UnityEngine.Debug.LogTarget = s => { lock (log) log.Add(s); };
            h.RunUntil(() => MainMenuManager.Instance != null && MainMenuManager.Instance.InitFinished, 30, "menu");
            GameManager.Instance.HeroId = "侍卫"; GameManager.Instance.TutorialSteps[0] = 1;
            _ = GameManager.Instance.StartRun();
            DeckBuildingGame.Event ev() => RunManager.Instance?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>();
            try
            {
                h.RunUntil(() => ev()?.Results?.Count > 0, 20, "event");
                h.Run(1);
                Dump();
                o.WriteLine($"HP {RunManager.Instance.Player.CurHp}/{RunManager.Instance.Player.MaxHp} crystal {RunManager.Instance.Crystal} deck {string.Join(",", RunManager.Instance.Deck.Select(c => c.Id))}");
                h.Click(ev().Results[1]); h.Run(1);
                o.WriteLine($"after refused: id {ev().Id}");
                h.Click(ev().Results[0]);
                h.RunUntil(() => ev().Id == "侍卫开场2" && ev().Results?.Count == 1, 10, "child");
                h.Run(1);
                o.WriteLine($"HP {RunManager.Instance.Player.CurHp}/{RunManager.Instance.Player.MaxHp} crystal {RunManager.Instance.Crystal}");
                h.Click(ev().Results[0]);
                h.RunUntil(() => RunManager.Instance.Map.RoadPicking && RunManager.Instance.Map.Roads.Count > 0 && RunManager.Instance.Map.Roads[0].activeInHierarchy, 10, "map");
                h.Run(1);
                Dump();
                var map = RunManager.Instance.Map;
                o.WriteLine("floor " + map.CurrentFloor + " roads " + string.Join(",", Enumerable.Range(0, map.Roads.Count).Select(i => map.LevelId[map.CurrentFloor, i])));
                int bi = Enumerable.Range(0, map.Roads.Count).FirstOrDefault(i => DataManager.Instance.Get<Troop_>(map.LevelId[map.CurrentFloor, i].TrimEnd('+'), false) != null);
                o.WriteLine("floor click " + bi);
                h.Click(map.Roads[bi]);
                h.Run(5);
                Dump();
                var b = Battle.Instance;
                o.WriteLine($"floor battle {b.LevelId} state {b.PlayerState} turn {b.TurnCnt} enemies {b.Enemies?.Count} hand {b.Hand?.Count} cost {b.CurCost} intents {string.Join(",", b.Enemies.Select(e => e.GetCurSkill()))}");
            }
            finally
            {
                foreach (var e in EngineLoop.Exceptions.Distinct().Take(8)) o.WriteLine("EXC " + e);
                foreach (var l in log.TakeLast(30)) o.WriteLine("LOG " + l);
            }
        }
    }
}
