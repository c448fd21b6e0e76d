/*
 * Maps each shaken Transform to its local position when added; every LateUpdate offsets each by
 * random x and y within ±Strength, and removing or stopping restores the saved positions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GameTool
{
    /// <summary>
    /// 让一组物体持续晃动（如降妖塔倒塌时的背景和角色），停止或移除时放回原位
    /// </summary>
    public class RealQuakeShaker : MonoBehaviour
    {
        public static RealQuakeShaker Instance { get; private set; }
        public float Strength = 0.1f;
        private readonly Dictionary<Transform, Vector3> targets = new Dictionary<Transform, Vector3>();

        private void Awake()
        {
            Instance = this;
        }

        private void LateUpdate()
        {
            foreach (var target in targets)
            {
                // Destroyed targets are skipped but stay in the map until removed or cleared.
                if (target.Key != null)
                    target.Key.localPosition = target.Value + new Vector3(Random.Range(-Strength, Strength), Random.Range(-Strength, Strength), 0f);
            }
        }

        public void StartQuake(List<Transform> list)
        {
            foreach (var target in list)
                AddTarget(target);
        }

        public void AddTarget(Transform target)
        {
            // A repeat add is ignored, so the saved rest position is never replaced by a shaken
            // one.
            if (target != null && !targets.ContainsKey(target))
                targets.Add(target, target.localPosition);
        }

        public void RemoveTarget(Transform target)
        {
            if (target == null || !targets.TryGetValue(target, out var oldPosition)) return;
            target.localPosition = oldPosition;
            targets.Remove(target);
        }

        public void StopQuake()
        {
            // The keys are copied first because RemoveTarget changes the dictionary during the
            // loop.
            foreach (var target in targets.Keys.ToList())
                RemoveTarget(target);
            targets.Clear();
        }
    }
}
