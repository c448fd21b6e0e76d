/*
 * After the normal hit, sets the target's "憋气" stack to 2. A missing buff is added with 2, and an
 * existing one gets 2 minus its stack, so a stack of 5 gets -3.
 */
using System.Threading.Tasks;

namespace DeckBuildingGame
{
    public class Breathe : Card
    {
        public override async Task Hit(Unit source, Unit target)
        {
            await base.Hit(source, target);

            var breatheBuff = target.GetBuff("憋气");

            if (breatheBuff == null)
            {
                await target.AddBuff("憋气", 2);
            }
            else
            {
                await breatheBuff.AddStack(2 - breatheBuff.Stack);
            }
        }
    }
}
