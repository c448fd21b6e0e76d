/*
 * Drives the challenge category submenu of the main menu, reacting each frame to either a gamepad
 * confirm press on the highlighted entry or a mouse click on a button collider. Each button leads
 * to matchmaking, workshop, custom mode, daily mode, history or match cancel. Custom and daily
 * modes first ask through ConfirmationManager whether to drop an existing saved run, borrowing the
 * dialog's title text and restoring it afterward. ToggleCategorySelectMenu animates the submenu in
 * or out and, when opening, rebuilds MainMenuManager's gamepad list. MainMenuManager.selectedState
 * is the shared state that picks the input branch and is read again after each toggle animation.
 */
using UnityEngine.InputSystem;using UnityEngine;

using System.Collections.Generic;using System.Threading.Tasks;
namespace DeckBuildingGame
{
    public class ChallengeManager : MonoBehaviour
    {
        public static ChallengeManager Instance { get; private set; }

        /// <summary>
        /// Matched by reference in Update: index 0 starts matchmaking, 1 custom mode, 2 workshop, 3
        /// daily mode, 4 history, so the array needs at least five entries.
        /// </summary>
        public GameObject[] categoryBtns;
        public GameObject QuitBtn;
        public GameObject RacePanel;

        /// <summary>
        /// Its activeSelf decides which way ToggleCategorySelectMenu animates, and its children are
        /// found by name when the menu opens.
        /// </summary>
        [SerializeField] 
        GameObject categoryMenu;

        void Awake() {
            Instance = this;
        }

