namespace DeckBuildingGame
{
    /// <summary>
    /// 一层去过的房间的种类
    /// </summary>
    public enum RoomType
    {
        NA
    }
}
