/*
 * Lowers a cast stack by the number of other hand cards times Config.Data, and returns the input
 * unchanged when there is no battle or hand.
 */
namespace DeckBuildingGame
{
    public class CountHandXToMinusCastStack : Card
    {
        public int GetCastStack(int oldStack)
        {
            if (Battle.Instance == null || Battle.Instance.Hand == null)
            {
                return oldStack;
            }
            // Example: five cards including this one, Data "1" and oldStack 6 give 6 − 4 = 2; the
            // result can go below zero.
            return oldStack - (Battle.Instance.Hand.Count - (Battle.Instance.Hand.Contains(this) ? 1 : 0)) * int.Parse(Config.Data);
        }
    }
}
