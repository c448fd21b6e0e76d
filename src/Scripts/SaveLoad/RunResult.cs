namespace DeckBuildingGame
{
    /// <summary>
    /// 一局的结果，NA为还没结束
    /// </summary>
    public enum RunResult
    {
        NA,
        Victory,
        Abandon,
        DefeatInBattle,
        DieInEvent,
        End,
        Lose
    }
}
