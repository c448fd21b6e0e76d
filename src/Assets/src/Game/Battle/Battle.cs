/*
 * Runs the player's side of a battle: cost, ammo, blood, charm and san values, weapon switching,
 * drawing and shuffling cards, and moving cards between hand and piles. Each setter turns negative
 * input into zero, stores and clamps the value, updates Player.UnitView, and then walks
 * Player.Buffs from the end to fire buffs whose trigger matches the change. Iterating from the end
 * keeps the index valid when the current buff removes itself. Drawing runs DrawHand, then
 * DrawDeck, which may call ShuffleByCard when the pile is empty, then AddHand, and finally applies
 * buff and keyword effects to the new card.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using TMPro;
using DG.Tweening;
using Spine.Unity;
using UnityEngine.UI;
using System;
using Steamworks;
namespace DeckBuildingGame
{
    public partial class Battle : MonoBehaviour
    {
        /// <summary>
        /// Stores the new cost, recomputes CostInc at turn start, plays the cost particles, updates
        /// the text, and fires "行动力回满" buffs. It is async void, so callers cannot await it: the
        /// turn-start count-up and the buff effects finish after the caller has moved on.
        /// </summary>
        public async void SetCost(int cost, bool isTurnStart = false)
        {
            if (cost < 0)
            {
                Debug.Log("cost cannot be negative.");
                cost = 0;
            }
            int oldCost = CurCost;
            CurCost = cost;
            if (isTurnStart)
            {
                // Per-turn gain is Player.Cost, plus 1 with "血脉偾张", plus the stack of "长个子". For
                // example, Cost 3 with both buffs and a stack of 2 gives 6. The "渡厄丹" bonus below
                // applies only when Config.Type is "BOSS" or "大BOSS".
                CostInc = Player.Cost + (Player.GetBuff("血脉偾张") != null ? 1 : 0) + (Player.GetBuff("长个子") != null ? Player.GetBuff("长个子").Stack : 0);

                if (Config.Type == "BOSS" || Config.Type == "大BOSS")
                {
                    if (Player.GetBuff("渡厄丹") != null)
                    {
                        CostInc += 1;
                    }
                }

                // When CostInc is 999 or more, the label shows the room left under the cap
                // instead. With CostCap 10 and CurCost 4 it reads "+6".
                RunManager.Instance.CostIncText.text = "+" + (CostInc >= 999 ? CostCap - CurCost : CostInc).ToString();

                if (RunManager.Instance.Items != null && RunManager.Instance.HeroColor == "巫女")
                {
                    if (CurCharm == 0)
                    {
                        if (RunManager.Instance.Items.Any(it => it.Id == "孤影"))
                        {
                            // This +1 for "巫女" with zero charm and the "孤影" item comes after
                            // oldCost was saved, so it counts as part of the gain for the
                            // particles and the count-up below.
                            CurCost = Mathf.Clamp(CurCost + 1, 0, 999);
                        }
                    }
                }
            }
            string color = RunManager.Instance.HeroColor;
            // Any other hero colour falls back to "侍卫", so the Find calls on "费用"+color+"恢复" and
            // "费用"+color+"正常" look up one of the five named children.
            if (color != "侍卫" && color != "道士" && color != "龙妹" && color != "巫女" && color != "盗贼")
            {
                color = "侍卫";
            }
            if (CurCost > oldCost)
            {
                // The recovery particles play only on an increase. The "正常" child stays active
                // while cost is positive.
                CostCapText.transform.parent.Find("费用" + color + "恢复").GetComponent<ParticleSystem>().Play();
            }
            CostCapText.transform.parent.Find("费用" + color + "正常").gameObject.SetActive(CurCost > 0);

            if (isTurnStart && CurCost > oldCost)
            {
                // At turn start, a gain counts up one unit every 0.2s, so 2→5 shows 3, 4 and 5
                // over 0.6s. A number is tinted #CCFF96 when it plus CostInc exceeds CostCap. With
                // CostCap 10 and CostInc 3, a value of 8 is tinted because 8+3=11.
                for (int i = oldCost; i < CurCost; ++i)
                {
                    await TaskHelper.Wait(0.2f);
                    CostCapText.text = "/" + CostCap.ToString();
                    CurCostText.text = (i + 1 + CostInc > CostCap ? "<color=#CCFF96>" : "<color=\"white\">") + (i + 1).ToString();
                    RunManager.Instance.CostIncText.text = "+" + (CostInc >= 999 ? CostCap - CurCost : CostInc).ToString();
                    ChangeCostScale(CurCostText.gameObject, 1.5f, 0.4f);
                }
            }
            else
            {
                CostCapText.text = "/" + CostCap.ToString();
                CurCostText.text = (CurCost + CostInc > CostCap ? "<color=#CCFF96>" : "<color=\"white\">") + CurCost.ToString();
                RunManager.Instance.CostIncText.text = "+" + (CostInc >= 999 ? CostCap - CurCost : CostInc).ToString();
                if (CurCost != oldCost)
                {
                    ChangeCostScale(CurCostText.gameObject, 1.5f, 0.4f);
                }
            }

            // Fires only when the cost crosses the cap from below. Setting cost while it is
            // already at the cap triggers nothing.
            if (oldCost < CostCap && CurCost >= CostCap)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; --i)
                {
                    Buff buff = Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "行动力回满"))
                    {
                        await buff.UseMore(null);
                    }
                }
            }
            AchievementManager.Instance.OnCost();
        }

        /// <summary>
        /// Clamps to RunManager.Instance.Shot outside battle and to ShotCap inside it. CurShot is
        /// stored before the clearShot early return, so it keeps the new value even when Ammos is
        /// empty. Only Ammos[0] has a matching buff, so clearing removes that one buff and empties
        /// the list.
        /// </summary>
        public async Task SetShot(int shot, bool outOfBattle = false, bool clearShot = false)
        {
            Debug.Log("Battle.SetShot, " + shot);
            if (shot < 0)
            {
                Debug.Log("shot cannot be negative.");
                shot = 0;
            }
            CurShot = shot;
            CurShot = Mathf.Clamp(CurShot, 0, outOfBattle ? RunManager.Instance.Shot : ShotCap);
            if (clearShot)
            {
                if (Ammos == null || Ammos.Count == 0)
                {
                    return;
                }
                if (Player.GetBuff(Ammos[0]) != null)
                {
                    await Player.RemoveBuff(Player.GetBuff(Ammos[0]));
                }
                Ammos.Clear();
                Player.UnitView.RefreshShot();
            }
        }

        public async Task SetBlood(int blood)
        {
            if (blood < 0)
            {
                Debug.Log("blood cannot be negative.");
                blood = 0;
            }
            int oldBlood = CurBlood;
            // With "无尽狂怒", any decrease is dropped entirely: no value change, no view update, no
            // triggers.
            if (blood < CurBlood && Player.GetBuff("无尽狂怒") != null)
            {
                return;
            }
            // "暴躁" adds 1 half the time. "怒火中烧" then doubles the whole gain including that point.
            // For example, 2→4 becomes 5, then 5+3=8.
            if (blood > CurBlood && Player.GetBuff("暴躁") != null && Utils.随机数(0, 1f) <= 0.5f)
            {
                blood = blood + 1;
                ItemManager.Instance.TriggerGlow("暴躁");
            }

            if (blood > CurBlood && Player.GetBuff("怒火中烧") != null)
            {
                ItemManager.Instance.TriggerGlow("怒火中烧");
                blood += (blood - CurBlood);
            }
            CurBlood = blood;
            // With "上头", overflow above BloodCap becomes equal stacks of "神力" and "失去神力" before
            // the clamp. BloodCap 10 and a new value of 13 give 3 of each.
            if (Player.GetBuff("上头") != null && CurBlood > BloodCap)
            {
                await Player.AddBuff("神力", CurBlood - BloodCap);
                await Player.AddBuff("失去神力", CurBlood - BloodCap);
            }
            CurBlood = Mathf.Clamp(CurBlood, 0, BloodCap);
            Player.UnitView.SetBlood(CurBlood);
            // Triggers fire only on a real change. Each matching buff's Config.Data is parsed as
            // an int and compared with the clamped CurBlood; int.Parse throws if Data is not
            // numeric.
            if (CurBlood != oldBlood)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; --i)
                {
                    Buff buff = Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "血怒变成") || StringHelper.IsValidTrigger(buff, "怒气等于"))
                    {
                        if (CurBlood == int.Parse(buff.Config.Data))
                        {
                            await buff.UseMore(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clamps charm to RunManager.Instance.Charm outside battle and to CharmMax inside it, then
        /// shifts the avatar by (-0.55, 0.2) from "PlayerPosition" while charm is positive, or back
        /// onto it at zero. It is async void, so the move is not awaited. The delay parameter is
        /// not read here.
        /// </summary>
        public async void SetCharm(int charm, bool outOfBattle = false, float delay = 0f)
        {
            if (charm < 0)
            {
                Debug.Log("charm cannot be negative.");
                charm = 0;
            }
            CurCharm = charm;
            CurCharm = Mathf.Clamp(CurCharm, 0, outOfBattle ? RunManager.Instance.Charm : CharmMax);
            Player.UnitView.SetCharm(CurCharm, outOfBattle);

            Vector3 position = GameObject.Find("PlayerPosition").transform.position + (CurCharm > 0 ? new Vector3(-0.55f, 0.2f, 0) : Vector3.zero);
            Debug.Log(position.ToString("F4") + ", " + Player.UnitView.transform.position.ToString("F4"));
            if (Player.UnitView != null)
            {
                // OldPosition records the target even when the move below is skipped.
                Player.UnitView.OldPosition = position;
            }
            if (Player.UnitView != null)
            {
                if (!StringHelper.IsEqual(Player.UnitView.transform.position.x, position.x) || !StringHelper.IsEqual(Player.UnitView.transform.position.y, position.y))
                {
                    // The move plays only when no card is being used or PlayerState is End. After
                    // the 0.2s move, "zhanli" is set only if the player is alive and the current
                    // animation still contains "yidong", so an animation started during the move
                    // is not overwritten.
                    if (CardInUse == null || PlayerState == BattleState.End)
                    {
                        Player.UnitView.SetAnim("yidong", 1, false);
                        await Player.UnitView.MoveTo(position, 0.2f, Ease.Linear, true);
                        if (Player.UnitView != null && Player.Alive() && !string.IsNullOrEmpty(Player.UnitView.GetSpineAnimation().AnimationName) && Player.UnitView.GetSpineAnimation().AnimationName.Contains("yidong"))
                        {
                            Player.UnitView.SetAnim("zhanli", 1, false);
                        }
                    }
                }
            }
        }

        public async Task SetSan(int san, bool outOfBattle = false)
        {
            Debug.Log("cur san before set is: " + CurSan);
            if (san < 0)
            {
                Debug.Log("san cannot be negative.");
                san = 0;
            }
            int oldSan = CurSan;
            CurSan = san;
            // Clamps san to RunManager.Instance.San outside battle and to SanCap inside it. The
            // dragon alert shows only at exactly 1.
            CurSan = Mathf.Clamp(CurSan, 0, outOfBattle ? RunManager.Instance.San : SanCap);
            if (Player.UnitView != null)
            {
                Player.UnitView.SetSan(CurSan, outOfBattle);
                if (CurSan == 1)
                {
                    Player.UnitView.ShowDragonAlert();
                }
                else
                {
                    Player.UnitView.HideDragonAlert();
                }
            }
            Debug.Log("cur san after set is: " + CurSan);
            if (CurSan != oldSan)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; --i)
                {
                    Buff buff = Player.Buffs[i];
                    // "失控值等于" compares SanCap minus CurSan with Data. With SanCap 10 and CurSan 7,
                    // a buff whose Data is "3" fires.
                    if (StringHelper.IsValidTrigger(buff, "失控值等于") && SanCap - CurSan == int.Parse(buff.Config.Data))
                    {
                        await buff.UseMore(null);
                    }
                }

                // On a decrease, each "每获得一点失控值" buff fires once per point lost, so 7→4 fires
                // three times. The loop runs over a snapshot, and the lazy Contains filter is
                // checked as each buff is reached, so a buff removed by an earlier one is skipped.
                if (CurSan < oldSan)
                {
                    List<Buff> buffs = Player.Buffs.ToList();
                    foreach (Buff buff in buffs.Where(buff => Player.Buffs.Contains(buff)).Where(buff => StringHelper.IsValidTrigger(buff, "每获得一点失控值")))
                    {
                        for (int i = 0; i < oldSan - CurSan; ++i)
                        {
                            await buff.UseMore(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ammos acts as a stack whose front entry is the active round backed by a buff. Loading
        /// removes the old front's buff, drops the last entry when full, and puts the new ammo at
        /// index 0. With ShotCap 3, [A,B,C] plus D becomes [D,A,B], and only D carries a buff in
        /// battle.
        /// </summary>
        public async Task LoadShot(string ammo, bool outOfBattle = false, float delay = 0.03f)
        {
            await Player.UnitView.LoadShot(ammo, outOfBattle, delay);
            if (Ammos.Count > 0 && Player.GetBuff(Ammos[0]) != null)
            {
                await Player.RemoveBuff(Player.GetBuff(Ammos[0]));
            }
            if (Ammos.Count == (outOfBattle ? RunManager.Instance.Shot : ShotCap))
            {
                Ammos.RemoveAt(Ammos.Count - 1);
            }
            Ammos.Insert(0, ammo);
            if (!outOfBattle)
            {
                await Player.AddBuff(ammo, 1);
            }
            else
            {
                Player.UnitView.RefreshShotCap(true);
            }
            Player.UnitView.RefreshShot();
        }

        /// <summary>
        /// Firing does nothing on an empty list. Otherwise it swaps the front buff for the next
        /// round's buff after the fire animation.
        /// </summary>
        public async Task FireShot(float delay = 0f)
        {
            Debug.Log("Is firing a shot and ammo count is: " + Ammos.Count);
            if (Ammos.Count == 0)
            {
                return;
            }
            await Player.UnitView.FireShot(delay);
            if (Player.GetBuff(Ammos[0]) != null)
            {
                Debug.Log("ammo buff before is: " + Player.GetBuff(Ammos[0]).Id);
                await Player.RemoveBuff(Player.GetBuff(Ammos[0]));
            }
            Ammos.RemoveAt(0);
            if (Ammos.Count > 0)
            {
                Debug.Log("ammo buff now is: " + Ammos[0]);
                await Player.AddBuff(Ammos[0], 1);
            }
            Player.UnitView.RefreshShot();
            for (int i = Player.Buffs.Count - 1; i >= 0; --i)
            {
                Buff buff = Player.Buffs[i];

                if (StringHelper.IsValidTrigger(buff, "消耗N发子弹"))
                {
                    // The counter wraps modulo Data, so with Data "3" the buff fires on every
                    // third shot: counter 2 plus 1 gives 3 % 3 = 0.
                    buff.Counter = (buff.Counter + 1) % int.Parse(buff.Config.Data);
                    if (buff.Counter == 0)
                    {
                        await buff.UseMore(null);
                    }
                }
            }
        }

        /// <summary>
        /// When the current weapon has no shots left, this fires "耐久耗尽" decrements, releases held
        /// cards before and after the switch, and changes weapon with OutOfAmmo set. Otherwise it
        /// only refreshes the weapon display with the remaining shots.
        /// </summary>
        public async Task CheckWeapon()
        {
            if (CurWeaponShots[CurWeaponIndex] == 0)
            {
                List<Buff> buffs = Player.Buffs;
                for (int i = buffs.Count - 1; i >= 0; --i)
                {
                    if (buffs[i].Config.WhenToDec == "耐久耗尽")
                    {
                        await buffs[i].TriggerDec();
                    }
                }

                if (Hand != null)
                {
                    foreach (Card card in Hand.Where(card => card.CardView.RefreshState != Card.CardState.None))
                    {
                        card.CardView.ReleaseCard();
                    }
                }
                if (Player.GetBuff("秩序") != null)
                {
                    // "秩序" cycles 铁镐→匕首→弩箭→铁镐. Any other current weapon maps to "".
                    await ChangeWeapon(CurWeapon switch
                    {
                        "铁镐" => "匕首",
                        "匕首" => "弩箭",
                        "弩箭" => "铁镐",
                        _ => ""
                    }, false, true);
                }
                else
                {
                    // Without "秩序", one of the other weapons is picked with 切换武器种子.Next(0, 2),
                    // which yields index 0 or 1. Weapons minus CurWeapon therefore needs at least
                    // two entries.
                    await ChangeWeapon(Weapons.Except(new string[] { CurWeapon }).ToArray()[RunManager.Instance.切换武器种子.Next(0, 2)], false, true);
                }
                if (Hand != null)
                {
                    foreach (Card card in Hand.Where(card => card.CardView.RefreshState != Card.CardState.None))
                    {
                        card.CardView.ReleaseCard();
                    }
                }
            }
            else
            {
                Player.UnitView.SetWeapon(CurWeapon, CurWeaponShots[CurWeaponIndex]);
            }
        }

        /// <summary>
        /// Card use is blocked while the switch runs and re-enabled at the end. At turn start,
        /// every trigger and the 切武器计数 counter are skipped. "用卡牌切换武器" fires only when the switch
        /// was not caused by running out of shots. "用武器牌切换武器" also needs usedCard to carry one of
        /// the three weapons.
        /// </summary>
        public async Task ChangeWeapon(string weapon, bool isTurnStart = false, bool OutOfAmmo = false, Card usedCard = null)
        {
            canUseCard = false;
            if (Player.GetBuff("猎杀时刻") != null)
            {
                return;
            }
            if (!isTurnStart)
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; --i)
                {
                    Buff buff = Player.Buffs[i];

                    if (StringHelper.IsValidTrigger(buff, "切换武器"))
                    {
                        await buff.UseMore(null);
                    }
                }

                切武器计数++;
                AchievementManager.Instance.OnWeaponChanged();

                if (!OutOfAmmo)
                {
                    for (int i = Player.Buffs.Count - 1; i >= 0; --i)
                    {
                        Buff buff = Player.Buffs[i];

                        if (StringHelper.IsValidTrigger(buff, "用卡牌切换武器"))
                        {
                            await buff.UseMore(null);
                        }
                    }
                    if (usedCard != null)
                    {
                        if (new List<string>() { "铁镐", "弩箭", "匕首" }.Contains(usedCard.Config.Weapon))
                        {
                            for (int i = Player.Buffs.Count - 1; i >= 0; --i)
                            {
                                Buff buff = Player.Buffs[i];

                                if (StringHelper.IsValidTrigger(buff, "用武器牌切换武器"))
                                {
                                    await buff.UseMore(null);
                                }
                            }
                        }
                    }
                }
            }
            int oldIndex = CurWeaponIndex;
            // Refilling before and after assigning CurWeapon resets the shots of whichever slot
            // CurWeaponIndex points to at each moment.
            CurWeaponShots[CurWeaponIndex] = WeaponShotCaps[CurWeaponIndex];
            CurWeapon = weapon;
            CurWeaponShots[CurWeaponIndex] = WeaponShotCaps[CurWeaponIndex];

            Player.UnitView.SetWeapon(CurWeapon, CurWeaponShots[CurWeaponIndex]);
            weaponChanged = true;
            // Animation names are built from the slot codes. Going from slot 0 to slot 1 plays
            // "qiehuan-gao-nu", then loops "zhanli-nu". An empty weapon loops plain "zhanli".
            string[] weaponCodes = new string[] { "-gao", "-nu", "-dao", "-wu" };
            SkeletonAnimation skeletonAnimation = Player.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>();
            if (oldIndex != CurWeaponIndex)
            {
                skeletonAnimation.AnimationState.SetAnimation(0, "qiehuan" + weaponCodes[oldIndex] + weaponCodes[CurWeaponIndex], false);
                skeletonAnimation.AnimationState.AddAnimation(0, "zhanli" + (weapon != "" ? weaponCodes[CurWeaponIndex] : ""), true, 0);
            }

            if (Hand != null && Hand.Count > 0)
            {
                foreach (Card card in Hand)
                {
                    card.CardView.RefreshStatus();
                }
            }
            Player.SetDialogueAndTopPos();
            // After a 100 ms wait, every hand card gets a full refresh and its weapon colour is
            // redone before card use is re-enabled.
            await Task.Delay(100);

            if (Hand != null)
            {
                foreach (Card card in Hand)
                {
                    card.CardView.AllRefresh();
                    card.RefreshWeaponColor();
                }
            }
            canUseCard = true;
        }

        /// <summary>
        /// Draws one card and returns it, or returns null when "本回合不能再抽牌" is active or nothing can
        /// be drawn. The card is added to the hand before the cost, keyword and buff effects below
        /// run, so AddHand may already have discarded it when the hand is full.
        /// </summary>
        public async Task<Card> DrawHand(bool isDrawedByCard = false, bool isMod = false, bool isTemp = false, int costData = 0, string tag = null, int drawIdx = 0, bool isTreasureHunt = false, int treasureHuntData = 0, bool isUpdate = false, string drawData = "")
        {
            if (Player.GetBuff("本回合不能再抽牌") != null)
            {
                return null;
            }
            CardInfo cardInfo = await DrawDeck(drawData);
            if (cardInfo is null)
            {
                return null;
            }
            Card card = CreateCard(cardInfo);
            card.Born();
            card.Spawn(DrawFromPosition.position);
            card.RefreshWeaponColor();
            // 是否更新卡牌
            AddHand(card, isUpdate);

            // Cards drawn by a card effect get a 33% chance at -1 cost this turn from "旧天人合一". A
            // BaseCost of -1 excludes a card from this and from every cost change below.
            if (isDrawedByCard && Player.GetBuff("旧天人合一") != null)
            {
                if (card.BaseCost() != -1)
                {
                    if (Utils.随机数(0, 1f) <= 0.33f)
                    {
                        ItemManager.Instance.TriggerGlow("旧天人合一");
                        card.CostModifierCurTurn -= 1;
                        card.CardView.Refresh();
                    }
                }
            }
            foreach (BladeAmbush bladeAmbush in Hand.OfType<BladeAmbush>())
            {
                bladeAmbush.CardView.Refresh();
            }
            // "埋伏" takes one stack per draw and makes that card 1 cheaper this turn.
            if (Player.GetBuff("埋伏") != null)
            {
                if (card.BaseCost() != -1)
                {
                    card.CostModifierCurTurn -= 1;
                    card.CardView.Refresh();
                }
                await Player.GetBuff("埋伏").AddStack(-1);
            }
            // With costData 0, the card's current cost is subtracted to make it free; otherwise
            // costData is added. isTemp picks the this-turn modifier over the permanent one. For
            // example, GetCost 3 with costData 0 subtracts 3, and costData -1 subtracts 1. An
            // empty tag skips the tag filter.
            if (isMod)
            {
                if (card.BaseCost() != -1)
                {
                    if (string.IsNullOrEmpty(tag) || StringHelper.IsValidTag(tag, card.Config.Tag))
                    {
                        if (isTemp)
                        {
                            if (costData == 0)
                            {
                                card.CostModifierCurTurn -= card.GetCost(false);
                            }
                            else
                            {
                                card.CostModifierCurTurn += costData;
                            }
                        }
                        else
                        {
                            if (costData == 0)
                            {
                                card.CostModifier -= card.GetCost(false);
                            }
                            else
                            {
                                card.CostModifier += costData;
                            }
                        }
                        card.CardView.Refresh();
                    }
                }
            }
            if (isDrawedByCard && isTreasureHunt)
            {
                // Only cards whose first tag is "攻击" take the TreasureHunt value.
                if (card.Config.Tag != null && card.Config.Tag.FirstOrDefault() == "攻击")
                {
                    card.TreasureHunt = treasureHuntData;
                }
            }
            // "随风而来" discounts only the first card of a draw that was not caused by a card, since
            // chained draws pass drawIdx + 1.
            if (!isDrawedByCard && drawIdx == 0)
            {
                if (RunManager.Instance != null && RunManager.Instance.Items != null)
                {
                    if (RunManager.Instance.Items.Any(it => it.Id == "随风而来"))
                    {
                        card.CostModifierCurTurn -= 1;
                        card.CardView.Refresh();
                    }
                }
            }
            if (isDrawedByCard)
            {
                if (TypeHelper.CardName(card.Config.Type) == "CriticalPoint")
                {
                    ((CriticalPoint)card).IsDrawedInTurn = true;
                }
            }
            SfxManager.Instance.PlaySfx("抽牌");
            RefreshHand();
            await TaskHelper.Wait(0.15f);
            if (TypeHelper.CardName(card.Config.Type) == "WaterChoke")
            {
                await Player.GetHarm(int.Parse(card.Config.Data));
            }
            if (!string.IsNullOrEmpty(card.Config.ApproachToUse) && card.Config.ApproachToUse.Contains("抽到"))
            {
                // Cards whose ApproachToUse contains "抽到" are played on the player as soon as they
                // are drawn.
                await card.Use(Player);
            }
            if (KeywordHelper.HasKeyword(card.Config.Keyword, "过牌"))
            {
                // "过牌" draws another card recursively and keeps isDrawedByCard, but drops the cost
                // and treasure options.
                await DrawHand(isDrawedByCard, false, false, 0, null, drawIdx + 1);
            }
            if (card.Config.CardColor == "诅咒" || card.Config.CardColor == "状态")
            {
                for (int i = Player.Buffs.Count - 1; i >= 0; --i)
                {
                    Buff buff = Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "抽到脏牌"))
                    {
                        await buff.UseMore(null);
                    }
                }
            }
            // With "不知疲倦", the discard pile is reshuffled as soon as the draw pile runs empty, not
            // only on the next draw.
            if (RunManager.Instance.HasEffect("不知疲倦") && DrawPile.Count == 0)
            {
                await ShuffleByCard();
            }
            if (Player.GetBuff("变费蝎毒") != null && card.BaseCost() != -1 && TypeHelper.CardName(card.Config.Type) != "CostXToDo" && KeywordHelper.HasKeyword(card.Config.Keyword, "底牌") == false)
            {
                int baseCost = card.BaseCost();
                // Unity's integer Random.Range excludes its maximum, so a base cost of 2 gets a
                // modifier from -2 to 2, which puts the cost between 0 and 4.
                card.CostModifierCurTurn += UnityEngine.Random.Range(-1 * baseCost, 5 - baseCost);
            }
            if (card.Config.Tag != null && card.Config.Tag.Contains("双手持刀"))
            {
                // A "双手持刀" card brings a second copy built from its config id. AddHand may send
                // that copy to the discard pile when the hand is full.
                Card ativeBlade = CreateCard(card.Config.id, false);
                ativeBlade.Born();
                ativeBlade.Spawn(DrawFromPosition.position);
                ativeBlade.CardView.SetFullCollider(true, 0f);
                AddHand(ativeBlade);
                RefreshHand();
                await TaskHelper.Wait(0.15f);
            }

            return card;
        }

        /// <summary>
        /// Takes index 0 of DrawPile as the next card. An empty pile shows a line of dialogue and
        /// returns null unless "不知疲倦" refills it from the discard pile.
        /// </summary>
        public async Task<CardInfo> DrawDeck(string drawData = "")
        {
            if (DrawPile.Count == 0)
            {
                ShowDialogue("", "我没牌了");
                if (RunManager.Instance.HasEffect("不知疲倦"))
                {
                    await Instance.ShuffleByCard();
                    if (DrawPile.Count == 0)
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            if (drawData == "当前武器")
            {
                // "当前武器" takes the first card whose config weapon equals CurWeapon. If there is
                // none it returns null and does not fall back to the top card.
                CardInfo card = DrawPile.FirstOrDefault(ci => DataManager.Instance.Get<Card_>(ci.Id).Weapon == CurWeapon);
                if (card != null)
                {
                    await Utils.RemoveAndShuffle(DrawPile, card);
                }

                return card;
            }

            CardInfo nextDraw = DrawPile[0];
            await Utils.RemoveAtAndShuffle(DrawPile, 0);
            return nextDraw;
        }

        /// <summary>
        /// One throwaway card is spawned off-screen at (100,100) and used as the flying visual for
        /// every discarded card, 0.03s apart, then destroyed. The deck is shuffled, ShuffleCnt
        /// rises and "洗牌" buffs fire even when the discard pile was empty.
        /// </summary>
        public async Task ShuffleByCard()
        {
            Card tempCard = null;
            foreach (CardInfo cardInfo in DiscardPile)
            {
                if (tempCard == null)
                {
                    tempCard = CreateCard(cardInfo, false);
                    tempCard.Born();
                    tempCard.Spawn(new Vector3(100f, 100f, 0f));
                }
                RunManager.Instance.CardFly(DiscardCntText.transform.parent.position, DrawCntText.transform.parent.position, tempCard);
                await TaskHelper.Wait(0.03f);
                DrawPile.Add(cardInfo);
            }
            if (tempCard != null)
            {
                Destroy(tempCard.CardView.gameObject);
            }
            DiscardPile.Clear();
            ShuffleDeck();
            ShuffleCnt++;
            for (int i = Player.Buffs.Count - 1; i >= 0; --i)
            {
                Buff buff = Player.Buffs[i];

                if (StringHelper.IsValidTrigger(buff, "洗牌"))
                {
                    await buff.UseMore(null);
                }
            }
        }

        /// <summary>
        /// Marks "固有" cards as IsInitial and swaps every initial card to the front, in encounter
        /// order, stopping once the front count reaches Count-1. [A, B*, C*] becomes [B, A, C],
        /// then [B, C, A]. Non-initial cards can change order.
        /// </summary>
        public void ShuffleInit()
        {
            int cnt = 0;
            for (int i = 0; i < DrawPile.Count; ++i)
            {
                if (cnt >= DrawPile.Count - 1)
                {
                    break;
                }

                CardInfo temp = DrawPile[i];
                if (KeywordHelper.HasKeyword(temp, "固有"))
                {
                    DrawPile[i].IsInitial = true;
                }
                if (DrawPile[i].IsInitial)
                {
                    DrawPile[i] = DrawPile[cnt];
                    DrawPile[cnt] = temp;
                    cnt++;
                }
            }
        }
        public void ShuffleDeck()
        {
            // A Fisher–Yates pass from the end using the seeded 战斗洗牌种子. On the first step, the
            // first "底牌" card, if any, is swapped into the last slot instead of a random one. It
            // stays there because later steps touch only lower indices, and draws take index 0.
            // Any other "底牌" cards are shuffled normally.
            for (int i = DrawPile.Count - 1; i >= 0; i--)
            {
                int num = RunManager.Instance.战斗洗牌种子.Next(0, i + 1);
                if (i == DrawPile.Count - 1)
                {
                    if (DrawPile.Any(ci => KeywordHelper.HasKeyword(ci, "底牌")))
                    {
                        num = DrawPile.FindIndex(ci => KeywordHelper.HasKeyword(ci, "底牌"));
                    }
                }
                CardInfo temp = DrawPile[i];
                DrawPile[i] = DrawPile[num];
                DrawPile[num] = temp;
            }
        }

        public List<CardInfo> ShuffleByNo(List<CardInfo> deck)
        {
            // Returns a copy sorted by ascending No and leaves the passed deck unchanged.
            List<CardInfo> cardInfos = deck.ToList();
            cardInfos.Sort((ci1, ci2) => Math.Sign(ci1.No - ci2.No));
            return cardInfos;
        }

        public async Task StretchHand(Card card, bool hasCost)
        {
            // Targets the horizontal centre at 70% of screen height, keeping the card's z. The
            // call returns after 0.1s, or after 0.4s when hasCost is false.
            Vector3 vector = Camera.main.ScreenToWorldPoint(new Vector3((float)Screen.width / 2f, (float)Screen.height * 0.7f, 0f));
            vector.z = card.CardView.transform.position.z;
            card.CardView.ScaleTo(1f, 0f);
            card.CardView.MoveTo(vector, Quaternion.identity, 0.4f, Ease.OutExpo);
            await TaskHelper.Wait(0.1f);
            if (!hasCost)
            {
                await TaskHelper.Wait(0.3f);
            }
        }

        public void AddHand(Card card, bool isUpdate = false)
        {
            card.RefreshWeaponColor();
            // At DrawCap the card goes to the discard pile instead, passing whether it has the
            // "底牌" keyword, and no upgrade is applied.
            if (Hand.Count >= DrawCap)
            {
                DiscardCard(card, KeywordHelper.HasKeyword(card.Config.Keyword, "底牌"));
            }
            else
            {
                if (isUpdate)
                {
                    // 如果可以更新卡牌
                    string id = "";
                    if (card.Config.Tag != null && card.Config.Tag.Contains("古董") && !card.Id.Contains("+18"))
                    {
                        // Antique cards step their numeric suffix ("X"→"X+1", "X+3"→"X+4") until
                        // one containing "+18". Other cards get "+" only if they have none. The
                        // new id is used only when a config with that id exists.
                        id = card.Id.Contains("+") ? card.Id.Split('+')[0] + "+" + (int.Parse(card.Id.Split('+')[1]) + 1).ToString() : card.Id + "+1";
                    }
                    else if (!card.Id.Contains("+"))
                    {
                        id = card.Id + "+";
                    }

                    if (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == id))
                    {
                        card.Id = id;
                        if (!string.IsNullOrEmpty(card.OneMoreTimeId))
                        {
                            card.OneMoreTimeId = id;
                        }
                        // OldCard takes the new id only when a config exists for OldCard.Id plus
                        // "+".
                        if (card.OldCard != null && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == card.OldCard.Id + "+"))
                        {
                            card.OldCard.Id = id;
                        }
                        card.CardView.AllRefresh();
                    }
                }

                // Antique cards step once more on every add, so an antique added with isUpdate can
                // advance two steps, such as X+3 to X+5, if both ids exist.
                if (card.Config.Tag != null && card.Config.Tag.Contains("古董") && !card.Id.Contains("+18"))
                {
                    string id = card.Id.Contains("+") ? card.Id.Split('+')[0] + "+" + (int.Parse(card.Id.Split('+')[1]) + 1).ToString() : card.Id + "+1";
                    if (DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == id))
                    {

                        card.Id = id;
                        if (!string.IsNullOrEmpty(card.OneMoreTimeId))
                        {
                            card.OneMoreTimeId = id;
                        }
                        if (card.OldCard != null && DataManager.Instance.GetAll<Card_>().Any(ci => ci.id == card.OldCard.Id + "+"))
                        {
                            card.OldCard.Id = id;
                        }
                        card.CardView.AllRefresh();
                    }
                }
                Hand.Add(card);
            }
        }
        public void DiscardHand(Card card)
        {
            // Plays the fly effect toward the discard counter, destroys the card view, and stores
            // a new CardInfo built from the card.
            RunManager.Instance.CardFly(card.CardView.transform.position, DiscardCntText.transform.parent.position, card);
            Destroy(card.CardView.gameObject);
            DiscardPile.Add(new CardInfo(card, false));
        }
        public void DiscardHandToExhaust(Card card)
        {
            RunManager.Instance.CardFly(card.CardView.transform.position, ExhaustCntText.transform.parent.position, card);
            Destroy(card.CardView.gameObject);
            ExhaustPile.Add(new CardInfo(card, false));
        }
        public void DiscardHandToDraw(Card card)
        {
            RunManager.Instance.CardFly(card.CardView.transform.position, DrawCntText.transform.parent.position, card);
            Destroy(card.CardView.gameObject);
            // Same as DiscardHand, but the new CardInfo goes into DrawPile through RandomAdd.
            RandomAdd(DrawPile, new CardInfo(card, false));
        }
    }
}
