/*
 * Keeps a single background-music player alive across scene loads and switches its clip on
 * request. Playback restarts only when the requested track differs from the current one or has
 * stopped.
 */
using UnityEngine;

namespace DeckBuildingGame
{
     public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }
        private AudioSource bgdSource;

        private void Awake()
        {
            // A copy created by a later scene load destroys itself, so Instance keeps pointing at
            // the first one.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                bgdSource = GetComponent<AudioSource>();
            } 
        }
        
        public void CutOff(string songPath)
        {
            var tempPath = songPath;
            if (bgdSource != null)
            {
                // The clip name is compared with the last path segment, so "Bgm/Rest" is compared
                // as "Rest". Loading still uses the full path under "Music/".
                if (tempPath.Contains("/") == true)
                {
                    var subSections = tempPath.Split(new char[] {'/'});
                    tempPath = subSections[^1];
                }
                if (bgdSource.clip == null || bgdSource.clip.name != tempPath || bgdSource.isPlaying != true)
                {
                    bgdSource.clip = ResHelper.GetAsset<AudioClip>("Music/" + songPath);
                    bgdSource.Play();
                }
            }
        }
    } 
}
