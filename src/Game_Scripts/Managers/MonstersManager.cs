/*
 * Drives the monster detail page of the codex. CreateAndShow fills the page from a Codex_ record
 * and its Card_ skills, spawns the monster's Spine prefab, builds a fresh story text object, and
 * then activates the page. Each frame, Update reads gamepad or mouse input to step to the previous
 * or next id in the list given to CreateAndShow, return to CodexManager's views, show skill
 * tooltips, or scroll the story. The story text and the scroll bar share one vertical range:
 * UpdateScrollBarPosition maps text position to bar position, UpdateTextPosition maps it back, and
 * LateUpdate eases the text back inside its limits. ClearAndHide must run before the next
 * CreateAndShow, because the monster and the story object are recreated on every show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Managers;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class MonstersManager : MonoBehaviour
    {
        public GameObject prevMonster;
        public GameObject nextMonster;
        public GameObject returnBtn;
        public GameObject[] skillBtn;
        public GameObject[] skillTitle;
        public string[] skillDescriptions;

        /// <summary>
        /// Maps a chapter value to its background root. Keys such as 1.1 and 2.1 sit beside the
        /// whole chapters, so Codex_.Chapter must match a key exactly or the dictionary lookup in
        /// CreateAndShow throws.
        /// </summary>
        public Dictionary<float, GameObject> BackGround;
        public GameObject scroll;
        public GameObject scrollBar;
        private GameObject _currentBackGround;

        GameObject _monster;
        public GameObject skillDescription;
        
        
        /// <summary>
        /// Copy of the ids handed to CreateAndShow; prev/next navigation indexes into it through
        /// _index.
        /// </summary>
        private List<string> _canShowIds;
        private int _index;
        private Vector3? _oldPosition = null;
        /// <summary>
        /// The story text object while its text is tall enough to scroll, otherwise null;
        /// recomputed at the start of every Update and read by LateUpdate and both position
        /// mappers.
        /// </summary>
        private GameObject _viewToRoll;
        
        [SerializeField] private GameObject _story;
        /// <summary>
        /// Set by a left press on the scroll collider and cleared on left release; while it is set,
        /// the bar follows the cursor.
        /// </summary>
        private bool isDragging;

        /// <summary>
        /// Destroys the spawned monster and the story text object, found by its fixed name, then
        /// hides the page; CreateAndShow rebuilds both.
        /// </summary>
        private void ClearAndHide()
        {
            Destroy(_monster);
            Destroy(transform.Find("Canvas").Find("PanelBottom").Find("背景故事描述").gameObject);
            gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Reachable only while prevMonster is active, and CreateAndShow hides it when _index is 0.
        /// </summary>
        private void ShowPrevUnit()
        {
            ClearAndHide();
            CreateAndShow(_canShowIds[_index - 1], _canShowIds);
        }
        
        /// <summary>
        /// Reachable only while nextMonster is active, and CreateAndShow hides it when _index is
        /// the last position.
        /// </summary>
        private void ShowNextUnit()
        {
            ClearAndHide();
            CreateAndShow(_canShowIds[_index +1], _canShowIds);
        }
        
        /// <summary>
        /// Re-enables the codex list views and tooltip, and sets the menu state back to
        /// MonsterSelected, which also stops this page's gamepad branch in Update.
        /// </summary>
        private void BackToCodex()
        {
            ClearAndHide();
            CodexManager.Instance.rootMonsterView.SetActive(true);
            CodexManager.Instance.returnBtn.SetActive(true);
            CodexManager.Instance.scrollBar.SetActive(true);
            CodexManager.Instance.scroll.SetActive(true);
            CodexManager.Instance.blackMaskLong.SetActive(true);
            CodexManager.Instance.transform.Find("TooltipMonster").gameObject.SetActive(true);
            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MonsterSelected;
        }

        /// <summary>
        /// Strips every ★ and ◆ from a card description before it goes into the skill tooltip; for
        /// example, "★Deal 6◆" becomes "Deal 6".
        /// </summary>
        private string ClearSymbol(string description)
        {
            string temp = description;
            if (temp.Contains("★"))
            {
                temp = temp.Replace("★", "");
            }

            if (temp.Contains("◆"))
            {
                temp = temp.Replace("◆", "");
            }

            return temp;
        }
        
        public async void CreateAndShow(string id, List<string> ids)
        {
            // Copies the list, so later changes to the caller's list do not shift navigation.
            _canShowIds = new List<string>(ids);
            _index = _canShowIds.IndexOf(id);
            // Arrows hide at the ends: with three ids and the id at index 0, prev is hidden and
            // next is shown; at index 2 it is the reverse.
            prevMonster.SetActive(_index != 0);
            nextMonster.SetActive(_index != _canShowIds.Count - 1);

            // Rebuilt on every call from child objects of this page.
            BackGround = new Dictionary<float, GameObject>
            {
                { 1f, transform.Find("第一章图鉴背景").gameObject },
                { 1.1f, transform.Find("第一章图鉴背景另").gameObject },
                { 2f, transform.Find("第二章图鉴背景").gameObject },
                { 2.1f, transform.Find("第二章图鉴背景水").gameObject },
                { 3f, transform.Find("第三章图鉴背景").gameObject },
                { 4f, transform.Find("第四章图鉴背景").gameObject }
            };
            
            Codex_ codex = DataManager.Instance.Get<Codex_>(id);
            LanguageUtils.TextMeshChange(transform.Find("名称").GetComponent<TextMeshPro>(), codex.Name);
            // The cast truncates, so chapters 1.1 and 2.1 get the same region label as chapters 1
            // and 2; any value outside 1 to 4 looks up the prefix with no region name.
            int chapter = (int)codex.Chapter;
            LanguageUtils.TextMeshChange(transform.Find("出没地").GetComponent<TextMeshPro>(), DataManager.GetTextForCurLangById("地区 " + (chapter == 1 ? "诛仙山" : chapter == 2 ? "洪水河" : chapter == 3 ? "无忧城" : chapter == 4 ? "镇妖塔" : "")));
            _currentBackGround = BackGround[codex.Chapter];
            
            // Only the background for this chapter stays active; all others are deactivated.
            foreach (KeyValuePair<float, GameObject> i in BackGround)
            {
                i.Value.SetActive(i.Value == _currentBackGround);
            }

            // Map-node icon chosen by monster type; an unknown type clears the sprite.
            transform.Find("怪物类型").GetComponent<SpriteRenderer>().sprite = codex.Type switch
            {
                "小妖" => Resources.Load<Sprite>("MapNodeSprites/Combat"),
                "精英" => Resources.Load<Sprite>("MapNodeSprites/Elite"),
                "大妖" => Resources.Load<Sprite>("MapNodeSprites/Boss"),
                "BOSS" => Resources.Load<Sprite>("MapNodeSprites/大Boss"),
                _ => null
            };

            // Per-type icon scale; unknown types fall back to the 小妖 size.
            transform.Find("怪物类型").localScale = codex.Type switch
            {
                "小妖" => 0.665736f * Vector3.one,
                "精英" => 0.56f * Vector3.one,
                "大妖" => 0.62f * Vector3.one,
                "BOSS" => 0.65f * Vector3.one,
                _ => 0.665736f * Vector3.one
            };

            // Descriptions are sized to the skill count, but the loop always walks five UI slots.
            // With three skills, slots 0 to 2 are filled and slots 3 and 4 are hidden, and any
            // skill past the fifth is not shown. skillTitle and skillBtn therefore need at least
            // five entries.
            skillDescriptions = new string[codex.Skill.Length];
            for (int i = 0; i <= 4; i++)
            {
                if (i >= codex.Skill.Length) {skillTitle[i].SetActive(false); continue;}
                skillTitle[i].SetActive(true);
                Card_ card = DataManager.Instance.Get<Card_>(codex.Skill[i]);
                // The action icon is picked from the card's EnemyIntent.
                skillBtn[i].GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite("UI/行动_" + card.EnemyIntent);
                LanguageUtils.TextMeshChange(skillTitle[i].GetComponent<TextMeshPro>(), card.CardName);
                skillDescriptions[i] = ClearSymbol(card.Description);
            }
            
            GameObject spinePrefab = Resources.Load<GameObject>("CodexPrefabs/" + codex.Spine);
            // Parented under the active background so it shows and hides with it; the local
            // position is then set explicitly, at z -1 relative to the background.
            GameObject Monster = Instantiate(spinePrefab, _currentBackGround.transform, true);
            Monster.gameObject.name = "Monster";
            Monster.transform.localPosition = new Vector3(0f, 0f, -1f);

            // These two ids use the bianshenhou_zhanli animation; every other monster uses zhanli.
            if ((codex.id == "大野猪" || codex.id == "山神猪"))
            {
                Monster.transform.Find("Spine").GetComponent<SkeletonAnimation>().AnimationName = "bianshenhou_zhanli";
            }
            else
            {
                Monster.transform.Find("Spine").GetComponent<SkeletonAnimation>().AnimationName = "zhanli";
            }

            // Reads the renderer's current property block, sets the UI mask texture as _Mask and
            // writes the block back, so only this renderer gets the mask without a new material.
            MaterialPropertyBlock prop = new MaterialPropertyBlock();
            Monster.transform.Find("Spine").GetComponent<Renderer>().GetPropertyBlock(prop);
            prop.SetTexture("_Mask", Resources.Load<Texture>("UI/UI遮罩"));
            Monster.transform.Find("Spine").GetComponent<Renderer>().SetPropertyBlock(prop);

            _monster = Monster;
            

            
            // Created fresh under PanelBottom on every show; ClearAndHide, Update, LateUpdate and
            // both scroll mappers look it up by this name.
            GameObject campGameObj = new GameObject() { transform = { parent = transform.Find("Canvas").Find("PanelBottom") } };
            campGameObj.name = "背景故事描述";
            RectTransform rectTransform = campGameObj.AddComponent<RectTransform>();
            rectTransform.localPosition = new Vector3(-0.2f, 3.2f, 0);
            rectTransform.sizeDelta = new Vector2(7.5f, 3.8f);
            rectTransform.localScale = new Vector3(1, 1, 1);
            var text = campGameObj.AddComponent<TextMeshProUGUI>();
            text.font = Resources.Load<TMP_FontAsset>("Fonts/Chinese4");
            
            text.fontSize = 0.290f;
            text.alignment = TextAlignmentOptions.TopJustified;
            text.lineSpacing = 13.4f;
            text.paragraphSpacing = 46f;
            text.enableWordWrapping = true;
            // Forcing mesh updates around the text change keeps textBounds current for the story
            // text, and Update reads textBounds to decide whether the story scrolls.
            text.ForceMeshUpdate();
            LanguageUtils.TextMeshChange(text, codex.Story);
            text.ForceMeshUpdate();
            
            
            LanguageUtils.TextMeshChange(transform.Find("击杀数").GetComponent<TextMeshPro>(), DataManager.GetTextForCurLangById("降伏 ") + GameManager.Instance.killCount[codex.id].ToString());

            // The page becomes visible only after everything is built.
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Runs while the cursor rests on a skill title. The title's position in skillTitle selects
        /// the matching description, and the tooltip is reparented under the title so its local
        /// position is measured from it.
        /// </summary>
        private void SkillDescriptionShow(GameObject obj)
        {
            LanguageUtils.TextMeshChange(skillDescription.transform.Find("Text").GetComponent<TextMeshPro>(), skillDescriptions[Array.IndexOf(skillTitle, obj)]);
            skillDescription.transform.SetParent(obj.transform);

            // Takes the offset from the title to the cursor in world space, shifts it right and up
            // by half the Quad's size, and sets z to -1 relative to the title.
            Vector3 offset = Camera.main!.ScreenToWorldPoint(Input.mousePosition) - skillDescription.transform.parent.position;
            offset.z = -1;
            offset.x += skillDescription.transform.Find("Quad").GetComponent<SpriteRenderer>().size.x / 2f;
            offset.y += skillDescription.transform.Find("Quad").GetComponent<SpriteRenderer>().size.y / 2f;
            skillDescription.transform.localPosition = offset;
            skillDescription.SetActive(true);
        }

        private void SkillDescriptionHide()
        {
            skillDescription.SetActive(false);
        }
        private void Update()
        {
            // Re-finds the story text each frame. When its height reaches 3.25 units it becomes
            // the scroll target and both scroll objects appear; otherwise both are hidden.
            TextMeshProUGUI textMesh = transform.Find("Canvas").Find("PanelBottom").Find("背景故事描述").GetComponent<TextMeshProUGUI>();
            Bounds bounds = textMesh.textBounds;
            _viewToRoll = (bounds.size.y >= 3.25f) ? transform.Find("Canvas").Find("PanelBottom").Find("背景故事描述").gameObject : null; 
            scrollBar.gameObject.SetActive(_viewToRoll != null);
            scroll.gameObject.SetActive(_viewToRoll != null);


            // Gamepad input applies only while this info page is the selected menu state; the
            // branch returns early, so mouse handling is skipped in controller mode.
            if (GameManager.Instance.ControllerInputMode && MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.MonsterInfoSelected)
            {
                float tempVal = Gamepad.current.rightStick.ReadValue().y;
                
                // Stick values within 0.3 of zero are ignored. A full deflection of 1.0 shifts the
                // text 0.05 units per frame, opposite in sign to the stick.
                if (_viewToRoll != null && Mathf.Abs(tempVal) > 0.3f)
                {
                    _viewToRoll.transform.position -= new Vector3(0, tempVal * 0.05f);
                    UpdateScrollBarPosition();
                }
                // Each button acts only while its on-screen counterpart is active; when none was
                // released this frame, any skill tooltip is hidden.
                if (prevMonster.activeSelf == true && Gamepad.current.leftShoulder.wasReleasedThisFrame) {ShowPrevUnit();}
                else if (nextMonster.activeSelf == true && Gamepad.current.rightShoulder.wasReleasedThisFrame)  {ShowNextUnit();}
                else if (returnBtn.activeSelf == true && Gamepad.current.buttonEast.wasReleasedThisFrame) {BackToCodex();}
                
                else {SkillDescriptionHide();}
                return;
            }
            
            
            if (_viewToRoll != null)
            {
                // Wheel scrolling moves the text 0.2 units per wheel step, opposite in sign to the
                // delta, then brings the bar into step.
                _viewToRoll.transform.position += new Vector3(0, -Input.mouseScrollDelta.y * 0.2f);
                UpdateScrollBarPosition();
            }
                

            // Dragging ends on left release wherever the cursor is.
            if (Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame) {isDragging = false;}


            if (Camera.main != null)
            {
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                // Physics.Raycast hits only 3D colliders, so the buttons, titles and scroll handle
                // need them. Escape is also checked only when the ray hits something.
                if (Physics.Raycast(ray, out RaycastHit hit))
                {
                    // Hovering an active skill title shows its tooltip; hovering anything that is
                    // not one of the handled objects hides it.
                    GameObject hitObj = hit.collider.gameObject;
                    if (hitObj == prevMonster && Input.GetKeyDown(KeyCode.Mouse0)) {ShowPrevUnit();}
                    else if (hitObj == nextMonster && Input.GetKeyDown(KeyCode.Mouse0)) {ShowNextUnit();}
                    else if ((hitObj == returnBtn && Input.GetKeyDown(KeyCode.Mouse0)) || Input.GetKeyDown(KeyCode.Escape)) {BackToCodex();}
                    else if (skillTitle.Contains(hitObj) == true && hitObj.activeSelf == true) {SkillDescriptionShow(hitObj);}
                    else if (hitObj == scroll) { if (Input.GetKeyDown(KeyCode.Mouse0)) isDragging = true; }
                    else { SkillDescriptionHide(); }
                }
            }

            if (isDragging)
            {
                Vector3 mousePos = Input.mousePosition;
                // Takes the cursor's world y at the bar's depth and clamps it to the bar track
                // from -0.35 to 2.4; the text then follows the bar.
                float clampedY = Mathf.Clamp(Camera.main.ScreenToWorldPoint(new Vector3(mousePos.x, mousePos.y, scrollBar.transform.position.z)).y, -0.35f, 2.4f);
                Vector3 barPosition = scrollBar.transform.position;
                barPosition.y = clampedY;
                scrollBar.transform.position = barPosition;
                UpdateTextPosition();
            }
        }
        
        /// <summary>
        /// Runs after Update's scrolling. When the text is outside the range from 0.58 to its
        /// height minus 2.3, it moves back by 20 times the overshoot per second, so the pull
        /// weakens near the limit. For example, text at y 0.38 in a 0.02 s frame moves up 20 × 0.02
        /// × 0.2 = 0.08.
        /// </summary>
        private void LateUpdate()
        {
            if (_viewToRoll == null) return;
            
            float topLimitY= 0.58f;
            float bottomLimitY = transform.Find("Canvas").Find("PanelBottom").Find("背景故事描述")
                .GetComponent<TextMeshProUGUI>().textBounds.size.y - 2.3f;
            if (_viewToRoll.transform.position.y < topLimitY) {
                Vector3 position = _viewToRoll.transform.position;
                position += new Vector3(0, Time.deltaTime * 20f * (topLimitY - position.y));
                _viewToRoll.transform.position = position;
            }
            else if (_viewToRoll.transform.position.y > bottomLimitY) {
                Vector3 position = _viewToRoll.transform.position;
                position -= new Vector3(0, Time.deltaTime * 20f * (position.y - bottomLimitY));
                _viewToRoll.transform.position = position;
            }
            
            // Re-matches the bar to the text after the ease-back.
            if (scrollBar.activeSelf) UpdateScrollBarPosition();
        }
        /// <summary>
        /// Maps text y to bar y: the 0.58 top limit puts the bar at 2.4, and the bottom limit puts
        /// it at -0.35. For example, a text height of 5.3 gives a bottom limit of 3.0, so text at
        /// 1.79 is halfway and the bar goes to 1.025. InverseLerp clamps, so text past a limit pins
        /// the bar at that end.
        /// </summary>
        private void UpdateScrollBarPosition()
        {
            if (_viewToRoll == null || !scrollBar.activeSelf) return;

            float topLimitY= 0.58f;
            float bottomLimitY = transform.Find("Canvas").Find("PanelBottom").Find("背景故事描述")
                .GetComponent<TextMeshProUGUI>().textBounds.size.y - 2.3f;
          
            float progress = Mathf.InverseLerp(topLimitY, bottomLimitY, _viewToRoll.transform.position.y);
            float scrollBarY = Mathf.Lerp(2.4f, -0.35f, progress);

            Vector3 barPosition = scrollBar.transform.position;
            barPosition.y = scrollBarY;
            scrollBar.transform.position = barPosition;
        }

        /// <summary>
        /// Inverse of UpdateScrollBarPosition, used while dragging: bar 2.4 puts the text at 0.58,
        /// and bar -0.35 puts it at the bottom limit. With a 5.3-high text, bar 1.025 puts the text
        /// at 1.79.
        /// </summary>
        private void UpdateTextPosition()
        {
            if (_viewToRoll == null || !scrollBar.activeSelf) return;
            
            float topLimitY= 0.58f;
            float bottomLimitY = transform.Find("Canvas").Find("PanelBottom").Find("背景故事描述")
                .GetComponent<TextMeshProUGUI>().textBounds.size.y - 2.3f;

            float barProgress = Mathf.InverseLerp(2.4f, -0.35f, scrollBar.transform.position.y);
            float textY = Mathf.Lerp(topLimitY, bottomLimitY, barProgress);

            Vector3 textPosition = _viewToRoll.transform.position;
            textPosition.y = textY;
            _viewToRoll.transform.position = textPosition;
        }
    }
}
