/*
 * Loads assets from Resources by path. GetAsset logs an error and returns null when nothing is
 * found. The other helpers build on it for prefabs, sprites, unit prefabs under Units/ and the
 * main audio mixer.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace DeckBuildingGame
{
    /// <summary>
    /// 资源读取：路径都相对于 Resources 目录
    /// </summary>
    public static class ResHelper
    {
        public const string MixerPath = "Audio/MainMixer";

        public static T GetAsset<T>(string path) where T : Object
        {
            T asset = Resources.Load<T>(path);
            if (asset == null)
                Debug.LogError("资源不存在: " + path);
            return asset;
        }

        /// <summary>
        /// 读取预制体并实例化
        /// </summary>
        public static GameObject Instantiate(string path)
        {
            GameObject prefab = GetAsset<GameObject>(path);
            // A missing prefab returns null without calling Instantiate.
            return prefab == null ? null : Object.Instantiate(prefab);
        }

        public static Sprite GetSkillSprite(string path)
        {
            return GetAsset<Sprite>(path);
        }

        public static Sprite GetSpriteAsset(string path)
        {
            return GetAsset<Sprite>(path);
        }

        /// <summary>
        /// 单位的预制体（Unit_.Pic），带 HpPos、Shadow 等挂点
        /// </summary>
        public static GameObject GetUnitPrefab(string pic)
        {
            return GetAsset<GameObject>("Units/" + pic);
        }

        /// <summary>
        /// 读取主混音器，交给场景里还没有混音器的管理器
        /// </summary>
        public static void LoadMixer()
        {
            AudioMixer mixer = GetAsset<AudioMixer>(MixerPath);
            // The mixer goes only to managers that exist and do not have one yet, so a mixer
            // already assigned is kept.
            if (SettingManager.Instance != null && SettingManager.Instance.MainMixer == null)
                SettingManager.Instance.MainMixer = mixer;
            if (RunManager.Instance != null && RunManager.Instance.MainMixer == null)
                RunManager.Instance.MainMixer = mixer;
        }
    }
}
