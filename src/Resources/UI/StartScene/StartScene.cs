/*
 * Plays an intro slideshow: Start instantiates each prefab hidden at z -99, and once IsPlayed is
 * set, Update shows graphs and subtitles as PlaybackTime passes their start times. Any key press
 * ends playback for good, hiding all graphs and clearing the subtitle.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame {
    public class StartSceneController : MonoBehaviour
    {
        //由图片按播放顺序排列
        public GameObject[] GraphPrefabs;

        //图片从第几秒开始播放
        public float[] GraphStartTimes;

        public List<GameObject> Graphs;

        public TextMeshPro Subtitle;

        //由提示语按播放顺序排列
        public string[] SubtitleTexts;

        //提示语从第几秒开始播放
        public float[] SubtitleStartTimes;

        public bool IsPlayed;
        public bool IsSkipped;
        public float PlaybackTime;
        public int GraphCnt;
        public int SubtitleCnt;

        private void Awake() {
            Graphs = new List<GameObject>();
            // Update stays inert until Start has built Graphs and clears this flag.
            IsSkipped = true;
            IsPlayed = false;
            PlaybackTime = 0;
            GraphCnt = 0;
            SubtitleCnt = 0;
        }

        // 实例化图片并准备播放
        void Start()
        {
            // The subtitle is expected on this same object.
            Subtitle = this.GetComponent<TextMeshPro>();

            foreach (var graphPrefab in GraphPrefabs) {
                var graph = Instantiate(graphPrefab);
                graph.transform.position = new Vector3(0, 0, -99);
                graph.SetActive(false);
                Graphs.Add(graph);
            }

            IsSkipped = false;
        }

        // 计算是否需要更新文本和图片
        void Update()
        {
            if (!IsPlayed) return;
            if (IsSkipped) return;
            if (Input.anyKeyDown)
            {
                IsSkipped = true;

                foreach (var graph in Graphs)
                    graph.SetActive(false);
                Subtitle.text = "";
                return;
            }

            // GraphCnt is the next graph to show; at most one graph advances per frame, hiding the
            // one before it. E.g. start times {0, 3}: the first playing frame shows graph 0, and
            // once PlaybackTime reaches 3 graph 1 replaces it.
            if (GraphCnt < Graphs.Count && GraphCnt < GraphStartTimes.Length)
            {
                if (GraphStartTimes[GraphCnt] <= PlaybackTime)
                {
                    if (GraphCnt > 0)
                        Graphs[GraphCnt - 1].SetActive(false);
                    Graphs[GraphCnt].SetActive(true);
                    GraphCnt += 1;
                }

                if (GraphCnt+1 < GraphStartTimes.Length)
                    if (GraphStartTimes[GraphCnt+1] <= PlaybackTime)
                        Graphs[GraphCnt].SetActive(false);
            }


            // Subtitles use their own counter and the same one-step-per-frame rule.
            if (SubtitleCnt < SubtitleTexts.Length && SubtitleCnt < SubtitleStartTimes.Length)
            {
                if (SubtitleStartTimes[SubtitleCnt] <= PlaybackTime)
                {
                    Subtitle.text = SubtitleTexts[SubtitleCnt];
                    SubtitleCnt += 1;
                }

                if (SubtitleCnt+1 < SubtitleStartTimes.Length)
                    if (SubtitleStartTimes[SubtitleCnt + 1] -0.3f <= PlaybackTime)
                        Subtitle.text = "";
            }


            // Time advances after the checks, so a start time of 0 fires on the first playing
            // frame.
            PlaybackTime += Time.deltaTime;
        }
    }
}
