/*
 * Each frame writes Money into the TextMeshPro on the same object; a cost turns red whenever Money
 * exceeds the run's Crystal, otherwise white.
 */
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 显示碎银数量或商品价格的文字
    /// </summary>
    public class MoneyTextController : MonoBehaviour
    {
        public int Money;
        /// <summary>
        /// 是商品价格：买不起时显示红色
        /// </summary>
        public bool IsCost;
        /// <summary>
        /// 打折商品（价格在 Cargo.PriceWithError 里已减半，这里只作标记）
        /// </summary>
        public bool IsDiscount;

        /// <summary>
        /// Refreshing every frame lets the colour follow Crystal as it changes, not only when
        /// SetMoney is called.
        /// </summary>
        private void Update()
        {
            RefreshText();
        }

        public void SetMoney(int money)
        {
            Money = money;
            RefreshText();
        }

        /// <summary>
        /// 实际要付的碎银
        /// </summary>
        /// <param name="free">免费（如商店可偷时）</param>
        public int GetMoney(bool free)
        {
            if (free) return 0;
            return Money;
        }

        private void RefreshText()
        {
            var text = GetComponent<TextMeshPro>();
            text.text = GetMoney(false).ToString();
            // The colour is left untouched when IsCost is false or no RunManager instance exists.
            if (IsCost && RunManager.Instance != null)
                text.color = GetMoney(false) > RunManager.Instance.Crystal ? Color.red : Color.white;
        }
    }
}
