/*
 * Runs the end-of-run summary screen. Show is the entry point. For a victory at StageCnt 4 it
 * first plays the chapter-four picture sequence and credits. It then saves the run record, turns
 * the run score into hero experience and levels, fills in the result texts and counters, and
 * animates the experience bar one level at a time, showing the cards or talent unlocked at each
 * level. Update then watches the return and record buttons through a mouse raycast or, in
 * controller mode, the gamepad. The ending sequences create EndingIsClicked and wait on it, and
 * Update completes it when the ending picture is clicked, which lets them continue.
 */
using Managers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using Steamworks;
using Cysharp.Threading.Tasks;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class SummaryController : MonoBehaviour
    {
        public GameObject VicTitle;
        public GameObject FailTitle;

        public GameObject VicTitleEN;
        public GameObject FailTitleEN;

        public GameObject VicTitleTC;
        public GameObject FailTitleTC;

        public GameObject VicTitleJP;
        public GameObject FailTitleJP;

        public GameObject VicTitleKR;
        public GameObject FailTitleKR;

        public GameObject VicTitleGE;
        public GameObject FailTitleGE;

        public GameObject VicTitleFR;
        public GameObject FailTitleFR;

        public GameObject VicTitleSP;
        public GameObject FailTitleSP;

        public GameObject VicTitleRU;
        public GameObject FailTitleRU;

        /// <summary>
        /// Awake builds this list in the order base, EN, TC, JP, KR, RU, GE, FR, SP, which differs
        /// from the field order. Show picks the entry whose index equals
        /// (int)GameManager.Instance.CurLanguage, so each position must match that integer value.
        /// </summary>
        public List<GameObject> VicTitles;
        public List<GameObject> FailTitles;
        public TextMeshPro ResultInfo;
        public TextMeshPro NormalCnt;
        public TextMeshPro UncommonCnt;
        public TextMeshPro EliteCnt;
        public TextMeshPro BossCnt;
        public TextMeshPro RunTime;
        public TextMeshPro Score;
        public TextMeshPro HeroNameAndLevel;

        public GameObject[] HeroIcons;

        public TextMeshPro HeroTitleName;
        public GameObject HeroTitleIcon;

        public TextMeshPro AscessionLv;
        public TextMeshPro UnlockAscessionHero;
        public TextMeshPro UnlockAscession;
        public TextMeshPro BtnText;

        public GameObject ReturnBtn;
        public GameObject RecordBtn;

        public GameObject ExpBar;

        public GameObject CardPanel;
        public GameObject TalentPanel;
        public GameObject AscesionPanel;

        public Transform[] CardPositions;
        public Transform[] TalentPositions;

        public Transform[] CardPanelPositions;
        public Transform[] TalentPanelPositions;


        public bool IsVictory = false;
        public GameObject EndingAnimation;
        public GameObject EndingScene;
        public GameObject AscentionTip;
        public TextMeshPro HeroLine;
        /// <summary>
        /// Null except while an ending sequence waits for a click. Update checks for null and for a
        /// completed task before calling SetResult, because SetResult throws on a source that has
        /// already completed.
        /// </summary>
        public TaskCompletionSource<bool> EndingIsClicked;
        /// <summary>
        /// Seconds for one full bar fill; ExpandAnim scales it by the fraction being filled.
        /// </summary>
        public float ExpDuration;

        public Vector3 talentPosition;
        public GameObject levelUnlocked;
        /// <summary>
        /// Set by Show: 3 makes the return button play EndingShow, and 4 plays the chapter-four
        /// sequence before the summary.
        /// </summary>
        public int StageCnt = 0;
        private readonly float cardScale = 0.8f;
        private readonly float TalentScale = 1.0f;

        /// <summary>
        /// Copied from GameManager.Instance.联机模式 in Show. When true, the run gives no experience,
        /// the chapter-three ending is skipped, and a victory may be broadcast.
        /// </summary>
        private bool 是否为竞速模式 = false;

        void Awake()
        {
            // Keeps the summary hidden until Show turns Root back on.
            transform.Find("Root").gameObject.SetActive(false);
            EndingIsClicked = null;
            VicTitles = new List<GameObject>() { VicTitle, VicTitleEN, VicTitleTC, VicTitleJP, VicTitleKR, VicTitleRU, VicTitleGE, VicTitleFR, VicTitleSP };
            FailTitles = new List<GameObject>() { FailTitle, FailTitleEN, FailTitleTC, FailTitleJP, FailTitleKR, FailTitleRU, FailTitleGE, FailTitleFR, FailTitleSP };
        }
        // Update is called once per frame
        async void Update()
        {
            // There are two input paths: the gamepad while controller mode is on, the state is
            // summaryState and no history info is open; otherwise the mouse raycast.
            var gamepad = Gamepad.current;
            if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.summaryState && !HistoryPageManager.Instance.isShowingInfo)
            {
                if (gamepad.buttonSouth.wasPressedThisFrame)
                {
                    if (EndingScene.activeInHierarchy)
                    {
                        // A press while the ending picture is active only releases the waiting
                        // ending sequence.
                        if (this.EndingIsClicked != null && !EndingIsClicked.Task.IsCompleted)
                            EndingIsClicked.SetResult(true);
                    }
                    else if (ReturnBtn.activeInHierarchy)
                    {
                        // Only a victory outside 是否为竞速模式 that reached StageCnt 3 gets the
                        // chapter-three ending, and that path does not call EndRun here.
                        // ResetCanTower runs after either branch, once any awaited ending has
                        // finished.
                        if (IsVictory && !是否为竞速模式 && StageCnt == 3)
                        {
                            await EndingShow();
                        }
                        else
                        {
                            GameManager.Instance.EndRun();
                        }

                        GameManager.Instance.ResetCanTower();
                    }
                }
                // Opens the history page on the last run record, which is the one Show saved
                // through SaveCurrRunRec. It also moves Root 10 units along -z each time this
                // runs.
                if (RecordBtn.activeSelf && gamepad.buttonNorth.wasPressedThisFrame)
                {
                    HistoryPageManager.Instance.ShowRunStat(true);
                    HistoryPageManager.Instance.SetUpRunMetricAndShow(GameManager.Instance.PlayHistory.RunRecords.Count - 1);
                    var tempPos = transform.Find("Root").transform.position;
                    tempPos.z -= 10;
                    transform.Find("Root").transform.position = tempPos;
                    talentPosition = TalentPanel.transform.position;
                    DarkManager.Instance.SetToBlack(false);
                }
            }
            else
            {
                // One raycast per frame; each target is then checked for a left click in the same
                // frame.
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
                {
                    if (hit.collider.gameObject == EndingScene && Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        if (this.EndingIsClicked != null && !EndingIsClicked.Task.IsCompleted)
                            EndingIsClicked.SetResult(true);
                    }
                    if (hit.collider.gameObject == RecordBtn && Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        HistoryPageManager.Instance.ShowRunStat(true);
                        HistoryPageManager.Instance.SetUpRunMetricAndShow(GameManager.Instance.PlayHistory.RunRecords.Count - 1);
                        var tempPos = transform.Find("Root").transform.position;
                        tempPos.z -= 10;
                        transform.Find("Root").transform.position = tempPos;
                        talentPosition = TalentPanel.transform.position;
                        DarkManager.Instance.SetToBlack(false);
                    }
                    // Same rule as the gamepad path: the chapter-three ending only plays for a
                    // StageCnt 3 victory outside 是否为竞速模式.
                    if (hit.collider.gameObject == ReturnBtn && Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        if (IsVictory && !是否为竞速模式 && StageCnt == 3)
                        {
                            await EndingShow();
                        }
                        else
                        {
                            GameManager.Instance.EndRun();
                        }

                        GameManager.Instance.ResetCanTower();
                    }
                }
            }
        }

        async Task EndingShow()//最后几个场景显示
        {
            string heroColor = RunManager.Instance.HeroColor;
            // Any HeroColor other than the five listed falls back to 侍卫, so the sprite path is
            // always built from one of these five names.
            if (heroColor != "侍卫" && heroColor != "龙妹" && heroColor != "巫女" && heroColor != "道士" && heroColor != "盗贼")
            {
                heroColor = "侍卫";
            }

            string sceneName = "UI(Class)/完结第三章" + heroColor;
            this.HeroLine.text = DataManager.GetTextForCurLangById("算是...结束了吧");

            EndingScene.SetActive(true);
            EndingScene.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite(sceneName);
            // The source is created before the timed delays. A click during the first three
            // seconds completes it early, and the await below then returns at once.
            EndingIsClicked = new TaskCompletionSource<bool>();
            await Task.Delay(1000);
            this.HeroLine.gameObject.SetActive(true);
            await Task.Delay(2000);
            await EndingIsClicked.Task;
            EndingIsClicked = null;
            // The credits are shown before the ending picture and Root are hidden 0.3 seconds
            // later.
            var credit = ResHelper.Instantiate("Prefabs/制作组").GetComponent<CreditController>();
            credit.Show(true);
            await TaskHelper.Wait(0.3f);
            EndingScene.SetActive(false);
            this.HeroLine.gameObject.SetActive(false);
            transform.Find("Root").gameObject.SetActive(false);
        }

        async Task EndingShowFourth()//第四章场景显示
        {
            string heroColor = RunManager.Instance.HeroColor;
            if (heroColor != "侍卫" && heroColor != "龙妹" && heroColor != "巫女" && heroColor != "道士" && heroColor != "盗贼")
            {
                heroColor = "侍卫";
            }

            // Adds the suffix "4" after the hero name, unlike the chapter-three path.
            string sceneName = "UI(Class)/完结第四章" + heroColor + "4";
            // Offsets HeroLine by (+2.39, -0.52) for this ending. The exact reverse offset at the
            // end returns it to its starting position for later use.
            Vector3 tmpPos = this.HeroLine.transform.position;
            tmpPos.x += 2.39f;
            tmpPos.y -= 0.52f;
            this.HeroLine.transform.position = tmpPos;
            this.HeroLine.text = DataManager.GetTextForCurLangById("完");

            // Cuts the music to the track taken from system data and sets the inner volume ratio
            // to 1.0 before the credits play.
            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_制作"));
            SettingManager.Instance.SetInnerVolumnRatio(1.0f);
            // Root stays hidden through the credits and picture, and is turned back on at the end
            // so Show can go on to the summary.
            transform.Find("Root").gameObject.SetActive(false);
            //播放制作组
            await ResHelper.Instantiate("Prefabs/制作组").GetComponent<CreditController>().PlayCreditAsync(true);
            //等待1.5秒
            await Task.Delay(1500);
            EndingScene.SetActive(true);
            EndingScene.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite(sceneName);
            EndingIsClicked = new TaskCompletionSource<bool>();
            await Task.Delay(1000);
            this.HeroLine.gameObject.SetActive(true);
            await Task.Delay(2000);
            await EndingIsClicked.Task;
            EndingIsClicked = null;
            await TaskHelper.Wait(0.3f);
            // The fade-out is started but not awaited, so Root comes back while the picture is
            // still fading.
            EndingScene.GetComponent<Anim_FadeOut>().FadeOut(true);
            this.HeroLine.gameObject.SetActive(false);
            Vector3 tmpPos2 = this.HeroLine.transform.position;
            tmpPos2.x -= 2.39f;
            tmpPos2.y += 0.52f;
            this.HeroLine.transform.position = tmpPos2;
            transform.Find("Root").gameObject.SetActive(true);
        }

        async Task EndingAnimationShow(string heroColor)//动画过场
        {
            // The three children must be named "1", "2" and "3". Find returns null for a missing
            // name, and the next lines would then fail.
            var AnimationFirst = EndingAnimation.transform.Find("1").gameObject;
            var AnimationSecond = EndingAnimation.transform.Find("2").gameObject;
            var AnimationThird = EndingAnimation.transform.Find("3").gameObject;
            // Picture 1 is shared by every hero, while pictures 2 and 3 are loaded per hero
            // colour.
            AnimationFirst.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("UI(Class)/完结第四章1");
            AnimationSecond.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("UI(Class)/完结第四章" + heroColor + "2");
            AnimationThird.GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("UI(Class)/完结第四章" + heroColor + "3");

            // The pictures are revealed in the order 2, 3, 1. With the 1000 ms start delay, the
            // waits of 2000, 2000 and 3500 ms, and the 500 ms after the fade, the sequence takes
            // about 9 seconds.
            EndingAnimation.SetActive(true);

            // 初始等待
            await Task.Delay(1000);

            // 第二张图片
            await ShowAnimationWithSkip("书写2", AnimationSecond, 2000);

            // 第三张图片
            await ShowAnimationWithSkip("书写3", AnimationThird, 2000);
            
            // 第一张图片
            await ShowAnimationWithSkip("书写1", AnimationFirst, 3500);

            EndingAnimation.GetComponent<Anim_FadeOut>().FadeOut(true);
            // 最后等待
            await Task.Delay(500);
        }

        /// <summary>
        /// Activates the object and plays the effect only when an object is given, and waits only
        /// for a positive time. With the defaults (null, -1) the call does nothing and returns at
        /// once.
        /// </summary>
        async Task ShowAnimationWithSkip(string sfxName, GameObject animationObject = null, int waitTimeMs = -1)
        {
            // 激活显示的动画对象
            if (animationObject != null)
            {
                animationObject.SetActive(true);
                SfxManager.Instance.PlaySfx(sfxName, false);
            }

            // 等待指定时间
            if (waitTimeMs > 0)
            {
                await Task.Delay(waitTimeMs);
            }
        }

        async Task RevealTextAsync(TextMeshPro tmp)
        {
            // Types six dots one at a time, each after 0.5/6 ≈ 0.083 s, so the full reveal takes
            // about half a second.
            string fullText = "......";
            tmp.text = "";

            foreach (char c in fullText)
            {
                tmp.text += c;
                await TaskHelper.Wait(0.5f / fullText.Length);
            }
        }

        public async void Show(bool isVictory,bool 广播=true, bool ascensionUnlocked = false,  string resultInfo = "", int stageCnt = 0)
        {
            // The stage count is kept only for victories, so a defeat always leaves StageCnt at 0
            // and no ending plays.
            if (isVictory && stageCnt != 0)
                StageCnt = stageCnt;
            else
                StageCnt = 0;

            if (StageCnt == 4)
            {
                // FinishState holds while the chapter-four sequence runs; the state is set to
                // summaryState only after the sequence returns.
                GameManager.Instance.controllerState = GameManager.ControllerState.FinishState;
                string heroColor = RunManager.Instance.HeroColor;
                if (heroColor != "侍卫" && heroColor != "龙妹" && heroColor != "巫女" && heroColor != "道士" && heroColor != "盗贼")
                {
                    heroColor = "侍卫";
                }
                await EndingAnimationShow(heroColor);
                await EndingShowFourth();
            }

            GameManager.Instance.controllerState = GameManager.ControllerState.summaryState;
            // Saves the run record before the record button appears, so the button's Count - 1
            // index points at this run.
            GameManager.Instance.PlayHistory.SaveCurrRunRec();
            IsVictory = isVictory;
            是否为竞速模式= GameManager.Instance.联机模式;
            int heroIdx = GameManager.Instance.HeroIdx();
            Debug.Log("finished");
            if (GameManager.Instance.使用mod角色)
            {
                RecordBtn.SetActive(false);
                ReturnBtn.SetActive(true);             
            }
            else
            {
                RecordBtn.SetActive(true);
                ReturnBtn.SetActive(true);
            }

            Debug.Log("finished");
            Debug.Log(GameManager.Instance.使用mod角色);
            // No experience in 是否为竞速模式; otherwise the whole run score becomes experience.
            int score = 是否为竞速模式 ? 0:RunManager.Instance.score;
            int levelIncreased = 0;
            float extraRate = 0;
            // ExpCaps is indexed by level - 1, so levels start at 1. Example: level 2 with 30 exp
            // and ExpCaps[1] = 100 gives initialRate 0.3.
            float initialRate = (float)GameManager.Instance.GetExp(GameManager.Instance.HeroId) / (float)GameManager.Instance.ExpCaps[GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - 1];
            // Levels up while the pooled experience reaches the current cap, up to level 8.
            // Example: level 2, exp 30, caps 100 then 150, score 200. Since 230 ≥ 100, score
            // becomes 130, the level becomes 3 and exp resets to 0. Then 0 + 130 < 150 stops the
            // loop with levelIncreased = 1.
            while (GameManager.Instance.GetLevel(GameManager.Instance.HeroId) < 8 && GameManager.Instance.GetExp(GameManager.Instance.HeroId) + score >= GameManager.Instance.ExpCaps[GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - 1])
            {
                score = score - (GameManager.Instance.ExpCaps[GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - 1] - GameManager.Instance.GetExp(GameManager.Instance.HeroId));
                GameManager.Instance.SetLevel(GameManager.Instance.HeroId, GameManager.Instance.GetLevel(GameManager.Instance.HeroId) + 1);
                levelIncreased += 1;
                GameManager.Instance.SetExp(GameManager.Instance.HeroId, 0);
                SaveHelper.SaveProfile();
            }


            // Below level 8 the loop already leaves exp + score under the cap, so this clamp only
            // acts at level 8. Example: exp 90, cap 100, score 50 gives score 10, and the rest is
            // dropped so the bar never overfills.
            if (GameManager.Instance.GetExp(GameManager.Instance.HeroId) + score > GameManager.Instance.ExpCaps[GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - 1])
            {
                score = GameManager.Instance.ExpCaps[GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - 1] - GameManager.Instance.GetExp(GameManager.Instance.HeroId);
            }
            // The fraction of the current cap gained after the last level-up, drawn as the final
            // bar segment.
            extraRate = (float)score / (float)GameManager.Instance.ExpCaps[GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - 1];
            GameManager.Instance.SetExp(GameManager.Instance.HeroId, GameManager.Instance.GetExp(GameManager.Instance.HeroId) + score);
            // The non-short-circuit & gives the same result as && here. The first victory while
            // GetCanTower is 0 shows levelUnlocked and sets the value to 2.
            if (GameManager.Instance.GetCanTower() == 0 & isVictory == true)
            {
                levelUnlocked.SetActive(true);
                GameManager.Instance.SetCanTower(2);
            }
            SaveHelper.SaveProfile();

            DarkManager.Instance.SetToBlack(true);

            if (isVictory)
            {
                for (int i = 0; i < VicTitles.Count; i++)
                {
                    VicTitles[i].SetActive(i == (int)GameManager.Instance.CurLanguage);
                    FailTitles[i].SetActive(false);
                }

                // The defeated-enemy line only appears when the run result is Victory. An empty
                // text hides the ResultInfo object.
                ResultInfo.text= (RunManager.Instance.result==RunResult.Victory)?
                string.Format(DataManager.GetTextForCurLangById("击败了{0}"), resultInfo):"";
                ResultInfo.gameObject.SetActive(!string.IsNullOrEmpty(ResultInfo.text));

                BtnText.text = DataManager.GetTextForCurLangById("继续");

                // The victory is broadcast only in 是否为竞速模式, and only when the 广播 argument is true.
                if (是否为竞速模式 && 广播)
                {
                    SteamManager.Instance.广播胜利();
                }
            }
            else
            {
                for (int i = 0; i < VicTitles.Count; i++)
                {
                    VicTitles[i].SetActive(false);
                    FailTitles[i].SetActive(i == (int)GameManager.Instance.CurLanguage);
                }

                // Picks the defeat text from the result. Any result not listed gives an empty
                // string, which hides ResultInfo.
                ResultInfo.text=RunManager.Instance.result==RunResult.DefeatInBattle?
                string.Format(DataManager.GetTextForCurLangById("被{0}击败"),resultInfo):
                RunManager.Instance.result==RunResult.DieInEvent? DataManager.GetTextForCurLangById("在事件中丧命"):
                RunManager.Instance.result==RunResult.Abandon?DataManager.GetTextForCurLangById("放弃"):"";
                ResultInfo.gameObject.SetActive(!string.IsNullOrEmpty(ResultInfo.text));

                BtnText.text = DataManager.GetTextForCurLangById("返回");
            }

            for (int i = 0; i < HeroIcons.Length; i++)
            {
                // Shows only the icon whose index matches the hero colour; an index of -1 hides
                // them all.
                HeroIcons[i].SetActive(i == GameManager.Instance.HeroIdxById(RunManager.Instance.HeroColor));
            }

            HeroTitleName.text = RunManager.Instance.Player.HeroConfig.Name;
            var icon = HeroTitleIcon.GetComponent<SpriteRenderer>();
            // Builds the icon path from the hero index, for example index 2 gives
            // "UI/统计数据/hero_03". Index -1 falls back to "hero_01".
            icon.sprite = Resources.Load<Sprite>(heroIdx == -1 ? "UI/统计数据/hero_01" : "UI/统计数据/hero_0" + (heroIdx + 1));
            AscessionLv.text = DataManager.GetTextForCurLangById("妖气值") + RunManager.Instance.AscensionLevel.ToString();

            NormalCnt.text = RunManager.Instance.NormalEnemyCnt.ToString();
            UncommonCnt.text = RunManager.Instance.UncommonEnemyCnt.ToString();
            EliteCnt.text = RunManager.Instance.EliteEnemyCnt.ToString();
            BossCnt.text = RunManager.Instance.BossEnemyCnt.ToString();
            // A negative run time is shown as "00:00".
            RunTime.text = RunManager.Instance.RunTime >= 0 ? StringHelper.TimeInFormat(RunManager.Instance.RunTime) : "00:00";
            Score.text = RunManager.Instance.score.ToString();

            // Shows the level from before this run's gains; the loop below steps it up one level
            // at a time.
            HeroNameAndLevel.text = RunManager.Instance.Player.HeroConfig.Name + " Lv" + (GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - levelIncreased);

            // The bar is empty at x = -0.46 with x scale 0. A fill rate r moves it by r and scales
            // it by 2r, so initialRate 0.3 gives position -0.16 and scale 0.6.
            ExpBar.transform.localPosition = new Vector3(-0.46F, 0.0F, 0.0F) + new Vector3(1.00f * initialRate, 0.0F, 0.0F);
            ExpBar.transform.localScale = new Vector3(0, 0.1F, 1.0F) + new Vector3(2f * initialRate, 0.0F, 0.0F);

            transform.Find("Root").gameObject.SetActive(true);

            CardPanel.SetActive(false);
            TalentPanel.SetActive(false);
            // The first level-up fills the remaining 1 - initialRate of the bar; each later one
            // fills a whole bar. The bar then snaps back to empty. Panel positions are indexed by
            // i, so each positions array needs at least levelIncreased entries.
            for (int i = 0; i < levelIncreased; i++)
            {
                if (i == 0)
                    await ExpandAnim(1 - initialRate);
                else
                    await ExpandAnim(1);
                ExpBar.transform.localPosition = new Vector3(-0.46F, 0.0F, 0.0F);
                ExpBar.transform.localScale = new Vector3(0, 0.1F, 1.0F);
                // The level just reached in step i. Odd levels reveal cards and even levels reveal
                // a talent; for example, going from level 2 to 3 shows the card panel.
                int level = GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - levelIncreased + i + 1;
                HeroNameAndLevel.text = RunManager.Instance.Player.HeroConfig.Name + " Lv" + (GameManager.Instance.GetLevel(GameManager.Instance.HeroId) - levelIncreased + i + 1);

                if (level % 2 == 1)
                {
                    CardPanel.SetActive(true);
                    CardPanel.transform.position = CardPanelPositions[i].position;
                    CardRefresh(level);


                }
                else
                {
                    TalentPanel.SetActive(true);
                    TalentPanel.transform.position = TalentPanelPositions[i].position;
                    TalentRefresh(level);
                }
            }
            // Draws the leftover fraction in the new level after all level-up steps.
            await ExpandAnim(extraRate);


            //解锁虚灵
            if (ascensionUnlocked == true)
            {
                AscesionPanel.gameObject.SetActive(true);
                UnlockAscessionHero.text = DataManager.GetTextForCurLangById("解锁：") + RunManager.Instance.Player.HeroConfig.Name;
                // Base heroes read their ascension level by hero index. Any other hero, where
                // HeroIdx is -1, reads ModAscensionLevel by HeroId.
                if (GameManager.Instance.HeroIdx() != -1)
                {
                    UnlockAscession.text = DataManager.GetTextForCurLangById("妖气值") + GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()].ToString();
                }
                else
                {
                    UnlockAscession.text = DataManager.GetTextForCurLangById("妖气值") + GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId].ToString();

                }
            }
            else
            {
                AscesionPanel.gameObject.SetActive(false);
            }
        }

        public async Task ExpandAnim(float rate)
        {
            // Relative blendable tweens move and stretch the bar together, so the change stacks on
            // top of where the bar already is. The method then waits the same length of time
            // instead of awaiting the tweens, and a rate of 0 returns at once.
            ExpBar.transform.DOBlendableLocalMoveBy(new Vector3(1.00f * rate, 0.0F, 0.0F), rate * ExpDuration);
            ExpBar.transform.DOBlendableScaleBy(new Vector3(2f * rate, 0.0F, 0.0F), rate * ExpDuration);
            await TaskHelper.Wait(rate * ExpDuration);
        }

        public void CardRefresh(int level)
        {
            // The key is the hero colour followed by the level, for example HeroColor + "3" for
            // level 3. A missing entry shows no cards.
            HeroLevel_ heroInfo = DataManager.Instance.Get<HeroLevel_>(RunManager.Instance.HeroColor + level.ToString(), true);
            if (heroInfo == null) return;
            // Spawns Card1 at CardPositions[0] and Card2 at CardPositions[1] as display-only cards
            // scaled to 0.8, and records each card in the codex for this hero colour.
            for (int i = 0; i < 2; i++)
            {
                string id = i == 0 ? heroInfo.Card1 : heroInfo.Card2;

                Card card = Battle.CreateCard(id, false);
                card.Spawn(CardPositions[i].position, CardPositions[i]);
                card.CardView.ForBattle = false;
                card.CardView.ForDisplay = true;
                card.CardView.BaseScale = new Vector3(this.cardScale, this.cardScale, 1f);
                card.CardView.transform.localScale = card.CardView.BaseScale;
                CodexManager.Instance.RefreshCard(id, RunManager.Instance.HeroColor);
            }
        }

        public void TalentRefresh(int level)
        {
            HeroLevel_ heroInfo = DataManager.Instance.Get<HeroLevel_>(RunManager.Instance.HeroColor + level.ToString(), true);
            // Uses the same per-level key as CardRefresh; a missing entry shows no talent.
            if (heroInfo == null) return;

            string talentId = heroInfo.Talent;

            Talent_ talent_ = DataManager.Instance.Get<Talent_>(talentId, true);
            // Places one talent prefab at TalentPositions[0]. The Icon and Text children are
            // hidden, and the TalentIcon child gets the picture named by the talent's Pic under
            // "TalentPics/".
            GameObject go = ResHelper.Instantiate("Prefabs/Talent");
            go.transform.SetParent(TalentPositions[0]);
            go.transform.position = TalentPositions[0].position;
            go.transform.localScale = new Vector3(this.TalentScale, this.TalentScale, 1f);
            go.transform.Find("Icon").gameObject.SetActive(false);
            go.transform.Find("TalentIcon").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("TalentPics/" + talent_.Pic);
            go.transform.Find("Text").gameObject.SetActive(false);
            go.GetComponent<ItemTextController>().RefreshText(talentId,default);
            // Marks the talent in the codex for this hero colour.
            CodexManager.Instance.RefreshTalent(talentId , RunManager.Instance.HeroColor);

        }
    }
}
