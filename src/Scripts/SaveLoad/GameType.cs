/*
 * Normal, CustomMode and Multiplayer are aliases with the same stored values as Standard, Custom
 * and OnlinePvP.
 */
namespace DeckBuildingGame
{
    /// <summary>
    /// 游戏模式。存档和游戏记录里存的是它的值，只能往后加新值
    /// </summary>
    public enum GameType
    {
        Standard,
        Custom,
        DailyChallenge,
        OnlinePvP,
        Normal = Standard,
        CustomMode = Custom,
        Multiplayer = OnlinePvP
    }
}
