using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DeckBuildingGame.Codex;
using Managers;
using Sirenix.Utilities;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    /// <summary>
    /// A single persistent instance holds every codex entry for the session. MainMenuManager's
    /// selectedState is the shared switch that decides which input branch in Update acts, and this
    /// class both reads and writes it.
    /// </summary>
    public class CodexManager : MonoBehaviour
    {
        /// <summary>
        /// Card entries for all heroes sit back to back, in hero index order and, within a hero, in
        /// the rarity order chosen by CreateCard. Show filters them by CardColor to get one hero's
        /// grid.
        /// </summary>
        private List<Card> _listedCards = null;
        /// <summary>
        /// Maps each locked card id to the index in _listedCards of the locked entry created for
        /// it. RefreshCard looks up that index, replaces the entry and removes the key, so each id
        /// is swapped at most once.
        /// </summary>
        private Dictionary<string, int> _unlockedCards = null;
        private List<Relic> _listedRelics = null;
        /// <summary>
        /// Plays the same role for talents: it maps a relic id to its index in _listedRelics, and
        /// is filled only for relics that CreateForCodex returned named 未解锁.
        /// </summary>
        private Dictionary<string, int> _unlockedRelics = null;
        private List<Pill> _listedPills = null;
        private List<CodexItem> _listedItems = null;
        private List<Monster> _listedMonsters = null;

        /// <summary>
        /// Each flag is set to true at the end of the matching Create coroutine, after every entry
        /// of that category has been added.
        /// </summary>
        private bool _cards;
        private bool _relics;
        private bool _pills;
        private bool _items;
        private bool _monsters;

        private GameObject lastHighlighted; // 记录最近的高亮对象

        /// <summary>
        /// Set by the first instance to run Awake; later copies destroy their own GameObject, so
        /// other code reaches the codex through this property.
        /// </summary>
        public static CodexManager Instance { get; private set; }

        // Awake 方法在创建时执行一次，用于初始化单例
        private void Awake()
        {
            // 如果实例已存在且不是当前实例，销毁当前对象
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                // Every collection starts empty here, so the foreach loops in Hide and the lookups
                // in RefreshCard and RefreshTalent find empty collections rather than null even
                // before Create has run.
                _listedCards = new List<Card>();
                _unlockedCards = new Dictionary<string, int>();
                _listedPills = new List<Pill>();
                _listedItems = new List<CodexItem>();
                _listedRelics = new List<Relic>();
                _unlockedRelics = new Dictionary<string, int>();
                _listedMonsters = new List<Monster>();
                _cards = false;
                _relics = false;
                _pills = false;
                _items = false;
                _monsters = false;
                _rowCnt = new List<int>();
                _rowCntRelic = new List<int>();
                // Home position of the card root, read from the inspector-assigned rootCardView.
                // Show places every category's root relative to it, and Hide returns the card root
                // to it.
                _oldPosition = rootCardView.transform.position;
                isShowing = false;
            }
        }

        /// <summary>
        /// Builds the five categories one after another in a single coroutine. Each step yields
        /// after every tenth entry, so a long table spreads its instantiation over many frames
        /// instead of stalling one.
        /// </summary>
        public IEnumerator Create()
        {
            yield return CreateCard();
            yield return CreateTalent();
            yield return CreatePill();
            yield return CreateItem();
            yield return CreateMonster();
        }

        /// <summary>
        /// Holds the Time.time before which analog-stick moves are ignored. All four selection
        /// methods share it, so a stick move in one list also delays the next move after switching
        /// lists.
        /// </summary>
        private float coolDown = 0;
        private int monsterIndex = 0;
        /// <summary>
        /// Index into the current hero's filtered relic list, not into _listedRelics. It is reset
        /// to 0 whenever the gamepad changes hero.
        /// </summary>
        private int talentIndex = 0;

        public IEnumerator CreateCard()
        {
            _listedCards = new List<Card>();
            int heroIdx = 0;
            // Hero order comes from GameManager.HeroIdByIdx, and _rowCnt gets one entry per hero
            // in that order, which is why Show and GetPositionY can index it by heroIdx. The
            // filter keeps this hero's cards whose id has no '+' and whose Rarity is at least 0,
            // ordered by rarity. Rows hold five cards, counted as (count - 1) / 5 + 1 with integer
            // division, so 23 cards make 22 / 5 + 1 = 5 rows and an empty hero still counts 1 row.
            while (heroIdx < GameManager.Instance.HeroNum)
            {
                string heroName = GameManager.HeroIdByIdx(heroIdx);
                // 获取英雄的所有卡
                List<string> cardNames = DataManager.Instance
                    .GetAll<Card_>()
                    .Where(c => c.CardColor == heroName && !c.id.Contains("+") && c.Rarity >= 0)
                    .OrderBy(c => c.Rarity)
                    .Select(c => c.id)
                    .ToList(); // 初始化蓝 + 普通 + 未解锁卡牌;
                // 按5一组摆放
                _rowCnt.Add((cardNames.Count - 1) / ColCntCard + 1);
                for (int i = 0; i < cardNames.Count; i++)
                {
                    // A card on the hero's invalid list is recorded under its real id with
                    // _listedCards.Count, which is its index in the list shared by all heroes. The
                    // card is then created from the name heroName + 未解锁, so the locked version is
                    // shown until RefreshCard swaps it.
                    if (StringHelper.GetInvalidCardList(heroIdx).Contains(cardNames[i]))
                    {
                        _unlockedCards.Add(cardNames[i], _listedCards.Count);
                        cardNames[i] = heroName + "未解锁";
                    }

                    Card card = Battle.CreateCard(cardNames[i], false);
                    card.Born(null);
                    // Column is i % 5 and row is i / 5, so i = 7 lands in column 2 of row 1.
                    // GetPositionY picks its row count by the current displayType, and Show
                    // recomputes every position before the cards are displayed.
                    Vector3 pos = new Vector3(GetPositionX(i % ColCntCard, 0), GetPositionY(i / ColCntCard, heroIdx, 0), 5);
                    if (MainMenuManager.Instance != null)
                    {
                        GameManager.Instance.HeroId = heroName;
                    }

                    // Parented under rootCardView at the grid offset plus the root's current
                    // position, so scrolling the root moves the whole grid.
                    card.Spawn(pos + rootCardView.transform.position, rootCardView.transform);
                    card.CardView.ForBattle = false;
                    _listedCards.Add(card);
                    // Entries are created inactive. Only Show turns on the ones for the chosen
                    // hero, and Hide turns them all off again.
                    card.CardView.gameObject.SetActive(false);
                    // Yields after the 10th, 20th and so on card of each hero; the count restarts
                    // with i for every hero.
                    if (i % 10 == 9)
                    {
                        yield return null;
                    }
                }

                heroIdx++;
            }

            _cards = true;
        }

        /// <summary>
        /// Does nothing unless cardName was recorded as locked. It builds the real card and puts it
        /// in the recorded slot of _listedCards, so the hero's card order, which Show lays out by,
        /// stays the same. It then drops the key so a repeat call returns early; the new card
        /// starts hidden like those from CreateCard.
        /// </summary>
        public void RefreshCard(string cardName, string heroName)
        {
            if (_unlockedCards.Count == 0 || !_unlockedCards.ContainsKey(cardName))
            {
                return;
            }

            int i = _unlockedCards[cardName];

            Card card = Battle.CreateCard(cardName, false);
            card.Born(null);
            // The position set here does not last, because Show recomputes it from the card's
            // place among this hero's cards whenever they are displayed.
            Vector3 pos = new Vector3(GetPositionX(i % ColCntCard, 0),
                GetPositionY(i / ColCntCard, GameManager.Instance.HeroIdxById(heroName), 0), 5);
            card.Spawn(pos + rootCardView.transform.position, rootCardView.transform);
            card.CardView.ForBattle = false;
            card.CardView.gameObject.SetActive(false);
            _listedCards[i] = card;
            _unlockedCards.Remove(cardName);
        }

        public IEnumerator CreateTalent()
        {
            _listedRelics = new List<Relic>();
            int heroIdx = 0;
            // Relics are taken in data order, three per row, and counted like cards as (count - 1)
            // / 3 + 1, so 10 relics give 9 / 3 + 1 = 4 rows. CreateForCodex is told the hero index
            // and whether the entry sits in the last column (i % 3 == 2).
            while (heroIdx < GameManager.Instance.HeroNum)
            {
                string heroName = GameManager.HeroIdByIdx(heroIdx);
                // 获取英雄的所有心法
                List<Hex_> relics = DataManager.Instance.GetAll<Hex_>()
                    .Where(x => x.Color == heroName)
                    .ToList(); // 包含特殊蓝紫 + 普通 + 未解锁辅助心法
                // 按3一组摆放
                _rowCntRelic.Add((relics.Count - 1) / ColCntRelic + 1);
                for (int i = 0; i < relics.Count; i++)
                {
                    Vector3 pos = new Vector3(GetPositionX(i % ColCntRelic, 1), GetPositionY(i / ColCntRelic, heroIdx, 1),
                        5);
                    Relic relic = Relic.CreateForCodex(relics[i].id, relicPrefab, pos, rootRelicView.transform, heroIdx,
                        i % ColCntRelic == ColCntRelic - 1);
                    // A relic returned with the name 未解锁 is treated as locked, and its id is
                    // recorded with its index in _listedRelics, which RefreshTalent needs later to
                    // replace it.
                    if (relic.name == "未解锁")
                    {
                        _unlockedRelics.Add(relics[i].id, _listedRelics.Count);
                    }

                    _listedRelics.Add(relic);
                    if (i % 10 == 9)
                    {
                        yield return null;
                    }
                }

                heroIdx++;
            }

            _relics = true;
        }

        /// <summary>
        /// Does nothing unless talentName was recorded as locked. It asks CreateForCodex again for
        /// the same id, slot and last-column flag. Only if the result is no longer named 未解锁 does
        /// it take over the recorded slot and the key get removed; otherwise the map keeps the
        /// entry, so a later call can try again.
        /// </summary>
        public void RefreshTalent(string talentName, string heroName)
        {
            if (_unlockedRelics.Count == 0 || !_unlockedRelics.ContainsKey(talentName))
            {
                return;
            }

            int i = _unlockedRelics[talentName];

            Vector3 pos = new Vector3(GetPositionX(i % ColCntRelic, 1),
                GetPositionY(i / ColCntRelic, GameManager.Instance.HeroIdxById(heroName), 1), 5);
            Relic relic = Relic.CreateForCodex(talentName, relicPrefab, pos, rootRelicView.transform,
                GameManager.Instance.HeroIdxById(heroName), i % ColCntRelic == ColCntRelic - 1);
            if (relic.name != "未解锁")
            {
                _listedRelics[i] = relic;
                _unlockedRelics.Remove(relic.name);
            }
        }

        /// <summary>
        /// Pills are the Talent_ rows whose Type contains 丹药 and whose Price is above 0, placed
        /// five per row.
        /// </summary>
        public IEnumerator CreatePill()
        {
            _listedPills = new List<Pill>();
            // 获取丹药列表
            List<Talent_> pills = DataManager.Instance
                .GetAll<Talent_>()
                .Where(x => x.Type.Contains("丹药") && x.Price > 0)
                .ToList();
            // 按5一组摆放
            _rowCntPill = (pills.Count - 1) / ColCntPill + 1;
            for (int i = 0; i < pills.Count; i++)
            {
                Talent_ config = pills[i];
                Vector3 pos = new Vector3(GetPositionX(i % ColCntPill, 2), GetPositionY(i / ColCntPill, 0, 2), 5);
                // 使用pillPrefab实例化一个丹药对象
                GameObject pillBgd = Instantiate(pillPrefab, pos, Quaternion.identity, rootPillView.transform);
                pillBgd.transform.position = new Vector3(0, 0, -50);
                // The prefab must contain children named Name, Description and Icon; otherwise
                // Find returns null and this line throws.
                pillBgd.transform.Find("Name").GetComponent<TextMeshPro>().TextMeshChange(config.Name);
                pillBgd.transform.Find("Description").GetComponent<TextMeshPro>().TextMeshChange(config.Description);
                pillBgd.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSkillSprite("丹图标/" + config.Pic);
                Pill pill = pillBgd.AddComponent<Pill>();
                pill.config = config;
                pillBgd.SetActive(false);
                // The 0.75 scale matches the factor Start applies to _pillSize, so grid spacing
                // uses the size the pill is actually drawn at.
                pillBgd.transform.localScale = Vector3.one * 0.75f;
                _listedPills.Add(pill);
                if (i % 10 == 9)
                {
                    yield return null;
                }
            }

            _pills = true;
        }

        /// <summary>
        /// Items are the Talent_ rows whose Type contains 道具 and whose id has no '+', placed five
        /// per row. Creation mirrors CreatePill, with icons from the Items folder and a CodexItem
        /// component.
        /// </summary>
        public IEnumerator CreateItem()
        {
            _listedItems = new List<CodexItem>();
            // 获取道具列表
            List<Talent_> items = DataManager.Instance
                .GetAll<Talent_>()
                .Where(x => x.Type.Contains("道具") && !x.id.Contains("+"))
                .ToList();
            // 按5一组摆放
            _rowCntItem = (items.Count - 1) / ColCntItem + 1;
            for (int i = 0; i < items.Count; i++)
            {
                Talent_ config = items[i];
                Vector3 pos = new Vector3(GetPositionX(i % ColCntItem, 3), GetPositionY(i / ColCntItem, 0, 3), 5);
                GameObject itemBgd = Instantiate(itemPrefab, pos, Quaternion.identity, rootItemView.transform);
                itemBgd.transform.position = new Vector3(0, 0, -50);
                itemBgd.transform.Find("Name").GetComponent<TextMeshPro>().TextMeshChange(config.Name);
                itemBgd.transform.Find("Description").GetComponent<TextMeshPro>().TextMeshChange(config.Description);
                itemBgd.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSkillSprite("Items/" + config.Pic);
                CodexItem item = itemBgd.AddComponent<CodexItem>();
                item.config = config;
                itemBgd.SetActive(false);
                itemBgd.transform.localScale = Vector3.one * 0.75f;
                _listedItems.Add(item);
                if (i % 10 == 9)
                {
                    yield return null;
                }
            }

            _items = true;
        }

        /// <summary>
        /// Every Codex_ row becomes a monster entry, two per row, so 9 monsters give 8 / 2 + 1 = 5
        /// rows.
        /// </summary>
        public IEnumerator CreateMonster()
        {
            _listedMonsters = new List<Monster>();
            // 获取妖怪列表
            List<Codex_> monsters = DataManager.Instance
                .GetAll<Codex_>().ToList();
            // 按2一组摆放
            _rowCntMonster = (monsters.Count - 1) / ColCntMonster + 1;
            for (int i = 0; i < monsters.Count; i++)
            {
                Codex_ config = monsters[i];
                Vector3 pos = new Vector3(GetPositionX(i % ColCntMonster, 4), GetPositionY(i / ColCntMonster, 0, 4), 5);
                GameObject monsterBgd = Instantiate(monsterPrefab, pos, Quaternion.identity, rootMonsterView.transform);
                monsterBgd.transform.position = new Vector3(0, 0, -50);
                monsterBgd.transform.Find("怪物名").GetComponent<TextMeshPro>().TextMeshChange(config.Name);
                monsterBgd.transform.Find("头像").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSkillSprite("UnitPhotos/" + config.Pic);
                // The shadow child shows the same sprite as the portrait.
                monsterBgd.transform.Find("头像").Find("阴影").GetComponent<SpriteRenderer>().sprite =
                    ResHelper.GetSkillSprite("UnitPhotos/" + config.Pic);
                // At most one chapter background is enabled: the one whose number equals Chapter.
                // None is enabled when Chapter is outside 1 to 4.
                monsterBgd.transform.Find("头像").Find("小背景一").gameObject.SetActive((int)config.Chapter == 1);
                monsterBgd.transform.Find("头像").Find("小背景二").gameObject.SetActive((int)config.Chapter == 2);
                monsterBgd.transform.Find("头像").Find("小背景三").gameObject.SetActive((int)config.Chapter == 3);
                monsterBgd.transform.Find("头像").Find("小背景四").gameObject.SetActive((int)config.Chapter == 4);
                Monster monster = monsterBgd.AddComponent<Monster>();
                monster.config = config;
                monsterBgd.SetActive(false);
                // The 1.1 scale matches the factor Start applies to _monsterSize.
                monsterBgd.transform.localScale = Vector3.one * 1.1f;
                _listedMonsters.Add(monster);
                if (i % 10 == 9)
                {
                    yield return null;
                }
            }

            _monsters = true;
        }

        /// <summary>
        /// Measures each prefab's sprite bounds once. GetPositionX, GetPositionY and Show read
        /// these sizes, so layout assumes Start has run before entries are positioned. Pill, item
        /// and monster sizes are scaled by the same factors their instances get at creation.
        /// </summary>
        private void Start()
        {
            // 获取预制的大小
            GameObject cardPrefab = ResHelper.GetAsset<GameObject>("Prefabs/Card"); // 卡牌
            _cardSize = cardPrefab.transform.Find("CardBase").GetComponent<SpriteRenderer>().bounds.size;
            _relicSize = relicPrefab.transform.Find("Bgd").GetComponent<SpriteRenderer>().bounds.size; // 心法
            _pillSize = pillPrefab.transform.Find("Bgd").GetComponent<SpriteRenderer>().bounds.size * 0.75f; // 丹药
            _itemSize = itemPrefab.transform.Find("Bgd").GetComponent<SpriteRenderer>().bounds.size * 0.75f; // 道具
            _monsterSize = monsterPrefab.transform.Find("底下的黑木吉版").GetComponent<SpriteRenderer>().bounds.size * 1.1f;
        }


        /// <summary>
        /// Half of the vertical travel allowed for the active root view. LateUpdate pulls the
        /// view's y back into [-scrollLimit, scrollLimit], and the scroll-bar mapping treats those
        /// ends as the bar's two ends. Show recomputes it each time a list opens.
        /// </summary>
        [SerializeField] private float scrollLimit = 0f;

        /// <summary>
        /// Runs as async void, so an await inside it suspends only that call. Unity keeps calling
        /// Update every frame while an earlier call's continuation waits.
        /// </summary>
        private async void Update()
        {
            // Returns the root view for the current displayType; unknown values fall back to the
            // card root.
            GameObject ViewToRoll() => displayType switch
            {
                CodexDisplayType.Cards => rootCardView,     // 卡牌
                CodexDisplayType.Talents => rootRelicView,      // 心法
                CodexDisplayType.Pills => rootPillView,          // 丹药
                CodexDisplayType.Items => rootItemView,        // 道具
                CodexDisplayType.Monsters => rootMonsterView, // 妖怪
                _ => rootCardView
            };
            GameObject viewToRoll = ViewToRoll();

            // Wheel scrolling works only while both scroll and scrollBar are active. One wheel
            // step up lowers the view by 1 world unit, bringing higher rows into view, and the bar
            // is moved to match.
            if (scrollBar != null && scrollBar.activeSelf && scroll != null && scroll.activeSelf)
            {
                // 根据滚轮滚动的值来滚动卡牌
                viewToRoll.transform.position += new Vector3(0, -Input.mouseScrollDelta.y * 1f, 0);
                // 更新滚动条位置
                UpdateScrollBarPosition(viewToRoll);
            }

            // Gamepad path. When MainMenuManager.Instance is null it returns here, so none of the
            // gamepad handling below runs in that case.
            if (GameManager.Instance.ControllerInputMode)
            {
                if (MainMenuManager.Instance == null)
                {
                    return;
                }

                switch (MainMenuManager.Instance.selectedState)
                {
                    case MainMenuManager.SelectedState.CodexSelected:
                        // The focused button comes from the secondMenu list that
                        // ToggleCategorySelectMenu fills when the category menu opens.
                        GameObject selectedBtn = MainMenuManager.Instance.secondMenu[MainMenuManager.Instance.secondMenuIndex];

                        // 按下确认键时打开对应图鉴
                        if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                        {
                            // Buttons are matched by reference against categoryBtns: index 0 opens
                            // cards, 1 monsters, 2 talents, 3 pills and 4 items. The inspector
                            // order of that array therefore decides which button opens which list.
                            // Every list opens on hero 侍卫.
                            if (selectedBtn == categoryBtns[0])
                            {
                                await TaskHelper.Wait(0.1f);
                                displayType = CodexDisplayType.Cards;
                                // When the menu is open, ToggleCategorySelectMenu closes it after
                                // an animation and leaves a list state alone. Because
                                // selectedState is set right after the call, while that animation
                                // is pending, the state set here survives.
                                ToggleCategorySelectMenu();
                                Show("侍卫");
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.CardSelected;
                            }
                            else if (selectedBtn == categoryBtns[1])
                            {
                                await TaskHelper.Wait(0.1f);
                                displayType = CodexDisplayType.Monsters;
                                // Only the monster selection is reset on opening; the pill, item
                                // and talent indices keep their last value.
                                monsterIndex = 0;
                                ToggleCategorySelectMenu();
                                Show("侍卫");
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MonsterSelected;
                            }
                            else if (selectedBtn == categoryBtns[2])
                            {
                                displayType = CodexDisplayType.Talents;
                                ToggleCategorySelectMenu();
                                Show("侍卫");
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.TalentSelected;
                            }
                            else if (selectedBtn == categoryBtns[3])
                            {
                                displayType = CodexDisplayType.Pills;
                                ToggleCategorySelectMenu();
                                Show("侍卫");
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.PillSelected;
                            }
                            else if (selectedBtn == categoryBtns[4])
                            {
                                displayType = CodexDisplayType.Items;
                                ToggleCategorySelectMenu();
                                Show("侍卫");
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.ItemSelected;
                            }
                        }

                        break;
                    // In any list state, the east button closes the list through Hide, which also
                    // returns selectedState to MenuSelected after its menu animation.
                    case MainMenuManager.SelectedState.PillSelected:
                    case MainMenuManager.SelectedState.ItemSelected:
                    case MainMenuManager.SelectedState.CardSelected:
                    case MainMenuManager.SelectedState.TalentSelected:
                    case MainMenuManager.SelectedState.MonsterSelected:
                        // 退出打开的列表
                        if (Gamepad.current.buttonEast.wasPressedThisFrame)
                        {
                            Hide();
                        }
                        break;
                }
                viewToRoll = ViewToRoll(); // a list opened above scrolls its own view, not the one shown before

                // LT/RT或者[]切换当前英雄的图鉴
                switch (MainMenuManager.Instance.selectedState)
                {
                    case MainMenuManager.SelectedState.CardSelected:
                    {
                        string heroId = GameManager.Instance.HeroId;
                        if (Gamepad.current.leftShoulder.wasPressedThisFrame)
                        {
                            // Heroes step in the order 侍卫, 道士, 巫女, 龙妹, 盗贼. The left shoulder stops
                            // at 侍卫 and the right at 盗贼, and a HeroId outside these five throws
                            // InvalidOperationException.
                            if (heroId == "侍卫") break;
                            heroId = heroId switch
                            {
                                "道士" => "侍卫",
                                "巫女" => "道士",
                                "龙妹" => "巫女",
                                "盗贼" => "龙妹",
                                _ => throw new InvalidOperationException()
                            };
                            // ChangeCodex hides and re-shows the list without the background and
                            // without touching selectedState.
                            ChangeCodex(heroId);
                            cardIndex = 0;
                        }
                        else if (Gamepad.current.rightShoulder.wasPressedThisFrame && heroId != "盗贼")
                        {
                            heroId = heroId switch
                            {
                                "侍卫" => "道士",
                                "道士" => "巫女",
                                "巫女" => "龙妹",
                                "龙妹" => "盗贼",
                                _ => throw new InvalidOperationException()
                            };
                            ChangeCodex(heroId);
                            cardIndex = 0;
                        }

                        break;
                    }
                    case MainMenuManager.SelectedState.TalentSelected:
                    {
                        string heroId = GameManager.Instance.HeroId;
                        if (Gamepad.current.leftShoulder.wasPressedThisFrame)
                        {
                            if (heroId != "侍卫")
                            {
                                heroId = heroId switch
                                {
                                    "道士" => "侍卫",
                                    "巫女" => "道士",
                                    "龙妹" => "巫女",
                                    "盗贼" => "龙妹",
                                    _ => throw new InvalidOperationException()
                                };
                                ChangeCodex(heroId);
                                talentIndex = 0;
                            }
                        }
                        else if (Gamepad.current.rightShoulder.wasPressedThisFrame && heroId != "盗贼")
                        {
                            heroId = heroId switch
                            {
                                "侍卫" => "道士",
                                "道士" => "巫女",
                                "巫女" => "龙妹",
                                "龙妹" => "盗贼",
                                _ => throw new InvalidOperationException()
                            };
                            ChangeCodex(heroId);
                            talentIndex = 0;
                        }

                        // Uses heroId after any switch above, so the list, the index bounds and
                        // the glow follow the newly chosen hero in the same frame. Indexing at
                        // talentIndex requires that hero to have at least one relic.
                        List<Relic> relicsForNowHero = _listedRelics.Where(x => x.heroColor == heroId).ToList();
                        TalentSelected(relicsForNowHero);
                        Relic selectedRelic = relicsForNowHero[talentIndex];
                        foreach (Relic relic in relicsForNowHero)
                        {
                            // Glow is on only for the selected relic and off for the hero's other
                            // relics.
                            relic.transform.Find("Glow").gameObject.SetActive(relic == selectedRelic);
                        }

                        // 如果选中的图标超出屏幕就滚动
                        while (selectedRelic.transform.position.y < -2.3)
                        {
                            // Both loops run inside one frame, moving the view 0.1 units per pass
                            // until the selected relic's y lies between -2.3 and 0.1. A relic at y
                            // = -3.0 takes about seven passes upward.
                            viewToRoll.transform.position += new Vector3(0, 0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        while (selectedRelic.transform.position.y > 0.1)
                        {
                            viewToRoll.transform.position += new Vector3(0, -0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        break;
                    }
                    case MainMenuManager.SelectedState.PillSelected:
                    {
                        PillSelected();
                        // Pill selection indexes the full pill list, since pills are not split by
                        // hero. The band that keeps the selected pill visible is y from -4 to 1.4.
                        Pill selectedPill = _listedPills[pillIndex];
                        foreach (Pill pill in _listedPills)
                        {
                            pill.transform.Find("FX").gameObject.SetActive(pill == selectedPill);
                        }

                        Debug.Log(selectedPill.transform.position.y);
                        // 如果选中的图标超出屏幕就滚动
                        while (selectedPill.transform.position.y < -4)
                        {
                            viewToRoll.transform.position += new Vector3(0, 0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        while (selectedPill.transform.position.y > 1.4)
                        {
                            viewToRoll.transform.position += new Vector3(0, -0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        break;
                    }
                    case MainMenuManager.SelectedState.ItemSelected:
                    {
                        ItemSelected();
                        // Items follow the same pattern as pills, with the same band of -4 to 1.4
                        // and the FX child as highlight.
                        CodexItem selectedItem = _listedItems[itemIndex];
                        foreach (CodexItem item in _listedItems)
                        {
                            item.transform.Find("FX").gameObject.SetActive(item == selectedItem);
                        }

                        Debug.Log(selectedItem.transform.position.y);
                        // 如果选中的图标超出屏幕就滚动
                        while (selectedItem.transform.position.y < -4)
                        {
                            viewToRoll.transform.position += new Vector3(0, 0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        while (selectedItem.transform.position.y > 1.4)
                        {
                            viewToRoll.transform.position += new Vector3(0, -0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        break;
                    }
                    case MainMenuManager.SelectedState.MonsterSelected:
                    {
                        MonsterSelected();
                        // The monster highlight is the glow board child, and the band that keeps
                        // the selected monster visible is y from -4 to 2.45.
                        Monster selectedMonster = _listedMonsters[monsterIndex];
                        foreach (Monster monster in _listedMonsters)
                        {
                            monster.transform.Find("底下的黑木吉版(发光)").gameObject.SetActive(monster == selectedMonster);
                        }
                        // 如果选中的图标超出屏幕就滚动
                        while (selectedMonster.transform.position.y < -4)
                        {
                            viewToRoll.transform.position += new Vector3(0, 0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        while (selectedMonster.transform.position.y > 2.45)
                        {
                            viewToRoll.transform.position += new Vector3(0, -0.1f, 0);
                            // 更新滚动条位置
                            UpdateScrollBarPosition(viewToRoll);
                        }

                        if (Gamepad.current.buttonSouth.wasPressedThisFrame)
                        {
                            // A monster whose question-mark portrait is active cannot be opened;
                            // the break leaves the switch with nothing changed.
                            if (selectedMonster.transform.Find("头像 问号") != null && selectedMonster.transform.Find("头像 问号").gameObject.activeSelf)
                            {
                                break;
                            }

                            Monsters.gameObject.SetActive(false);
                            // Only monsters whose portrait is active, meaning Show judged them
                            // known, are passed to the detail view along with the selected id. The
                            // list UI is then hidden and the state becomes MonsterInfoSelected.
                            List<string> monsterIds = _listedMonsters.Where(mons => mons.transform.Find("头像").gameObject.activeSelf)
                                .Select(mons => mons.config.id)
                                .ToList();
                            (Monsters.GetComponent<MonstersManager>()).CreateAndShow(selectedMonster.GetComponent<Monster>().config.id, monsterIds);
                            rootMonsterView.SetActive(false);
                            returnBtn.SetActive(false);
                            scrollBar.SetActive(false);
                            scroll.SetActive(false);
                            blackMaskLong.SetActive(false);
                            tooltipMonsterText.gameObject.SetActive(false);
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MonsterInfoSelected;
                        }

                        break;
                    }
                }
            }
            else
            {
                // Mouse path. Releasing the left button ends any scroll-bar drag started below.
                if (Input.GetKeyUp(KeyCode.Mouse0))
                {
                    isDragging = false;
                }

                // 当鼠标跨越过投射器投射的射线经过的碰撞器时
                if (Camera.main != null &&
                    Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
                {
                    // Hover glow counts only objects whose direct parent is rootMonsterView as
                    // monsters. The glow is switched only when the hovered monster changes, and a
                    // ray that misses, or hits something else, turns the previous glow off.
                    GameObject draggingObject = hit.collider.gameObject;
                    // 只有是妖怪才执行高亮
                    if (draggingObject.transform.parent == rootMonsterView.transform)
                    {
                        if (lastHighlighted != draggingObject) // 只有当检测到新物体时才执行操作
                        {
                            // 恢复上一个物体的状态
                            if (lastHighlighted != null)
                            {
                                lastHighlighted.transform.Find("底下的黑木吉版(发光)").gameObject.SetActive(false);
                            }

                            // 激活当前物体的状态
                            draggingObject.transform.Find("底下的黑木吉版(发光)").gameObject.SetActive(true);

                            // 更新最近高亮的对象
                            lastHighlighted = draggingObject;
                        }
                    }
                    else
                    {
                        // 如果射线击中的不是妖怪，取消高亮
                        if (lastHighlighted != null)
                        {
                            lastHighlighted.transform.Find("底下的黑木吉版(发光)").gameObject.SetActive(false);
                            lastHighlighted = null;
                        }
                    }
                }
                else
                {
                    // 如果射线没有击中任何碰撞器，取消高亮
                    if (lastHighlighted != null)
                    {
                        lastHighlighted.transform.Find("底下的黑木吉版(发光)").gameObject.SetActive(false);
                        lastHighlighted = null;
                    }
                }


                // 确保射线击中了物体
                if (Camera.main != null &&
                    Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit) &&
                    Input.GetKeyDown(KeyCode.Mouse0))
                {
                    // A second raycast, this time acting on a left-button press. The category
                    // buttons use the same index-to-list mapping as the gamepad path.
                    GameObject hitObject = hit.collider.gameObject;

                    if (hitObject == categoryBtns[0])
                    {
                        await TaskHelper.Wait(0.1f);
                        displayType = CodexDisplayType.Cards;
                        ToggleCategorySelectMenu();
                        Show("侍卫");
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.CardSelected;
                    }
                    else if (hitObject == categoryBtns[1])
                    {
                        await TaskHelper.Wait(0.1f);
                        displayType = CodexDisplayType.Monsters;
                        monsterIndex = 0;
                        ToggleCategorySelectMenu();
                        Show("侍卫");
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MonsterSelected;
                    }
                    else if (hitObject == categoryBtns[2])
                    {
                        displayType = CodexDisplayType.Talents;
                        ToggleCategorySelectMenu();
                        Show("侍卫");
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.TalentSelected;
                    }
                    else if (hitObject == categoryBtns[3])
                    {
                        displayType = CodexDisplayType.Pills;
                        ToggleCategorySelectMenu();
                        Show("侍卫");
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.PillSelected;
                    }
                    else if (hitObject == categoryBtns[4])
                    {
                        displayType = CodexDisplayType.Items;
                        ToggleCategorySelectMenu();
                        Show("侍卫");
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.ItemSelected;
                    }
                    // 检查射线击中的物体是否是特定预制体实例的物体
                    else if (hit.collider.transform.parent == rootMonsterView.transform)
                    {
                        // Clicking a monster opens its detail view unless its question-mark
                        // portrait is active, in which case the return ends this Update call.
                        if (hit.collider.transform.Find("头像 问号") != null &&
                            hit.collider.transform.Find("头像 问号").gameObject.activeSelf)
                        {
                            return;
                        }

                        Monsters.gameObject.SetActive(false);
                        List<string> monsterIds = _listedMonsters.Where(mons => mons.transform.Find("头像").gameObject.activeSelf)
                            .Select(mons => mons.config.id)
                            .ToList();
                        (Monsters.GetComponent<MonstersManager>()).CreateAndShow(hit.collider.GetComponent<Monster>().config.id, monsterIds);
                        rootMonsterView.SetActive(false);
                        returnBtn.SetActive(false);
                        scrollBar.SetActive(false);
                        scroll.SetActive(false);
                        blackMaskLong.SetActive(false);
                        tooltipMonsterText.gameObject.SetActive(false);
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MonsterInfoSelected;
                    }
                    else if (hitObject == scroll)
                    {
                        // Clicking the scroll object starts a drag; the drag block below then
                        // moves scrollBar with the mouse until the button is released.
                        isDragging = true;
                    }
                    else if (hitObject !=
                             (MainMenuManager.Instance != null
                                 ? MainMenuManager.Instance.CodexBtn
                                 : RunManager.Instance.CodexIcon) &&
                             categoryMenu.activeSelf)
                    {
                        // Any other click while the category menu is open closes it. The exception
                        // is a click on the codex entry button, which is the main menu's CodexBtn
                        // or, when there is no main menu, RunManager's CodexIcon.
                        ToggleCategorySelectMenu();
                    }

                    // Clicking an unpicked hero button switches hero. ChangeCodex uses the
                    // button's object name as the hero id, so those children must be named like
                    // 侍卫, as Show also expects.
                    if (HeroBtn != null && hit.collider.transform.parent == HeroBtn.transform &&
                        !hit.collider.transform.Find("Picked").gameObject.activeSelf)
                    {
                        ChangeCodex(hit.collider.gameObject);
                    }

                    // The return button acts only while a list is showing; every other hit ends
                    // this call here.
                    if (!isShowing || hit.collider.gameObject != returnBtn)
                    {
                        return;
                    }

                    if (Input.GetKeyDown(KeyCode.Mouse0))
                    {
                        Hide();
                    }
                }
                else
                {
                    // A click that hits nothing closes an open category menu, and Escape closes an
                    // open list while the return button is visible.
                    if (Input.GetKeyDown(KeyCode.Mouse0) && categoryMenu.activeSelf)
                    {
                        ToggleCategorySelectMenu();
                    }

                    if (isShowing && returnBtn.activeSelf)
                    {
                        if (Input.GetKeyDown(KeyCode.Escape))
                        {
                            Hide();
                        }
                    }
                }

                // Mouse y is converted to world space at the bar's depth and clamped to the track
                // from -4.95 to 2.55, the same ends UpdateScrollBarPosition uses.
                // UpdateTextPosition then moves the view to match the bar.
                if (isDragging)
                {
                    // 获取鼠标的Y坐标
                    Vector3 mousePosition = Input.mousePosition;
                    // 将鼠标的Y坐标转换为世界坐标（这依赖于你的摄像机配置）
                    float newY = Camera.main.ScreenToWorldPoint(new Vector3(mousePosition.x, mousePosition.y,
                        scrollBar.transform.position.z)).y;

                    // 限制运动范围
                    float minY = -4.95f; // 滚动条最低点
                    float maxY = 2.55f; // 滚动条最高点
                    newY = Mathf.Clamp(newY, minY, maxY);

                    // 应用新的Y坐标到物体
                    Vector3 position = scrollBar.transform.position;
                    position.y = newY;
                    scrollBar.transform.position = position;

                    // 更新文本位置
                    UpdateTextPosition(viewToRoll);
                }
            }
        }

        /// <summary>
        /// Switches hero inside an open list. Hide with backGroundChange false keeps the
        /// background, scroll controls, hero buttons and return button, and notChangeState keeps
        /// selectedState. Show then lays out the new hero without reopening the background.
        /// </summary>
        private void ChangeCodex(GameObject gameObjects)
        {
            Hide(false, true);
            Show(gameObjects.name, false);
        }

        private void ChangeCodex(string names)
        {
            Hide(false, true);
            Show(names, false);
        }

        /// <summary>
        /// Selection indices into _listedPills and _listedItems, plus cardIndex, which a hero
        /// change resets to 0.
        /// </summary>
        private int cardIndex = 0;
        private int pillIndex = 0;
        private int itemIndex = 0;

        /// <summary>
        /// Moves monsterIndex through the two-column grid. A d-pad press moves once: up and down
        /// step by a row (2), while left and right step by one and run across row ends. A move that
        /// would leave the list keeps the index. From 1, up gives 1 - 2 = -1, so the index stays 1;
        /// with 9 monsters, down from 8 gives 10, so it stays 8.
        /// </summary>
        private void MonsterSelected()
        {
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                monsterIndex = monsterIndex - ColCntMonster < 0 ? monsterIndex - ColCntMonster + ColCntMonster : monsterIndex - ColCntMonster;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                monsterIndex = monsterIndex + ColCntMonster >= _listedMonsters.Count ? monsterIndex + ColCntMonster - ColCntMonster : monsterIndex + ColCntMonster;
            }
            else if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                monsterIndex = monsterIndex - 1 < 0 ? monsterIndex - 1 + 1 : monsterIndex - 1;
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                monsterIndex = monsterIndex + 1 >= _listedMonsters.Count ? monsterIndex + 1 - 1 : monsterIndex + 1;
            }

            // Past a 0.3 dead zone, the left stick repeats the same moves at most once every 0.3
            // seconds through coolDown. This chain is separate from the d-pad chain, so both can
            // move in one frame.
            if (Gamepad.current.leftStick.ReadValue().y > 0.3 && coolDown <= Time.time)
            {
                monsterIndex = monsterIndex - ColCntMonster < 0 ? monsterIndex - ColCntMonster + ColCntMonster : monsterIndex - ColCntMonster;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                monsterIndex = monsterIndex + ColCntMonster >= _listedMonsters.Count ? monsterIndex + ColCntMonster - ColCntMonster : monsterIndex + ColCntMonster;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                monsterIndex = monsterIndex - 1 < 0 ? monsterIndex - 1 + 1 : monsterIndex - 1;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3 && coolDown <= Time.time)
            {
                monsterIndex = monsterIndex + 1 >= _listedMonsters.Count ? monsterIndex + 1 - 1 : monsterIndex + 1;
                coolDown = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Uses the same navigation as MonsterSelected over three columns, bounded by the relic
        /// list of the current hero passed in. With 7 relics, down from index 5 gives 8, which is
        /// out of range, so the index stays 5.
        /// </summary>
        private void TalentSelected(List<Relic> Relics)
        {
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                talentIndex = talentIndex - ColCntRelic < 0 ? talentIndex - ColCntRelic + ColCntRelic : talentIndex - ColCntRelic;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                talentIndex = talentIndex + ColCntRelic >= Relics.Count ? talentIndex + ColCntRelic - ColCntRelic : talentIndex + ColCntRelic;
            }
            else if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                talentIndex = talentIndex - 1 < 0 ? talentIndex - 1 + 1 : talentIndex - 1;
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                talentIndex = talentIndex + 1 >= Relics.Count ? talentIndex + 1 - 1 : talentIndex + 1;
            }

            if (Gamepad.current.leftStick.ReadValue().y > 0.3 && coolDown <= Time.time)
            {
                talentIndex = talentIndex - ColCntRelic < 0 ? talentIndex - ColCntRelic + ColCntRelic : talentIndex - ColCntRelic;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                talentIndex = talentIndex + ColCntRelic >= Relics.Count ? talentIndex + ColCntRelic - ColCntRelic : talentIndex + ColCntRelic;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                talentIndex = talentIndex - 1 < 0 ? talentIndex - 1 + 1 : talentIndex - 1;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3 && coolDown <= Time.time)
            {
                talentIndex = talentIndex + 1 >= Relics.Count ? talentIndex + 1 - 1 : talentIndex + 1;
                coolDown = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Uses the same navigation over five columns and the whole pill list. With 12 pills, down
        /// from 9 gives 14, so the index stays 9, while down from 6 gives 11.
        /// </summary>
        private void PillSelected()
        {
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                pillIndex = pillIndex - ColCntPill < 0 ? pillIndex - ColCntPill + ColCntPill : pillIndex - ColCntPill;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                pillIndex = pillIndex + ColCntPill >= _listedPills.Count ? pillIndex + ColCntPill - ColCntPill : pillIndex + ColCntPill;
            }
            else if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                pillIndex = pillIndex - 1 < 0 ? pillIndex - 1 + 1 : pillIndex - 1;
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                pillIndex = pillIndex + 1 >= _listedPills.Count ? pillIndex + 1 - 1 : pillIndex + 1;
            }

            if (Gamepad.current.leftStick.ReadValue().y > 0.3 && coolDown <= Time.time)
            {
                pillIndex = pillIndex - ColCntPill < 0 ? pillIndex - ColCntPill + ColCntPill : pillIndex - ColCntPill;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                pillIndex = pillIndex + ColCntPill >= _listedPills.Count ? pillIndex + ColCntPill - ColCntPill : pillIndex + ColCntPill;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                pillIndex = pillIndex - 1 < 0 ? pillIndex - 1 + 1 : pillIndex - 1;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3 && coolDown <= Time.time)
            {
                pillIndex = pillIndex + 1 >= _listedPills.Count ? pillIndex + 1 - 1 : pillIndex + 1;
                coolDown = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Uses the same navigation over five columns and the whole item list.
        /// </summary>
        private void ItemSelected()
        {
            if (Gamepad.current.dpad.up.wasPressedThisFrame)
            {
                itemIndex = itemIndex - ColCntItem < 0 ? itemIndex - ColCntItem + ColCntItem : itemIndex - ColCntItem;
            }
            else if (Gamepad.current.dpad.down.wasPressedThisFrame)
            {
                itemIndex = itemIndex + ColCntItem >= _listedItems.Count ? itemIndex + ColCntItem - ColCntItem : itemIndex + ColCntItem;
            }
            else if (Gamepad.current.dpad.left.wasPressedThisFrame)
            {
                itemIndex = itemIndex - 1 < 0 ? itemIndex - 1 + 1 : itemIndex - 1;
            }
            else if (Gamepad.current.dpad.right.wasPressedThisFrame)
            {
                itemIndex = itemIndex + 1 >= _listedItems.Count ? itemIndex + 1 - 1 : itemIndex + 1;
            }

            if (Gamepad.current.leftStick.ReadValue().y > 0.3 && coolDown <= Time.time)
            {
                itemIndex = itemIndex - ColCntItem < 0 ? itemIndex - ColCntItem + ColCntItem : itemIndex - ColCntItem;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().y < -0.3f && coolDown <= Time.time)
            {
                itemIndex = itemIndex + ColCntItem >= _listedItems.Count ? itemIndex + ColCntItem - ColCntItem : itemIndex + ColCntItem;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x < -0.3f && coolDown <= Time.time)
            {
                itemIndex = itemIndex - 1 < 0 ? itemIndex - 1 + 1 : itemIndex - 1;
                coolDown = Time.time + 0.3f;
            }
            else if (Gamepad.current.leftStick.ReadValue().x > 0.3 && coolDown <= Time.time)
            {
                itemIndex = itemIndex + 1 >= _listedItems.Count ? itemIndex + 1 - 1 : itemIndex + 1;
                coolDown = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Does nothing until at least one card exists, so the spring-back and bar sync start only
        /// after CreateCard has added entries.
        /// </summary>
        void LateUpdate()
        {
            if (_listedCards == null || _listedCards.Count == 0)
            {
                return;
            }

            GameObject viewToRoll = displayType switch
            {
                CodexDisplayType.Cards => rootCardView,     // 卡牌
                CodexDisplayType.Talents => rootRelicView,      // 心法
                CodexDisplayType.Pills => rootPillView,          // 丹药
                CodexDisplayType.Items => rootItemView,        // 道具
                CodexDisplayType.Monsters => rootMonsterView, // 妖怪
                _ => rootCardView
            };

            // 超出滚动范围时回弹
            if (viewToRoll.transform.position.y < -scrollLimit)
            {
                // Outside ±scrollLimit, the view moves back each frame by a share of the overshoot
                // equal to deltaTime × 20. At 60 fps that share is a third, so an overshoot of 0.9
                // shrinks by 0.3 in one frame and eases toward the limit.
                Vector3 viewPosition = viewToRoll.transform.position;
                viewPosition += new Vector3(0, Time.deltaTime * RewindSpeed * (-scrollLimit - viewPosition.y), 0);
                viewToRoll.transform.position = viewPosition;
            }
            else if (viewToRoll.transform.position.y > scrollLimit)
            {
                Vector3 viewPosition = viewToRoll.transform.position;
                viewPosition -= new Vector3(0, Time.deltaTime * RewindSpeed * (viewPosition.y - scrollLimit), 0);
                viewToRoll.transform.position = viewPosition;
            }

            // Keeps the bar matched to the view after wheel, drag or spring-back moves.
            if (scrollBar != null && scrollBar.activeSelf)
            {
                UpdateScrollBarPosition(viewToRoll);
            }
        }

        /// <summary>
        /// Toggles one character-select menu with a slide. An active menu is deactivated and slid
        /// out to the right; an inactive one is slid in from the left without being activated here.
        /// The animation task is stored in MainMenuManager.lastTask and awaited, and the menu's 标题
        /// text is set to the localized title only if the menu is active afterwards.
        /// </summary>
        public async void ToggleCharaSelectMenu(int idx, string title = "")
        {
            // 显示菜单
            if (playerCharaSelectMenus[idx].activeSelf)
            {
                playerCharaSelectMenus[idx].SetActive(false);
                MainMenuManager.Instance.lastTask = (playerCharaSelectMenus[idx].transform,
                    MainMenuManager.Instance.FadeOutAndMove(playerCharaSelectMenus[idx].transform, "right",
                        false, 0.2f, 0.5f));
                await MainMenuManager.Instance.lastTask.Item2;
            }
            else
            {
                MainMenuManager.Instance.lastTask = (playerCharaSelectMenus[idx].transform,
                    MainMenuManager.Instance.FadeOutAndMove(playerCharaSelectMenus[idx].transform, "left", true, 0.2f,
                        0.5f));
                await MainMenuManager.Instance.lastTask.Item2;
            }

            if (playerCharaSelectMenus[idx].activeSelf)
            {
                playerCharaSelectMenus[idx].transform.Find("标题").GetComponent<TextMeshPro>().text =
                    DataManager.GetTextForCurLangById(title);
            }
        }

        /// <summary>
        /// Toggles the category menu. Closing also closes character menu 0, then, after the
        /// slide-out, falls back to MenuSelected unless a list or history state has been set in the
        /// meantime. Callers in Update set a list state right after calling this, while the await
        /// is pending, which is why that check keeps their state.
        /// </summary>
        public async void ToggleCategorySelectMenu()
        {
            // 显示菜单
            if (categoryMenu.activeSelf)
            {
                if (playerCharaSelectMenus[0].activeSelf)
                {
                    ToggleCharaSelectMenu(0);
                }

                categoryMenu.SetActive(false);
                MainMenuManager.Instance.lastTask = (categoryMenu.transform,
                    MainMenuManager.Instance.FadeOutAndMove(categoryMenu.transform, "right", false, 0.2f,
                        0.5f));
                await MainMenuManager.Instance.lastTask.Item2;
                if (MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.CardSelected &&
                    MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.PillSelected &&
                    MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.ItemSelected &&
                    MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.TalentSelected &&
                    MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.MonsterSelected &&
                    MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.HistorySelected)
                {
                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                }
            }
            else
            {
                // Opening slides the menu in, then makes its five buttons the gamepad's
                // second-menu list in the order 牌组, 心法, 丹药, 道具, 妖怪, with the first focused and the
                // state set to CodexSelected.
                MainMenuManager.Instance.lastTask = (categoryMenu.transform,
                    MainMenuManager.Instance.FadeOutAndMove(categoryMenu.transform, "left", true, 0.2f, 0.5f));
                await MainMenuManager.Instance.lastTask.Item2;
                MainMenuManager.Instance.secondMenuIndex = 0;
                MainMenuManager.Instance.secondMenu = new List<GameObject>()
                {
                    categoryMenu.transform.Find("牌组").gameObject,
                    categoryMenu.transform.Find("心法").gameObject,
                    categoryMenu.transform.Find("丹药").gameObject,
                    categoryMenu.transform.Find("道具").gameObject,
                    categoryMenu.transform.Find("妖怪").gameObject,
                };
                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.CodexSelected;
            }
        }


        // 显示方法：激活物体并启用所有相关的碰撞器
        private async void Show(string heroId, bool backGroundChange = true)
        {
            // Opens a list for displayType and heroId. It records the hero, optionally raises the
            // background, sets the gaps and standing art, fills the title and hero buttons, and
            // computes scrollLimit. It then places the root view and reveals and animates that
            // category's entries. Only the card and talent entries depend on the hero.
            GameManager.Instance.HeroId = heroId;
            // 打开的时候背景弹出
            isShowing = true;
            if (backGroundChange)
            {
                _black.gameObject.SetActive(true);
                _backGround.gameObject.SetActive(true);
            }

            SfxManager.Instance.PlaySfx("打开牌堆");
            // Gaps are set before any position is computed, because GetPositionX and GetPositionY
            // read these fields. Negative values make neighbours overlap.
            _horizontalGap = displayType switch
            {
                CodexDisplayType.Cards => -0.2f, // 卡牌
                CodexDisplayType.Talents => 1.5f, // 心法
                CodexDisplayType.Pills => 0f,    // 丹药
                CodexDisplayType.Items => 0f,    // 道具
                CodexDisplayType.Monsters => 0f, // 妖怪
                _ => throw new ArgumentOutOfRangeException()
            };
            _verticalGap = displayType switch
            {
                CodexDisplayType.Cards => -0.2f,      // 卡牌
                CodexDisplayType.Talents => 0.2f,      // 心法
                CodexDisplayType.Pills => -0.2f,          // 丹药
                CodexDisplayType.Items => -0.2f,        // 道具
                CodexDisplayType.Monsters => -0.219f, // 妖怪
                _ => throw new ArgumentOutOfRangeException()
            };
            int heroIdx = 0;
            // Chooses the standing art and heroIdx, the index into the per-hero row counts. An id
            // not listed here leaves heroIdx at 0 and heroStanding as it was.
            switch (heroId) // 更改立绘
            {
                case "侍卫":
                {
                    heroStanding = heroStanding0;
                    heroIdx = 0;
                    break;
                }
                case "道士":
                {
                    heroStanding = heroStanding1;
                    heroIdx = 1;
                    break;
                }
                case "巫女":
                {
                    heroStanding = heroStanding2;
                    heroIdx = 2;
                    break;
                }
                case "龙妹":
                {
                    heroStanding = heroStanding3;
                    heroIdx = 3;
                    break;
                }
                case "盗贼":
                {
                    heroStanding = heroStanding4;
                    heroIdx = 4;
                    break;
                }
            }

            // Standing art and hero buttons appear only for the two per-hero categories.
            heroStanding.SetActive(displayType == CodexDisplayType.Cards || displayType == CodexDisplayType.Talents);
            tooltip = displayType switch
            {
                CodexDisplayType.Cards => tooltipCardText,      // 卡牌
                CodexDisplayType.Pills => tooltipPillText,       // 丹药
                CodexDisplayType.Talents => tooltipRelicText,     // 心法
                CodexDisplayType.Items => tooltipItemText,     // 道具
                CodexDisplayType.Monsters => tooltipMonsterText, // 妖怪
                _ => throw new InvalidOperationException()
            };
            tooltip.gameObject.SetActive(true);
            HeroBtn.SetActive(displayType == CodexDisplayType.Cards || displayType == CodexDisplayType.Talents);
            returnBtn.SetActive(true);
            // For cards and talents the title is the hero's name plus a localized suffix; the
            // other categories use a localized name alone.
            string tooltipString = displayType switch
            {
                CodexDisplayType.Cards => DataManager.Instance.Get<Hero_>(heroId, true).Name + DataManager.GetTextForCurLangById(" 卡牌表"),      // 卡牌
                CodexDisplayType.Talents => DataManager.Instance.Get<Hero_>(heroId, true).Name + DataManager.GetTextForCurLangById(" 心法"),      // 心法
                CodexDisplayType.Pills => DataManager.GetTextForCurLangById("丹药"),       // 丹药
                CodexDisplayType.Items => DataManager.GetTextForCurLangById("道具"),     // 道具
                CodexDisplayType.Monsters => DataManager.GetTextForCurLangById("妖怪图鉴"), // 妖怪
                _ => ""
            };

            int num = displayType switch
            {
                CodexDisplayType.Cards => 0,      // 卡牌
                CodexDisplayType.Talents => 1,      // 心法
                CodexDisplayType.Pills => 2,          // 丹药
                CodexDisplayType.Items => 3,        // 道具
                CodexDisplayType.Monsters => 4, // 妖怪
                _ => throw new InvalidOperationException()
            };
            // Entry size for this category, used in the grid height below.
            Vector3 size = num switch
            {
                0 => _cardSize,
                1 => _relicSize,
                2 => _pillSize,
                3 => _itemSize,
                4 => _monsterSize,
                _ => throw new InvalidOperationException()
            };
            tooltip.text = tooltipString;
            // Each hero button shows its Picked child when it is the current hero and its Unpicked
            // child otherwise.
            HeroBtn.transform.Find("侍卫").Find("Picked").gameObject.SetActive(heroId == "侍卫");
            HeroBtn.transform.Find("侍卫").Find("Unpicked").gameObject.SetActive(heroId != "侍卫");
            HeroBtn.transform.Find("道士").Find("Picked").gameObject.SetActive(heroId == "道士");
            HeroBtn.transform.Find("道士").Find("Unpicked").gameObject.SetActive(heroId != "道士");
            HeroBtn.transform.Find("巫女").Find("Picked").gameObject.SetActive(heroId == "巫女");
            HeroBtn.transform.Find("巫女").Find("Unpicked").gameObject.SetActive(heroId != "巫女");
            HeroBtn.transform.Find("龙妹").Find("Picked").gameObject.SetActive(heroId == "龙妹");
            HeroBtn.transform.Find("龙妹").Find("Unpicked").gameObject.SetActive(heroId != "龙妹");
            HeroBtn.transform.Find("盗贼").Find("Picked").gameObject.SetActive(heroId == "盗贼");
            HeroBtn.transform.Find("盗贼").Find("Unpicked").gameObject.SetActive(heroId != "盗贼");

            // 设置滚动上限
            int rowCnt = displayType switch
            {
                CodexDisplayType.Talents => _rowCntRelic[heroIdx],      // 心法
                CodexDisplayType.Pills => _rowCntPill,          // 丹药
                CodexDisplayType.Items => _rowCntItem,        // 道具
                CodexDisplayType.Cards => _rowCnt[heroIdx],      // 卡牌
                CodexDisplayType.Monsters => _rowCntMonster, // 妖怪
                _ => throw new InvalidOperationException()
            };
            // scrollLimit is the world y at 21% of screen height plus half the grid height,
            // floored at 0. For example, if that point is at y = -2.9 and four rows of height 3
            // with gap -0.2 give 12 - 0.6 = 11.4, the limit is -2.9 + 5.7 = 2.8. A single row
            // gives 1.5 - 2.9 < 0, so the limit is 0 and the list cannot scroll.
            if (Camera.main != null)
            {
                scrollLimit = Mathf.Max(Camera.main.ScreenToWorldPoint(new Vector3(0, 0.21f * Screen.height)).y +
                                        (size.y * rowCnt + _verticalGap * (rowCnt - 1)) / 2, 0);
            }

            GameObject viewToRoll = displayType switch
            {
                CodexDisplayType.Cards => rootCardView,     // 卡牌
                CodexDisplayType.Talents => rootRelicView,      // 心法
                CodexDisplayType.Pills => rootPillView,          // 丹药
                CodexDisplayType.Items => rootItemView,        // 道具
                CodexDisplayType.Monsters => rootMonsterView, // 妖怪
                _ => throw new InvalidOperationException()
            };
            // The view starts scrollLimit below home. With a home y of 0 that is the -scrollLimit
            // end, which UpdateScrollBarPosition maps to the top of the bar.
            viewToRoll.transform.position = _oldPosition - new Vector3(0, scrollLimit, 0);
            scroll.SetActive(true);
            scrollBar.SetActive(true);
            switch (displayType)
            {
                case CodexDisplayType.Cards: // 卡牌
                {
                    rootCardView.transform.position = _oldPosition - new Vector3(0, scrollLimit, 0);
                    blackMaskShort.SetActive(true);
                    // Cards are filtered by CardColor and placed by their index in that filtered
                    // list, so each hero's grid starts at column 0 of row 0 wherever its cards sit
                    // in _listedCards.
                    List<Card> c = _listedCards.Where(x => x.Config.CardColor == heroId).ToList();
                    for (int i = 0; i < c.Count; i++)
                    {
                        Card cv = c[i];
                        Vector3 targetPosition = new Vector3(GetPositionX(i % ColCntCard, 0),
                            GetPositionY(i / ColCntCard, heroIdx, 0), 5);
                        // offset.y lies between -0.7 and -0.4. With From(), each entry tweens over
                        // 0.2 s from that far below its target up into place, so the random part
                        // staggers the rise.
                        Vector3 offset = new Vector3(0, -UnityEngine.Random.Range(0, 0.3f) - 0.4f, 5);
                        cv.CardView.gameObject.SetActive(true);
                        cv.CardView.transform.position = targetPosition + rootCardView.transform.position;
                        cv.CardView.transform.DOBlendableLocalMoveBy(new Vector3(offset.x, offset.y, 0), 0.2f).From();
                    }

                    break;
                }
                case CodexDisplayType.Talents:
                {
                    List<Relic> c = _listedRelics.Where(x => x.heroColor == heroId).ToList();
                    rootRelicView.transform.position = _oldPosition - new Vector3(0, scrollLimit, 0);
                    blackMaskShort.SetActive(true);
                    for (int i = 0; i < c.Count; i++)
                    {
                        var card = c[i].transform;
                        Vector3 targetPosition = new Vector3(GetPositionX(i % ColCntRelic, 1), GetPositionY(i / ColCntRelic, heroIdx, 1), 5);
                        Vector3 offset = new Vector3(0, -UnityEngine.Random.Range(0, 0.3f) - 0.4f, 5);
                        card.gameObject.SetActive(true);
                        card.transform.position = targetPosition + rootRelicView.transform.position;
                        card.transform.DOBlendableLocalMoveBy(new Vector3(offset.x, offset.y, 0), 0.2f).From();
                    }

                    break;
                }
                case CodexDisplayType.Pills:
                {
                    // Pills, items and monsters shift their root 3 units left of the home x and
                    // use the long mask, while cards and talents use the short mask.
                    rootPillView.transform.position = _oldPosition - new Vector3(3, scrollLimit, 0);
                    blackMaskLong.SetActive(true);
                    for (int i = 0; i < _listedPills.Count; i++)
                    {
                        Component card = _listedPills[i];
                        Vector3 targetPosition = new Vector3(GetPositionX(i % ColCntPill, 2), GetPositionY(i / ColCntPill, heroIdx, 2), 5);
                        Vector3 offset = new Vector3(0, -UnityEngine.Random.Range(0, 0.3f) - 0.4f, 5);
                        card.gameObject.SetActive(true);
                        card.transform.position = targetPosition + rootPillView.transform.position;
                        card.transform.DOBlendableLocalMoveBy(new Vector3(offset.x, offset.y, 0), 0.2f).From();
                    }

                    break;
                }
                case CodexDisplayType.Items:
                {
                    rootItemView.transform.position = _oldPosition - new Vector3(3, scrollLimit, 0);
                    blackMaskLong.SetActive(true);
                    for (int i = 0; i < _listedItems.Count; i++)
                    {
                        Component card = _listedItems[i];
                        Vector3 targetPosition = new Vector3(GetPositionX(i % ColCntItem, 3), GetPositionY(i / ColCntItem, heroIdx, 3), 5);
                        Vector3 offset = new Vector3(0, -UnityEngine.Random.Range(0, 0.3f) - 0.4f, 5);
                        card.gameObject.SetActive(true);
                        card.transform.position = targetPosition + rootItemView.transform.position;
                        card.transform.DOBlendableLocalMoveBy(new Vector3(offset.x, offset.y, 0), 0.2f).From();
                    }

                    break;
                }
                case CodexDisplayType.Monsters:
                {
                    rootMonsterView.transform.position = _oldPosition - new Vector3(3, scrollLimit, 0);
                    blackMaskLong.SetActive(true);
                    for (int i = 0; i < _listedMonsters.Count; i++)
                    {
                        Monster card = _listedMonsters[i];
                        Vector3 targetPosition = new Vector3(GetPositionX(i % ColCntMonster, 4), GetPositionY(i / ColCntMonster, heroIdx, 4), 5);
                        Vector3 offset = new Vector3(0, -UnityEngine.Random.Range(0, 0.3f) - 0.4f, 5);
                        card.gameObject.SetActive(true);
                        card.transform.position = targetPosition + rootMonsterView.transform.position;
                        card.transform.DOBlendableLocalMoveBy(new Vector3(offset.x, offset.y, 0), 0.2f).From();
                        // A monster counts as known when its killCount entry is not -1 or the 图鉴全亮
                        // flag is on. Known monsters show their portrait and name and the rest
                        // show the question-mark versions, which the click and gamepad paths check
                        // before opening details.
                        card.transform.Find("头像 问号").gameObject.SetActive(
                            GameManager.Instance.killCount[card.config.id] == -1 && !GameManager.Instance.图鉴全亮);
                        card.transform.Find("怪物名 问号").gameObject.SetActive(
                            GameManager.Instance.killCount[card.config.id] == -1 && !GameManager.Instance.图鉴全亮);
                        card.transform.Find("头像").gameObject.SetActive(GameManager.Instance.killCount[card.config.id] != -1 ||
                                                                         GameManager.Instance.图鉴全亮);
                        card.transform.Find("怪物名").gameObject.SetActive(
                            GameManager.Instance.killCount[card.config.id] != -1 || GameManager.Instance.图鉴全亮);
                    }

                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Closes the open list. It hides both masks and any open card-info panel, resets the card
        /// root to its home position and deactivates the entries of all five categories. When
        /// backGroundChange is true it also hides the background, scroll controls, hero buttons and
        /// return button. Finally it slides the main menu's MenuBtnList back in and, after that
        /// animation, sets MenuSelected unless notChangeState is true.
        /// </summary>
        private async void Hide(bool backGroundChange = true, bool notChangeState = false)
        {
            blackMaskLong.SetActive(false);
            blackMaskShort.SetActive(false);
            if (isShowing && CardInfoManager.Instance.IsShowed)
            {
                CardInfoManager.Instance.Hide();
                CardInfoManager.Instance.ShowOthers();
            }

            if (backGroundChange)
            {
                _black.gameObject.SetActive(false);
                _backGround.GetComponent<Anim_FadeOut>().FadeOut(true);
            }

            rootCardView.transform.position = _oldPosition;
            // The closing sound plays only once cards have been created.
            if (_listedCards.Count > 0)
            {
                SfxManager.Instance.PlaySfx("关上牌堆");
            }

            foreach (Card t in _listedCards)
            {
                t.CardView.gameObject.SetActive(false);
            }

            foreach (Relic t in _listedRelics)
            {
                t.gameObject.SetActive(false);
            }

            foreach (Pill t in _listedPills)
            {
                t.gameObject.SetActive(false);
            }

            foreach (CodexItem t in _listedItems)
            {
                t.gameObject.SetActive(false);
            }

            foreach (Monster mon in _listedMonsters)
            {
                mon.gameObject.SetActive(false);
            }

            // tooltip is assigned in Show, so this line expects Show to have run at least once.
            tooltip.gameObject.SetActive(false);
            if (backGroundChange)
            {
                scroll.SetActive(false);
                scrollBar.SetActive(false);
                HeroBtn.SetActive(false);
                returnBtn.SetActive(false);
            }

            heroStanding.SetActive(false);
            isShowing = false;
            // Looks up the scene object by name on each call, so it needs an active object named
            // MainPage with a MenuBtnList child.
            Transform menuTransform = GameObject.Find("MainPage").transform.Find("MenuBtnList");
            MainMenuManager.Instance.lastTask = (menuTransform,
                MainMenuManager.Instance.FadeOutAndMove(menuTransform, "right", true, 0.2f, 0f, true));
            await MainMenuManager.Instance.lastTask.Item2;
            if (!notChangeState)
            {
                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
            }
        }

        /// <summary>
        /// Vertical gap between rows. Show sets it per category before layout, and a negative value
        /// makes rows overlap.
        /// </summary>
        private float _verticalGap = -0.2f;

        /// <summary>
        /// Returns the x of column y (the parameter is the column index) in a row of cnt columns
        /// centred on 0. The width is _cardSize.x for every category; only the column count and
        /// _horizontalGap change. For example, with a width of 2, gap -0.2 and 5 columns, the row
        /// spans 10 - 0.8 = 9.2, the first centre is -4.6 + 1 = -3.6, and each next column adds
        /// 1.8.
        /// </summary>
        private float GetPositionX(int y, int colType)
        {
            int cnt = colType switch
            {
                0 => ColCntCard,
                1 => ColCntRelic,
                2 => ColCntPill,
                3 => ColCntItem,
                4 => ColCntMonster,
                _ => throw new InvalidOperationException()
            };
            float ret = -(_cardSize.x * cnt + _horizontalGap * (cnt - 1)) / 2 + _cardSize.x / 2 +
                        y * (_horizontalGap + _cardSize.x);
            // Monsters ignore that formula and use two fixed columns, at -3.5144 and -3.5144 +
            // 7.425 = 3.9106.
            if (colType == 4)
            {
                ret = -3.5144f + y * (7.425f);
            }

            return ret;
        }

        /// <summary>
        /// Returns the y of row x (the parameter is the row index) in a grid centred on 0, top row
        /// first. The row count follows displayType and the size follows colType. With height 3,
        /// gap -0.2 and 4 rows, half the grid height is 11.4 / 2 = 5.7, so row 0 sits at 5.7 - 1.5
        /// = 4.2 and each row below is 2.8 lower, ending at -4.2. For cards and talents, heroIdx
        /// must index an entry the Create coroutines added.
        /// </summary>
        private float GetPositionY(int x, int heroIdx, int colType)
        {
            int rowCnt = displayType switch
            {
                CodexDisplayType.Talents => _rowCntRelic[heroIdx],      // 心法
                CodexDisplayType.Pills => _rowCntPill,          // 丹药
                CodexDisplayType.Items => _rowCntItem,        // 道具
                CodexDisplayType.Cards => _rowCnt[heroIdx],      // 卡牌
                CodexDisplayType.Monsters => _rowCntMonster, // 妖怪
                _ => throw new InvalidOperationException()
            };
            Vector3 size = colType switch
            {
                0 => _cardSize,
                1 => _relicSize,
                2 => _pillSize,
                3 => _itemSize,
                4 => _monsterSize,
                _ => throw new InvalidOperationException()
            };
            return (size.y * rowCnt + _verticalGap * (rowCnt - 1)) / 2 - size.y / 2 - x * (_verticalGap + size.y);
        }

        /// <summary>
        /// Maps the view's y in [-scrollLimit, scrollLimit] onto the bar's track in reverse, so
        /// -scrollLimit puts the bar at 2.55 and +scrollLimit at -4.95. InverseLerp clamps, and
        /// with scrollLimit 0 it returns 0, which parks the bar at the top.
        /// </summary>
        private void UpdateScrollBarPosition(GameObject viewToRoll)
        {
            if (viewToRoll == null || scrollBar == null || !scrollBar.activeSelf)
            {
                return;
            }

            // viewToRoll的y范围
            float minViewToRollY = -scrollLimit;
            float maxViewToRollY = scrollLimit;

            //根据viewToRoll当前y值计算其在范围内的相对位置
            float viewToRollRelativePosition =
                Mathf.InverseLerp(minViewToRollY, maxViewToRollY, viewToRoll.transform.position.y);

            // scrollBar的y范围
            float minScrollBarY = -4.95f;
            float maxScrollBarY = 2.55f;

            // 使用viewToRollRelativePosition确定scrollBar的相应y位置
            float scrollBarRelativeY = Mathf.Lerp(maxScrollBarY, minScrollBarY, viewToRollRelativePosition);

            Vector3 scrollBarPosition = scrollBar.transform.position;
            scrollBarPosition.y = scrollBarRelativeY;
            scrollBar.transform.position = scrollBarPosition;
        }

        /// <summary>
        /// Inverse of UpdateScrollBarPosition. A bar at -1.2 is (2.55 + 1.2) / 7.5 = 0.5 along the
        /// track, so the view goes to the middle of [-scrollLimit, scrollLimit], y = 0.
        /// </summary>
        private void UpdateTextPosition(GameObject viewToRoll)
        {
            if (viewToRoll == null || !scrollBar.activeSelf)
            {
                return;
            }

            float minViewToRollY = -scrollLimit;
            float maxViewToRollY = scrollLimit;

            float scrollBarRelativePosition =
                Mathf.InverseLerp(2.55f, -4.95f, scrollBar.transform.position.y);

            float viewToRollY = Mathf.Lerp(minViewToRollY, maxViewToRollY, scrollBarRelativePosition);

            Vector3 viewToRollPosition = viewToRoll.transform.position;
            viewToRollPosition.y = viewToRollY;
            viewToRoll.transform.position = viewToRollPosition;
        }


        /// <summary>
        /// True from Show until Hide. The return button, Escape and the card-info close in Hide all
        /// check it.
        /// </summary>
        public bool isShowing;
        /// <summary>
        /// Standing art currently in use, one of heroStanding0 to heroStanding4 chosen in Show;
        /// Hide turns it off.
        /// </summary>
        [SerializeField] private GameObject heroStanding;
        [SerializeField] private GameObject heroStanding0;
        [SerializeField] private GameObject heroStanding1;
        [SerializeField] private GameObject heroStanding2;
        [SerializeField] private GameObject heroStanding3;
        [SerializeField] private GameObject heroStanding4;
        [SerializeField] public GameObject returnBtn;
        /// <summary>
        /// Parents of each category's entries; moving one of these scrolls its whole grid.
        /// </summary>
        public GameObject rootCardView;
        public GameObject rootRelicView;
        public GameObject rootPillView;
        public GameObject rootItemView;
        public GameObject rootMonsterView;
        /// <summary>
        /// Holds the MonstersManager that shows a single monster's details.
        /// </summary>
        public GameObject Monsters;
        [SerializeField] private GameObject categoryMenu;
        [SerializeField] private GameObject[] playerCharaSelectMenus;
        /// <summary>
        /// Category buttons by index: 0 cards, 1 monsters, 2 talents, 3 pills and 4 items, as
        /// matched in Update.
        /// </summary>
        [SerializeField] private GameObject[] categoryBtns;
        [SerializeField] private TextMeshPro tooltipCardText;
        [SerializeField] private TextMeshPro tooltipPillText;
        [SerializeField] private TextMeshPro tooltipItemText;
        [SerializeField] private TextMeshPro tooltipRelicText;
        [SerializeField] private TextMeshPro tooltipMonsterText;
        private TextMeshPro tooltip;
        /// <summary>
        /// Parent of the hero buttons; each button is a child named by hero id, with Picked and
        /// Unpicked children.
        /// </summary>
        public GameObject HeroBtn;
        [SerializeField] private GameObject relicPrefab;
        [SerializeField] private GameObject pillPrefab;
        [SerializeField] private GameObject itemPrefab;
        [SerializeField] private GameObject monsterPrefab;

        /// <summary>
        /// Row counts from the Create coroutines. The two lists have one entry per hero, in hero
        /// index order.
        /// </summary>
        private int _rowCntPill = 0; //总排数
        private int _rowCntItem = 0; //总排数
        private int _rowCntMonster = 0; //总排数
        private List<int> _rowCnt = null; //记录所有排数
        private List<int> _rowCntRelic = null; //记录心法的所有排数
        /// <summary>
        /// Column counts per category; each also sets the row step of the gamepad navigation.
        /// </summary>
        private const int ColCntCard = 5; // 每排固定5个卡牌
        private const int ColCntRelic = 3; // 每排固定3个心法
        private const int ColCntPill = 5; // 每排固定5个丹药
        private const int ColCntItem = 5; // 每排固定5个道具
        private const int ColCntMonster = 2; // 每排固定2个妖怪
        private float _horizontalGap = 0; // 显示的水平间距
        private const float RandomYCap = 0.3f;  // 随机上下浮动
        private const float BottomBlankRate = 0.21f;
        private const float ScrollSpeed = 1f;   // 滚动速度
        /// <summary>
        /// Multiplied by deltaTime in LateUpdate to give the share of the overshoot removed each
        /// frame when the view is past ±scrollLimit.
        /// </summary>
        private const float RewindSpeed = 20f;   // 回弹速度
        /// <summary>
        /// The category Show lays out and Update scrolls; GetPositionY also reads it to pick the
        /// row count.
        /// </summary>
        [SerializeField] private CodexDisplayType displayType;    // 当前显示的图鉴类型

        /// <summary>
        /// Background pair toggled by Show and Hide when backGroundChange is true; _backGround
        /// closes through its Anim_FadeOut component.
        /// </summary>
        [SerializeField] public GameObject _black;
        [SerializeField] private GameObject _backGround;
        private Vector3 _cardSize; // 卡牌大小
        private Vector3 _relicSize; // 心法大小
        private Vector3 _pillSize; // 丹药大小
        private Vector3 _itemSize; // 道具大小
        private Vector3 _monsterSize; // 妖怪大小
        /// <summary>
        /// Home position for the root views, taken from rootCardView in Awake.
        /// </summary>
        private Vector3 _oldPosition;
        /// <summary>
        /// scroll is the collider clicked to start a drag, and scrollBar is the handle moved along
        /// the track between -4.95 and 2.55.
        /// </summary>
        public GameObject scroll;
        public GameObject scrollBar;
        private bool isDragging = false;

        /// <summary>
        /// The long mask goes with pills, items and monsters, and the short mask with cards and
        /// talents; Hide turns both off.
        /// </summary>
        public GameObject blackMaskLong;
        public GameObject blackMaskShort;
    }
}
