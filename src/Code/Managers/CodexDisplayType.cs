namespace DeckBuildingGame.Codex
{
    /// <summary>
    /// 图鉴当前显示的分类
    /// </summary>
    public enum CodexDisplayType
    {
        Cards,      // 卡牌
        Talents,    // 心法
        Pills,      // 丹药
        Items,      // 道具
        Monsters    // 妖怪
    }
}
