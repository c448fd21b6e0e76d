/*
 * Runs a multiplayer race mode over Steam lobbies from one scene-persistent component. Init starts
 * the Steam client and subscribes handlers for lobby chat, member leave and member join. Players
 * talk only through comma-separated lobby chat strings: the 广播 methods and 同步种子 send them, and the
 * chat handler parses them. TryMatch creates a temporary public lobby and tries up to five times
 * to join an older one; if none is joined, it makes its own lobby current and sends "Start,". The
 * lobby owner runs a one-second countdown that sends SyncTime messages, which every client mirrors
 * in the UI. currentLobby, TempLobby, idToCursorIndexMap and the 正在倒计时/已经开始竞速 flags are shared
 * across all of this, together with GameManager's players list.
 */
using Cysharp.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using Language = DeckBuildingGame.GameManager.Language;


namespace DeckBuildingGame
{
    /// <summary>
    /// Make sure to have only one SteamManager in the entire Unity Scene.
    /// </summary>
    public class SteamManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the static constructor, so it exists as soon as the type is first used.
        /// </summary>
        public static SteamManager Instance;
        public const uint appid = 1915510;
        /// <summary>
        /// Local user's Steam id, written at the end of a successful Init. It stays 0 if Init
        /// returns early or throws. Chat handlers compare sender ids against it to skip this
        /// client's own messages.
        /// </summary>
        public ulong steamid;
        /// <summary>
        /// When the local SteamId appears in this array, Init turns on GameManager.开启开发者选项.
        /// </summary>
        public ulong[] AdminIds = {
            76561198139627247, 
            76561198201113810,
            76561198232752708,
            76561198041675585,
            76561198126053647,
            76561198843854657,
            76561198392871876,
            76561198111552723,
            76561198288020726 };


        /// <summary>
        /// Owner of currentLobby, or 0 when there is no lobby. Comparing it with steamid decides
        /// whether this client acts as host, for example to send seeds, run the countdown or reopen
        /// the lobby.
        /// </summary>
        public ulong 主机id => currentLobby == null ? 0 : currentLobby.Value.Owner.Id;


        /// <summary>
        /// The lobby the race runs in. TryMatch or JoinRandomLobby sets it and LeaveLobby clears
        /// it. The broadcast methods read .Value directly, so they need it set.
        /// </summary>
        public Lobby? currentLobby;
        /// <summary>
        /// Maps a Steam id to a player slot index. 更新大厅中的用户信息 rebuilds it in ascending id order,
        /// and Move and surrender handling use it to find the cursor or PlayerInfos entry. Init
        /// creates it.
        /// </summary>
        public Dictionary<ulong, int> idToCursorIndexMap;
        /// <summary>
        /// Cancels the running ChangeTimeAsync loop; null when no countdown has a live source.
        /// </summary>
        private CancellationTokenSource countdownCts = null;
        /// <summary>
        /// Both flags are cleared by LeaveLobby. 已经开始竞速 becomes true when a SyncTime of 0 or an
        /// AlreadyStarted message arrives.
        /// </summary>
        public bool 正在倒计时 = false;
        public bool 已经开始竞速 = false;
        public GameObject tttt;


        /// <summary>
        /// 匹配
        /// </summary>
        public bool 匹配中 = false;
        // 1. 定义 CancellationTokenSource 变量，用于控制取消操作
        private CancellationTokenSource 匹配tokenSource = null;
        /// <summary>
        /// Stays default(CancellationToken) until TryMatch assigns it. A default token has
        /// CanBeCanceled false, which is why cancelMatch can check it before touching the source.
        /// </summary>
        private CancellationToken 匹配token;
        // 3. 在开始匹配时创建新的 CancellationTokenSource
        private CancellationTokenSource 创建房间tokenSource = null;
        /// <summary>
        /// Same default-until-TryMatch rule as 匹配token; cancelMatch checks CanBeCanceled before
        /// canceling.
        /// </summary>
        private CancellationToken 创建房间token;
        /// <summary>
        /// Lobby made by CreateLobby at the start of matching. JoinRandomLobby skips it and
        /// compares ids against it, then leaves it after joining another lobby. TryMatch promotes
        /// it to currentLobby when no other lobby was joined.
        /// </summary>
        public Lobby? TempLobby;
        /// <summary>
        /// Each member's value is cast to AppId in HasDLC and checked with
        /// SteamApps.IsDlcInstalled.
        /// </summary>
        public enum DLC
        {
            盗墓贼沙儿 = 3654180,
        }



