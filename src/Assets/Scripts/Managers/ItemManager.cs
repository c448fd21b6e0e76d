/*
 * A singleton MonoBehaviour that shows the player's items as icons. AddItem builds an icon from
 * the "Prefabs/Talent" prefab and names it after the item Id. It places potions ("丹药可见") in a
 * lower row and "心法" talents in an upper row, and applies potion side effects. Update later finds
 * each icon's item config by that name and rewrites the icon's "Text" label every frame from buff
 * counters and RunManager or Battle counts. TriggerGlow and NextItemPos read the same icon list
 * and slot spacing. Battle.Instance, RunManager.Instance and DataManager.Instance must already
 * exist when AddItem runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace DeckBuildingGame
{
    //物品攻击管理器
    public class ItemManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; any later instance destroys its own GameObject.
        /// </summary>
        public static ItemManager Instance { get; private set; }
        /// <summary>
        /// Filled only by AddItem, and only after all of its awaits finish, so an icon gets no
        /// Update refresh while its potion animation is still running.
        /// </summary>
        public List<GameObject> ItemIcons;
        public List<GameObject> PotionIcons;
        public List<GameObject> TalentIcons;
        /// <summary>
        /// Slot spacing in local units. Talents sit at y = 0 and potions at y = -itemYGap. Slot n
        /// is centred at n * gap + gap / 2.
        /// </summary>
        private readonly float talentXGap = 0.63f;
        private readonly float itemXGap = 0.48f;
        private readonly float itemYGap = 0.6f;
        public int ItemIndex = 0;
        [FormerlySerializedAs("TalenIndex")]
        public int TalentIndex = 0;
        public GameObject EnergyIcon;
        public GameObject DrawIcon;
        /// <summary>
        /// Number of potion slots used; both the flying banner target and the next potion position
        /// are computed from it before it is incremented.
        /// </summary>
        public int ItemCnt = 0;
        public int TalentCnt = 0;
    
        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            ItemIcons = new List<GameObject>();
        }
    
        /// <summary>
        /// Rewrites icon labels every frame. The counter section runs only outside the End and Prep
        /// battle states. The fixed-item section below runs in every state. Each icon name must
        /// match an item Id in RunManager.Instance.Items, or First throws.
        /// </summary>
        private void Update()
        {
            if (Battle.Instance == null || RunManager.Instance == null || RunManager.Instance.Items == null)
                return;

            if (Battle.Instance.PlayerState != BattleState.End && Battle.Instance.PlayerState != BattleState.Prep)
            {
                //计数形物品
                foreach (var icon in ItemIcons)
                {
                    var talentConfig = RunManager.Instance.Items.First(it => it.Id == icon.name).Config;
                    var isBuffCounter = false;
                    // First pass: for buffs named in the item's own config, show how far their
                    // counter has progressed.
                    if (talentConfig.Buff != null)
                    {
                        foreach (var buff in talentConfig.Buff)
                        {
                            var buffObj = Battle.Instance.Player.GetBuff(buff.GetBuffName());
                            if (buffObj != null)
                            {
                                Buff_ buffConfig = buffObj.Config;
                                // Because && binds tighter than ||, this reads as (non-empty
                                // Trigger and "用N张" and not "本回合") or "弃N张牌" or "消耗N发子弹"; the same
                                // test appears in AddItem.
                                if (!string.IsNullOrEmpty(buffConfig.Trigger) && StringHelper.IsValidTrigger(buffConfig, "用N张", true) && !StringHelper.IsValidTrigger(buffConfig, "本回合", true) || StringHelper.IsValidTrigger(buffConfig, "弃N张牌", false) || StringHelper.IsValidTrigger(buffConfig, "消耗N发子弹", false))
                                {
                                    // With "反向" the raw Counter is shown; otherwise the remainder
                                    // Data - Counter, e.g. Data "5" and Counter 2 shows 3.
                                    // int.Parse throws if Data is not an integer.
                                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = buffConfig.IsCounter.Contains("反向") ? buffObj.Counter.ToString() : (int.Parse(buffConfig.Data) - buffObj.Counter).ToString();
                                    isBuffCounter = true;
                                }
                            }
                        }
                    }

                    // Second pass: any player buff whose CounterOnTalent names this item makes the
                    // label visible. It writes the text only if the first pass did not already.
                    // Its "反向" rule is inverted, showing Data - Stack instead of Stack.
                    foreach (var buff in Battle.Instance.Player.Buffs)
                    { 
                        if (buff.Config.CounterOnTalent == talentConfig.id)
                        {
                            icon.transform.Find("Text").gameObject.SetActive(true);
                            if (!isBuffCounter)
                                icon.transform.Find("Text").GetComponent<TextMeshPro>().text = buff.Config.IsCounter.Contains("反向")? (int.Parse(buff.Config.Data) - buff.Stack).ToString() : buff.Stack.ToString();
                        }
                    }
                    
                }
            }
            //计时形物品
            foreach (var icon in ItemIcons)
            {
                var talent = RunManager.Instance.Items.First(it => it.Id == icon.name).Config;
                if (talent.id == "死亡契约")
                {
                    // The label mirrors the "死亡契约" buff's Counter. When that reaches 0, the buff
                    // is removed from the player here, and the label keeps its last value.
                    Buff countDown = Battle.Instance.Player.GetBuff("死亡契约");
                    if (countDown != null)
                    {
                        icon.transform.Find("Text").GetComponent<TextMeshPro>().text =
                            countDown.Counter.ToString();

                        if (countDown.Counter == 0)
                        {
                            Battle.Instance.Player.RemoveBuff(countDown);
                        }
                    }
                }
                
                if (talent.id == "收集灵魂")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    // Shows progress within the current block of ten wins, e.g. 23 wins shows 3.
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = (RunManager.Instance.BattleWinCnt % 10).ToString();
                }
                
                if (talent.id == "新发现")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = (RunManager.Instance.CombatsToDraw - RunManager.Instance.CTDCnt).ToString();
                }
                
                if(talent.id == "求知欲")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    // Integer division, e.g. a 31-card deck shows 2.
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = (RunManager.Instance.Deck.Count / 15).ToString();
                }

                if(talent.id == "磨练意志")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = (RunManager.Instance.CombatsToUpgrade - RunManager.Instance.CTUCnt).ToString();
                }
                
                if (talent.id == "愈战愈勇")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = (Battle.Instance.ShuffleCnt).ToString();
                }
                
                if (talent.id == "血饮刀")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = Battle.Instance == null ? "0" : Battle.Instance.CurBlood.ToString();
                }
                
                if (talent.id == "竹火剑")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = Battle.Instance == null ? "0" : Battle.Instance.CurShot.ToString();
                }
                
                if (talent.id == "驭虫师")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = Battle.Instance == null ? "0" : Battle.Instance.CurCharm.ToString();
                }
                
                // Matched on Lalala or Lalala2 rather than id, so any item tagged with these
                // values in either field gets the count.
                if (talent.Lalala == "挥爪训练" || talent.Lalala2 == "挥爪训练")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = (RunManager.Instance.ClawSharpenCnt).ToString();
                }
                
                if (talent.Lalala == "射击训练" || talent.Lalala2 == "射击训练")
                {
                    icon.transform.Find("Text").gameObject.SetActive(true);
                    icon.transform.Find("Text").GetComponent<TextMeshPro>().text = (RunManager.Instance.ShootCnt).ToString();
                }
            }
        }

        //获取空物品位置
        public Vector3 getItemIconLocation(int index)
        {
            // Local centre of potion slot index, e.g. index 2 gives x = 2 * 0.48 + 0.24 = 1.2 and
            // y = -0.6.
            return new Vector3((index) * itemXGap + itemXGap * 0.5f, -itemYGap, 0);
        }
    
        //添加物品
        public async Task AddItem(Item item, bool isInitial)
        {
            var itemIcon = ResHelper.Instantiate("Prefabs/Talent");
            itemIcon.transform.SetParent(transform);
            // Parked far off-screen until a branch below gives it a slot. Types other than "丹药可见"
            // and "心法" keep this position.
            itemIcon.transform.localPosition = new Vector3(-100, -100, 0);
            // The icon name is the lookup key used by Update and TriggerGlow.
            itemIcon.name = item.Id;
            itemIcon.transform.Find("Icon").gameObject.SetActive(false);
            itemIcon.transform.Find("TalentIcon").GetComponent<SpriteRenderer>().sprite =
                ResHelper.GetSkillSprite(item.Config.Type == "丹药可见"? "丹图标/背景" : "TalentIcons/" + item.Config.Pic);
            itemIcon.transform.Find("TalentIcon").localScale = item.Config.Type == "丹药可见"? new Vector3(0.85f, 0.85f, 1f) :  new Vector3(0.4f, 0.4f, 1f);
            
            string heroColor = RunManager.Instance.HeroColor;
            // Hero colours without a matching "方块点击" glow prefab fall back to "侍卫".
            if (heroColor != "侍卫" && heroColor != "道士" && heroColor != "龙妹" && heroColor != "巫女" &&
                heroColor != "盗贼")
            {
                heroColor = "侍卫";
            }
            GameObject glowObj = Instantiate(Resources.Load("TalentUI/" + heroColor + "方块点击"),
                itemIcon.transform) as GameObject;
            itemIcon.transform.localScale *= 0.5f;
            Debug.Log("Add " + item.Id + " to the item list");
            
            itemIcon.transform.Find("Text").gameObject.SetActive(false);
            
            
        
            if (item.Config.Type == "丹药可见")
            {
                //购买时有飘出丹药动画, 获取图标时没有
                if (!isInitial)
                {
                    var pillBanner = ResHelper.Instantiate("Prefabs/丹药");
                    pillBanner.transform.position = new Vector3(0, 0, -50);
                    LanguageUtils.TextMeshChange(pillBanner.transform.Find("Name").GetComponent<TextMeshPro>(), item.Config.Name);
                    LanguageUtils.TextMeshChange(pillBanner.transform.Find("Description").GetComponent<TextMeshPro>(), item.Config.Description);
                    pillBanner.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                        ResHelper.GetSkillSprite("丹图标/商店版/" + item.Config.Pic);
                    await TaskHelper.Wait(0.5f);
                    var rate = 0.15f;
                    // Moves the banner to the world position of the slot this potion is about to
                    // take, using ItemCnt before it is incremented below.
                    pillBanner.transform.DOBlendableMoveBy(transform.TransformPoint(new Vector3(ItemCnt * itemXGap + itemXGap * 0.5f, -itemYGap, 0)) - pillBanner.transform.position, rate);
                    pillBanner.transform.DOScale(0.2f, rate).OnComplete(() => Destroy(pillBanner));
                    await TaskHelper.Wait(rate);
                }


                // The first potion shifts EnergyIcon and DrawIcon down 0.49 to make room for the
                // potion row; later potions do not move them again.
                if (ItemCnt == 0)
                {
                    EnergyIcon.transform.DOBlendableLocalMoveBy(new Vector3(0, -0.49f, 0), 0.2f);
                    DrawIcon.transform.DOBlendableLocalMoveBy(new Vector3(0, -0.49f, 0), 0.2f);
                }
                itemIcon.transform.Find("Icon").gameObject.SetActive(true);
                itemIcon.transform.Find("黑框").gameObject.SetActive(false);
                itemIcon.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSkillSprite("丹图标/" + item.Config.Pic);
                itemIcon.transform.localPosition =
                    new Vector3(ItemCnt * itemXGap + itemXGap * 0.5f, -itemYGap, 0);
                ItemCnt++;
                PotionIcons.Add(itemIcon);
                if (!isInitial)
                {
                    RunManager.Instance.AnimOnPoint("获得丹", itemIcon.transform.position + new Vector3(0, 0, -0.5f));
                }

                await TaskHelper.Wait(0.5f);
                Debug.Log("服用丹药: " + item.Config.Name);
                // Walks the buff list from the end, so the loop stays within bounds if the list
                // shrinks during an awaited UseMore.
                for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
                { 
                    var buff = Battle.Instance.Player.Buffs[i];
                    if (StringHelper.IsValidTrigger(buff, "服用丹药时", false))
                    {
                        await buff.UseMore();
                    }
                }
                
                // "伤药" is exempt from both potion side effects: "水银中毒" costs 16 HP and "延年益寿" adds
                // 8 max HP per other potion.
                if (item.Id != "伤药" && RunManager.Instance.HasEffect("水银中毒"))
                {
                    await RunManager.Instance.SetCurHp(-16);
                }
                
                if (item.Id != "伤药" && RunManager.Instance.HasEffect("延年益寿"))
                {
                    await RunManager.Instance.SetMaxHpToInt(RunManager.Instance.Player.MaxHp + 8);
                }
            }
            else if (item.Config.Type == "心法")
            {
                itemIcon.transform.localPosition =
                    new Vector3(TalentCnt * talentXGap + talentXGap * 0.5f, 0, 0);
                TalentCnt++;

                TalentIcons.Add(itemIcon);
            }
            
            // Items whose buffs match the same counter condition as Update start their label at
            // "0" until Update rewrites it.
            if (item.Config.Buff != null)
            {
                foreach (String buffString in item.Config.Buff)
                {
                    if (!string.IsNullOrEmpty(buffString))
                    {
                        var buffConfig = DataManager.Instance.Get<Buff_>(buffString.GetBuffName(), true);
                        if (!string.IsNullOrEmpty(buffConfig.Trigger) && StringHelper.IsValidTrigger(buffConfig, "用N张", true) && !StringHelper.IsValidTrigger(buffConfig, "本回合", true) || StringHelper.IsValidTrigger(buffConfig, "弃N张牌", false) || StringHelper.IsValidTrigger(buffConfig, "消耗N发子弹", false))
                        {
                            itemIcon.transform.Find("Text").GetComponent<TextMeshPro>().text = "0";
                        }
                    }
                }
            }

            if (item.Id == "死亡契约")
            {
                // A DieCnt of -1 means no count has started yet; it is set to 25 here and shown on
                // the label.
                if (RunManager.Instance.DieCnt == -1)
                {
                    RunManager.Instance.DieCnt = 25;
                }
                itemIcon.transform.Find("Text").GetComponent<TextMeshPro>().text = RunManager.Instance.DieCnt.ToString();
                itemIcon.transform.Find("Text").gameObject.SetActive(true);
            }
            
            itemIcon.GetComponent<ItemTextController>().RefreshText();
            ItemIcons.Add(itemIcon);

            // glowObj is the "方块点击" prefab created as a child of the icon above.
            glowObj.GetComponent<ParticleSystem>().Play();
        }

        /// <summary>
        /// Plays the "buff外发光大" particle on the first icon named name; it does nothing if no icon
        /// has that name.
        /// </summary>
        public void TriggerGlow(string name)
        {
            var btn = ItemIcons.FirstOrDefault(it => it.name == name);
            if (btn != null)
                btn.transform.Find("buff外发光大").GetComponent<ParticleSystem>().Play();

        }

        /// <summary>
        /// World position of the next free talent slot. The offset is added in world units, so the
        /// transform's scale and rotation are not applied, unlike the TransformPoint call used for
        /// the potion banner.
        /// </summary>
        public Vector3 NextItemPos()
        {
            return transform.position
                   + new Vector3(TalentCnt * talentXGap + talentXGap * 0.5f, 0, 0);
        }
    }
}
