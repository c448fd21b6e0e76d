/*
 * Logs, every frame, each AudioSource that is playing, with its clip name and the names of all its
 * ancestors, then a separator line.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class AudioController : MonoBehaviour
    {
        private AudioSource[] sources;

        void Start()
        {
            // The set of sources is taken once at Start, so sources created later are not logged.
            sources = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
        }

        void Update()
        {
            foreach (var source in sources)
            {
                if (source.isPlaying)
                {
                    Debug.Log(source.name + " is playing " + source.clip.name);
                    // Walks up to the root so the log shows where in the hierarchy the playing
                    // source sits.
                    Transform parent = source.transform.parent;
                    while (parent != null)
                    {
                        Debug.Log(parent.name);
                        parent = parent.parent;
                    }
                }
            }
            Debug.Log("---------------------");
        }
    }
}
