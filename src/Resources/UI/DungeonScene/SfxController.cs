/*
 * Plays this object's AudioSource each time its ParticleSystem restarts, detected as particle time
 * just past zero, and routes the sound to the main mixer's Sfx group. Delay shifts the sound:
 * positive waits, negative starts partway into the clip.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace DeckBuildingGame
{
    public class SfxController : MonoBehaviour
    {
        public float Delay;
        float sfxCoolDown;

        ParticleSystem myParticle;
        // Start is called before the first frame update
        void Start()
        {
            // -1 lets the first detected restart play immediately.
            sfxCoolDown = -1;
            myParticle = GetComponent<ParticleSystem>();
        }

        // Update is called once per frame
        void Update()
        {
            if (sfxCoolDown > 0) sfxCoolDown -= Time.deltaTime;
            if (myParticle != null && myParticle.time < 0.1f && myParticle.time > 0 && sfxCoolDown < 0)
            {
                // The 0.2 s cooldown outlasts the 0.1 s detection window, so one restart triggers
                // one sound.
                sfxCoolDown = 0.2f;
                PlaySound();
            }
        }

        public void PlaySound()
        {
            if (GetComponent<AudioSource>() == null || GetComponent<AudioSource>().clip == null)
            {
                Debug.LogError("特效" + gameObject.name + "缺少音效组件");
                return;
            }
            bool hasFind = false;
            foreach (AudioMixerGroup group in SettingManager.Instance.MainMixer.FindMatchingGroups(string.Empty))//把音效挂载到Sfx分组上
            {
                if (group.name == "Sfx")
                {
                    GetComponent<AudioSource>().outputAudioMixerGroup = group;
                    hasFind = true;
                    break;
                }
            }
            // Without the group the sound still plays on its current output.
            if (!hasFind)
            {
                Debug.Log("Sfx not found");
            }
            if (Delay > 0)
            {
                GetComponent<AudioSource>().time = 0;
                GetComponent<AudioSource>().PlayDelayed(Delay);
            }
            else
            {
                // A skip of at least the clip length leaves nothing to play; e.g. Delay -0.5 on a
                // 2 s clip starts playback at 0.5 s.
                if (-Delay >= GetComponent<AudioSource>().clip.length)
                {
                    return;
                }
                GetComponent<AudioSource>().time = -Delay;
                GetComponent<AudioSource>().Play();
            }
        }
    }
}
