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
        End = DieInEvent,      // Unit.CheckEnd（反编译版）的叫法：战斗外（PlayerState 已是 End）死亡
        Lose = DefeatInBattle  // 同上：战斗中死亡；结算与记录页按 DefeatInBattle / DieInEvent 显示
    }
}
