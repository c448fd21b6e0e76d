/*
 * Fades a full-screen black sprite in or out with DOTween and toggles its BoxCollider so clicks
 * are blocked while the screen is black. Awake keeps the first instance and caches the
 * SpriteRenderer; each SetToBlack call kills any running fade and starts a linear tween from the
 * current alpha.
 */
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 管理黑色遮罩的渐入/渐出动画与交互开关。
    /// - 通过单例对外提供入口
    /// - 使用 DOTween 执行透明度过渡，设置缓动与速度
    /// - 黑屏时开启碰撞以阻挡点击，透明时关闭
    /// </summary>
    public class DarkManager : MonoBehaviour
    {
        /// <summary>过渡速度（单位：alpha/秒，越大越快）</summary>
        private readonly float speed = 2f;
        /// <summary>用于渲染黑色遮罩的 SpriteRenderer</summary>
        [HideInInspector]
        public SpriteRenderer DarkSprite;
        /// <summary>当前动画（用于打断/复用）</summary>
        private Tween currentMotion;

        /// <summary>
        /// 单例访问点
        /// </summary>
        public static DarkManager Instance { get; private set; }

        /// <summary>
        /// 场景加载时初始化单例与引用。
        /// - 只保留一个实例
        /// - 重置动画句柄
        /// - 缓存黑色遮罩的 SpriteRenderer
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
                return;
            }
            Instance = this;
            currentMotion = null;
            DarkSprite = GetComponent<SpriteRenderer>();
        }
        
        /// <summary>
        /// 设置为黑色或透明。
        /// - 若存在上一段动画，立即杀掉
        /// - 黑色时开启碰撞以挡住交互，透明时关闭
        /// - 基于当前透明度到目标透明度进行渐变：
        ///   持续时间 = |目标 - 当前| / speed
        ///   缓动：Linear
        /// </summary>
        public void SetToBlack(bool isBlack)
        {
            // 打断上一段过渡
            if (currentMotion != null)
            {
                // Killing the old tween first keeps two fades from writing alpha together when
                // SetToBlack is called mid-fade. The collider is switched at once, so blocking
                // starts with a fade-in and ends as a fade-out begins.
                currentMotion.Kill();
                currentMotion = null;
            }
            // 黑色时开启碰撞
            GetComponent<BoxCollider>().enabled = isBlack;
            // 计算目标透明度
            float alpha = isBlack ? 1 : 0;
            // 记录起始透明度用于缓动起点
            float initialAlpha = DarkSprite.color.a;
            // 补间：从当前透明度渐变到目标透明度（即使暂停/时间缩放也继续）
            currentMotion = DOTween.To(
                () => initialAlpha, // getter：起始透明度
                curAlpha =>
                {
                    // 写回颜色通道，实现渐变
                    Color c = DarkSprite.color;
                    // Only alpha changes; RGB is read back each step. Duration scales with
                    // distance: alpha 0.4 to 1 takes 0.6/2 = 0.3 s, and a sprite already at its
                    // target takes 0 s.
                    c.a = curAlpha;
                    DarkSprite.color = c;
                },
                alpha, // 目标透明度
                Mathf.Abs(alpha - initialAlpha) / speed // 持续时间
            ).SetEase(Ease.Linear).SetUpdate(isIndependentUpdate: true); // 设置缓动函数
        }
    }
}
