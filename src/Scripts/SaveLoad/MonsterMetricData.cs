using System;

namespace DeckBuildingGame
{
    /// <summary>
    /// 游戏记录中一种妖怪的统计数据
    /// </summary>
    [Serializable]
    public class MonsterMetricData
    {
    }
}
