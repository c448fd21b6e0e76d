using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeckBuildingGame;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 7: every card row played in a battle through the game's own Battle (its queue → UseFromHand), selection screens by pointer.</summary>
    public class CardPlayTests
    {
        static MainMenuManager Menu => MainMenuManager.Instance;
        static RunManager Run => RunManager.Instance;
        static Battle B => Battle.Instance;
        static DeckBuildingGame.Event Ev => Run?.UnknownMapNode?.GetComponent<DeckBuildingGame.Event>();
        static HandSelectionManager Hsm => HandSelectionManager.Instance;
        static DisplayManager Dm => DisplayManager.Instance;

        /// <summary>A new run as the hero (the hero page's pick), its opening event's 直接上路, the first road the troop.</summary>
        static GameHost EnterBattle(string hero, string troop = "山贼")
        {
            var h = new GameHost();
            if (Environment.GetEnvironmentVariable("DEBUGLOG") is string dl) UnityEngine.Debug.LogTarget = m => File.AppendAllText(dl, m + "\n");
            h.RunUntil(() => Menu != null && Menu.InitFinished && Menu.MainPage.activeInHierarchy, 30, "the main menu");
            h.Click(Menu.NewGameBtn);
            h.RunUntil(() => Menu.HeroPage.activeInHierarchy && !Menu.IsBtnClicked, 5, "the hero page");
            for (int i = 0; i < GameManager.Instance.TutorialSteps.Length; i++) GameManager.Instance.TutorialSteps[i] = 1; // the first-battle tutorials were seen
            GameManager.Instance.HeroId = hero;
            h.Click(Menu.RockBtn);
            h.RunUntil(() => Ev != null && Ev.Results?.Count > 0, 30, "the opening event");
            Run.Map.选关id = troop;
            h.Click(Ev.Results[2]);
            h.RunUntil(() => Run.Map.RoadPicking && Run.Map.Roads.All(r => r.activeInHierarchy), 10, "the open map");
            h.Run(0.3f);
            Run.战斗洗牌种子 = new System.Random(1);
            h.Click(Run.Map.Roads[0]);
            h.RunUntil(() => B.LevelId == troop && PlayersTurn(), 30, "the battle's first turn");
            return h;
        }

        static bool PlayersTurn() => B.PlayerState == BattleState.Normal && B.CanEndTurn && B.CardsToUse.Count == 0 && B.CardInUse == null;
        static bool Selecting() => B.PlayerState == BattleState.Select && Hsm.ConfirmBtn.activeSelf;
        static bool Picking() => Dm.IsShowed && Dm.AllowPicking > 0 && Dm.ListedCards.Count > 0 && Dm.SelectionConfirmed != null;

        static Card ToHand(GameHost h, string id)
        {
            int no = Run.No++;
            B.DrawPile.Insert(0, new CardInfo(id, no, 0, 0, 0, 0, false, false, false, false, false, ""));
            _ = B.DrawHand();
            h.RunUntil(() => B.Hand.Any(c => c.No == no), 5, "the draw of " + id);
            h.Run(0.2f);
            return B.Hand.First(c => c.No == no);
        }

        static GameObject Face(Card c) => c.CardView.transform.Find("CardBase").gameObject;

        /// <summary>Queues the card as CardView does on release, then answers a selection it opens by pointer, until the turn is the player's again.</summary>
        static string Play(GameHost h, Card card, Unit target)
        {
            card.CardView.RefreshState = CardView.CardRefreshState.Used;
            B.CardsToUse.Add(Tuple.Create(card, target));
            var log = "";
            for (int step = 0; step < 6; step++)
            {
                h.RunUntil(() => PlayersTurn() || Selecting() || Picking() || B.PlayerState == BattleState.End, 20, "the use of " + card.Id);
                if (Selecting())
                {
                    int n = Hsm.SelectionCnt < 500 ? Hsm.SelectionCnt : Hsm.SelectionCnt > 6660 ? Hsm.SelectionCnt - 6660 : 1;
                    log += $" select{Hsm.SelectionCnt}";
                    foreach (var c in B.Hand.Where(c => c.CardView.CanSelect).Take(n).ToList())
                    {
                        Input.SetPointer(c.CardView.gameObject); h.Run(0.1f);
                        Input.PressKey(KeyCode.Mouse0); EngineLoop.Frame();
                        Input.ReleaseKey(KeyCode.Mouse0); EngineLoop.Frame();
                    }
                    h.Click(Hsm.ConfirmBtn);
                    h.Run(0.3f);
                }
                else if (Picking())
                {
                    log += $" pick{Dm.AllowPicking}/{Dm.ListedCards.Count}";
                    h.RunUntil(() => Run.ClickDelay <= 0, 2, "click delay");
                    if (Dm.AllowPicking == 1 && !Dm.IsRemove) h.Click(Face(Dm.ListedCards[0]));
                    else
                    {
                        foreach (var c in Dm.ListedCards.Take(Dm.AllowPicking).ToList()) h.Click(Face(c));
                        h.Click(Dm.ConfirmBtn);
                    }
                    h.Run(0.3f);
                }
                else break;
            }
            return log;
        }

        static readonly string[] Heroes = { "侍卫", "道士", "巫女", "龙妹", "盗贼", "和尚" };

        [Fact]
        public void Explore()
        {
            var heroes = (Environment.GetEnvironmentVariable("HEROES") ?? string.Join(",", Heroes)).Split(',');
            var log = new List<string>();
            foreach (var hero in heroes)
            {
                GameHost h = null;
                try
                {
                    h = EnterBattle(hero);
                    log.Add($"{hero} entered: San={Run.San} SanCap={B.SanCap} sanPos={B.Player.UnitView.transform.Find("SanPos").childCount}:{string.Join("|", B.Player.UnitView.transform.Find("SanPos").Cast<Transform>().Select(t => t.name + (t.gameObject.activeSelf?"":"-off")))} shotPos={B.Player.UnitView.transform.Find("ShotPos").childCount} Charm={Run.Charm} CharmCap={B.CharmCap} Shot={Run.Shot} items={string.Join(",", Run.Items.Select(i => i.Id))}");
                    var ids = DataManager.Instance.GetAll<Card_>().Where(c => (c.CardColor == hero || hero == "侍卫" && (string.IsNullOrEmpty(c.CardColor) || c.CardColor == "状态" || c.CardColor == "诅咒")) && string.IsNullOrEmpty(c.EnemyIntent)).Select(c => c.id).Where(id => Environment.GetEnvironmentVariable("CARDS") == null || Environment.GetEnvironmentVariable("CARDS").Split(',').Contains(id)).ToList();
                    foreach (var id in ids)
                    {
                        int ex = EngineLoop.Exceptions.Count;
                        string res;
                        try
                        {
                            foreach (var e in B.Enemies) { e.MaxHp = 999; e.CurHp = 999; }
                            B.Player.MaxHp = 999; B.Player.CurHp = 999; foreach (var b in B.Player.Buffs.Where(b => b.Config.Debuff).ToList()) _ = B.Player.RemoveBuff(b);
                            if (B.Hand.Count > 6) { int t = B.TurnCnt; h.Key(KeyCode.E); h.RunUntil(() => B.TurnCnt == t + 1 && PlayersTurn(), 30, "next turn"); }
                            if (B.DrawPile.Count < 5) foreach (var f in new[] { "砍", "挡", "砍", "挡", "砍" }) B.DrawPile.Add(new CardInfo(f, Run.No++, 0, 0, 0, 0, false, false, false, false, false, ""));
                            B.SetCost(B.CostCap); h.Run(0.1f);
                            var card = ToHand(h, id);
                            var aim = card.AimingLayer();
                            Unit target = aim == null ? null : aim.Contains("Enemy") ? B.Enemies.FirstOrDefault() : aim.Contains("Summon") ? B.Summons.FirstOrDefault() : B.Player;
                            int cost = B.CurCost, hand = B.Hand.Count;
                            bool afford = card.CanAfford();
                            var sel = Play(h, card, target);
                            res = $"ok T{B.TurnCnt} afford={afford} aim={(aim == null ? "-" : string.Join("/", aim))} cost {cost}->{B.CurCost} inHand={B.Hand.Contains(card)} hand {hand}->{B.Hand.Count}{sel} state={B.PlayerState} pv={(B.Player.UnitView == null ? "NULL" : "ok")} hp={B.Player.CurHp} pb=[{string.Join(",", B.Player.Buffs.Select(b => b.Id + b.Stack))}] eb=[{string.Join(",", B.Enemies.SelectMany(e => e.Buffs).Select(b => b.Id + b.Stack))}] hand=[{string.Join(",", B.Hand.Select(c => c.Id))}]";
                        }
                        catch (Exception e) { res = "FAIL " + e.Message.Split('\n')[0] + $" [state={B.PlayerState} canEnd={B.CanEndTurn} queue={B.CardsToUse.Count} inUse={B.CardInUse?.Status} hsm={Hsm.SelectionConfirmed != null} dm={Dm.IsShowed}/{Dm.AllowPicking} hand={string.Join(",", B.Hand.Select(c => c.Id))} draw0={B.DrawPile.FirstOrDefault()?.Id} weapon={B.CurWeapon}]"; }
                        var exs = EngineLoop.Exceptions.Skip(ex).Where(e => !(e is NullReferenceException && e.StackTrace.Contains("CardView.Update()"))).Select(e => e.GetType().Name + ": " + e.Message + " @ " + string.Join(" < ", (e.StackTrace ?? "").Split('\n').Where(l => l.Contains(".cs:")).Take(3).Select(l => l.Trim().Replace("/work/main/src/", "")))).Distinct().ToList();
                        log.Add($"{hero}\t{id}\t{res}" + string.Concat(exs.Select(e => "\n    EX " + e)));
                        File.WriteAllLines("/work/tmp7/explore-" + string.Join("", heroes) + ".log", log);
                        if (B.PlayerState == BattleState.End || !res.StartsWith("ok") && !PlayersTurn()) { log.Add("  (battle lost, re-entering)"); h.Dispose(); h = EnterBattle(hero); }
                    }
                }
                catch (Exception e) { log.Add($"{hero}\tENTER FAIL {e.Message}"); }
                finally { h?.Dispose(); }
                File.WriteAllLines("/work/tmp7/explore-" + string.Join("", heroes) + ".log", log);
            }
        }
    }
}
