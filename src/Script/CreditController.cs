/*
 * Runs the credits screen. Show (fire-and-forget) and PlayCreditAsync (awaitable) both fade in
 * through Black, enable Root, scroll NameList up 105 units over totalTime and start PlaybackTime.
 * Update advances that clock and changes the event picture each time it passes an entry in
 * graphTimings. Holding Space for a second, or pressing gamepad south or east in the right state,
 * closes the screen early. Hide is used after Show and can end the run. DoHideAsync is used after
 * PlayCreditAsync and completes the task the caller is awaiting; both then destroy this object.
 */
using DG.Tweening;
using Managers;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class CreditController : MonoBehaviour
    {
        public List<GameObject> LanguageChangeList = new List<GameObject>();
        /// <summary>
        /// Seconds on the PlaybackTime clock; when entry i is reached, picture i+1 from
        /// IndexToGraphName is shown.
        /// </summary>
        [SerializeField] public float[] graphTimings = {0f,4f,8f,12f,16f,20f,24f,28f};
        /// <summary>
        /// Duration in seconds of the NameList scroll; its completion starts the hide.
        /// </summary>
        public float totalTime = 25f;
        private void Awake()
    {
        GraphCopy = null;
        GraphCnt = 0;
        IsEndingGame = false;

        // Root stays hidden until Show or PlayCreditAsync turns it on behind the fade.
        transform.Find("Root").gameObject.SetActive(false);

        // -1 means playback is off; Update only advances the clock while it is 0 or more.
        PlaybackTime = -1f;
        PlaybackIdx = 0;
    }


        public GameObject NameList;
        public GameObject Black;
        public GameObject GraphCopy;
        public int GraphCnt;
        public bool IsEndingGame;

    /// <summary>播放模式：>=0 为当前时间</summary>
    public float PlaybackTime;          // -1 = 不播放
    /// <summary>
    /// Counts how many graphTimings entries have fired so far.
    /// </summary>
    public int PlaybackIdx;

    /// <summary>
    /// Created by PlayCreditAsync and completed by DoHideAsync, which ends the await in
    /// PlayCreditAsync.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<bool> _playbackDone;
    /// <summary>
    /// Set only by PlayCreditAsync; it makes Update close through DoHideAsync instead of Hide.
    /// </summary>
    private bool _asyncMode;
        /// <summary>空格长按计时</summary>
        private float _spaceHeldTime;
        /// <summary>
        /// Seconds Space must be held without release; letting go resets the counter to zero.
        /// </summary>
        private const float HoldToSkipTime = 1f;

        public GameObject prompt;
        private bool _promptShown;


        private void Update()
    {
        // ========== 播放模式 ==========
        if (_asyncMode)
                {
                    // The first key or mouse press shows the skip prompt once; a hide clears
                    // _promptShown again.
                    if (!_promptShown)
                    {
                        if (Input.anyKeyDown || Input.GetMouseButtonDown(0)
                            || Input.GetMouseButtonDown(1))
                        {
                            prompt.SetActive(true);
                            _promptShown = true;
                        }
                    }
                    if (Input.GetKey(KeyCode.Space))
                    {
                        _spaceHeldTime += Time.deltaTime;
                        if (_spaceHeldTime >= HoldToSkipTime)
                        {
                            // The counter restarts, so if Space stays held the skip would trigger
                            // again after another second.
                            _spaceHeldTime = 0f;
                            _ = DoHideAsync();
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                        }
                    }
                    else
                        _spaceHeldTime = 0f;

                    // ===== 增加：手柄按钮也能退出 =====
                    if (GameManager.Instance.ControllerInputMode)
                    {
                        // The gamepad can close the screen only in the settings-selected or
                        // summary state, and only while this object is active.
                        if (
                            (MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.SettingSelected
                             || GameManager.Instance.controllerState == GameManager.ControllerState.summaryState)
                            && gameObject.activeSelf)
                        {
                            if (UnityEngine.InputSystem.Gamepad.current.buttonSouth.wasPressedThisFrame
                                || UnityEngine.InputSystem.Gamepad.current.buttonEast.wasPressedThisFrame)
                            {
                                _ = DoHideAsync();
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                            }
                        }
                    }
                }
                else
                {
                    // ========== 非播放模式：长按空格退出 ==========
                    if (Input.GetKey(KeyCode.Space))
                    {
                        _spaceHeldTime += Time.deltaTime;
                        if (_spaceHeldTime >= HoldToSkipTime)
                        {
                            _spaceHeldTime = 0f;
                            Hide();
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                        }
                    }
                    else
                        _spaceHeldTime = 0f;



                    if (GameManager.Instance.ControllerInputMode)
                    {
                        if(MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.SettingSelected
                            || GameManager.Instance.controllerState == GameManager.ControllerState.summaryState)
                        {
                            if(gameObject.activeSelf)
                            {
                                if(UnityEngine.InputSystem.Gamepad.current.buttonSouth.wasPressedThisFrame
                                    || UnityEngine.InputSystem.Gamepad.current.buttonEast.wasPressedThisFrame)
                                {
                                    Hide();
                                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                                }
                            }
                        }
                    }
                }

        // ========== 播放计时 ==========
        if (PlaybackTime >= 0)
            PlaybackTime += Time.deltaTime;

        // At most one picture step fires per frame. For example, at time 4.02 with PlaybackIdx 1,
        // entry 4 passes, so the index becomes 2 and "商队" is shown with a dissolve. The first step
        // (index 1) passes false, so the opening picture is set without a dissolve.
        if (transform.Find("Root").gameObject.activeSelf
                && PlaybackTime >= 0
                && PlaybackIdx < graphTimings.Length
                && PlaybackTime >= graphTimings[PlaybackIdx])
            {
                PlaybackIdx++;
                ChangeGraph(IndexToGraphName(PlaybackIdx), PlaybackIdx > 1);
            }
        }

        /// <summary>
        /// Indexes 1 to 7 map to named pictures, with 3 and 7 sharing one; 0 and 8 or more fall to
        /// "大猪".
        /// </summary>
        public string IndexToGraphName(int idx)
        {
            switch (idx)
            {
                case 1: return "孟婆汤";
                case 2: return "商队";
                case 3: return "割灵魂";
                case 4: return "竹筒里的小人";
                case 5: return "鱼摊";
                case 6: return "郎中";
                case 7: return "割灵魂";
                default: return "大猪";
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it; the end of the scroll calls Hide.
        /// </summary>
        public async void Show(bool isEndingGame = false)
        {
            LanguageChange();
            IsEndingGame = isEndingGame;
            Black.SetActive(true);
            Black.GetComponent<Anim_FadeIn>().FadeIn();
            await TaskHelper.Wait(0.25f);

            // Root is switched on while Black covers the screen, and then the cover fades out.
            transform.Find("Root").gameObject.SetActive(true);
            Black.GetComponent<Anim_FadeOut>().FadeOut(true);
            await TaskHelper.Wait(0.25f);

            // The move is relative and blendable, so it adds 105 units on top of the current
            // position.
            NameList.transform.DOBlendableLocalMoveBy(new Vector3(0, 105, 0), totalTime).SetEase(Ease.Linear).onComplete += Hide;

            // 初始化播放时间
            PlaybackTime = 0;
        }

    /// <summary>
    /// Same opening as Show, but the returned task finishes only when DoHideAsync sets
    /// _playbackDone, either from the scroll's end or from a skip in Update. IsEndingGame is read
    /// only by Hide, so this path never calls EndRun.
    /// </summary>
    public async Task PlayCreditAsync(bool isEndingGame = false)
    {
        _asyncMode = true;
        LanguageChange();
        IsEndingGame = isEndingGame;
        Black.SetActive(true);
        Black.GetComponent<Anim_FadeIn>().FadeIn();
        await TaskHelper.Wait(0.25f);

        transform.Find("Root").gameObject.SetActive(true);
        Black.GetComponent<Anim_FadeOut>().FadeOut(true);
        await TaskHelper.Wait(0.25f);

        // This is created before the tween starts, so the OnComplete callback and a skip both find
        // it.
        _playbackDone = new TaskCompletionSource<bool>();
        NameList.transform.DOBlendableLocalMoveBy(new Vector3(0, 105, 0), totalTime)
                    .SetEase(Ease.Linear)
                    .OnComplete(() =>
                    {
                        _ = DoHideAsync();
                    });

        PlaybackTime = 0;
                await _playbackDone.Task;
            }

            private void LanguageChange()
            {
        foreach (GameObject obj in LanguageChangeList)
        {
            // Each entry's current TextMeshPro text is used as the id for the lookup in the
            // current language.
            LanguageUtils.TextMeshChange(obj.GetComponent<TMPro.TextMeshPro>(), DataManager.GetTextForCurLangById(obj.GetComponent<TMPro.TextMeshPro>().text), "");
        }
    }

        /// <summary>
        /// Under the black cover it hides Root and the prompt, stops the scroll, calls EndRun if
        /// this was the ending credits, then fades out and destroys this object.
        /// </summary>
        public async void Hide()
        {
            Black.SetActive(true);
            Black.GetComponent<Anim_FadeIn>().FadeIn();
            await TaskHelper.Wait(0.25f);

            transform.Find("Root").gameObject.SetActive(false);
            prompt?.SetActive(false);
                    _promptShown = false;
                    // Killing the tween without completing it keeps its OnComplete from starting a
                    // second hide after a skip.
                    NameList.transform.DOKill();

            if (IsEndingGame)
                GameManager.Instance.EndRun();

            Black.GetComponent<Anim_FadeOut>().FadeOut(true);
            await TaskHelper.Wait(0.25f);
            Destroy(gameObject);
        }

    private async Task DoHideAsync()
        {
            Black.SetActive(true);
            Black.GetComponent<Anim_FadeIn>().FadeIn();
            await TaskHelper.Wait(0.25f);

            transform.Find("Root").gameObject.SetActive(false);
            prompt?.SetActive(false);
                    _promptShown = false;
                    NameList.transform.DOKill();

            Black.GetComponent<Anim_FadeOut>().FadeOut(true);
            await TaskHelper.Wait(0.25f);

            // TrySetResult allows a repeated call, and clearing the field makes any later hide
            // skip this step.
            _playbackDone?.TrySetResult(true);
            _playbackDone = null;

            // 等下一帧再销毁，让等待方能收到完成信号
            await Task.Yield();
            Destroy(gameObject);
        }

        /// <summary>
        /// With a dissolve, the current Graph is cloned and faded out over the original while the
        /// original gets the new sprite and fades in. GraphCnt works as a generation counter, so an
        /// older call does not clear a copy that a newer call made.
        /// </summary>
        public async void ChangeGraph(string picName, bool needDissolve)
        {
            if (needDissolve)
            {
                // A copy still held from an earlier call is destroyed at once, and the counter is
                // raised so that call's cleanup leaves the new reference alone.
                if (GraphCopy != null)
                {
                    Destroy(GraphCopy);
                    GraphCopy = null;
                    GraphCnt++;
                }

                int curCnt = GraphCnt;

                // The clone is offset by -0.01 on z so it does not share the original's depth.
                GraphCopy = Instantiate(transform.Find("Root").Find("事件图").Find("Graph").gameObject, transform.Find("Root").Find("事件图").Find("Graph").transform.position + new Vector3(0, 0, -0.01f), Quaternion.identity, transform.Find("Root").Find("事件图"));
                GraphCopy.GetComponent<Anim_FadeOut>().FadeOut(true);
                await TaskHelper.Wait(0.1f);

                // If Root was hidden during the wait, the new sprite is not loaded.
                if (transform.Find("Root").gameObject.activeSelf)
                {
                    transform.Find("Root").Find("事件图").Find("Graph").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("EventPictures/" + picName);
                    transform.Find("Root").Find("事件图").Find("Graph").GetComponent<Anim_FadeIn>().FadeIn();
                }

                await TaskHelper.Wait(0.9f);

                // This only drops the reference; if GraphCnt changed meanwhile, a newer call owns
                // GraphCopy.
                if (GraphCopy != null && curCnt == GraphCnt)
                    GraphCopy = null;
            }
            else
            {
                // Without a dissolve the sprite is swapped directly, and it is loaded through
                // ResHelper instead of Resources.Load.
                transform.Find("Root").Find("事件图").Find("Graph").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("EventPictures/" + picName);
            }
        }
    }
}
