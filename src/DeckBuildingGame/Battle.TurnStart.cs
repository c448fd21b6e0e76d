/*
 * Runs the player's turn-start sequence for a battle and keeps several resource previews on the
 * player's unit view in step with what is being dragged or hovered. TurnStart resets per-turn
 * counters, refills cost, draws the hand, brings back cards from ReturnPile and ticks skill
 * cooldowns. On the first turn it also applies item and effect buffs and battle cries, before
 * every buff, the player and each summon get their turn-start hooks, and enemies pick intents and
 * special encounter targets. The Check methods light Glow children under SanPos or ShotPos to show
 * what a play would consume. CheckHarmony moves HarmonyCap by a card's cost and passes the old and
 * new values to SwitchHarmony, which recolours slots and slides the cursor.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;

namespace DeckBuildingGame
{
	public partial class Battle : MonoBehaviour
	{
		/// <summary>
		/// Writes the "+N" preview of next turn's cost gain into CostIncText. If item "决战" is held,
		/// the battle hasn't ended and HP is at or below a tenth of max (integer division, so MaxHp
		/// 55 gives 5), it shows the gap to CostCap and returns; this matches TurnStart raising
		/// cost to at least the cap. Otherwise it writes only for hero colour "巫女" holding "孤影": a
		/// CostInc of 999 or more shows the gap to the cap, else CostInc, plus one when CurCharm is
		/// 0. Example: CostCap 5, CurCost 2 shows "+3".
		/// </summary>
		private void CheckCostInc()
		{
			RunManager runManager = RunManager.Instance;
			bool flag = runManager != null;
			if (flag)
			{
				bool flag2 = runManager.Items != null && PlayerState != BattleState.End;
				if (flag2)
				{
					bool flag3 = RunManager.Instance.Items.Any<Item>((Item it) => it.Id == "决战") && Player.CurHp <= Player.MaxHp / 10;
					if (flag3)
					{
						RunManager.Instance.CostIncText.text = "+" + (CostCap - CurCost).ToString();
						return;
					}
				}
				bool flag4 = runManager.Items != null && RunManager.Instance.HeroColor == "巫女";
				if (flag4)
				{
					bool flag5 = RunManager.Instance.Items.Any((Item it) => it.Id == "孤影");
					if (flag5)
					{
						bool flag6 = CurCharm == 0;
						if (flag6)
						{
							RunManager.Instance.CostIncText.text = "+" + ((CostInc >= 999) ? (CostCap - CurCost) : (CostInc + 1)).ToString();
						}
						else
						{
							RunManager.Instance.CostIncText.text = "+" + ((CostInc >= 999) ? (CostCap - CurCost) : CostInc).ToString();
						}
					}
				}
			}
		}

		/// <summary>
		/// Previews San spend for hero colour "龙妹" unless the player has buff "集中精神". num is CurSan
		/// minus the San left after using a candidate card. Candidates are checked in order: hand
		/// cards in Dragged state, the skill card equal to InDrag, then the hovered hand card and
		/// hovered skill when not in Drag state. Each later match overwrites num rather than adding
		/// to it.
		/// </summary>
		public void CheckSan()
		{
			bool flag = !Player.Alive();
			if (!flag)
			{
				Transform parent = Player.UnitView.transform.Find("SanPos");
				int num;
				bool flag2 = RunManager.Instance.HeroColor == "龙妹" && Player != null;
				if (flag2)
				{
					// Every glow is switched off first, so a preview from a card no longer dragged
					// or hovered disappears even when num ends up 0.
					for (int i = 0; i < SanCap; i++)
					{
						parent.GetChild(i).Find("Glow").gameObject.SetActive(false);
					}
				}
				bool flag3 = Hand == null || Player == null || RunManager.Instance.HeroColor != "龙妹" || Player.GetBuff("集中精神") != null;
				if (!flag3)
				{
					num = 0;
					List<Card> list = (from card in Hand
					where card.CardView.RefreshState == CardView.CardRefreshState.Dragged
					select card).Where((Card card) => card.CanAfford() && card.GetSan() != 0).ToList<Card>();
					foreach (Card card2 in list)
					{
						num = CurSan - card2.SanAfterUse(CurSan);
					}
					List<Card> list2 = (from card in SkillCards
					where card == InDrag
					select card).Where((Card card) => card.CanAfford() && card.GetSan() != 0).ToList<Card>();
					foreach (Card card3 in list2)
					{
						num = CurSan - card3.SanAfterUse(CurSan);
					}
					bool flag4 = PlayerState != BattleState.Drag && HoverHand != null && HoverHand.CanAfford() && HoverHand.GetSan() != 0;
					if (flag4)
					{
						num = CurSan - HoverHand.SanAfterUse(CurSan);
					}
					bool flag5 = PlayerState != BattleState.Drag && HoverSkill != null && HoverSkill.CanAfford() && HoverSkill.GetSan() != 0;
					if (flag5)
					{
						num = CurSan - HoverSkill.SanAfterUse(CurSan);
					}
					bool flag6 = num != 0;
					if (flag6)
					{
						Debug.Log("使用法力值 = " + num.ToString());
						// Lighting starts at index SanCap - CurSan, the first slot still full, and
						// covers num slots clipped at SanCap. Example: SanCap 5, CurSan 3, num 2
						// lights children 2 and 3.
						for (int j = SanCap - CurSan; j < Mathf.Min(SanCap - CurSan + num, SanCap); j++)
						{
							int num2 = j;
							Transform child = parent.GetChild(num2);
							string name = "Glow";
							SanGlowController component = child.Find(name).GetComponent<SanGlowController>();
							component.timer = 0f;
							parent.GetChild(num2).Find("Glow").gameObject.SetActive(true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Always refreshes the San preview first, so one call updates both indicators. For hero
		/// colour "道士" it clears the glow on each of the first Ammos.Count slots under ShotPos,
		/// then sets num to CurShot minus the shots left after use, from dragged hand cards that
		/// CanShot or from the hovered hand card outside Drag state. Unlike San, slots light from
		/// index 0 for num slots, capped at Ammos.Count. Example: CurShot 4 and a card leaving 1
		/// gives num 3, so children 0 to 2 glow.
		/// </summary>
		public void CheckAmmoGlow()
		{
			this.CheckSan();
			bool flag = !Player.Alive();
			if (!flag)
			{
				Transform parent = Player.UnitView.transform.Find("ShotPos");
				int num;
				bool flag2 = RunManager.Instance.HeroColor == "道士" && Player != null;
				if (flag2)
				{
					for (int i = 0; i < Ammos.Count; i++)
					{
						parent.GetChild(i).Find("Icon").Find("Glow").gameObject.SetActive(false);
					}
				}
				bool flag3 = Hand == null || Player == null || RunManager.Instance.HeroColor != "道士";
				if (!flag3)
				{
					num = 0;
					List<Card> list = (from card in Hand
					where card.CardView.RefreshState == CardView.CardRefreshState.Dragged
					select card).Where((Card card) => card.CanAfford() && card.CanShot()).ToList<Card>();
					foreach (Card card2 in list)
					{
						num = CurShot - card2.ShotAfterUse(CurShot);
					}
					bool flag4 = PlayerState != BattleState.Drag && HoverHand != null && HoverHand.CanAfford() && HoverHand.CanShot();
					if (flag4)
					{
						num = CurShot - HoverHand.ShotAfterUse(CurShot);
					}
					bool flag5 = num != 0;
					if (flag5)
					{
						Debug.Log("Ammo = " + num.ToString());
						for (int j = 0; j < Mathf.Min(num, Ammos.Count); j++)
						{
							parent.GetChild(j).Find("Icon").Find("Glow").gameObject.SetActive(true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs only for hero colour "和尚" with a living player. A "Harmony" cost lowers HarmonyCap
		/// by Config.Cost and a "DisHarmony" cost raises it; any other or null cost type leaves it
		/// unchanged but still calls SwitchHarmony with equal values, which changes nothing visible
		/// except re-sending the cursor. DisHarmonyCap is recomputed so the two always sum to
		/// MaxHarmonyCap. Example: HarmonyCap 3, max 6, Harmony card costing 1 gives HarmonyCap 2,
		/// DisHarmonyCap 4 and SwitchHarmony(3, 2).
		/// </summary>
		public void CheckHarmony(Card card)
		{
			bool flag = RunManager.Instance.HeroColor != "和尚" || Player == null || !Player.Alive();
			if (!flag)
			{
				int harmonyCap = HarmonyCap;
				string costType = card.Config.CostType;
				if (costType != null)
				{
					if (costType == "Harmony")
					{
						HarmonyCap -= card.Config.Cost;
					}
					else if (costType == "DisHarmony")
					{
						HarmonyCap += card.Config.Cost;
					}
				}
				DisHarmonyCap = MaxHarmonyCap - HarmonyCap;
				SwitchHarmony(harmonyCap, HarmonyCap);
			}
		}

		/// <summary>
		/// Recolours slots before moving the cursor; both look up the "Harmony" child of the
		/// player's unit view.
		/// </summary>
		public void SwitchHarmony(int startHarmony, int endHarmony)
		{
			ChangeHarmonyColor(startHarmony, endHarmony);
			CursorMoveTo(endHarmony);
		}

		/// <summary>
		/// Slots are children of "Harmony" indexed from 0, and only those in the half-open range
		/// between the two values change. A rising value fades Harmony in and DisHarmony out on
		/// slots start to end-1; a falling value does the reverse on slots end to start-1. Example:
		/// 3 to 2 flips slot 2 to DisHarmony. Each object is activated before FadeIn so the fade
		/// plays on a visible object.
		/// </summary>
		public void ChangeHarmonyColor(int startHarmony, int endHarmony)
		{
			Transform transform = Player.UnitView.transform.Find("Harmony");
			bool flag = startHarmony < endHarmony;
			if (flag)
			{
				for (int i = startHarmony; i < endHarmony; i++)
				{
					transform.GetChild(i).Find("Harmony").gameObject.SetActive(true);
					transform.GetChild(i).Find("Harmony").GetComponent<Anim_FadeIn>().FadeIn();
					transform.GetChild(i).Find("DisHarmony").GetComponent<Anim_FadeOut>().FadeOut(true);
				}
			}
			else
			{
				for (int j = endHarmony; j < startHarmony; j++)
				{
					transform.GetChild(j).Find("Harmony").GetComponent<Anim_FadeOut>().FadeOut(true);
					transform.GetChild(j).Find("DisHarmony").gameObject.SetActive(true);
					transform.GetChild(j).Find("DisHarmony").GetComponent<Anim_FadeIn>().FadeIn();
				}
			}
		}

		/// <summary>
		/// HarmonyCursorPos maps a harmony value to a local x, so endHarmony must be a valid index
		/// into it. Only x changes; y and z are kept. The 0.3 second OutQuad tween is not awaited,
		/// so the method returns at once.
		/// </summary>
		public void CursorMoveTo(int endHarmony)
		{
			Debug.Log(string.Format("Monk1: {0}", this.HarmonyCursorPos[endHarmony]));
			Transform transform = this.Player.UnitView.transform.Find("Harmony").Find("HarmonyCursor");
			Vector3 vector = new Vector3(this.HarmonyCursorPos[endHarmony], transform.localPosition.y, transform.localPosition.z);
			Debug.Log(string.Format("Monk3: {0}", vector.x));
			ShortcutExtensions.DOLocalMove(transform, vector, 0.3f, false).SetEase(Ease.OutQuad);
		}

		/// <summary>
		/// async void, so callers cannot await it; the turn is ready when PlayerState becomes
		/// Normal and CanEndTurn is set. isNullMinded makes the turn count as a later turn for
		/// dialogue and cost, skips all first-turn item and effect setup, and skips enemy intents
		/// and the imp and fox encounter logic.
		/// </summary>
		public async void TurnStart(bool isNullMinded = false)
		{
			this.UsedThisTurn = false;
			this.UsedCardThisTurn = new List<CardInfo>();
			this.ShowTurnBanner();
			Debug.Log("is executed");
			// Last turn's dead summons become exactly this turn's predecessor list before the
			// current list is emptied.
			this.DeadSummonsLastTurn.Clear();
			foreach (string deadSummons in this.DeadSummonsCurTurn)
			{
				this.DeadSummonsLastTurn.Add(deadSummons);
			}
			this.DeadSummonsCurTurn.Clear();
			this.calamityCounter = 0;
			this.终结技计数 = 0;
			this.箭计数 =0;
			this.爪击计数 = 0;
			this.切武器计数 = 0;
			this.连击计数 = 0;
			this.夜观天象计数 = 0;
			this.落井下石计数 = 0;
			this.CurUseTwice = 0;
			// The 0.7 second wait starts here but is awaited only just before CanEndTurn is set,
			// so ending the turn is held back at least that long while the rest of the sequence
			// runs.
			Task turnStartDelay = TaskHelper.Wait(0.7f);
			if (this.TurnCnt != 0 || isNullMinded)
			{
				await this.ShowDialogue("", "回合开始", null);
			}
			int cost;
			// The first real turn uses CostFirstTurn. Later, "决战" at or below a tenth of HP raises
			// cost to at least CostCap without lowering a value above it. Otherwise CostInc is
			// added and clamped to 0..CostCap when below the cap, and a cost at or above the cap
			// is kept.
			bool flag3 = this.TurnCnt == 0 && !isNullMinded;
			if (flag3)
			{
				cost = RunManager.Instance.CostFirstTurn;
			}
			else
			{
				bool flag5 = this.Player.CurHp <= this.Player.MaxHp / 10 && RunManager.Instance.Items.Any((Item it) => it.Id == "决战");
				if (flag5)
				{
					cost = Mathf.Max(this.CurCost, this.CostCap);
				}
				else
				{
					// Example: CurCost 2, CostInc 2, CostCap 3 gives Clamp(4, 0, 3) = 3.
					cost = ((this.CurCost < this.CostCap) ? Mathf.Clamp(this.CurCost + this.CostInc, 0, this.CostCap) : this.CurCost);
				}
			}
			this.SetCost(cost, true);
			await this.Player.ClearArmor();
			if (!isNullMinded)
			{
				foreach (Enemy enemy in this.Summons)
				{
					enemy.ShowIntent();
				}
			}
			// For player "盗贼" the first turn equips a weapon: a random one from Battle.Weapons
			// other than the current one and the empty name, drawn from the seeded 切换武器种子, or "铁镐"
			// when MustGao is set. Then "鉴宝专家" uses its MegaBattleCry and the ballista is placed
			// at the Tower point. weaponChanged is reset every turn for this hero; other heroes
			// get a null Ballista.
			bool flag6 = this.Player.Id == "盗贼";
			if (flag6)
			{
				bool flag7 = this.TurnCnt == 0;
				if (flag7)
				{
					if (!RunManager.Instance.MustGao)
					{
						string[] availWeapons = Battle.Weapons.Except(new[] { this.CurWeapon, "" }).ToArray();
						await this.ChangeWeapon(availWeapons[RunManager.Instance.切换武器种子.Next(0, availWeapons.Length)], true, false, null);
					}
					else
					{
						await ChangeWeapon("铁镐", true, false, null);
					}
					Item item2 = RunManager.Instance.Items.Find((Item item) => item.Id == "鉴宝专家");
					bool flag8 = item2 != null;
					if (flag8)
					{
						ItemManager.Instance.TriggerGlow(item2.Id);
						Card card = CreateCard(item2.Config.MegaBattleCry, false);
						card.Born(null);
						card.IsAncestor = true;
						await card.Use(Player, null, false);
					}
					Ballista = UnityEngine.Object.Instantiate<GameObject>(ResHelper.GetUnitPrefab("弩箭机关"), Player.UnitView.GetPoint("Tower", false), Quaternion.identity);

				}
				this.weaponChanged = false;
			}
			else
			{
				Ballista = null;
			}
			bool flag9 = this.TurnCnt == 0 && !isNullMinded;
			if (flag9)
			{
				// Only the first Buff entry of each "魔化" item is applied; the later item buff loop
				// excludes "魔化" so it isn't applied again.
				foreach (Item item3 in RunManager.Instance.Items.Where((Item item) => item.Id == "魔化"))
				{
					string buffName = StringHelper.GetBuffName(item3.Config.Buff[0]);
					int buffAmt = StringHelper.GetBuffCnt(item3.Config.Buff[0]);
					await this.Player.AddBuff(buffName, buffAmt, 0, false, false);
				}
			}
			// Waits frame by frame until SpawnList is empty, so drawing never starts while units
			// are still spawning.
			while (this.SpawnList.Count > 0)
			{
				await Task.Yield();
			}
			this.PlayerState = BattleState.Draw;
			bool drawNotDirty = false;
			int drawCounter = 0;
			// GetDrawCnt is awaited on every pass, so the limit is re-read after each draw and can
			// change while drawing. The loop ends early once the draw and discard piles are both
			// empty.
			for (int i = 0; i < await this.GetDrawCnt(); i++)
			{
				if (DrawPile.Count + DiscardPile.Count <= 0)
					break;
				if (!UnityEngine.Application.isPlaying)
					continue;
				Card drawnCard = await DrawHand(false, false, false, 0, null, i, false, 0, false, "");
				// drawNotDirty records any drawn card whose colour is neither "诅咒" nor "状态"; the
				// achievement needs at least one draw and no such card.
				if (drawnCard != null)
				{
					drawCounter++;
					string CardColor = drawnCard.Config.CardColor;
					if (CardColor != "诅咒" && CardColor != "状态")
					{
						drawNotDirty = true;
					}
				}
			}
			if (!drawNotDirty && drawCounter > 0)
				AchievementManager.Instance.ChangeAchievementStatus("抽到都是脏牌");
			this.DrawCntInc = 0;
			// Cards in ReturnPile are recreated front to back, each spawned at the next hand slot,
			// added to Hand and shown with a 0.3 second gap.
			while (this.ReturnPile.Count > 0)
			{
				Card item2 = Battle.CreateCard(this.ReturnPile[0], true);
				this.ReturnPile.RemoveAt(0);
				item2.Born(null);
				item2.Spawn(this.GetHandPosition(this.Hand.Count, this.Hand.Count + 1, 0, false, 0), null);
				this.Hand.Add(item2);
				await this.RefreshHand(0f, false);
				RunManager.Instance.CardReturn(item2.CardView.transform.position);
				await TaskHelper.Wait(0.3f);
			}
			this.ShowBottomSmoke();
			this.ShotThisTurn = false;
			// Each positive skill cooldown drops by one; zero stays zero. RefreshSkillCD then
			// updates the display.
			for (int num2 = 0; num2 < this.SkillCnt; num2++)
			{
				bool flag11 = this.SkillCDs[num2] > 0;
				if (flag11)
				{
					List<int> skillCDs = this.SkillCDs;
					int num3 = num2;
					int num4 = skillCDs[num3];
					skillCDs[num3] = num4 - 1;
				}
			}
			this.RefreshSkillCD();
			bool flag13 = this.TurnCnt == 0 && !isNullMinded;
			if (flag13)
			{
				// First-turn item buffs: each non-empty entry is split into a buff name and stack
				// count. "替身" is added only when the number shown in the item icon's Text is above
				// 0, and that number goes in as the third AddBuff argument. Buffs whose trigger
				// matches "用N张" without "本回合", or "弃N张牌", or "消耗N发子弹" also get the icon's number;
				// every other buff gets 0.
				foreach(Item item in RunManager.Instance.Items)
				{
					if(item.Id != "魔化" && item.Config.Buff != null)
					{
						string[] array = item.Config.Buff;
						for (int num = 0; num < array.Length; num++)
						{
							string v = array[num];
							bool flag38 = !string.IsNullOrEmpty(v);
							if (flag38)
							{
								string buffName = StringHelper.GetBuffName(v);
								int dataCnt = StringHelper.GetBuffCnt(v);
								Buff_ config = DataManager.Instance.Get<Buff_>(buffName, true);
								bool isTalentBuff = buffName == "替身";
								if (isTalentBuff)
								{
									if (int.Parse(ItemManager.Instance.ItemIcons.FirstOrDefault((GameObject g) => g.name == item.Id).transform.Find("Text").GetComponent<TextMeshPro>().text) > 0)
									{
										await this.Player.AddBuff(buffName, dataCnt, int.Parse(ItemManager.Instance.ItemIcons.FirstOrDefault((GameObject g) => g.name == item.Id).transform.Find("Text").GetComponent<TextMeshPro>().text), false, false);
									}
								}
								else
								{
									bool isEndTriggerBuff = !string.IsNullOrEmpty(config.Trigger) && StringHelper.IsValidTrigger(config, "用N张", true) && !StringHelper.IsValidTrigger(config, "本回合", true) || StringHelper.IsValidTrigger(config, "弃N张牌", false) || StringHelper.IsValidTrigger(config, "消耗N发子弹", false);
									if (isEndTriggerBuff)
									{
										await this.Player.AddBuff(buffName, dataCnt, int.Parse(ItemManager.Instance.ItemIcons.FirstOrDefault((GameObject g) => g.name == item.Id).transform.Find("Text").GetComponent<TextMeshPro>().text), false, false);
									}
									else
									{
										await this.Player.AddBuff(buffName, dataCnt, 0, false, false);
									}
								}
								Debug.Log("the buff added would be " + dataCnt.ToString() + " stack(s) of " + buffName);
								// After "玄元丹" every hand card is refreshed and its PreTargets
								// cleared, so what the cards show reflects the new buff.
								if (buffName == "玄元丹" && Instance != null && Instance.Hand != null)
								{
									foreach (Card card in Instance.Hand)
									{
										card.CardView.Refresh(null, false, false);
										card.CardView.RefreshStatus(false);
										card.PreTargets = null;
									}
								}
							}
						}
					}
				}
				// Battle cries run in a fixed order, each awaited before the next: every item's
				// MegaBattleCry except "五毒罐" and "鉴宝专家", then "五毒罐"'s, then every item's
				// BattleCry. Each is a new card marked IsAncestor and used on the player.
				foreach (Item item3 in RunManager.Instance.Items)
				{
					bool flag35 = !string.IsNullOrEmpty(item3.Config.MegaBattleCry) && item3.Id != "五毒罐" && item3.Id!= "鉴宝专家";
					if (flag35)
					{
						ItemManager.Instance.TriggerGlow(item3.Id);
						Card card2 = Battle.CreateCard(item3.Config.MegaBattleCry, false);
						card2.Born(null);
						card2.IsAncestor = true;
						await card2.Use(this.Player, null, false);
					}
				}
				Item item4 = RunManager.Instance.Items.Find((Item item) => item.Id == "五毒罐");
				bool flag36 = item4 != null;
				if (flag36)
				{
					ItemManager.Instance.TriggerGlow(item4.Id);
					Card card3 = Battle.CreateCard(item4.Config.MegaBattleCry, false);
					card3.Born(null);
					card3.IsAncestor = true;
					await card3.Use(this.Player, null, false);
				}
				foreach (Item item5 in RunManager.Instance.Items)
				{
					bool flag37 = !string.IsNullOrEmpty(item5.Config.BattleCry);
					if (flag37)
					{
						ItemManager.Instance.TriggerGlow(item5.Id);
						Card card4 = Battle.CreateCard(item5.Config.BattleCry, false);
						card4.Born(null);
						card4.IsAncestor = true;
						await card4.Use(this.Player, null, false);
					}
				}
				// "求知欲" grants one "神力" per full 15 cards in the deck; 32 cards gives 2.
				bool flag39 = this.Player.GetBuff("求知欲") != null && RunManager.Instance.Deck.Count >= 15;
				if (flag39)
				{
					ItemManager.Instance.TriggerGlow("求知欲");
					await this.Player.AddBuff("神力", RunManager.Instance.Deck.Count / 15, 0, false, false);
				}
				// "事先观察": in BOSS and 大BOSS fights, 5 "瞄准" go to the first "九头蛇" if one exists,
				// else to every enemy with summonPos -1. In other fights those enemies get 2.
				bool flag40 = this.Player.GetBuff("事先观察") != null;
				if (flag40)
				{
					ItemManager.Instance.TriggerGlow("事先观察");
					bool flag41 = this.Config.Type == "BOSS" || this.Config.Type == "大BOSS";
					if (flag41)
					{
						if (Enemies.Any((Enemy e) => e.Id == "九头蛇"))
						{
							await Enemies.First((Enemy e) => e.Id == "九头蛇").AddBuff("瞄准", 5, 0, false, false);
						}
						else
						{
							foreach (Enemy enemy2 in this.Enemies)
							{
								bool flag42 = enemy2.summonPos == -1;
								if (flag42)
								{
									await enemy2.AddBuff("瞄准", 5, 0, false, false);
								}
							}
						}
					}
					else
					{
						bool flag43 = this.Config.Type != "BOSS" && this.Config.Type != "大BOSS";
						if (flag43)
						{
							foreach (Enemy enemy3 in this.Enemies)
							{
								bool flag44 = enemy3.summonPos == -1;
								if (flag44)
								{
									await enemy3.AddBuff("瞄准", 2, 0, false, false);
								}
							}
						}
					}
				}
			}
			// RunManager effects get the same first-turn treatment as items, buff entries with 0
			// as the third argument and then battle cries, but with no item glow.
			bool flag47 = this.TurnCnt == 0 && !isNullMinded;
			if (flag47)
			{
				foreach (Effect eff in RunManager.Instance.Effects)
				{
					if (eff.Config.Buff != null)
					{
						string[] array = eff.Config.Buff;
						for (int num = 0; num < array.Length; num++)
						{
							string v = array[num];
							if (!string.IsNullOrEmpty(v))
							{
								string buffName = StringHelper.GetBuffName(v);
								int dataCnt = StringHelper.GetBuffCnt(v);
								Buff_ config = DataManager.Instance.Get<Buff_>(buffName, true);
								await this.Player.AddBuff(buffName, dataCnt, 0, false, false);
								Debug.Log("the buff added would be " + dataCnt.ToString() + " stack(s) of " + buffName);
							}
						}
					}
				}
				foreach (Effect eff in RunManager.Instance.Effects)
				{
					bool flag35 = !string.IsNullOrEmpty(eff.Config.BattleCry);
					if (flag35)
					{
						Card card5 = Battle.CreateCard(eff.Config.BattleCry, false);
						card5.Born(null);
						card5.IsAncestor = true;
						await card5.Use(this.Player, null, false);
					}
				}
			}
			// Every buff is gathered into a new list before BigTurnStart runs, in the order
			// player, enemies, summons, so buffs added or removed by a hook don't disturb the
			// loop.
			List<Buff> list = this.Player.Buffs.ToList<Buff>();
			list.AddRange(from enemy in this.Enemies
				from buff in enemy.Buffs
				select buff);
			list.AddRange(from summon in this.Summons
				from buff in summon.Buffs
				select buff);
			foreach (Buff buff2 in list)
			{
				await buff2.BigTurnStart();
			}
			await this.Player.TurnStart();
			// After a summon dies, the index steps back so the loop stays on the same position,
			// matching a list that has shrunk by one. Summons with "先手" act at once through
			// SelfUse; if that ends the battle, TurnStart stops here.
			for (int num = 0; num < this.Summons.Count; num++)
			{
				Enemy enemy = this.Summons[num];
				await enemy.TurnStart();
				bool flag19 = !enemy.Alive();
				if (flag19)
				{
					num--;
				}
				else
				{
					bool flag20 = enemy.GetBuff("先手") != null;
					if (flag20)
					{
						await TaskHelper.Wait(0.01f);
						await enemy.SelfUse();
						bool flag21 = this.PlayerState == BattleState.End;
						if (flag21)
						{
							return;
						}
						bool flag22 = !enemy.Alive();
						if (flag22)
						{
							num--;
						}
						else
						{
							enemy.ShowIntent();
						}
					}
				}
			}
			if (!isNullMinded)
			{
				// Exactly minSummon imps are marked to attack: 2 when there are more than 2
				// enemies, else 1. Random indices are removed from indexList and flagged until
				// only Count - minSummon remain; with 4 enemies, 2 are flagged.
				bool flag25 = this.Enemies.Any((Enemy e) => e.Id.Contains("小鬼"));
				if (flag25)
				{
					List<int> indexList = new List<int>();
					for (int num = 0; num < this.Enemies.Count; num++)
					{
						indexList.Add(num);
					}
					int minSummon = (this.Enemies.Count > 2) ? 2 : 1;
					this.IsImpAttack = new List<bool>();
					for (int num = 0; num < this.Enemies.Count; num++)
					{
						this.IsImpAttack.Add(false);
					}
					while (indexList.Count > this.Enemies.Count - minSummon)
					{
						int num = indexList[Utils.随机数(0, indexList.Count)];
						this.IsImpAttack[num] = true;
						indexList.Remove(num);
					}
				}
				foreach (Enemy enemy in this.Enemies)
				{
					enemy.RefreshCurSkill();
					enemy.ShowIntent();
				}
				// In the "4_R_两个鬼魂" encounter, ghost intents are shown starting at half alpha.
				foreach (Enemy enemy in (from ghost in this.Ghosts
					where this.Config.Monster1 == "4_R_两个鬼魂"
					select ghost))
				{
					enemy.Intent.GetComponent<Anim_FadeIn>().InitAlpha = 0.5f;
					enemy.RefreshCurSkill();
					enemy.ShowIntent();
				}
				// "3_R_狐狸三姐妹": "头牌" is taken from every enemy, then a spotlight hops between
				// enemies and the last one hit gets it. flag32 is set if talent "暴走" is among the
				// first TalentCnt icons. There are 3 hops with two enemies and 5 with three, but 0
				// when player "龙妹" on turn 0 holds "暴走", in which case no buff is given. Any other
				// count gets 1 hop.
				bool flag31 = this.Config.Monster1 == "3_R_狐狸三姐妹" && this.Enemies.Count > 0;
				if (flag31)
				{
					bool flag32 = false;
					foreach (Enemy E in this.Enemies)
					{
						Buff shezai = E.GetBuff("头牌");
						bool flag33 = shezai != null;
						if (flag33)
						{
							await E.RemoveBuff(shezai);
						}
					}
					for (int i = 0; i < ItemManager.Instance.TalentCnt; i++)
					{
						bool flag34 = ItemManager.Instance.TalentIcons[i].name == "暴走";
						if (flag34)
						{
							flag32 = true;
							break;
						}
					}
					int num5;
					switch (this.Enemies.Count)
					{
					case 2:
						num5 = 3;
						break;
					case 3:
						if (Instance.Player.Id == "龙妹" && TurnCnt == 0 && flag32)
						{
							num5 = 0;
						}
						else
						{
							num5 = 5;
						}
						break;
					default:
						num5 = 1;
						break;
					}
					int num6 = num5;
					int num7 = -1;
					int currentEnemy = 0;
					while (currentEnemy < num6)
					{
						if (num7 == -1)
						{
							num7 = Utils.随机数(0, this.Enemies.Count);
						}
						else
						{
							// Later hops draw from one fewer slot, and a draw equal to the
							// previous pick is sent to the last index. Example: three enemies,
							// previous 1, draw 1 gives 2.
							int randomEnemy = Utils.随机数(0, this.Enemies.Count - 1);
							if (randomEnemy == num7)
							{
								num7 = this.Enemies.Count - 1;
							}
							else
							{
								num7 = randomEnemy;
							}
						}
						if (currentEnemy < num6 - 1)
						{
							this.Enemies[num7].UnitView.AnimOnPoint("狐狸聚光灯", this.Enemies[num7].UnitView.GetPoint("Hit", false), false, false, false, false);
						}
						// The spotlight shows on every hop but the last, and waits lengthen toward
						// the end: with 5 hops they are 0.19, 0.23, 0.27, 0.31 and 0.35 seconds.
						await TaskHelper.Wait(0.35f - (float)(num6 - currentEnemy - 1) * 0.04f);
						int num9 = currentEnemy + 1;
						currentEnemy = num9;
					}
					if (this.Enemies.Count != 3 || Instance.Player.Id != "龙妹" || TurnCnt != 0 || !flag32)
					{
						await this.Enemies[num7].AddBuff("头牌", 1, 0, false, false);
					}
				}
			}
			// Buffs triggered by "子弹用光并且有1费" fire when no shots remain and cost is above 0. The
			// loop walks backwards, so a buff removing itself doesn't make the next one be
			// skipped.
			bool flag45 = this.CurShot == 0 && this.CurCost > 0;
			if (flag45)
			{
				for (int num = this.Player.Buffs.Count - 1; num >= 0; num--)
				{
					Buff buff3 = this.Player.Buffs[num];
					bool flag46 = StringHelper.IsValidTrigger(buff3, "子弹用光并且有1费", false);
					if (flag46)
					{
						await buff3.UseMore(null, false, -1);
					}
				}
			}
			for (int num = this.Player.Buffs.Count - 1; num >= 0; num--)
			{
				bool flag48 = num >= this.Player.Buffs.Count;
				if (flag48)
				{
					num--;
				}
				else
				{
					Buff buff3 = this.Player.Buffs[num];
					// "怒气等于" fires when CurBlood equals the buff's Data read as an integer.
					bool flag49 = StringHelper.IsValidTrigger(buff3, "怒气等于", false) && this.CurBlood == int.Parse(buff3.Config.Data);
					if (flag49)
					{
						await buff3.UseMore(null, false, -1);
					}
				}
			}
			// A stunned player waits 0.9 seconds and ends the turn at once, skipping the tutorial,
			// the Normal state and AnyTime.
			bool flag50 = this.Player.GetBuff("击晕") != null;
			if (flag50)
			{
				await TaskHelper.Wait(0.9f);
				this.TurnEnd();
			}
			else
			{
				// The hero's tutorial step is advanced and the profile saved before the page is
				// shown. The prefab path is "Prefabs/" plus a language prefix (empty for 中文, EN
				// for unlisted languages), then the hero colour ("和尚" uses "侍卫"), then "教程". Its B
				// and A buttons are registered for gamepad use under "教程".
				if (Utils.检查HeroIdx<int>(GameManager.Instance.TutorialSteps, 0))
				{
					int[] tutorialSteps = GameManager.Instance.TutorialSteps;
					int num10 = GameManager.Instance.HeroIdx();
					int num11 = tutorialSteps[num10];
					tutorialSteps[num10] = num11 + 1;
					SaveHelper.SaveProfile();
					string text;
					switch (GameManager.Instance.CurLanguage)
					{
					
						case GameManager.Language.中文:
							text = "";
							break;
						
						case GameManager.Language.繁体中文:
							text = "TC";
							break;
						
						case GameManager.Language.英语:
							text = "EN";
							break;
						
						case GameManager.Language.日语:
							text = "JP";
							break;
						
						default:
							text = "EN";
							break;
					}
					string text2 = text;
					GameObject gameObject = ResHelper.Instantiate("Prefabs/" + text2 + ((RunManager.Instance.HeroColor == "和尚") ? "侍卫" : RunManager.Instance.HeroColor) + "教程");
					GamepadRef item = new GamepadRef
					{
						Button = gameObject.transform.Find("Root").Find("按钮").Find("B"),
						ButtonName = "B",
						WhereUse = "教程"
					};
					GamepadManager.Instance.gamepadRefs.Add(item);
					GamepadRef item2 = new GamepadRef
					{
						Button = gameObject.transform.Find("Root").Find("按钮 (1)").Find("A"),
						ButtonName = "A",
						WhereUse = "教程"
					};
					GamepadManager.Instance.gamepadRefs.Add(item2);
					gameObject.GetComponent<HelpPageController>().Show();
				}
					
				// Input opens in stages: the state becomes Normal and the end-turn click object is
				// hidden first, and only after the 0.7 second delay started at turn start are
				// CanEndTurn and canClickEndTurn set.
				this.PlayerState = BattleState.Normal;
				EndTurnCollider.transform.Find("EndTurnClick").gameObject.SetActive(false);
				await turnStartDelay;
				this.CanEndTurn = true;
				this.canClickEndTurn = true;
				bool flag53 = this.Player.Alive();
				if (flag53)
				{
					await this.Player.AnyTime();
				}
				// Hand cards are refreshed after AnyTime, and HoverHand is cleared so the glow
				// previews don't use a stale hovered card.
				foreach (Card card6 in this.Hand)
				{
					card6.CardView.Refresh(null, false, false);
				}
				this.HoverHand = null;
			}
		}
	}
}
