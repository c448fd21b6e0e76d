/*
 * Armor gains the draw-pile count divided by Config.Data with integer division (12 cards, Data 4:
 * +3), and the shown value adds nothing outside a battle.
 */
namespace DeckBuildingGame
{
public class BambooBoxBlock : Card{
    public override int BaseArmor()
    {
        return base.BaseArmor()+Battle.Instance.DrawPile.Count/int.Parse(Config.Data);
    }
    public override int ShowArmor(int baseArmor)
    {
        return base.ShowArmor(baseArmor+(Battle.Instance!=null?Battle.Instance.DrawPile.Count/int.Parse(Config.Data):0));
    }
}
}
