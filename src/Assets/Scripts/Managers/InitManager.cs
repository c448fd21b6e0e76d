/*
 * Sets the invariant culture for the current thread and as the default for new threads before the
 * first scene loads, so number and date formatting does not depend on the player's system locale.
 */
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace DeckBuildingGame
{
    public static class InitManager
    {
        // 在场景加载前强制设置文化（早于所有 Awake）
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void GlobalCultureFix()
        {
            var culture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // The Default properties cover threads created later, which the two
            // Thread.CurrentThread assignments above do not reach.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Debug.Log("🌐 GlobalCultureFix 执行完毕：当前文化 = " + CultureInfo.CurrentCulture.Name);
        }
    }
}
