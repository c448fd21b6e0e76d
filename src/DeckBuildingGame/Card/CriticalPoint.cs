/*
 * The public IsDrawedInTurn flag, which nothing in this class sets, gates the card: while it is
 * false CanAfford refuses the play, and while it is true damage is doubled before base.AltDamage.
 */
namespace DeckBuildingGame
{
    public class CriticalPoint : Card
    {
        public bool IsDrawedInTurn;
            
        public override int AltDamage(int baseDamage, Unit target, int ammoOrder = 1)
        {
            return base.AltDamage(baseDamage * (IsDrawedInTurn ? 2 : 1), target, ammoOrder);
        }
            
        public override bool CanAfford() // 接口方法 使条件型卡牌可使用
        {
            if(!IsDrawedInTurn) { return false;}
            return base.CanAfford();
        }
    }
}
