/*
 * Shows a player's name label while the mouse is over this object, and only in online mode. Each
 * frame Update raycasts from the cursor and toggles InfoText, filling it from
 * GameManager.PlayerInfos[index] when it appears.
 */
using TMPro;
using UnityEngine;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine.EventSystems;
using Sirenix.Utilities;
using Steamworks;

namespace DeckBuildingGame
{
    public class CursorController : MonoBehaviour
{
    /// <summary>
    /// 存储玩家代表
    /// </summary>
    public int index;
    /// <summary>
    /// 碰撞器
    /// </summary>
    public GameObject? 碰撞器;
    public PlayerInfo playerInfo;
    public GameObject InfoText;
    public TextMeshPro text;

    public bool 联机中 => GameManager.Instance.联机模式;


    public void Awake()
    {
        // This needs a BoxCollider on this object; the raycast below compares hits against its
        // GameObject.
        碰撞器 = GetComponent<BoxCollider>().gameObject;
    }

    public void OnHover()
    {
    }

    // Update is called once per frame
    public void Update()
    {
        // Offline, nothing runs, so a label that was visible stays as it was.
        if(!联机中)
        {
            return;
        }
        
        
        //射线检测
        RaycastHit hit;

            if (Camera.main != null &&
                Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
            {

                if (hit.collider.gameObject == 碰撞器)
                {
                    if (!InfoText.activeInHierarchy)
                    {
                        InfoText.SetActive(true);
                        // The name is read only when the label turns on, so a change made while
                        // hovering shows after the next hover.
                        text.text = GameManager.Instance.PlayerInfos[index].name.text;
                    }
                }
                else
                {
                    if (InfoText.activeInHierarchy)
                    {
                        InfoText.SetActive(false);
                    }
                }
            }
            else
            {
                // The ray hit nothing, so the label is hidden as well.
                if (InfoText.activeInHierarchy)
                {
                    InfoText.SetActive(false);
                }
            }
    }
}
}
