/*
 * Builds and drives a scrollable monster list in world space. Init reads every unit with positive
 * Hp from DataManager and instantiates an item prefab for each one under rootList, stacked
 * downward. A header prefab goes before each unit whose BattleCry is empty, and every header and
 * item is recorded as a CompediumMonster pair. Show and Hide toggle the object. While it is
 * active, Update scrolls the list with the mouse wheel and routes left clicks, found by a 3D
 * raycast, to the matching entry or to the return button.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Concurrent;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace DeckBuildingGame
{ 
    public class MonsterCompediumManager : MonoBehaviour
    {
        public static MonsterCompediumManager Instance;
        
        public bool isShowing = false;

        [SerializeField] private GameObject prefabHeader;
        [SerializeField] private GameObject prefabDivider;
        [SerializeField] private GameObject prefabItem;

        [SerializeField] private Transform rootList;

        [SerializeField] private GameObject detailPage;
        [SerializeField] private GameObject returnBtn;

        private List<CompediumMonster> _listItems = new List<CompediumMonster>();
        
        private const float SpacingHeaderOffset = 0.8f;
        private const float SpacingItem = 1f;
        private const float ScrollSpeed = 4.0f;

        /// <summary>
        /// Keeps one instance in Instance and destroys later duplicates; the object starts
        /// inactive, so Update does no scrolling or clicking until Show runs.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }

            gameObject.SetActive(false);
        }
        /// <summary>
        /// Each call instantiates a complete new set of headers and items and appends them to
        /// _listItems.
        /// </summary>
        public void Init()
        {
            IEnumerable<Unit_> units = DataManager.Instance.GetAll<Unit_>().Where(x => x.Hp > 0);
            int num = 0;
            foreach (Unit_ unit in units)
            {
                // An empty BattleCry starts a new section, so the header takes one slot in num and
                // the unit's item follows in the next slot.
                if (unit.BattleCry == "") // no battle cry -> marker, add title
                {
                    var fun = new CompediumMonster
                    {
                        listedItem = Instantiate(prefabHeader, GetItemPos(num, 0, true), Quaternion.identity, rootList),
                        unitData = null
                    };
                    _listItems.Add(fun);
                    num++;
                }
                var cptMonster = new CompediumMonster
                {
                    listedItem = Instantiate(prefabItem, GetItemPos(num, 0, false), Quaternion.identity, rootList),
                    unitData = unit
                };
                _listItems.Add(cptMonster);
                num++;
            }
        }
        
        public void Show()
        {
            isShowing = true;
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            isShowing = false;
            gameObject.SetActive(false);
        }


        void Update()
        {
            // parent's position contains many listed item
            rootList.position += new Vector3(0f, -Input.mouseScrollDelta.y * ScrollSpeed);
            
            if (Camera.main != null)
            {
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);

                // Physics.Raycast hits only 3D colliders, so entries and returnBtn need one to be
                // clickable.
                if (Physics.Raycast(ray, out RaycastHit hit))
                {
                    if (Input.GetKeyDown(KeyCode.Mouse0)) 
                    {
                        var hitGamObj = hit.collider.gameObject;
                        // The lookup compares GameObject references; a click on returnBtn or any
                        // other object matches no entry, and the null-conditional skips the call.
                        _listItems.Find(x => x.listedItem == hitGamObj)?.OnClicked();
                        if (isShowing && hit.collider.gameObject == returnBtn)
                        {
                            if (Input.GetKeyDown(KeyCode.Mouse0))
                            {
                                Hide();
                            }
                        }
                    }
                }
            }

  
        }
        
        /// <summary>
        /// Items get an extra SpacingHeaderOffset gap that headers skip; for example, a header at
        /// num 0 sits at y 0 and the item at num 1 at y -1.8, with chapter always 0 from Init.
        /// </summary>
        private Vector3 GetItemPos(int num, int chapter, bool header)
        {
            return new Vector3(0f, -(num * SpacingItem + chapter * SpacingHeaderOffset + (header? 0f : SpacingHeaderOffset)), 0f);
        }
    }
    
    public class CompediumMonster
    {
        public GameObject listedItem;
        public Unit_ unitData;

        public void OnClicked()
        {
            // Header entries carry null unitData, so clicks on them return immediately.
            if (unitData == null)
            {
                return;
            }
        }
    }
}
