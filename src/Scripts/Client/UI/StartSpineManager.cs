/*
 * Loads and plays the opening spine animation for the current hero and chapter, and lets any key
 * press hide it. Refresh must run before StartAnim, since both StartAnim and the skip check use
 * StartSpine.
 */
using UnityEngine;
using Spine.Unity;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class StartSpineManager : MonoBehaviour
    {
        public static StartSpineManager Instance { get; private set; }
        public GameObject StartSpine;
        public bool IsPlayed;
        public bool IsSkipped;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
            }
            else
            {
                Instance = this;
                IsSkipped = false;
                IsPlayed = false;
                StartSpine = null;
            }
        }

        private void Start()
        {
        }

        public void Refresh()
        {
            string heroColor = RunManager.Instance.HeroColor;
            // A hero name outside the five listed falls back to the first one, so the asset path
            // always combines a known hero with the chapter name.
            if (heroColor != "侍卫" && heroColor != "道士" && heroColor != "龙妹" && heroColor != "巫女" && heroColor != "盗贼")
            {
                heroColor = "侍卫";
            }
            StartSpine = ResHelper.Instantiate("开场动画/" + heroColor + RunManager.Instance.ChapterName + "开场");
            StartSpine.transform.SetParent(transform);
            StartSpine.transform.localPosition = Vector3.zero;
        }

        private void Update()
        {
            // The skip check only runs after StartAnim has set IsPlayed.
            if (!IsPlayed || IsSkipped)
            {
                return;
            }
            if (Input.anyKeyDown)
            {
                // IsSkipped goes back to false in the same call, so it doesn't block later frames;
                // further key presses just hide the spine again.
                IsSkipped = true;
                StartSpine.SetActive(false);
                IsSkipped = false;
            }
        }
        public async void StartAnim(float waitTime = 0.2f)
        {
            IsPlayed = true;
            // If GameManager has a loading signal set, it is completed with true before the delay
            // starts.
            if(GameManager.Instance.StartSpineLoadingCompleted != null)
            {
                GameManager.Instance.StartSpineLoadingCompleted.SetResult(true);
            }
            await TaskHelper.Wait(waitTime);
            // After waitTime seconds, plays "bofang" once on track 0.
            StartSpine.GetComponentInChildren<SkeletonAnimation>().AnimationState.SetAnimation(0, "bofang", false);
        }
    }
}