        /// <summary>
        /// Being async void, a branch that awaits finishes in later frames while Update keeps being
        /// called every frame, so state set before an await decides what those later calls do.
        /// </summary>
        async void Update(){
            // The gamepad path runs only in controller mode while the submenu holds focus; every
            // other case, including controller mode in another state, falls to the mouse path.
            if (GameManager.Instance.ControllerInputMode && MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.ChallengeSelected){
                // The highlighted object comes from the list and index that
                // ToggleCategorySelectMenu fills when the submenu opens.
                GameObject selectedBtn = MainMenuManager.Instance.secondMenu[MainMenuManager.Instance.secondMenuIndex];
                if (Gamepad.current.buttonSouth.wasPressedThisFrame){
                    if(selectedBtn == categoryBtns[0]) {
                        // Matching starts only when a SteamManager exists and its 匹配中 flag is
                        // false, so a press while that flag is set does nothing.
                        if(SteamManager.Instance != null && ! SteamManager.Instance.匹配中) {
                            await SteamManager.Instance.TryMatch();
                        }
                    }
                    else if(selectedBtn == categoryBtns[2]){
                        // selectedState is assigned right after the toggle call; the toggle's
                        // state check runs only after its fade is awaited, so it sees
                        // WorkShopSelected and keeps it.
                        MainMenuManager.Instance.打开创意工坊界面();

                        if(categoryMenu.activeSelf)	ToggleCategorySelectMenu();

                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.WorkShopSelected;
                    }
                    //custom mode
                    else if (selectedBtn == categoryBtns[1]){
                        // With a saved run present the player must confirm giving it up before the
                        // new mode replaces it.
                        if(SaveHelper.HasRun()){
                            // The title is reached by the child path Root then Title under the
                            // ConfirmationManager object.
                            var 放弃界面文本 = ConfirmationManager.Instance.transform.Find("Root").Find("Title").GetComponent<TMPro.TextMeshPro>();
                            // The original title is kept so the shared dialog shows its usual text
                            // again once this prompt is answered.
                            string tempText = 放弃界面文本.text;
                            // Two localized lines, looked up by id, are joined with a newline to
                            // form the prompt.
                            放弃界面文本.text = DataManager.GetTextForCurLangById("此模式会覆盖上一局的存档") + "\n" + DataManager.GetTextForCurLangById("是否放弃上一局游戏");

                            ConfirmationManager.Instance.Show();
                            // GiveUpSelected hands focus to the dialog and makes the gamepad
                            // condition above false while the answer is awaited.
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.GiveUpSelected;

                            // The awaited result picks the branch: true abandons the saved run,
                            // false returns to the submenu.
                            bool giveUp = await ConfirmationManager.Instance.Hide();
                            放弃界面文本.text = tempText;

                            if(giveUp){
                                // Order here is reset, record the abandon in play history, abandon
                                // the run, save the profile, then open the mode.
                                GameManager.Instance.ResetCanTower();
                                GameManager.Instance.PlayHistory.OnAbandonMainMenu();
                                SaveHelper.AbandonRun();
                                SaveHelper.SaveProfile();
                                MainMenuManager.Instance.选择自定模式();

                                // For this 0.01 second wait selectedState stays GiveUpSelected;
                                // the new state is assigned only afterwards.
                                await TaskHelper.Wait(0.01f);
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.CustomModeSelected;
                            }
                            else{
                                await TaskHelper.Wait(0.01f);
                                // Restoring ChallengeSelected lets the gamepad path handle the
                                // submenu again.
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.ChallengeSelected;
                            }
                        }
                        else{
                            MainMenuManager.Instance.选择自定模式();
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.CustomModeSelected;
                        }

                        // In the confirm case this runs only after the awaits above, so the
                        // toggle's later check sees the final state.
                        if(categoryMenu.activeSelf)	ToggleCategorySelectMenu();
                    }
                    //daily mode
                    else if (selectedBtn == categoryBtns[3]){
                        // Same flow as custom mode, but it opens 选择每日挑战 and ends in DailySelected.
                        if(SaveHelper.HasRun()){
                            var 放弃界面文本 = ConfirmationManager.Instance.transform.Find("Root").Find("Title").GetComponent<TMPro.TextMeshPro>();
                            string tempText = 放弃界面文本.text;
                            放弃界面文本.text = DataManager.GetTextForCurLangById("此模式会覆盖上一局的存档") + "\n" + DataManager.GetTextForCurLangById("是否放弃上一局游戏");

                            ConfirmationManager.Instance.Show();
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.GiveUpSelected;
                            bool giveUp = await ConfirmationManager.Instance.Hide();
                            放弃界面文本.text = tempText;

                            if(giveUp){
                                GameManager.Instance.ResetCanTower();
                                GameManager.Instance.PlayHistory.OnAbandonMainMenu();
                                SaveHelper.AbandonRun();
                                SaveHelper.SaveProfile();
                                MainMenuManager.Instance.选择每日挑战();

                                await TaskHelper.Wait(0.01f);
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.DailySelected;
                            }
                            else{
                                await TaskHelper.Wait(0.01f);
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.ChallengeSelected;
                            }
                        }
                        else{
                            MainMenuManager.Instance.选择每日挑战();
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.DailySelected;
                        }

                        if(categoryMenu.activeSelf)	ToggleCategorySelectMenu();
                    }
                    //record
                    else if (selectedBtn == categoryBtns[4]){
                        // Unlike the other branches this toggle is not guarded by activeSelf; with
                        // the submenu open, as it is while its buttons are picked, it closes it.
                        await TaskHelper.Wait(0.1f);
                        ToggleCategorySelectMenu();

                        // The state is set after the toggle call, so its post-fade check finds
                        // HistorySelected and leaves it.
                        HistoryPageManager.Instance.Init();
                        HistoryPageManager.Instance.ShowRunStat(false);
                        MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.HistorySelected;
                    }
                    else if(selectedBtn == QuitBtn) {
                        SteamManager.Instance.cancelMatch();
                    }
                }
            }
            else{
                // The ray goes from the main camera through the cursor against 3D physics
                // colliders; with no main camera or no hit, the else clause below handles the
                // click.
                if(Camera.main != null && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit)){
                    // The raycast runs every frame, but buttons act only on the frame the left
                    // mouse button goes down.
                    if(Input.GetKeyDown(KeyCode.Mouse0)){

                        GameObject hitObj = hit.collider.gameObject;
                        // The hit collider's own GameObject is compared, so each button object
                        // must carry its collider.
                        if(hitObj == categoryBtns[0]) {
                            if(SteamManager.Instance != null && ! SteamManager.Instance.匹配中) {
                                await SteamManager.Instance.TryMatch();
                            }
                        }
                        else if(hitObj == categoryBtns[2]){
                            MainMenuManager.Instance.打开创意工坊界面();

                            if(categoryMenu.activeSelf)	ToggleCategorySelectMenu();

                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.WorkShopSelected;
                        }
                        //custom mode
                        else if (hitObj == categoryBtns[1]){
                            if(SaveHelper.HasRun()){
                                var 放弃界面文本 = ConfirmationManager.Instance.transform.Find("Root").Find("Title").GetComponent<TMPro.TextMeshPro>();
                                string tempText = 放弃界面文本.text;
                                放弃界面文本.text = DataManager.GetTextForCurLangById("此模式会覆盖上一局的存档") + "\n" + DataManager.GetTextForCurLangById("是否放弃上一局游戏");

                                ConfirmationManager.Instance.Show();
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.GiveUpSelected;

                                bool giveUp = await ConfirmationManager.Instance.Hide();
                                放弃界面文本.text = tempText;

                                if(giveUp){
                                    GameManager.Instance.ResetCanTower();
                                    GameManager.Instance.PlayHistory.OnAbandonMainMenu();
                                    SaveHelper.AbandonRun();
                                    SaveHelper.SaveProfile();
                                    MainMenuManager.Instance.选择自定模式();

                                    await TaskHelper.Wait(0.01f);
                                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.CustomModeSelected;
                                }
                                else{
                                    await TaskHelper.Wait(0.01f);
                                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.ChallengeSelected;
                                }
                            }
                            else{
                                MainMenuManager.Instance.选择自定模式();
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.CustomModeSelected;
                            }

                            if(categoryMenu.activeSelf)	ToggleCategorySelectMenu();
                        }
                        //daily mode
                        else if (hitObj == categoryBtns[3]){
                            if(SaveHelper.HasRun()){
                                var 放弃界面文本 = ConfirmationManager.Instance.transform.Find("Root").Find("Title").GetComponent<TMPro.TextMeshPro>();
                                string tempText = 放弃界面文本.text;
                                放弃界面文本.text = DataManager.GetTextForCurLangById("此模式会覆盖上一局的存档") + "\n" + DataManager.GetTextForCurLangById("是否放弃上一局游戏");

                                ConfirmationManager.Instance.Show();
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.GiveUpSelected;
                                bool giveUp = await ConfirmationManager.Instance.Hide();
                                放弃界面文本.text = tempText;

                                if(giveUp){
                                    GameManager.Instance.ResetCanTower();
                                    GameManager.Instance.PlayHistory.OnAbandonMainMenu();
                                    SaveHelper.AbandonRun();
                                    SaveHelper.SaveProfile();
                                    MainMenuManager.Instance.选择每日挑战();

                                    await TaskHelper.Wait(0.01f);
                                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.DailySelected;
                                }
                                else{
                                    await TaskHelper.Wait(0.01f);
                                    MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.ChallengeSelected;
                                }
                            }
                            else{
                                MainMenuManager.Instance.选择每日挑战();
                                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.DailySelected;
                            }

                            if(categoryMenu.activeSelf)	ToggleCategorySelectMenu();
                        }
                        //record
                        else if (hitObj == categoryBtns[4]){
                            await TaskHelper.Wait(0.1f);
                            ToggleCategorySelectMenu();

                            HistoryPageManager.Instance.Init();
                            HistoryPageManager.Instance.ShowRunStat(false);
                            MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.HistorySelected;
                        }
                        else if(hitObj == QuitBtn) {
                            SteamManager.Instance.cancelMatch();
                        }
                        else{
                            // Clicking any other collider closes an open submenu, except
                            // ChallengeBtn, which this code leaves alone.
                            if(hit.collider.gameObject != MainMenuManager.Instance.ChallengeBtn) {
                                if(categoryMenu.activeSelf) {
                                    ToggleCategorySelectMenu();
                                }
                            }
                        }
                    }
                }
                else{
                    // When the ray hits nothing, only a left click on that frame closes an open
                    // submenu; otherwise Update returns.
                    if(! Input.GetKeyDown(KeyCode.Mouse0))	return;
                    if(categoryMenu.activeSelf) {
                        ToggleCategorySelectMenu();
                    }
                }
            }
        }

