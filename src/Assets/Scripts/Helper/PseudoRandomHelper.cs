/*
 * Weighted random choice whose weights shift with recent outcomes. GetRandom picks an index in
 * proportion to ModifiedWeight. The caller reports each outcome through UpdateFrequency, which
 * lowers that index's weight and moves the others back toward InitialWeight. InitFrequency
 * restores the initial weights. The weights are public fields, so they can be serialized with the
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeckBuildingGame
{
    /// <summary>
    /// 带频率修正的权重随机：刚出现过的结果权重变小，其余结果的权重向初始权重恢复
    /// </summary>
    [Serializable]
    public class PseudoRandomHelper
    {
        public float[] InitialWeight;
        public float[] ModifiedWeight;
        /// <summary>
        /// 参与随机的结果个数（只取前 NumCnt 个权重）
        /// </summary>
        public int NumCnt;

        public PseudoRandomHelper(List<float> weights)
        {
            InitialWeight = weights?.ToArray() ?? new float[0];
            // ToArray makes a separate copy, so changing ModifiedWeight leaves InitialWeight
            // intact. A null list gives no outcomes, and GetRandom then returns -1.
            ModifiedWeight = InitialWeight.ToArray();
            NumCnt = InitialWeight.Length;
        }

        public PseudoRandomHelper(List<int> weights) : this(weights?.Select(w => (float)w).ToList())
        {
        }

        /// <summary>
        /// cnt 个等权重的结果
        /// </summary>
        public PseudoRandomHelper(int cnt) : this(Enumerable.Repeat(1f, cnt).ToList())
        {
        }

        /// <summary>
        /// 按当前（修正后的）权重随机一个下标；没有可选结果时返回 -1
        /// </summary>
        public int GetRandom(System.Random random)
        {
            return Pick(random.NextDouble());
        }

        public int GetRandom()
        {
            return Pick(UnityEngine.Random.value);
        }

        private int Pick(double roll)
        {
            // Only the first NumCnt weights take part, and negative weights count as zero.
            int cnt = Math.Min(NumCnt, ModifiedWeight.Length);
            double total = 0;
            for (int i = 0; i < cnt; i++)
                total += Math.Max(0f, ModifiedWeight[i]);
            if (total <= 0)
                return -1;
            // The roll is capped just below 1 so that r stays under total. Example: weights [1, 1,
            // 2] and roll 0.6 give r = 2.4. Index 0 leaves r = 1.4, index 1 leaves r = 0.4, and
            // index 2 is returned.
            double r = Math.Min(roll, 0.9999999) * total;
            int last = -1;
            for (int i = 0; i < cnt; i++)
            {
                float w = Math.Max(0f, ModifiedWeight[i]);
                if (w <= 0)
                    continue;
                if (r < w)
                    return i;
                r -= w;
                last = i;
            }
            // Reached only if rounding leaves r at or above the sum; the last index with a
            // positive weight is returned.
            return last;
        }

        /// <summary>
        /// 重新开始统计频率：修正权重回到初始权重
        /// </summary>
        public void InitFrequency(System.Random random = null)
        {
            ModifiedWeight = InitialWeight.ToArray();
        }

        /// <summary>
        /// index 出现了一次：它的权重除以 (1 + rate)；recover 时其余结果向初始权重恢复同样的比例，
        /// 否则保持其余权重，只把总权重缩放回初始总权重（概率比例不变）
        /// </summary>
        public void UpdateFrequency(int index, float rate = 0.5f, bool recover = true)
        {
            if (index < 0 || index >= ModifiedWeight.Length)
                return;
            // Example with initial weights [1, 1] and rate 0.5: keep is 2/3. Picking 0 gives
            // [0.67, 1]. Picking 1 next sets m1 to 0.67 and m0 to 1 − 0.33·2/3 ≈ 0.78.
            float keep = 1f / (1f + rate);
            for (int i = 0; i < ModifiedWeight.Length; i++)
            {
                if (i == index)
                    ModifiedWeight[i] *= keep;
                else if (recover)
                    ModifiedWeight[i] = InitialWeight[i] - (InitialWeight[i] - ModifiedWeight[i]) * keep;
            }
            if (!recover)
            {
                // Without recover, [1, 1] after picking 0 is [0.67, 1], with a total of 1.67.
                // Scaling by 2/1.67 gives [0.8, 1.2].
                float sum = ModifiedWeight.Sum(), initialSum = InitialWeight.Sum();
                if (sum > 0 && initialSum > 0)
                    for (int i = 0; i < ModifiedWeight.Length; i++)
                        ModifiedWeight[i] *= initialSum / sum;
            }
        }
    }
}
