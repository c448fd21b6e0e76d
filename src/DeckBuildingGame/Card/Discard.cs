/*
 * Plays a card whose effect removes cards from the hand. Use runs the play sequence and times any
 * son card by Config.SonTiming. Before the normal hit it may divert to the blood, twice, out-cast,
 * soul or weapon-change path. AreaHit calls SetHands to mark which hand cards may be chosen and
 * GetHands to pick them, then either replays or discards each picked card. Subclasses reuse this
 * pair and read the protected isSelected flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
	public class Discard : Card
	{
		/// <summary>
		/// GetHands sets this to true only when the player picks through HandSelectionManager, and
		/// AreaHit then leaves the picked cards in place instead of removing and animating them.
		/// </summary>
		protected bool isSelected;

		/// <summary>
		/// Static, so every Discard instance shares it; it holds the controller state captured just
		/// before the selection screen opens.
		/// </summary>
		public static GameManager.ControllerState nowadayState;
		public override async Task Use(Unit source, Unit target = null, bool conduct = false)
		{
			isSelected = false;
			if (Battle.Instance.IsGhostChanged)
			{
				Battle.Instance.IsGhostChanged = false;
			}
			Task sonTask = null;
			// A before-play son task is awaited before the preparation wait and stays in sonTask;
			// awaiting the finished task again later returns at once.
			if (Config.SonTiming == "出牌前")
			{
				Debug.Log("出牌前");
				sonTask = UseMore(source, target);
				await sonTask;
			}
			await TaskHelper.Wait(Config.PreparationTime, false);
			if (Config.Blood > 0 && Config.Blood <= Battle.Instance.CurBlood)
			{
				await UseBlood(source, target);
			}
			else if (!string.IsNullOrEmpty(Config.Weapon) && CheckUseTwice())
			{
				if (WeaponCheckComplete != null && !WeaponCheckComplete.Task.IsCompleted)
				{
					WeaponCheckComplete?.TrySetResult(true);
				}
				await UseTwice(source, target);
			}
			else if (!string.IsNullOrEmpty(Config.Weapon) && IsOutCast)
			{
				if (WeaponCheckComplete != null && !WeaponCheckComplete.Task.IsCompleted)
				{
					WeaponCheckComplete?.TrySetResult(true);
				}
				await UseOutCast(source, target);
			}
			else
			{
				int soul = 0;
				// Only the first keyword containing 灵魂收割 counts, and its number is parsed from the
				// fifth character on. For example, 灵魂收割12 gives 12, so UseSoul replaces the normal
				// play against a target at 12 HP or less.
				if (Config.Keyword != null)
				{
					foreach (string item in Config.Keyword)
					{
						bool hasText = !string.IsNullOrEmpty(item);
						if (hasText)
						{
							bool isSoulHarvest = item.Contains("灵魂收割");
							if (isSoulHarvest)
							{
								soul = Convert.ToInt32(item.Substring(4));
								break;
							}
						}
					}
				}
				if (soul != 0 && target != null && target.CurHp <= soul)
				{
					await UseSoul(source, target);
				}
				else
				{
					bool isRogueWeapon = !string.IsNullOrEmpty(Config.Weapon) && RunManager.Instance.HeroColor == "盗贼";
					if (isRogueWeapon)
					{
						bool changeBuff = source.Buffs.Any((Buff buff) => buff.Id == "应变");
						bool weaponChanged = await UseWeapon(source, target);
						if (weaponChanged)
						{
							changedWeapon = true;
							// After a weapon change, play continues only with the 疾影 keyword or
							// the 应变 buff (checked before UseWeapon). Otherwise the card is marked
							// discarded and Use returns without hitting.
							bool canGoOn = (Config.Keyword != null && Config.Keyword.Contains("疾影")) || changeBuff;
							CanChangeWeapon = canGoOn;
							isDiscarded = !canGoOn;
							bool weaponCheckPending = WeaponCheckComplete != null && !WeaponCheckComplete.Task.IsCompleted;
							if (weaponCheckPending)
							{
								WeaponCheckComplete?.TrySetResult(true);
							}
							if (!canGoOn)
							{
								return;
							}
						}
					}
					bool checkStillPending = WeaponCheckComplete != null && !WeaponCheckComplete.Task.IsCompleted;
					if (checkStillPending)
					{
						WeaponCheckComplete?.TrySetResult(true);
					}
					bool hasName = !string.IsNullOrEmpty(Config.Name);
					if (hasName)
					{
						source.UnitView.ShowCard(Config.Name);
					}
					base.PlayMetaFireAnim(source, target);
					bool playAtkAnim = string.IsNullOrEmpty(Config.Action) || (!Config.Action.Contains("随机") && !Config.Action.Contains("不重复"));
					if (playAtkAnim)
					{
						await base.AtkAnim(source, target);
					}
					base.CheckCanUseMore(source, target);
					// An immediate son task starts here but is not awaited, so it runs alongside
					// the hit; it is awaited later with the others.
					bool isImmediate = Config.SonTiming == "立即";
					if (isImmediate)
					{
						sonTask = UseMore(source, target);
					}
					await TaskHelper.Wait(EfxConfig.HitDelay, false);
					await AreaHit(source, target);
					await TaskHelper.Wait(Config.Delay, false);
					// If the hit ended the battle, the after-hit step, son cards, weapon check,
					// CostSan and AfterUse are all skipped.
					bool battleEnded = Battle.Instance.PlayerState == BattleState.End;
					if (!battleEnded)
					{
						await AfterAreaHit(source);
						bool isNormalTiming = Config.SonTiming == "正常" || Config.SonTiming == "五行循环";
						if (isNormalTiming)
						{
							sonTask = UseMore(source, target);
						}
						bool hasSonTask = sonTask != null;
						if (hasSonTask)
						{
							await sonTask;
						}
						bool hasWeapon = !string.IsNullOrEmpty(Config.Weapon);
						if (hasWeapon)
						{
							await Battle.Instance.CheckWeapon();
						}
						await CostSan(source, target);
						await AfterUse(source, target);
					}
				}
			}
		}

		public override async Task AreaHit(Unit source, Unit target)
		{
			// The card first hits its own source, and the discard step follows only if that did
			// not end the battle.
			await Hit(source, source);
			bool isEnded = Battle.Instance.PlayerState == BattleState.End;
			if (!isEnded)
			{
				isSelected = false;
				SetHands();
				List<Card> targets = await GetHands();
				List<Task> discardAnimList = new List<Task>();
				SfxManager.Instance.PlaySfx("弃牌");
				for (int i = targets.Count - 1; i >= 0; i--)
				{
					bool hasSelected = isSelected;
					if (!hasSelected)
					{
						Battle.Instance.Hand.Remove(targets[i]);
						discardAnimList.Add(targets[i].CardView.MoveTo(targets[i].CardView.transform.position + new Vector3(0f, 2f), targets[i].CardView.transform.rotation, 0.4f, Ease.OutExpo, 0));
					}
				}
				await Task.WhenAll(discardAnimList);
				for (int j = 0; j < targets.Count; j++)
				{
					// Cards whose ApproachToUse contains 丢弃 go back into the hand and are played
					// from it after any running Anim, instead of being discarded.
					bool useOnDiscard = targets[j].Config.ApproachToUse.Contains("丢弃") && Battle.Instance.PlayerState != BattleState.End;
					if (useOnDiscard)
					{
						Battle.Instance.Hand.Add(targets[j]);
						targets[j].CardView.RefreshState = CardView.CardRefreshState.Used;
						bool hasAnim = Anim != null;
						if (hasAnim)
						{
							await Anim;
						}
						await Battle.Instance.UseFromHand(targets[j], null, false, false, false);
					}
					else
					{
						Battle.Instance.DiscardHand(targets[j]);
					}
					bool isOngoing = Battle.Instance.PlayerState != BattleState.End;
					if (isOngoing)
					{
						for (int i = 0; i < Battle.Instance.Player.Buffs.Count; i++)
						{
							Buff buff = Battle.Instance.Player.Buffs[i];
							bool isTriggered = StringHelper.IsValidTrigger(buff, "弃N张牌", false);
							if (isTriggered)
							{
								// Counts discards modulo the buff's Data. With Data "3" the
								// counter goes 1, 2, 0, so the buff fires on every third discard.
								buff.Counter = (buff.Counter + 1) % int.Parse(buff.Config.Data);
								bool counterReached = buff.Counter == 0;
								if (counterReached)
								{
									await buff.UseMore(null, false, -1);
								}
							}
							// If firing removed the buff, stepping i back stops the next buff from
							// being skipped.
							bool buffRemoved = !Battle.Instance.Player.Buffs.Contains(buff);
							if (buffRemoved)
							{
								i--;
							}
						}
					}
				}
				bool endedAfterDiscard = Battle.Instance.PlayerState == BattleState.End;
				if (!endedAfterDiscard)
				{
					Debug.Log("this is executed");
					Battle.Instance.RefreshHand(0.4f);
					Debug.Log("this is executed");
					if (GetShot() > 0)
					{
						await Battle.Instance.FireShot(0f);
					}
					AddSpawned(source);
				}
			}
		}
		
		/// <summary>
		/// Cards with the 底牌 keyword are never selectable. A nonzero isCostModifier rules out cards
		/// with BaseCost −1 and CostXToDo cards, and −1 also rules out cards already costing 0;
		/// those cards skip the tag rules. The remaining cards are filtered by Config.TargetedTag.
		/// </summary>
		public virtual void SetHands(int isCostModifier = 0)
		{
			foreach (Card card in Battle.Instance.Hand)
			{
				if (KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"))
				{
					card.CardView.CanSelect = false;
				}
				else
				{
					if (isCostModifier != 0)
					{
						// 不是费用相关卡牌的都不能选
						if (card.BaseCost() == -1 || TypeHelper.CardName(card.Config.Type) == "CostXToDo")
						{
							card.CardView.CanSelect = false;
							continue;
						}
						if(isCostModifier == -1 && card.GetCost() == 0)
						{
							card.CardView.CanSelect = false;
							continue;
						}
	             	}
					if (Config.TargetedTag == "脏牌")
					{
						if (card.Config.CardColor != "诅咒" && card.Config.CardColor != "状态")
						{
							card.CardView.CanSelect = false;
						}
						else
						{
							card.CardView.CanSelect = true;
						}
					}
					else if (Config.TargetedTag == "没升级过的")
					{
						// Under 没升级过的, 诅咒, 状态 and 中立 cards are excluded, and so are ids containing
						// '+' unless the card is tagged 古董.
						if (card.Config.CardColor == "诅咒" || card.Config.CardColor == "状态" ||
						    card.Config.CardColor == "中立")
						{
							card.CardView.CanSelect = false;
						}
						else
						{
							if (card.Id.Contains('+') && !(card.Config.Tag != null && card.Config.Tag.Contains("古董")))
							{
								card.CardView.CanSelect = false;
							}
							else
							{
								card.CardView.CanSelect = true;
							}
						}
					}
					else if (string.IsNullOrEmpty(Config.TargetedTag) ||
					         StringHelper.IsValidTag(Config.TargetedTag, card.Config.Tag)||
					         StringHelper.IsValidTag(Config.TargetedTag, card.Config.Weapon))
					{
						card.CardView.CanSelect = true;
					}
					else
					{
						card.CardView.CanSelect = false;
					}
				}
			}
		}
		
		/// <summary>
		/// Builds targets according to Config.Target. Every branch except 指向 reads CanSelect as
		/// SetHands left it and returns without prompting, and an unknown target gives an empty
		/// list.
		/// </summary>
		public virtual async Task<List<Card>> GetHands()
		{
			List<Card> targets = new List<Card>();
			if (Config.Target == "指向")
			{
				Debug.Log("Entered");
				// No prompt opens when nothing is selectable or when a Combo below 500 covers
				// every selectable card. Combo 2 returns both cards when 2 are selectable but
				// opens the screen when 5 are; a Combo of 500 or more always prompts.
				if (Battle.Instance.Hand.Where(c=>c.CardView.CanSelect).ToList().Count == 0 ||
				    (Combo < 500 && Combo >= Battle.Instance.Hand.Where(c=>c.CardView.CanSelect).ToList().Count))
				{
					return Battle.Instance.Hand.Where(c=>c.CardView.CanSelect).ToList();
				}
				Debug.Log("Entered");
				isSelected = true;
				nowadayState = GameManager.Instance.controllerState;
				await HandSelectionManager.Instance.Show(Combo);
				List<Card> result = await HandSelectionManager.Instance.Hide();
				targets = result;
				return targets;
			}
			else if (Config.Target == "匕首")
			{
				return Battle.Instance.Hand.Where(c => c.Config.Weapon != null && c.Config.Weapon == "匕首" && c.CardView.CanSelect).ToList();;
			}
			else if (Config.Target == "铁镐")
			{
				return Battle.Instance.Hand.Where(c => c.Config.Weapon != null && c.Config.Weapon == "铁镐" && c.CardView.CanSelect).ToList();;
			}
			else if (Config.Target == "弩箭")
			{
				return Battle.Instance.Hand.Where(c => c.Config.Weapon != null && c.Config.Weapon == "弩箭" && c.CardView.CanSelect).ToList();;
			}
			else if (Config.Target == "全体")
			{
				return Battle.Instance.Hand.Where(c => c.CardView.CanSelect).ToList();
			}
			else if (Config.Target == "随机")
			{
				// Each pass rebuilds the pool without the cards already chosen, so picks are
				// distinct, at most Combo cards are taken, and picking stops early when the pool
				// runs out.
				for (int i = 0; i < Combo; i++)
				{
					var list = Battle.Instance.Hand.Where(card => card.CardView.CanSelect && !targets.Contains(card)).ToList();
					if (list.Count == 0)
					{
						break;
					}
					targets.Add(list[Utils.随机数(0, list.Count)]);
				}
				return targets;
			}
			else if (Config.Target == "随机非0费")
			{
				for (int i = 0; i < Combo; i++)
				{
					var list = Battle.Instance.Hand.Where(card => card.CardView.CanSelect && card.BaseCost() != -1 && TypeHelper.CardName(card.Config.Type) != "CostXToDo" 
					                                                                    && card.GetCost() > 0 && !targets.Contains(card)).ToList();
					if (list.Count == 0)
					{
						break;
					}
					targets.Add(list[Utils.随机数(0, list.Count)]);
				}
				return targets;
			}
			else if (Config.Target == "随机武器牌")
			{
				for (int i = 0; i < Combo; i++)
				{
					var list = Battle.Instance.Hand.Where(card =>
					{
						if (card.CardView.CanSelect)
						{
							return (card.Config.Weapon == "铁镐" || card.Config.Weapon == "匕首" || card.Config.Weapon == "弩箭") && !targets.Contains(card);
						}
						return false;
					}).ToList();
					if (list.Count == 0)
					{
						break;
					}
					targets.Add(list[Utils.随机数(0, list.Count)]);
				}
				return targets;
			}
			else
			{
				Debug.Log("Gethands () no target");

				return targets;
			}
		}
	}
}
