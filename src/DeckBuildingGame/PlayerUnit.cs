/*
 * A player unit that broadcasts its current HP, with its 联机index, through SteamManager after each
 * heal and each hit when GameManager.联机模式 is on. The base call is awaited first, so the broadcast
 * carries the HP after the change.
 */
using System.Threading.Tasks;
using Spine.Unity;
using UnityEngine;

namespace DeckBuildingGame
{
    public class PlayerUnit : Unit
    {
        public override async Task GetHealing(int heal)
        {
            await base.GetHealing(heal);
            if (GameManager.Instance.联机模式)//血量广播
            {
                SteamManager.Instance.广播血量(CurHp, GameManager.Instance.联机index);
            }
        }
        
        public override async Task GetHarm(int damage, bool isTrueDamage = false, Card card = null, Unit source = null, float delay = 0, bool isCalamity = false, bool isDodgeComputed = false, bool isDodged = false)
        {
            await base.GetHarm(damage, isTrueDamage, card, source, delay, isCalamity, isDodgeComputed, isDodged);
            if (GameManager.Instance.联机模式)//血量广播
            {
                SteamManager.Instance.广播血量(CurHp, GameManager.Instance.联机index);
            }
        }
    }
}
