/*
 * Part of the battle controller that refreshes the skill buttons' cost and cooldown display,
 * builds and removes the skill info popups, and toggles each button's hover highlight. It also
 * briefly slows time and collects the living units. SkillCards, SkillBtns and SkillCDs are indexed
 * in parallel by skill index, from 0 up to SkillCnt. RefreshSkillStatus fills SkillInfos, which
 * HideSkillStatus and ClearSkillStatus then rely on. OnDestroy clears the turn banner when the
 * component is torn down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using DG.Tweening.Core.Enums;
using Spine;
using Spine.Unity;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace DeckBuildingGame
{
    public partial class Battle : MonoBehaviour
    {
        public int CharmMax = 12;

        public string CurWeapon = "";

        public int DrawCap = 10;

        public float CardUseCoolDown = 0.12f;

        public int DrawCnt = 5;

        /// <summary>
        /// 手部接口声明
        /// </summary>
        private readonly float handHeightRate = 0.07f;
        private readonly float handXRate = 0.7f;
        private readonly float handYRate = 0.05f;
        private readonly float handZAngle = 4;

        /// <summary>
        /// Plays "yidong" with isEndedWithStand false, awaits the move back to OldPosition, and
        /// only then sets "zhanli", so the standing pose follows the finished move.
        /// </summary>
        public async Task SummonBackToPos(Unit summon)
        {
            summon.UnitView.SetAnim("yidong", isEndedWithStand: false);
            await summon.UnitView.MoveTo(summon.UnitView.OldPosition);
            summon.UnitView.SetAnim("zhanli");
        }
        
        public void RefreshBannerText()
        {
            // The count is coloured red only when CurCharm exceeds CharmCap, and white when it is
            // equal or lower. For example, 13 with a cap of 12 shows a red "13/12", while 12 of 12
            // shows white.
            SummonReleaseBanner.text = DataManager.GetTextForCurLangById("移除超出上限的召唤物") + (CurCharm > CharmCap ? " <color=\"red\">" : " <color=\"white\">") + CurCharm + "/" + CharmCap + "</color>";
        }

        #region Skill
        /// <summary>
        /// 技能冷却刷新
        /// </summary>
        public void RefreshSkillCD()
        {
            for (var i = 0; i < SkillCnt; i++)
            {
                // The cost is tinted green below BaseCost, red above it and left plain when equal.
                // For example, a base of 2 with a current cost of 1 shows a green "1".
                var cost = SkillCards[i].GetCost();
                SkillBtns[i].transform.Find("Cost").Find("Text").GetComponent<TextMeshPro>().text = 
                    (cost < SkillCards[i].BaseCost() ? "<color=#b4e36a>" : (cost > SkillCards[i].BaseCost() ? "<color=#d7524d>" : "")) + cost;

                // A zero cooldown shows the Cost child and hides the cooldown Text, and any other
                // value does the reverse. The cooldown text is written below in both cases, so it
                // is only hidden when zero.
                if (SkillCDs[i] == 0)
                {
                    SkillBtns[i].transform.Find("Text").gameObject.SetActive(false);
                    SkillBtns[i].transform.Find("Cost").gameObject.SetActive(true);
                }
                else
                {
                    SkillBtns[i].transform.Find("Text").gameObject.SetActive(true);
                    SkillBtns[i].transform.Find("Cost").gameObject.SetActive(false);
                }

                SkillBtns[i].transform.Find("Text").GetComponent<TextMeshPro>().text = SkillCDs[i].ToString();
            }
        }

        public void RefreshSkillStatus()
        {
            // A new list replaces SkillInfos. ClearSkillStatus only destroys the objects that are
            // still held in this list.
            SkillInfos = new List<GameObject>();
            for (var i = 0; i < SkillCnt; i++)
            {
                string text = $"{SkillCards[i].Config.CardName} 冷却：{SkillCards[i].Config.SkillCD}回合\n{SkillCards[i].Config.Description}";
                Debug.Log(text);
                // Each skill gets its own copy of the "UI/InfoText" prefab loaded from Resources.
                // Its icon is hidden, and the popup is kept inactive at an offset from its button.
                var go = (GameObject)Instantiate(Resources.Load("UI/InfoText"));
                var textheightcontroller = go.GetComponent<TextHeightController>();

                textheightcontroller.SetText(text, null, false);
                go.transform.Find("Icon").gameObject.SetActive(false);
                 
                go.SetActive(false);
                go.transform.position = SkillBtns[i].transform.position + new Vector3(1.2f, 1.2f, -20f);
                SkillInfos.Add(go);
            }
        }

        public void ShowSkillStatus(int cnt)
        {
            // Passing cnt turns off every other button's hover child first, so at most this one
            // stays lit. It is switched on only when the card is affordable and its cooldown is
            // zero.
            HideSkillStatus(cnt);
            if (SkillCards[cnt].CanAfford() && SkillCDs[cnt] == 0)
            {
                SkillBtns[cnt].transform.Find("主动技能悬停").gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The default of -1 matches no index, so every hover child is turned off.
        /// </summary>
        public void HideSkillStatus(int cnt = -1)
        {
            for (var i = 0; i < SkillCnt; i++)
            {
                if (i != cnt)
                {
                    // The loop stops once i reaches the size of either SkillInfos or SkillBtns. If
                    // SkillInfos is still empty, nothing is hidden.
                    if (i >= SkillInfos.Count || i >= SkillBtns.Count)
                    {
                        break;
                    }

                    SkillBtns[i].transform.Find("主动技能悬停").gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Destroys every popup object and then empties the list, so a later RefreshSkillStatus
        /// starts from nothing.
        /// </summary>
        public void ClearSkillStatus()
        {
            foreach (var go in SkillInfos)
            {
                Destroy(go);
            }
            SkillInfos.Clear();
        }
        #endregion
        #region ContinuousCast

        public async Task ContinuousCastAnim(float delay)
        {
            // Waits through TaskHelper before putting the player back into "zhanli".
            await TaskHelper.Wait(delay);

            Player.UnitView.SetAnim("zhanli");
        }

        /// <summary>
        /// This is async void, so callers cannot await it and the time scales are restored in the
        /// background.
        /// </summary>
        public async void SlowMotion()
        {
            // Returns early if either scale is already below 1, so an overlapping call neither
            // stacks the slowdown nor restores time early.
            if (Time.timeScale < 1 || TaskHelper.TimeScale < 1)
            {
                return;
            }

            // Both the Unity scale and the TaskHelper scale drop to 0.2 for a 0.05 TaskHelper
            // wait, and both are then set back to exactly 1 rather than to their earlier values.
            Time.timeScale = 0.2f;
            TaskHelper.TimeScale = 0.2f;
            await TaskHelper.Wait(0.05f);
            Time.timeScale = 1f;
            TaskHelper.TimeScale = 1f;
        }
        #endregion
        #region Recorder
        /// <summary>
        /// Builds a new list each call: living enemies first, then living summons, then the player
        /// if alive. Null collections are skipped.
        /// </summary>
        public List<Unit> GetAllUnits()
        {
            List<Unit> units = new List<Unit>();
            if (Enemies != null)
            {
                units.AddRange(Enemies.Where(unit => unit.Alive()));
            }

            if (Summons != null)
            {
                units.AddRange(Summons.Where(unit => unit.Alive()));
            }

            if (Player != null && Player.Alive())
            {
                units.Add(Player);
            }

            return units;
        }
        #endregion

        private void OnDestroy()
        {
            ClearTurnBanner();
        }

        public static string[] Weapons = { "铁镐", "弩箭", "匕首", "" };

        private List<Enemy> enemies = new List<Enemy>();
    }
}
