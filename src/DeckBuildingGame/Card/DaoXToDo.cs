/*
 * When a different weapon is held, UseWeapon switches to the card's weapon. When that weapon is
 * already held, it moves the current slot's remaining shots into ammo, empties the slot and
 * reports no change. Educate then multiplies a son card's Combo by ammo, which is 0 until such a
 * call.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class DaoXToDo : Card
    {
        private int ammo; //记录当前剩余子弹数
        
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo *= ammo;
        }
            
        public override async Task<bool> UseWeapon(Unit source, Unit target)
        {
            if (string.IsNullOrEmpty(Config.Weapon))
            {
                return false;
            }
            if (Battle.Instance.CurWeapon != Config.Weapon)
            {
                await Battle.Instance.ChangeWeapon(Config.Weapon, false, false, this);
                return true;
            }
            this.ammo = Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex];
            Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] = 0;
            return false;
        }
    }
}
