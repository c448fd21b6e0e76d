/*
 * Spends the whole current weapon's ammo and stores it as a multiplier for child cards. UseWeapon
 * copies the shot count of the current slot into ammo and sets that slot to zero. Educate
 * multiplies a child card's Combo by the stored value.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace DeckBuildingGame
{
    public class NuXToDo : Card
    {
        private int ammo;
        
        public override async Task Educate(Card son)
        {
            await base.Educate(son);
            son.Combo *= ammo;
        }

        public override async Task<bool> UseWeapon(Unit source, Unit target)
        {
            //没有武器
            if (string.IsNullOrEmpty(Config.Weapon)) return false;
            //！不一致，不消耗子弹，要切枪
            if (Battle.Instance.CurWeapon != Config.Weapon)
            {
                await Battle.Instance.ChangeWeapon(Config.Weapon, false, false, this);
                return true;
            }
            // Example: with 4 shots in the current slot, ammo becomes 4 and the slot becomes 0.
            // When the weapon had to be switched first, ammo is left as it was.
            ammo = Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex];
            //一致，消耗所有子弹
            Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] = 0;
            return false;
        }
    }
}
