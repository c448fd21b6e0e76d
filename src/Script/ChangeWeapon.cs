/*
 * Plays a weapon-switch card. It picks the new weapon from Config.Data, the "秩序" buff or a seeded
 * roll, and switches through Battle.Instance.ChangeWeapon. It then runs the usual card flow of
 * animations, repeated area hits, follow-up cards, San cost and after-use steps.
 * WeaponCheckComplete is signalled as soon as the switch finishes, before any hit. When the card
 * has a Blood cost that current blood can cover, UseBlood replaces the whole hit sequence.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeckBuildingGame
{
	public class ChangeWeapon : Card
	{
		public override async Task Use(Unit source, Unit target = null, bool conduct = false)
		{
			if (Config.Data == "匕首")
			{
				await Battle.Instance.ChangeWeapon("匕首", false, false, this);
			}
			else if (Config.Data == "铁镐")
			{
				await Battle.Instance.ChangeWeapon("铁镐", false, false, this);
			}
			else if (Config.Data == "弩箭")
			{
				await Battle.Instance.ChangeWeapon("弩箭", false, false, this);
			}
			else if (Config.Data == "最多手牌")
			{
				// The first three hand counts map in order to "铁镐", "匕首" and "弩箭". Every weapon
				// tied for the highest count is a candidate, so counts 2, 4, 4 leave "匕首" and "弩箭"
				// for the seeded roll.
				List<int> includeOptions = (from value in Battle.Instance.RefreshHandList().Take(3)
				select value).ToList<int>();
				int maxValue = includeOptions.Max();
				List<string> mapping = new List<string>
				{
					"铁镐",
					"匕首",
					"弩箭"
				}.Take(includeOptions.Count).ToList<string>();
				List<string> takeOptions = (from x in includeOptions.Select((int value, int index) => new
				{
					Value = value,
					Index = index
				}).Where(x => x.Value == maxValue)
				select mapping[x.Index]).ToList<string>();
				string weaponToChange = takeOptions[RunManager.Instance.切换武器种子.Next(0, takeOptions.Count)];
				await Battle.Instance.ChangeWeapon(weaponToChange, false, false, this);
			}
			else if (Battle.Instance.Player.GetBuff("秩序") != null)
			{
				string newWeapon;
				string curWeapon = Battle.Instance.CurWeapon;
				// With "秩序" the weapons cycle 铁镐 to 匕首 to 弩箭 to 铁镐, and any other current weapon
				// yields an empty name.
				switch (curWeapon)
				{
				case "铁镐":
					newWeapon = "匕首";
					break;
				case "匕首":
					newWeapon = "弩箭";
					break;
				case "弩箭":
					newWeapon = "铁镐";
					break;
				default:
					newWeapon = "";
					break;
				}
				await Battle.Instance.ChangeWeapon(newWeapon, false, false, this);
			}
			else
			{
				// Without a fixed choice, the current weapon is removed from Battle.Weapons and
				// the seeded generator picks among the rest.
				string[] array = Battle.Weapons.Except(new string[]
				{
					Battle.Instance.CurWeapon
				}).ToArray<string>();
				await Battle.Instance.ChangeWeapon(array[RunManager.Instance.切换武器种子.Next(0, 2)], false, false, this);
			}
			WeaponCheckComplete?.TrySetResult(true);
			await TaskHelper.Wait(Config.PreparationTime, default(CancellationToken));
			if (Config.Blood > 0 && Config.Blood <= Battle.Instance.CurBlood)
			{
				await UseBlood(source, target);
			}
			else
			{
				if (!string.IsNullOrEmpty(Config.Name))
				{
					Unit unit = source;
					UnitView unitView = ((unit != null) ? unit.UnitView : null);
					if (unitView != null)
					{
						unitView.ShowCard(Config.Name);
					}
				}
				this.PlayMetaFireAnim(source, target);
				// Actions containing "随机" or "不重复" animate once per hit inside the loop instead of
				// once here.
				if (string.IsNullOrEmpty(Config.Action) || (!Config.Action.Contains("随机") && !Config.Action.Contains("不重复")))
				{
					await AtkAnim(source, target);
				}
				if (Config.SonTiming != "连击")
				{
					CheckCanUseMore(source, target);
				}
				Task sonTask = null;
				// "立即" starts follow-up cards alongside the hits and awaits them only after the
				// loop. "连击" runs them after each hit, and "正常" and "五行循环" start them after all
				// hits.
				if (Config.SonTiming == "立即")
				{
					sonTask = UseMore(source, target, -1, false);
				}
				await TaskHelper.Wait(EfxConfig.HitDelay, default(CancellationToken));
				int i = 0;
				while (i < Combo)
				{
					if (Config.SonTiming == "连击")
					{
						CheckCanUseMore(source, target);
					}
					if (!string.IsNullOrEmpty(Config.Action) && (Config.Action.Contains("随机") || Config.Action.Contains("不重复")))
					{
						await AtkAnim(source, target);
					}
					if (!string.IsNullOrEmpty(EfxConfig.HitPosition) && !IsHitPositionNeedTarget(EfxConfig.HitPosition, true) && (HitIdx == -1 || !EfxConfig.SingleShot))
					{
						await source.UnitView.ProjectileAnim(null, EfxConfig, default(Vector3));
					}
					await AreaHit(source, target);
					if (Config.SonTiming == "连击")
					{
						await UseMore(source, target, i, false);
					}
					PreTargets = null;
					await TaskHelper.Wait(Config.Delay, default(CancellationToken));
					// If the source dies or the battle ends mid-combo, InUse resolves false and a
					// melee attacker is walked back. The method then returns without spending San
					// or running AfterUse.
					if (!source.Alive() || Battle.Instance.PlayerState == BattleState.End)
					{
						InUse.TrySetResult(false);
						if (IsMelee)
						{
							if (MeleeAnim != null)
							{
								await MeleeAnim;
							}
							if (source.UnitView != null)
							{
								await source.UnitView.MeleeReturn();
							}
						}
						return;
					}
					await AfterAreaHit(source);
					int j = i;
					i = j + 1;
				}
				if (Config.SonTiming == "正常" || Config.SonTiming == "五行循环")
				{
					sonTask = UseMore(source, target, -1, false);
				}
				if (sonTask != null)
				{
					await sonTask;
				}
				await CostSan(source, target);
				await AfterUse(source, target, conduct);
			}
		}
	}

}
