/*
 * Plays one-shot sound and effect prefabs as children of the main camera, and plays hover and
 * click sounds from a mouse raycast each frame. PlaySfx spawns an object named "Sfx"+name,
 * schedules its destruction, and records the name in SfxNames. RefreshSfxNames drops the name
 * again after the same delay, so SfxNames tracks which sounds still count as playing. The class is
 * a persistent singleton reached through Instance, and SfxNames is only created in Awake, so
 * PlaySfx must not run before it.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;


namespace DeckBuildingGame
{
    public class SfxManager : MonoBehaviour
    {
        public static SfxManager Instance { get; private set; }
        private void Awake()
        {
            // A second instance destroys its whole GameObject, so the first one stays alive across
            // scene loads.
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
            }
            else
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                SfxNames = new List<string>();
            }
        }



        bool isHovered;
        /// <summary>
        /// Collider under the mouse in the previous frame. Hover sounds play only when this
        /// changes, so holding the cursor on one object plays its sound once.
        /// </summary>
        Collider lastHit;
        private void Update()
        {
            if (!GameManager.Instance.inputEnabled)
            {
                return;
            }
            // While a battle is in Drag state, no hover or click sounds play and lastHit is
            // cleared, so the object under the cursor sounds again once the drag ends.
            if (Battle.Instance == null || Battle.Instance.PlayerState != BattleState.Drag)
            {
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, Mathf.Infinity, LayerMask.GetMask("Default")))
                {
                    if (lastHit != hit.collider)
                    {
                        if (hit.collider.GetComponent<CardView>() != null)
                        {
                            Card c = hit.collider.GetComponent<CardView>().Card;
                            // Hovering a card only sounds for cards in the current battle hand
                            // that are neither Released nor Used.
                            if (Battle.Instance != null && Battle.Instance.Hand != null && Battle.Instance.Hand.Contains(c) && c.CardView.RefreshState != CardView.CardRefreshState.Released && c.CardView.RefreshState != CardView.CardRefreshState.Used)
                            {
                                PlaySfx("悬停手牌", false);
                            }
                        }
                        else if (hit.collider.gameObject.name == "EndTurn")
                        {
                            PlaySfx("悬停回合结束", false);
                        }
                        else if (hit.collider.gameObject.name == "DeckIcon")
                        {
                            PlaySfx("悬停牌组", false);
                        }
                        else if (hit.collider.gameObject.name == "SettingIcon")
                        {
                            PlaySfx("悬停设置", false);
                        }
                    }
                    lastHit = hit.collider;
                    // The click sound needs the left button released over the same collider that
                    // GameManager holds as LastHit, so releasing over any other object gives no
                    // click.
                    if (Input.GetKeyUp(KeyCode.Mouse0) && hit.collider == GameManager.Instance.LastHit)
                    {
                        PlaySfx("点击", false);
                    }
                }
                else
                {
                    // Clearing here means that moving onto empty space and back onto the same
                    // object plays its hover sound again.
                    lastHit = null;
                }
            }
            else
            {
                lastHit = null;
            }
        }
        private List<string> SfxNames;
        public void PlaySfx(string sfxName, bool isEfx = false)
        {
            // A name still in SfxNames means a copy may be alive, so each matching camera child is
            // destroyed and the sound restarts instead of stacking. If no child matches, the call
            // is dropped and the name stays tracked until its delayed removal.
            if (SfxNames.Contains(sfxName))
            {
                bool flag = false;
                for (int i = 0; i < Camera.main.transform.childCount; i++)
                {
                    if (Camera.main.transform.GetChild(i).gameObject.name == "Sfx" + sfxName)
                    {
                        Destroy(Camera.main.transform.GetChild(i).gameObject);
                        SfxNames.Remove(sfxName);
                        flag = true;
                    }
                }
                if (!flag)
                {
                    return;
                }
            }
            SfxNames.Add(sfxName);
            if (isEfx)
            {
                GameObject g = ResHelper.GetAsset<GameObject>("Effects/" + sfxName);
                if (g != null)
                {
                    GameObject gv = GameObject.Instantiate(g, Camera.main.transform);
                    gv.name = "Sfx" + sfxName;
                    // The object lives for the clip length, with a five-second floor: a 1.2 s clip
                    // is kept 5 s and a 7 s clip 7 s. Effect prefabs need an AudioSource with a
                    // clip.
                    float t = Mathf.Max(gv.GetComponent<AudioSource>().clip.length, 5);
                    Destroy(gv, t);
                    RefreshSfxNames(sfxName, t);
                }
            }
            else
            {
                // Looks up the name in the Sound_ data and loads its File from Sounds/. The
                // SfxPlayer prefab supplies the AudioSource.
                AudioClip c = ResHelper.GetAsset<AudioClip>("Sounds/" + DataManager.Instance.Get<Sound_>(sfxName, true).File);
                if (c != null)
                {
                    GameObject sfxObj = Instantiate(Resources.Load("UI/SfxPlayer"), Camera.main.transform) as GameObject;
                    sfxObj.name = "Sfx" + sfxName;
                    sfxObj.GetComponent<AudioSource>().clip = c;
                    sfxObj.GetComponent<AudioSource>().Play();
                    float t = Mathf.Max(sfxObj.GetComponent<AudioSource>().clip.length, 5);
                    Destroy(sfxObj, t);
                    RefreshSfxNames(sfxName, t);
                }
            }
        }
        /// <summary>
        /// Waits the same delay as the object's Destroy, then forgets the name so that a later
        /// PlaySfx spawns a fresh copy. Callers don't wait on it.
        /// </summary>
        public async void RefreshSfxNames(string sfxName, float delay)
        {
            await TaskHelper.Wait(delay);
            if (SfxNames.Contains(sfxName))
            {
                SfxNames.Remove(sfxName);
            }
        }
        /// <summary>
        /// Destroys camera children whose name contains "Sfx". A null or empty targetName removes
        /// all of them; otherwise only a child named exactly "Sfx"+targetName goes. SfxNames is
        /// left unchanged, so cleared names still expire only through RefreshSfxNames.
        /// </summary>
        public void ClearSfx(string targetName = null)
        {
            // Matching children are gathered into a list first and destroyed in a second pass over
            // that list.
            List<GameObject> toDels = new List<GameObject>();
            for (int i = 0; i < Camera.main.transform.childCount; i++)
            {
                if (Camera.main.transform.GetChild(i).name.Contains("Sfx"))
                {
                    toDels.Add(Camera.main.transform.GetChild(i).gameObject);
                }
            }
            foreach (GameObject g in toDels)
            {
                if (g != null)
                {
                    if (string.IsNullOrEmpty(targetName) || g.name == "Sfx" + targetName)
                    {
                        Destroy(g);
                    }
                }
            }
        }
    }
}