        /// <summary>
        /// Runs once, before the first use of the type. It builds a GameObject, renames it
        /// "SteamManager", adds this component as Instance, and marks it DontDestroyOnLoad so it
        /// survives scene loads.
        /// </summary>
        static SteamManager()
        {
            GameObject obj = new GameObject("AchievementManager");
            obj.name = "SteamManager";
            Instance = obj.AddComponent<SteamManager>();
            DontDestroyOnLoad(obj);
        }

        /// <summary>
        /// Returns early when GameManager.接入Steam is false, which leaves steamid at 0 and
        /// idToCursorIndexMap null. Each call adds another copy of the three event handlers, so
        /// every event would then be handled once per call.
        /// </summary>
        public void Init()
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }

            try
            {
                // With true, Facepunch.Steamworks dispatches callbacks itself, so nothing here
                // calls RunCallbacks. If this throws, the catch below logs it and none of the
                // handlers are subscribed.
                SteamClient.Init(appid, true);
                if (AdminIds.Contains(SteamClient.SteamId))
                {
                    GameManager.Instance.开启开发者选项 = true;
                }

                // Messages come in two layouts. Some put the sender id first and the verb second
                // (Move, Arrive); Score, Hp, SyncTime and RunStartFinished also have the verb
                // second. Others put the verb first (SyncSeed, TransferHostAndEnter, Start,
                // AlreadyStarted). Every message is tested against every branch, each at its own
                // position. This client's own messages also reach here, which is why several
                // branches compare the sender with steamid.
                SteamMatchmaking.OnChatMessage += (lbby, member, message) =>
                {
                    Debug.Log($"[{lbby}] {member}: {message}");
                    // Example: "123,Move,1.5,2,0" splits into ["123","Move","1.5","2","0"], and
                    // "15,SyncTime" into ["15","SyncTime"].
                    string[] messages = message.Split(',');
                    if (messages.Length > 0)
                    {
                        // Another player's cursor moved. The sender id is mapped to its slot
                        // through idToCursorIndexMap, and the cursor is animated to the parsed
                        // position.
                        if (messages[1] == "Move")
                        {
                            if (messages[0] != steamid.ToString())
                            {
                                float x = Utils.ParseFloat(messages[2]);
                                float y = Utils.ParseFloat(messages[3]);
                                float z = Utils.ParseFloat(messages[4]);
                                其他玩家移动(idToCursorIndexMap[ulong.Parse(messages[0])], new Vector3(x, y, z));


                            }

                        }

                        // Another player has reached the end, so 处理胜利 ends the local run with the
                        // summary panel.
                        if (messages[1] == "Arrive")
                        {
                            if (messages[0] != steamid.ToString())
                            {
                                处理胜利(ulong.Parse(messages[0]));

                            }

                        }

                        // Layout is SyncSeed,eventSeed,battleSeed,targetId. Only a non-host whose
                        // id equals targetId takes the seeds and enters the run. This gives each
                        // newcomer the host's event and battle seeds.
                        if (messages[0] == "SyncSeed")
                        {
                            if (steamid != 主机id)
                                if (steamid == ulong.Parse(messages[3]))
                                {
                                    GameManager.Instance.事件随机数种子 = int.Parse(messages[1]);
                                    GameManager.Instance.战斗随机数种子 = int.Parse(messages[2]);

                                    GameManager.Instance.初始化光标();
                                    进入大厅();
                                }
                        }

                        // cancelMatch sends this as it leaves its temporary lobby. Every other
                        // member takes the new seeds from fields 1 and 2 and enters the run. Field
                        // 3 is the sender, who is skipped.
                        if (messages[0] == "TransferHostAndEnter")
                        {
                            if (messages[3] != steamid.ToString())
                            {
                                GameManager.Instance.事件随机数种子 = int.Parse(messages[1]);
                                GameManager.Instance.战斗随机数种子 = int.Parse(messages[2]);

                                GameManager.Instance.初始化光标();
                                进入大厅();
                            }
                        }


                        // TryMatch sends "Start," from its own lobby, and every receiver,
                        // including the sender, enters the run.
                        if (messages[0] == "Start")
                        {
                            进入大厅();
                        }

                        // Only acted on inside a run: clears the countdown UI and marks the race
                        // as started.
                        if (messages[0] == "AlreadyStarted")
                        {
                            if (RunManager.Instance != null)
                            {
                                正在倒计时 = false;
                                GameManager.Instance.倒计时文本.text = "";
                                GameManager.Instance.Countdown.text = "";
                                已经开始竞速 = true;
                            }
                        }

                        // Host countdown tick, "N,SyncTime". The UI only reacts while the lobby
                        // has at least two members and a run exists. For "10,SyncTime" it shows 10
                        // and makes the lobby private so nobody joins late. For "0,SyncTime" it
                        // clears the countdown, sets 已经开始竞速, and the host sends AlreadyStarted.
                        if (messages[1] == "SyncTime")
                        {

                            var lobby = currentLobby.Value;

                            if (lobby.MemberCount >= 2)
                            {
                                if (RunManager.Instance != null)
                                {
                                    GameManager.Instance.倒计时文本.text = GameManager.Instance.CurLanguage == Language.CN ? "倒计时" : "Countdown";
                                    if (正在倒计时 == false)
                                    {
                                        正在倒计时 = true;
                                    }

                                    // Shows the raw number text exactly as the host sent it.
                                    GameManager.Instance.Countdown.text = messages[0];

                                    if (int.Parse(messages[0]) <= 10)
                                    {
                                        if (currentLobby.HasValue)
                                        {
                                            var lobby2 = currentLobby.Value;
                                            lobby2.SetPrivate();
                                        }
                                    }
                                    if (int.Parse(messages[0]) <= 0)
                                    {
                                        正在倒计时 = false;
                                        GameManager.Instance.倒计时文本.text = "";
                                        GameManager.Instance.Countdown.text = "";
                                        已经开始竞速 = true;

                                        // Only the host announces the start, so there is a single
                                        // AlreadyStarted per countdown end.
                                        if (steamid == 主机id)
                                        {
                                            var lobby2 = currentLobby.Value;
                                            lobby2.SendChatString("AlreadyStarted,");
                                        }
                                    }
                                }
                            }
                        }


                        // Sent as "x,RunStartFinished". Slots are refreshed, and the host reopens
                        // the lobby and re-sends AlreadyStarted if the race is already running.
                        // When a non-host sends it and the host sees exactly two members with no
                        // countdown or race, the host starts a 30-second countdown. A failed
                        // SetPublic returns from the whole handler.
                        if (messages[1] == "RunStartFinished")
                        {
                            // The returned Task is not awaited, so the slot refresh runs on while
                            // this handler continues.
                            更新大厅中的用户信息(已经开始竞速);
                            GameManager.Instance.初始化光标();

                            if (steamid == 主机id)
                            {
                                Debug.Log("公开大厅");
                                var lobby = currentLobby.Value;
                                if (!lobby.SetPublic())
                                {
                                    Debug.LogError("Fail to Set current Steam Lobby to be public");
                                    return;
                                }

                                if (已经开始竞速)
                                {
                                    var lobby2 = currentLobby.Value;
                                    lobby2.SendChatString("AlreadyStarted,");
                                }
                            }
                            if (member.Id.Value != 主机id)
                            {
                                if (steamid == 主机id)
                                {
                                    int playerCount = GetPlayerCountInLobby();
                                    if (!正在倒计时 && !已经开始竞速 && playerCount == 2)
                                    {
                                        GameManager.Instance.倒计时文本.text = GameManager.Instance.CurLanguage == Language.CN ? "倒计时" : "Countdown";
                                        StartCountdown();
                                    }
                                }
                            }



                        }


                        // Layout is value,Score,index[,All]. Before the race starts, All copies
                        // the value to every slot, so "0,Score,2,All" sets every score to 0. After
                        // the start, or without All, only slot index changes.
                        if (messages.Length > 2 && messages[1] == "Score")
                        {

                            if (messages.Length > 3 && messages[3] == "All")
                            {

                                if (已经开始竞速)
                                {
                                    GameManager.Instance.PlayerInfos[int.Parse(messages[2])].score.text = messages[0];

                                }
                                else
                                {

                                    foreach (var item in GameManager.Instance.PlayerInfos)
                                    {
                                        item.score.text = messages[0];
                                    }
                                }

                            }
                            else
                            {

                                GameManager.Instance.PlayerInfos[int.Parse(messages[2])].score.text = messages[0];
                            }



                        }
                        // Same rules as Score, applied to the hp text: "35,Hp,1,All" before the
                        // start sets every hp to 35.
                        if (messages.Length > 2 && messages[1] == "Hp")
                        {

                            if (messages.Length > 3 && messages[3] == "All")
                            {

                                if (已经开始竞速)
                                {
                                    GameManager.Instance.PlayerInfos[int.Parse(messages[2])].hp.text = messages[0];

                                }
                                else
                                {

                                    foreach (var item in GameManager.Instance.PlayerInfos)
                                    {
                                        item.hp.text = messages[0];
                                    }
                                }

                            }
                            else
                            {

                                GameManager.Instance.PlayerInfos[int.Parse(messages[2])].hp.text = messages[0];
                            }



                        }
                    }
                };

                // Removes the leaver from players and resets cursors. The slot refresh returns at
                // once if the race has started, because 玩家退出 is true. A non-host leaver outside a
                // countdown counts as a surrender. During a countdown, a lone remaining member
                // stops it and reopens the lobby; otherwise the host restarts the countdown from
                // the number on screen.
                SteamMatchmaking.OnLobbyMemberLeave += (lbby, member) =>
                {
                    Debug.Log("A team member: " + member + " leave");
                    if (GameManager.Instance.players.Contains(member.Id.Value))
                    {
                        GameManager.Instance.players.Remove(member.Id.Value);
                        _ = 更新大厅中的用户信息(已经开始竞速, true);
                        GameManager.Instance.初始化光标();
                        if (member.Id.Value != 主机id)
                        {

                            if (!正在倒计时)
                            {
                                处理投降(member.Id.Value);
                            }

                            else
                            {
                                if (currentLobby.Value.MemberCount <= 1)
                                {

                                    正在倒计时 = false;
                                    StopCountdown();
                                    GameManager.Instance.倒计时文本.text = GameManager.Instance.CurLanguage == Language.CN ? "等待其他玩家" : "Waiting for other players";
                                    GameManager.Instance.Countdown.text = "";
                                    currentLobby.Value.SetPublic();
                                    已经开始竞速 = false;
                                }
                                else
                                {
                                    if (steamid == 主机id)
                                    {
                                        正在倒计时 = true;

                                        // Fallback start value. If Countdown shows "17", the
                                        // restart is from 17; if it is empty, int.Parse throws and
                                        // 30 is kept.
                                        int startTime = 30;
                                        try
                                        {
                                            startTime = int.Parse(GameManager.Instance.Countdown.text);
                                        }
                                        catch (Exception)
                                        {


                                        }

                                        StartCountdown(startTime);
                                        GameManager.Instance.倒计时文本.text = GameManager.Instance.CurLanguage == Language.CN ? "倒计时" : "Countdown";
                                        已经开始竞速 = false;
                                    }

                                }
                            }
                        }
                    }

                };
                // Adds the newcomer to players without duplicates. The host sends seeds addressed
                // only to that member, and then slots are refreshed. When exactly two members are
                // present and no countdown or race is active, the host starts the 30-second
                // countdown.
                SteamMatchmaking.OnLobbyMemberJoined += (lbby, member) =>
                {

                    if (!GameManager.Instance.players.Contains(member.Id.Value))
                    {
                        GameManager.Instance.players.Add(member.Id.Value);
                    }
                    if (member.Id.Value != 主机id)
                    {
                        if (steamid == 主机id)
                        {
                            同步种子(GameManager.Instance.事件随机数种子, GameManager.Instance.战斗随机数种子, member.Id.Value);
                        }

                    }
                    更新大厅中的用户信息(已经开始竞速);
                    if (member.Id.Value != 主机id)
                    {
                        if (steamid == 主机id)
                        {
                            int playerCount = GetPlayerCountInLobby();
                            if (!正在倒计时 && !已经开始竞速 && playerCount == 2)
                            {
                                GameManager.Instance.倒计时文本.text = GameManager.Instance.CurLanguage == Language.CN ? "倒计时" : "Countdown";
                                StartCountdown();
                            }
                        }


                    }
                };
                // Only reached when SteamClient.Init succeeded. 更新大厅中的用户信息 and 处理投降 both read this
                // map.
                idToCursorIndexMap = new Dictionary<ulong, int>();


                // Set last, so steamid stays 0 after any failure above.
                steamid = SteamClient.SteamId.Value;
            }
            catch (Exception e)
            {

                Debug.LogErrorFormat("SteamworkInitialization Failed: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// When Steam is turned off, every DLC counts as owned. If the Steam query throws, the DLC
        /// counts as not owned.
        /// </summary>
        public bool HasDLC(DLC dlc)
        {
            if (!GameManager.Instance.接入Steam)
            {
                return true;
            }
            try
            {
                return SteamApps.IsDlcInstalled((AppId)(uint)dlc);
            }
            catch (Exception e)
            {
                Debug.LogWarning("检测 DLC 失败: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Requires currentLobby to be set; Nullable.Value throws InvalidOperationException
        /// otherwise.
        /// </summary>
        private int GetPlayerCountInLobby()
        {
            return currentLobby.Value.MemberCount;
        }

        /// <summary>
        /// Runs whenever the component is disabled, including on destruction at quit. It leaves
        /// both lobbies before shutting down the Steam client, since Leave needs the client still
        /// running.
        /// </summary>
        private void OnDisable()
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            LeaveLobby();
            SteamClient.Shutdown();
        }



        //读秒
        private void StartCountdown(int startTime = 30)
        {
            // Cancels any running loop first, so only one loop sends SyncTime at a time.
            if (正在倒计时)
            {
                countdownCts?.Cancel();
            }

            // A canceled source cannot be reused, so each countdown gets a fresh one.
            countdownCts = new CancellationTokenSource();
            ChangeTimeAsync(startTime, countdownCts.Token).Forget();
        }


        /// <summary>
        /// Cancel ends the awaited Delay with OperationCanceledException inside ChangeTimeAsync;
        /// the source is then disposed and cleared here.
        /// </summary>
        private void StopCountdown()
        {
            Debug.Log("stop计时");
            countdownCts?.Cancel();  // 取消任务
            countdownCts?.Dispose(); // 释放资源
            countdownCts = null;
        }

        /// <summary>
        /// Counts down from startTime to 0 and sends "time,SyncTime" after each one-second wait.
        /// With 30 it sends 31 messages, 30 down to 0, over about 31 seconds. The host gets its own
        /// messages back through the chat handler, so its UI follows the same path as everyone
        /// else's. After the loop the lobby is made private.
        /// </summary>
        async UniTaskVoid ChangeTimeAsync(int startTime = 30, CancellationToken cancellationToken = default)
        {
            try
            {
                正在倒计时 = true;
                int time = startTime;
                while (time >= 0)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // ignoreTimeScale is false, so the wait uses scaled time, and a timeScale of 0
                    // pauses the countdown. The token cancels the wait.
                    await UniTask.Delay(TimeSpan.FromSeconds(1), false, PlayerLoopTiming.Update, cancellationToken, false);

                    // Stops counting once the lobby has been left mid-countdown.
                    if (!currentLobby.HasValue)
                    {
                        break;
                    }
                    var lobby =currentLobby.Value;
                    lobby.SendChatString(time + ",SyncTime");
                    time--;
                }
                if (currentLobby.HasValue)
                {
                    var lobby = currentLobby.Value;
                    lobby.SetPrivate();
                }
            }
            catch (OperationCanceledException)
            {
                Debug.Log("取消计时");
                //从这里来到 finally
            }
            finally
            {
                正在倒计时 = false;
                Debug.Log("结束计时");
                // Disposes the source only when it was canceled; a loop that ran to 0 leaves
                // countdownCts set for StartCountdown to replace.
                if (countdownCts != null && countdownCts.IsCancellationRequested)
                {
                    countdownCts.Dispose();
                    countdownCts = null;
                }

            }
        }


        /// <summary>
        /// 所有参加游戏的成员进入大厅的流程
        /// </summary>
        public async void 进入大厅()
        {

            // System.Random seeded with the shared event seed gives every player the same first
            // Next value, so all racers get the same hero.
            var characters = new List<string> { "侍卫", "道士", "巫女" };
            System.Random isekaiRandom = new System.Random(GameManager.Instance.事件随机数种子);
            GameManager.Instance.HeroId = characters[isekaiRandom.Next(0, characters.Count)];
            // UI setup waits until StartRun completes, so the "Race" child and texts exist in the
            // new run.
            await GameManager.Instance.StartRun(false, null, GameType.Standard, 0, false);
            GameManager.Instance.transform.Find("Race").gameObject.SetActive(true);
            GameManager.Instance.倒计时文本.text = GameManager.Instance.CurLanguage == Language.CN ? "等待其他玩家" : "Waiting for other players";
            GameManager.Instance.Countdown.text = "";
            GameManager.Instance.初始化光标();

        }



        /// <summary>
        /// Ticks counts 100-ns units since 0001-01-01 UTC, so dividing by 10,000,000 gives seconds.
        /// Subtracting 62135596800 seconds (719162 days) moves the origin to 1970-01-01, which
        /// gives Unix seconds.
        /// </summary>
        public static string GetTimeStamp2(DateTime time)
        {
            var second = time.ToUniversalTime().Ticks / 10000000 - 62135596800;
            return second.ToString();
        }

        public async Task CreateLobby()
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            // Room for 4 members, matching the four slots filled by 更新大厅中的用户信息.
            var o = SteamMatchmaking.CreateLobbyAsync(4);
            await o;
            // The `is { } lobby` pattern only matches a created lobby; on failure TempLobby and
            // 联机模式 are left unchanged.
            if (o.Result is { } lobby)
            {
                long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); // 获取当前时间戳
                // JoinRandomLobby reads createTime to hide lobbies that are too old or have no
                // timestamp.
                lobby.SetData("createTime", seconds.ToString()); // 存储创建时间戳
                lobby.SetPublic();
                Debug.Log("创建临时大厅: " + lobby.Id);
                if (!GameManager.Instance.players.Contains(SteamClient.SteamId.Value))
                {
                    GameManager.Instance.players.Add(SteamClient.SteamId.Value);
                }

                TempLobby = lobby;
                GameManager.Instance.联机模式 = true;
            }
        }

        /// <summary>
        /// 处理 用户主动投降
        /// </summary>
        public void 处理投降(ulong steamId)
        {
            // Ignores this client's own id. The loser's PlayerInfos entry is marked dead and its
            // cursor hidden. Once players has one entry or fewer, the summary is shown with first
            // argument true, and the run is abandoned. The leave handler removes the player from
            // players before calling this.
            Debug.Log(steamId+"投降了");
            if (steamId != steamid)
            {
                if (GameManager.Instance.PlayerInfos != null && idToCursorIndexMap.TryGetValue(steamId, out int cursorIndex))
                {
                    var info = GameManager.Instance.PlayerInfos[cursorIndex];
                    if (info != null)
                    {

                        info.alive = false;
                        info.战败文本.gameObject.SetActive(true);
                    }

                    if (RunManager.Instance != null)
                    {
                        RunManager.Instance.Map.HideCursor(cursorIndex);
                    }

                    if (GameManager.Instance.players.Count() <= 1)
                    {
                        RunManager.Instance.Map.Cursor2.SetActive(false);
                        GameObject.Find("SummaryPanel").GetComponent<SummaryController>().Show(true, false, false);
                        SaveHelper.AbandonRun();
                    }
                }

            }
        }


        /// <summary>
        /// 处理 胜利
        /// </summary>
        public void 处理胜利(ulong steamId)
        {
            // Only another player's arrival counts. Here the summary is shown with first argument
            // false and the run is abandoned.
            Debug.Log(steamId + "通关了");
            if (steamId != steamid)
            {

                RunManager.Instance.Map.Cursor2.SetActive(false);
                GameObject.Find("SummaryPanel").GetComponent<SummaryController>().Show(false, false, false);
                SaveHelper.AbandonRun();
            }
        }

        public void 广播血量(int hp, int index, bool 更新所有人 = false)
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            var lobby = currentLobby.Value;
            // Example: hp 35, index 1 sends "35,Hp,1", or "35,Hp,1,All" with 更新所有人.
            lobby.SendChatString(hp + ",Hp," + index + (更新所有人 ? ",All" : ""));

        }
        public void 广播分数(int score, int index, bool 更新所有人 = false)
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            var lobby = currentLobby.Value;
            // Example: score 120, index 0 sends "120,Score,0", or "120,Score,0,All" with 更新所有人.
            lobby.SendChatString(score + ",Score," + index + (更新所有人 ? ",All" : ""));

        }



        public void 广播胜利()
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            // Read by the Arrive branch of the chat handler on other clients.
            currentLobby.Value.SendChatString($"{steamid},Arrive");
        }

        public void 广播投降()
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            // Layout is id,Surrender, the same as Arrive.
            currentLobby.Value.SendChatString($"{steamid},Surrender");
        }

        /// <summary>
        /// 广播移动
        /// </summary>
        public void 广播移动(Vector3 endPos)
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            // Example: "123,Move,1.5,2,0", read by the Move branch on other clients.
            currentLobby.Value.SendChatString($"{steamid},Move,{endPos.x},{endPos.y},{endPos.z}");
        }

        public void 同步种子(int 事件种子, int 战斗种子, ulong 客机id)
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            // Only the member whose id equals 客机id applies these seeds.
            currentLobby.Value.SendChatString($"SyncSeed,{事件种子},{战斗种子},{客机id}");
        }




        /// <summary>
        /// 显示其他玩家当前位置
        /// </summary>
        public void 其他玩家移动(int index, Vector3 endPos)
        {
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            // The ?. makes this do nothing outside a run.
            RunManager.Instance?.Map.CursorAnim(index, endPos);
        }

        /// <summary>
        /// Requests up to 10 public lobbies at any distance and walks them in order, skipping its
        /// own TempLobby. Lobbies with no createTime, or made an hour or more ago, are hidden and
        /// skipped. It only joins a lobby with a smaller id than its own TempLobby, so when two
        /// searching clients meet, just one joins the other. For example, with its own id 500 and
        /// results 300 and 800, it skips 800 and tries 300. On the first successful join it leaves
        /// TempLobby, switches currentLobby, fills players and returns true.
        /// </summary>
        public async Task<bool> JoinRandomLobby()
        {
            if (!GameManager.Instance.接入Steam)
            {
                return false;
            }

            var lobbies = SteamMatchmaking.LobbyList;
            lobbies.FilterDistanceFar();
            lobbies.WithMaxResults(10);

            var results = await lobbies.RequestAsync();

            if (results != null && results.Length > 0)
            {
                for (int i = 0; i < results.Length; i++)
                {
                    var lobby = results[i];
                    if (lobby.Id != TempLobby.Value.Id)
                    {
                        if (long.TryParse(lobby.GetData("createTime"), out long createTime))
                        {
                            long nowTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            if ((nowTime - createTime) >= 3600)
                            {
                                Debug.Log("关闭超时房间: " + lobby.Id);
                                lobby.SetInvisible();
                                continue; // 超过 1 小时就关闭大厅
                            }
                        }
                        else
                        {
                            Debug.Log("关闭房间: " + lobby.Id);
                            lobby.SetInvisible();
                            continue; // 无法获取时间 关闭大厅
                        }


                        if (lobby.Id < TempLobby.Value.Id)
                        {
                            var t = SteamMatchmaking.JoinLobbyAsync(lobby.Id);
                            await t;
                            // A join counts only when a lobby came back with the requested id;
                            // otherwise the loop tries the next result.
                            if (t == null || !t.Result.HasValue || t.Result.Value.Id != lobby.Id)
                            {
                                Debug.Log("进入房间失败");
                            }
                            else
                            {
                                results[i].SendChatString("Hello,");
                                Debug.Log("加入Lobby :" + lobby.Id);
                                TempLobby.Value.Leave();
                                currentLobby = lobby;
                                // Ascending id order is the same order 更新大厅中的用户信息 uses for slots.
                                foreach (var member in lobby.Members.OrderBy(m => m.Id.Value))
                                {
                                    if (!GameManager.Instance.players.Contains(member.Id))
                                    {
                                        GameManager.Instance.players.Add(member.Id);
                                        GameManager.Instance.联机模式 = true;

                                        if (member.Id == steamid)
                                        {

                                            GameManager.Instance.联机index = GameManager.Instance.players.IndexOf(member.Id);
                                        }
                                    }

                                }
                                return true;
                            }
                        }
                    }



                }
            }
            else
            {
                Debug.Log("找不到任何大厅");
                return false;
            }
            Debug.Log("找不到任何大厅");
            return false;
        }

        /// <summary>
        /// 更新大厅中的用户信息
        /// </summary>
        public async Task<bool> 更新大厅中的用户信息(bool 竞速已经开始, bool 玩家退出 = false)
        {
            // With no lobby there is nothing to show, so this reports success.
            if (currentLobby == null)
            {
                return true;
            }
            int index = 0;
            // Once the race has started, a leaving player does not reshuffle slots, so the other
            // players' hp and score rows stay where they are.
            if (竞速已经开始 & 玩家退出)
            {
                return true;
            }

            try
            {
                GameManager.Instance.初始化光标();
                // Slots are rebuilt from scratch, so a leaver's old index disappears.
                idToCursorIndexMap.Clear();

                // Sorting by id gives every client the same slot for each player, which is what
                // makes index-based Hp, Score and Move messages line up.
                foreach (var player in currentLobby.Value.Members.OrderBy(i => i.Id.Value))
                {
                    Debug.Log("开始获取用户" + player.Name + "头像");
                    var imageTask = player.GetLargeAvatarAsync();
                    await imageTask;
                    // RGBA32 holds 4 bytes per pixel, matching the raw avatar data. The texture is
                    // created without mipmaps and as linear.
                    Texture2D texture = new Texture2D((int)imageTask.Result.Value.Width, (int)imageTask.Result.Value.Height, TextureFormat.RGBA32, false, true); // 使用RGBA32格式（4字节每像素）
                    texture.LoadRawTextureData(imageTask.Result.Value.Data);
                    texture.Apply();
                    Rect rect = new Rect(0, 0, texture.width, texture.height);
                    // Pivot (0,0) is the bottom-left corner, with 1 pixel per unit.
                    Sprite sprite = Sprite.Create(texture, rect, new Vector2(0f, 0f), 1f);
                    Debug.Log("获取用户" + player.Name + "头像完毕");
                    GameManager.Instance.更新联机用户信息(sprite, player.Name, index : index);
                    idToCursorIndexMap[player.Id] = index;

                    if (player.Id == steamid)
                    {
                        GameManager.Instance.联机index = index;
                    }
                    index++;
                }
                // Fills unused slots up to 4 with empty entries; with 2 members, slots 2 and 3 are
                // cleared.
                if (index < 4)
                {
                    while (index < 4)
                    {
                        GameManager.Instance.更新联机用户信息(null, null, index++,false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, for example a member whose avatar did not load, returns false, and
                // TryMatch then does not send "Start,".
                Debug.LogWarning("寻找头像失败: " + ex);
                return false;
                //这里 显示的时候可以为 未知 或者 头像
            }
            return true;
        }

        public void cancelMatch()
        {
            // The discard has no effect; the CanBeCanceled check below decides whether TryMatch
            // ever assigned the token.
            _ = 匹配token;
            if (匹配token.CanBeCanceled)
            {
                匹配tokenSource.Cancel();
            }
            _ = 创建房间token;
            if (创建房间token.CanBeCanceled)
            {
                创建房间tokenSource.Cancel();
            }
            if (TempLobby == null)
            {
                Debug.Log("没有临时大厅需要关闭");
            }
            else
            {
                var lobby = TempLobby.Value;
                // UnityEngine.Random.Range with ints excludes the max, so each seed is 10000 to
                // 99999. Other members of this temporary lobby enter the run with these seeds and
                // the sender is skipped.
                lobby.SendChatString("TransferHostAndEnter," + UnityEngine.Random.Range(10000, 100000) + "," + UnityEngine.Random.Range(10000, 100000) + "," + steamid.ToString());//让其他人重开游戏
                lobby.Leave();
            }
            匹配中 = false;
            GameManager.Instance.联机模式 = false;
            ChallengeManager.Instance.RacePanel.SetActive(false);

        }
        /// <summary>
        /// 匹配管理
        /// </summary>
        public async Task TryMatch()
        {
            // 在开始匹配时创建新的 CancellationTokenSource
            匹配tokenSource = new CancellationTokenSource();
            // New sources every match, so an earlier cancelMatch does not affect this one.
            匹配token = 匹配tokenSource.Token;
            创建房间tokenSource = new CancellationTokenSource();
            创建房间token = 匹配tokenSource.Token;
            GameManager.Instance.初始化用户信息();
            匹配中 = true;
            ChallengeManager.Instance.RacePanel.SetActive(true);

            try
            {

                // Task.Run's token only stops the task from starting; once CreateLobby runs it is
                // not interrupted.
                await Task.Run(CreateLobby,创建房间token);


                // Up to five lobby searches, each a new Steam request; any success ends matching
                // with this client in another lobby.
                for (int i = 0; i < 5; i++)
                {
                    Task<bool> 成功加入房间 = Task.Run(JoinRandomLobby,匹配token);
                    await 成功加入房间;
                    if (成功加入房间.Result)
                    {
                        //有大厅
                        匹配中 = false;
                        return;
                    }
                }


                // No lobby was joined, so this client's own lobby becomes current with itself as
                // owner, and fresh five-digit seeds are rolled for the run.
                currentLobby = TempLobby;


                GameManager.Instance.事件随机数种子 = UnityEngine.Random.Range(10000, 100000);
                GameManager.Instance.战斗随机数种子 = UnityEngine.Random.Range(10000, 100000);

                Task<bool> 更新大厅 = 更新大厅中的用户信息(已经开始竞速, false);
                await 更新大厅;
                if (更新大厅.Result)
                {

                    // "Start," reaches every member, this client included, and makes each of them
                    // enter the run.
                    currentLobby.Value.SendChatString("Start,");
                }




                return;











            }
            catch (Exception e)
            {
                // Every exception, not only cancellation, ends up here.
                Debug.Log("匹配任务已被取消");
                return;
            }
            finally
            {
                // Runs on every exit path, the early return on success included.
                匹配中 = false;
                ChallengeManager.Instance.RacePanel.SetActive(false);
            }






        }




        /// <summary>
        /// 离开大厅
        /// </summary>
        public async void LeaveLobby()
        {
            // Leaves both the current and temporary lobbies before clearing state, so the lobby
            // owner stops being a member.
            if (!GameManager.Instance.接入Steam)
            {
                return;
            }
            if (currentLobby == null)
            {
                Debug.Log("没有加入任何大厅");

            }
            else
            {
                currentLobby.Value.Leave();
            }
            if (TempLobby == null)
            {
                Debug.Log("没有临时大厅需要关闭");

            }
            else
            {
                TempLobby.Value.Leave();
            }

            currentLobby = null;
            GameManager.Instance.联机模式 = false;
            正在倒计时 = false;
            已经开始竞速 = false;

            // GameManager may be gone, for example when OnDisable runs during shutdown, so its
            // objects are only touched when it still exists.
            if (GameManager.Instance != null && GameManager.Instance.gameObject != null)
            {
                GameManager.Instance.transform.Find("Race").gameObject.SetActive(false);
            }
            if (GameManager.Instance != null && GameManager.Instance.gameObject != null)
            {
                GameManager.Instance.players.Clear();
            }
        }

    }
}