        /// <summary>
        /// Callers are not made to wait: they continue at once while the fade runs, and the state
        /// checks below happen only when it ends. The running (transform, task) pair is stored in
        /// MainMenuManager.lastTask before being awaited.
        /// </summary>
        public async void ToggleCategorySelectMenu(){
            if(categoryMenu.activeSelf) {
                // Closing passes "right" and false; opening below passes "left" and true, with the
                // other arguments equal.
                MainMenuManager.Instance.lastTask = (categoryMenu.transform,MainMenuManager.Instance.FadeOutAndMove(categoryMenu.transform, "right", false, 0.2f, 0.5f, false));
                await MainMenuManager.Instance.lastTask.Item2;

                // After the fade the state falls back to MenuSelected unless a caller has already
                // moved on. Example: a click on empty space leaves ChallengeSelected, which
                // becomes MenuSelected; the workshop branch sets WorkShopSelected during the fade,
                // which is kept.
                if(MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.WorkShopSelected
                && MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.CustomModeSelected
                && MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.DailySelected
                && MainMenuManager.Instance.selectedState != MainMenuManager.SelectedState.HistorySelected) {
                	MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
                }
            }
            else{
                MainMenuManager.Instance.lastTask = (categoryMenu.transform,MainMenuManager.Instance.FadeOutAndMove(categoryMenu.transform, "left", true, 0.2f, 0.5f, false));
                await MainMenuManager.Instance.lastTask.Item2;

                // Index 0 is RaceBtn, so the gamepad highlight starts on the match button.
                MainMenuManager.Instance.secondMenuIndex = 0;
                // Children are found by name, and this order sets gamepad navigation; it differs
                // from categoryBtns order, which is fine because Update compares objects, not
                // indices.
                MainMenuManager.Instance.secondMenu = new List<GameObject>{
                    categoryMenu.transform.Find("RaceBtn").gameObject,
                    categoryMenu.transform.Find("DailyChallenge").gameObject,
                    categoryMenu.transform.Find("CustomBtn").gameObject,
                    categoryMenu.transform.Find("WorkShopBtn").gameObject,
                    categoryMenu.transform.Find("HistoryBtn").gameObject
                };

                // Assigned only after the fade, so the gamepad path begins handling presses once
                // the submenu has finished appearing.
                MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.ChallengeSelected;
            }
        }
    }
}
