/*
 * Runs a singleton screen where the player picks one of relicCnt talent cards. Init builds a pool
 * of Hex_ entries for the hero. Create draws weighted cards from that pool into pooled "Relic"
 * objects. Show lays the cards out and builds their keyword panels with CreateInfo. While isShowed
 * is set, Update handles hover, gamepad navigation, refresh and the final pick, which grants the
 * talent as an item or a skill and resolves IsCompleted for PickComplete. IsCompleted has to hold
 * a TaskCompletionSource before a pick is made, because Update calls TrySetResult on it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Managers;
using UnityEngine;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine.InputSystem;

namespace DeckBuildingGame
{
    public class RelicManager: MonoBehaviour
    {
        /// <summary>
        /// Candidate pool. Init fills it, and Create removes each entry it draws, so later
        /// refreshes skip those entries until Init rebuilds the pool.
        /// </summary>
        public List<Hex_> hexConfigs;
        /// <summary>
        /// Cards on display in slot order. ShowInfo looks up a card's index here to find its panels
        /// in relicInfo.
        /// </summary>
        public List<GameObject> relicList;
        /// <summary>
        /// Slot positions, indexed by card index in Show, so there must be at least relicCnt of
        /// them.
        /// </summary>
        public Transform[] positions;
        public GameObject refreshBtn;
        public GameObject tooltip;
        /// <summary>
        /// Background actually shown. Show picks it from bgd0 to bgd4 by hero color.
        /// </summary>
        public GameObject bgd;
        public GameObject bgd0;
        public GameObject bgd1;
        public GameObject bgd2;
        public GameObject bgd3;
        
        public GameObject bgd4;
        public static RelicManager Instance { get; private set; }
        /// <summary>
        /// Completed by Update when a card is picked. PickComplete awaits it and then sets it to
        /// null.
        /// </summary>
        public TaskCompletionSource<bool> IsCompleted;
        /// <summary>
        /// Update does nothing while this is false. Show sets it and Hide clears it.
        /// </summary>
        public bool isShowed;
        /// <summary>
        /// Cleared as soon as a pick starts, so frames that run during the awaits in the async
        /// Update cannot start a second pick.
        /// </summary>
        public bool isChoosing;
        public int relicCnt = 3;
        /// <summary>
        /// Gamepad cursor over relicList. It wraps at both ends and keeps its value across
        /// refreshes.
        /// </summary>
        private int relicIndex;
        /// <summary>
        /// Time after which the left stick may move the cursor again, set 0.3 seconds ahead on each
        /// stick move.
        /// </summary>
        private float coolDown;
        
        /// <summary>
        /// One list of keyword panels per card, parallel to relicList. Create empties it and Show
        /// fills it.
        /// </summary>
        private List<List<GameObject>> relicInfo;

        void Awake()
        {
            // Keeps only the first instance. A later duplicate destroys its own GameObject and
            // stops before touching the shared state.
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
                return;
            }
            Instance = this;
            hexConfigs = new List<Hex_>();
            relicList = new List<GameObject>();
            isChoosing = false;
            isShowed = false;
            relicInfo = new List<List<GameObject>>();
        }

        private void ShowInfo(GameObject relic)
        {
            // IndexOf gives -1 for an object that is not a current card, so every panel gets
            // hidden in that case.
            var ind = relicList.IndexOf(relic);
            for(var i = 0; i < relicInfo.Count; i++)
            {
                foreach(var obj in relicInfo[i])
                {
                    obj.SetActive(i == ind);
                }
            }
        }

        private void HideInfo()
        {
            // Guards against being called before Show has built any panels.
            if(relicInfo == null || relicInfo.Count <= 0)
                return;
            foreach(var obj in relicInfo.SelectMany(infos => infos))
            {
                obj.SetActive(false);
            }
        }

        private async void Update()
        {
            if(!isShowed)
                return;
            // Clears every glow each frame so that only the card hovered or selected this frame is
            // lit again below.
            foreach(var relic in relicList)
            {
                relic.transform.Find("Glow").gameObject.SetActive(false);
            }
            
            // Input is ignored until ClickDelay drops below zero. Show sets it to 0.3, which
            // blocks clicks right after the cards appear.
            if (RunManager.Instance.ClickDelay >= 0)
                return;
            
            GameObject relicObj;
            Talent_ relicConfig;
            if (GameManager.Instance.ControllerInputMode)
            {
                if (Gamepad.current.dpad.left.wasPressedThisFrame)
                {
                    relicIndex--;
                    // Wraps to the end. With 3 cards, pressing left at 0 gives -1, which becomes
                    // 2.
                    relicIndex = relicIndex < 0 ? relicIndex + relicList.Count : relicIndex;
                }
                else if (Gamepad.current.dpad.right.wasPressedThisFrame)
                {
                    relicIndex++;
                    relicIndex = relicIndex >= relicList.Count ? relicIndex - relicList.Count : relicIndex;
                }
                // The stick counts past 0.3 on the x axis and repeats at most once every 0.3
                // seconds. The d-pad needs no cooldown because wasPressedThisFrame fires once per
                // press.
                if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
                {
                    relicIndex--;
                    relicIndex = relicIndex < 0 ? relicIndex + relicList.Count : relicIndex;
                    coolDown = Time.time + 0.3f;
                }
                else if (Gamepad.current.leftStick.ReadValue().x > 0.3f && coolDown <= Time.time)
                {
                    relicIndex++;
                    relicIndex = relicIndex >= relicList.Count ? relicIndex - relicList.Count : relicIndex;
                    coolDown = Time.time + 0.3f;
                }
                // The cursor card is lit and its panels shown even without a press, which matches
                // the mouse hover behaviour.
                var obj = relicList[relicIndex];
                obj.transform.Find("Glow").gameObject.SetActive(true);
                ShowInfo(obj);
                
                // Pick order: stop choosing, hide the UI, play the fly animation on a copy, grant
                // the talent, resolve the task, then return the cards to the pool. An empty
                // SkillID means the talent is an item, otherwise it is a skill.
                if (RunManager.Instance.ClickDelay <= 0 && Gamepad.current.buttonSouth.wasPressedThisFrame && isChoosing)
                {
                    isChoosing = false;
                    Hide();
                    relicObj = obj;
                    relicConfig = DataManager.Instance.Get<Talent_>(relicObj.name);
                    await RelicFly(relicObj, 0.25f, !string.IsNullOrEmpty(relicConfig.SkillID));
                    if (string.IsNullOrEmpty(relicConfig.SkillID))
                    {
                        await RunManager.Instance.AddItem(relicObj.name, false);
                    }
                    else
                    {
                        RunManager.Instance.AddSkill(relicConfig.SkillID);
                    }
					
                    IsCompleted.TrySetResult(true);
                    Clear();
                }
				
                // Refresh spends one charge, updates the count label, and replaces the cards with
                // a new draw. The draw uses tier 2 when IsNextStage or IsStart is set, otherwise
                // tier 1.
                if (RunManager.Instance.RelicRefreshCnt > 0 && RunManager.Instance.ClickDelay <= 0 && Gamepad.current.buttonWest.wasPressedThisFrame)
                {
                    RunManager.Instance.RelicRefreshCnt--;
                    LanguageUtils.TextMeshChange(refreshBtn.transform.Find("Cnt").GetComponent<TextMeshPro>(), "×" + RunManager.Instance.RelicRefreshCnt.ToString());
                    Clear();
                    Create(RunManager.Instance.IsNextStage || RunManager.Instance.IsStart ? 2 : 1);
                    Show();
                    
                    // The button is hidden once the last charge is spent. Show also hides it
                    // whenever there are no charges.
                    if (RunManager.Instance.RelicRefreshCnt == 0)
                    {
                        refreshBtn.SetActive(false);
                    }
                }
            }
            else
            {
                // Mouse path: the object under the cursor is found with a physics raycast, so
                // cards and the refresh button need colliders.
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit))
                {
                    if (relicList.Contains(hit.collider.gameObject))
                    {
                        hit.collider.gameObject.transform.Find("Glow").gameObject.SetActive(true);
                        ShowInfo(hit.collider.gameObject);
					    
                        // GetKeyUp triggers on release of the left button, so a press started
                        // elsewhere can still pick the card it is released over.
                        if (RunManager.Instance.ClickDelay <= 0 && Input.GetKeyUp(KeyCode.Mouse0) && isChoosing)
                        {
                            isChoosing = false;
                            Hide();
                            relicObj = hit.collider.gameObject;
                            relicConfig = DataManager.Instance.Get<Talent_>(relicObj.name);
                            await RelicFly(relicObj, 0.25f, !string.IsNullOrEmpty(relicConfig.SkillID));
                            if (string.IsNullOrEmpty(relicConfig.SkillID))
                            {
                                await RunManager.Instance.AddItem(relicObj.name, false);
                            }
                            else
                            {
                                RunManager.Instance.AddSkill(relicConfig.SkillID);
                            }
                            IsCompleted.TrySetResult(true);
                            Clear();
                        } 
                    }
                
                    // Same refresh steps as the gamepad path, triggered by releasing the left
                    // button over refreshBtn.
                    if (hit.collider.gameObject == refreshBtn && RunManager.Instance.RelicRefreshCnt > 0)
                    {
                        if (RunManager.Instance.ClickDelay <= 0 && Input.GetKeyUp(KeyCode.Mouse0))
                        {
                            RunManager.Instance.RelicRefreshCnt--;
                            LanguageUtils.TextMeshChange(refreshBtn.transform.Find("Cnt").GetComponent<TextMeshPro>(), "×" + RunManager.Instance.RelicRefreshCnt.ToString());
                            Clear();
                            Create(RunManager.Instance.IsNextStage || RunManager.Instance.IsStart ? 2 : 1);
                            Show();
                    
                            if (RunManager.Instance.RelicRefreshCnt == 0)
                            {
                                refreshBtn.SetActive(false);
                            }
                        }
                    }
                }
                else
                {
                    // Panels are hidden only when the ray hits nothing at all. Hitting a non-card
                    // collider leaves them as they were.
                    HideInfo();
                }
            }
        }
        
        /// <summary>
        /// 心法列表初始化
        /// </summary>
        public void Init(string heroName)
        {
            // The pool keeps Hex_ entries whose Color equals heroName and whose talent is not in
            // the invalid list, not already owned as an item, and not already a skill.
            var invalidList = StringHelper.GetInvalidTalentList();
            
            hexConfigs = DataManager.Instance.GetAll<Hex_>().Where(id => 
                !invalidList.Contains(id.Talent) && id.Color == heroName 
                && RunManager.Instance.Items.All(i => i.Id != id.Talent)
                && !RunManager.Instance.SkillIds.Contains(id.Talent)).ToList();
        }
        
        /// <summary>
        /// 心法出现，添加说明
        /// </summary>
        public List<GameObject> CreateInfo(GameObject relicObj)
        {
            // The card's name holds its talent id, which is set in Create.
            var obj = DataManager.Instance.Get<Talent_>(relicObj.name);
			
            var idList = new List<string>();
            var strList = new List<string>() { obj.Description };
            var buffList = DataManager.Instance.GetAll<Buff_>().Where(b => !b.NoRef).ToList();
            // Keyword expansion. Any buff whose Name appears in any collected text adds its
            // Description, so new descriptions can bring in further keywords. It loops until a
            // pass adds nothing or cnt reaches 5. cnt is counted before the check, so at most four
            // buffs are added: matches 1 to 4 are added and the fifth stops the loop.
            var cnt = 0;
            bool changed;
            do
            {
                changed = false;
                foreach (var buff in buffList)
                {
                    for (var i = strList.Count - 1; i >= 0; i--)
                    {
                        if (idList.Contains(buff.id) || string.IsNullOrEmpty(strList[i]) || string.IsNullOrEmpty(buff.Name) ||
                            !strList[i].Contains(buff.Name)) continue;
                        cnt++;
                        if(cnt >= 5)
                            break;
                        changed = true;
                        idList.Add(buff.id);
                        strList.Add(buff.Description);
                    }
                    if(cnt >= 5) 
                        break;
                }
            }while (cnt < 5 && changed != false);

            // Keeps only the "+" entry when the plain id and its "+" form are both present.
            if (idList.Contains("祈求+") && idList.Contains("祈求"))
            {
                idList.Remove("祈求");
            }

            var infoList = idList.Select(id =>
            {
                var config = DataManager.Instance.Get<Buff_>(id);
                // The name goes on the first line, and '@' in the description becomes a line
                // break.
                return config.Name + "\n" + config.Description?.Replace('@', '\n');
            }).ToList();
			
            var infoObjList = new List<GameObject>();
            var spacing = 0.07f;
            foreach (var info in infoList)
            {
                // Each panel is parented under this manager and starts hidden, and ShowInfo
                // reveals it on hover.
                var temp = Instantiate(Resources.Load("UI/InfoText"), transform, true) as GameObject;
                infoObjList.Add(temp);
                temp.transform.localScale = Vector3.one;
                temp.GetComponent<TextHeightController>().SetText(info);
                temp.transform.Find("Icon").gameObject.SetActive(false);
                temp.SetActive(false);
            }
            
            // Panels stack downward from the card's top edge. For example, a collider height of 4
            // at scale 1 gives offset 2, and a panel 1 tall is centred 1.5 above the card centre.
            // The next offset is 2 - (1 + 0.07) = 0.93.
            var offset = relicObj.transform.GetComponent<BoxCollider>().size.y * relicObj.transform.lossyScale.y / 2;
            foreach (var temp in infoObjList)
            {
                var size = temp.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.size;
                
                // By default a panel sits to the right of the card, half the card width plus
                // size.x/1.8 from its centre, at z -15 so it draws in front.
                temp.transform.position = relicObj.transform.position + new Vector3(relicObj.transform.GetComponent<BoxCollider>().size.x * relicObj.transform.lossyScale.x / 2 + size.x / 1.8f, offset - size.y / 2, -15);
                // A panel whose right edge would pass the right edge of the viewport is mirrored
                // to the left of the card.
                if (temp.transform.position.x + size.x / 2 >= Camera.main.ViewportToWorldPoint(new Vector3(1,0.5f)).x)
                {
                    temp.transform.position = relicObj.transform.position + new Vector3(-relicObj.transform.GetComponent<BoxCollider>().size.x * relicObj.transform.lossyScale.x / 2 - size.x / 1.8f, offset - size.y / 2, -15);
                }

                offset -= size.y + spacing;
            }

            return infoObjList;
        }
        
        /// <summary>
        /// Tier 2 cards get a gold name. The tier also selects which configs are eligible.
        /// </summary>
        public void Create(int tier)
        {
            // Starts a fresh panel list, which Show then fills in card order.
            relicInfo = new List<List<GameObject>>();
			
            for (var i = 0; i < relicCnt; i++)
            {
                int index;
                if (tier == 1)
                {
                    // Tier 1 index is twice StageCnt, minus one before floor 7. For example,
                    // StageCnt 2 gives 3 on floor 3 and 4 on floor 8. Tier 2 uses StageCnt as it
                    // is.
                    index = RunManager.Instance.StageCnt * 2 + (RunManager.Instance.Map.CurrentFloor < 7 ? -1 : 0);
                }
                else
                {
                    index = RunManager.Instance.StageCnt;
                }
                Debug.Log("index of talent is: " + index);
                
                // 将符合条件的Hex配置筛出
                var configs = hexConfigs.Where(h => 
                    h.Tier == tier && h.Min <= index && index <= h.Max && (RunManager.Instance.SkillCnt < 3 || string.IsNullOrEmpty(DataManager.Instance.Get<Talent_>(h.Talent).SkillID))).ToList();
                // For the first card only, if 3 or fewer candidates remain, the pool is rebuilt
                // with Init and filtered again. A refreshed set can then include talents dropped
                // by earlier draws.
                if (i == 0 && configs.Count <= 3)
                {
                    Init(RunManager.Instance.HeroColor);
                    configs = hexConfigs.Where(h => 
                        h.Tier == tier && h.Min <= index && index <= h.Max && (RunManager.Instance.SkillCnt < 3 || string.IsNullOrEmpty(DataManager.Instance.Get<Talent_>(h.Talent).SkillID))).ToList();
                }

                // 随机海克斯
                var randomHelper = new PseudoRandomHelper(configs.Select(h => h.Weight).ToList());
                // PseudoRandomHelper picks an index weighted by Hex_.Weight with the run's seed. A
                // result of -1 falls back to the first candidate.
                var idx = randomHelper.GetRandom(RunManager.Instance.随机心法种子);
                if (idx == -1)
                {
                    idx = 0;
                    Debug.Log("没有符合条件的海克斯");
                }
                var config = configs[idx];
                
                // Removing the draw keeps one set from showing the same talent twice.
                hexConfigs.Remove(config);
                
                var talentId = config.Talent;
                var talent = DataManager.Instance.Get<Talent_>(talentId);

                var obj =
                    ObjectPoolManager.Instance.GetObject("UI", "Relic") as GameObject;
                // The card comes from the object pool and goes back through Clear.
                obj.transform.parent = transform;

                var isSkill = !string.IsNullOrEmpty(talent.SkillID);
                obj.name = talentId;
                // Skills and passive talents load art from different folders. Below, skills are
                // drawn at 1.25 scale and passives at 0.6.
                obj.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite = ResHelper.GetSkillSprite((isSkill ? "Skills/" : "TalentPics/") + talent.Pic);
                obj.transform.Find("IconFrame").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>((isSkill ? "Skills/" : "TalentPics/") + "黑框");
                obj.transform.Find("IconFrame").gameObject.SetActive(true);
                if (isSkill)
                {
                    obj.transform.Find("Icon").localScale = new Vector3(1.25f, 1.25f, 1);
                    obj.transform.Find("IconFrame").localScale = new Vector3(1.25f, 1.25f, 1f);
                }
                else
                {
                    obj.transform.Find("Icon").localScale = new Vector3(0.6f, 0.6f, 1);
                    obj.transform.Find("IconFrame").localScale = new Vector3(0.6f, 0.6f ,1);
                }
                LanguageUtils.TextMeshChange(obj.transform.Find("Name").GetComponent<TextMeshPro>(), (tier == 2 ? "<color=#FFE886>" : "") + talent.Name);
                LanguageUtils.TextMeshChange(obj.transform.Find("TypeText").GetComponent<TextMeshPro>(), isSkill ? "主动" : "被动");
                obj.transform.Find("TypeBgd").GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("UI/文字底图");
                LanguageUtils.TextMeshChange(obj.transform.Find("Intro").GetComponent<TextMeshPro>(), config.Intro);
                // Background and hover-glow sprites are chosen by slot number, starting at 1.
                obj.transform.Find("Bgd").GetComponent<SpriteRenderer>().sprite =
                    Resources.Load<Sprite>("UI/选天赋底图" + (i + 1));
                obj.transform.Find("Glow").GetComponent<SpriteRenderer>().sprite =
                    Resources.Load<Sprite>("UI/选天赋底图" + (i + 1) + "悬停");
                string str = obj.GetComponent<RelicTextController>().RefreshText(config.id, false, false);
                LanguageUtils.TextMeshChange(obj.transform.Find("Description").GetComponent<TextMeshPro>(), str);
                // Cards stay hidden until Show places them.
                obj.SetActive(false);
                
                relicList.Add(obj);
                
                // Each drawn card is recorded as seen in the play history.
                GameManager.Instance.PlayHistory.AddSeenHex(config.id);
            }

            tooltip.SetActive(true);
            LanguageUtils.TextMeshChange(tooltip.GetComponent<TextMeshPro>(), DataManager.GetTextForCurLangById("炼化妖怪内丹"));
        }

        private void Clear()
        {
            // Expects relicList to hold at least relicCnt cards. The name is reset because the
            // talent id stored in it would otherwise stay on the pooled object.
            for (var i = 0; i < relicCnt; i++)
            {
                var relic = relicList[i];
                relic.name = "Relic";
                ObjectPoolManager.Instance.ReleaseObject(relic, 0);
            }
            relicList.Clear();
        }

        public void Show()
        {
            // Show must follow Create, since it reads relicList[i] for every slot and appends one
            // panel list per card to relicInfo.
            RunManager.Instance.CloseTopUI();
            isShowed = true;
            isChoosing = true;
            refreshBtn.SetActive(RunManager.Instance.RelicRefreshCnt > 0);
            if (RunManager.Instance.RelicRefreshCnt > 0)
            {
                LanguageUtils.TextMeshChange(refreshBtn.transform.Find("Cnt").GetComponent<TextMeshPro>(), "×" + RunManager.Instance.RelicRefreshCnt.ToString());
            }
            // Unknown hero colors fall back to bgd0.
            switch (RunManager.Instance.HeroColor)
            {
                case "侍卫":
                    bgd = bgd0;
                    break;
                case "道士":
                    bgd = bgd1;
                    break;
                case "巫女":
                    bgd = bgd2;
                    break;
                case "龙妹":
                    bgd = bgd3;
                    break;
                case "盗贼":
                    bgd = bgd4;
                    break;
                default:
                    bgd = bgd0;
                    break;
            }
            bgd.SetActive(true);
            bgd.GetComponent<Anim_FadeIn>().FadeIn();
            tooltip.SetActive(true);
            LanguageUtils.TextMeshChange(tooltip.GetComponent<TextMeshPro>(), DataManager.GetTextForCurLangById("选择一种心法"));
            // Blocks input for a short time after the cards appear.
            RunManager.Instance.ClickDelay = 0.3f;
            for (var i = 0; i < relicCnt; i++)
            { 
                var relicObj = relicList[i];
                relicObj.SetActive(true);
                relicObj.transform.localPosition = positions[i].localPosition;
                relicObj.GetComponent<Anim_MoveAround>().ResetOldPos();
                RunManager.Instance.AnimOnPoint("海克斯出现", relicObj.transform.position);
                relicInfo.Add(new List<GameObject>(CreateInfo(relicObj)));
            }
        }
        
        public void Hide()
        {
            HideInfo();
            isShowed = false;
            refreshBtn.SetActive(false);
            tooltip.SetActive(false);
            Debug.Log("Chooooose");
            // Bounded by relicList.Count as well, so it also works after Clear has emptied the
            // list.
            for (var i = 0; i < relicCnt; i++)
            {
                if (i >= relicList.Count)
                    break;
                relicList[i].SetActive(false);
            }
        }

        public async Task PickComplete()
        {
            // Resets the field afterwards, so each new choice needs its own TaskCompletionSource
            // assigned.
            await IsCompleted.Task;
            IsCompleted = null;
        }

        /// <summary>
        /// 获得心法UI动画
        /// </summary>
        private static async Task RelicFly(GameObject relicObj, float delay, bool isSkill)
        {
            // The animation runs on a clone placed 0.2 in front, so the original card can still go
            // back to the pool through Clear. The clone's enable fade is turned off before it is
            // activated.
            var relicCopy = Instantiate(relicObj, relicObj.transform.position + new Vector3(0, 0, -0.2f), Quaternion.identity);
            relicCopy.GetComponent<Anim_FadeIn>().IsTriggeredOnEnable = false;
            relicCopy.transform.Find("Glow").gameObject.SetActive(false);
            relicCopy.SetActive(true);
            // The target is the next free skill slot or item slot, depending on what the talent
            // grants.
            var targetPos = isSkill ? RunManager.Instance.NextSkillPos() : ItemManager.Instance.NextItemPos();
            // Shrinks the clone by 0.9 on x and y over the same duration as the move, and the
            // clone is destroyed once the move finishes.
            relicCopy.transform.DOBlendableScaleBy(new Vector3(-0.9f, -0.9f), delay);
            await TaskHelper.Wait(relicCopy.transform.DOBlendableMoveBy(targetPos - relicCopy.transform.position, delay));
            Destroy(relicCopy);
        }
    }
}
