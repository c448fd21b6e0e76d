/*
 * Playable only while the player holds the buff named in Config.Data and the base affordability
 * check passes.
 */
namespace DeckBuildingGame
{
	public class BuffToUse : Card
	{
		public override bool CanAfford()
		{
			if (Battle.Instance.Player.GetBuff(Config.Data) == null || !base.CanAfford())
			{
				return false;
			}
			return true;
		}
	}
}
