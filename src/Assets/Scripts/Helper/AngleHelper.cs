/*
 * Extension that turns Euler angles above 180 degrees into the equivalent negative angle, one axis
 * at a time.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public static class AngleHelper
    {
        /// <summary>
        /// Subtracts 360 at most once per axis, so it assumes inputs from 0 to 360, such as Unity's
        /// eulerAngles. For example, 350 becomes -10 and 180 stays 180. self is a struct copy, so
        /// the caller's vector is unchanged.
        /// </summary>
        public static Vector3 AcuteEuler(this Vector3 self)
        {
            if (self.x > 180)
            {
                self.x -= 360;
            }
            if (self.y > 180)
            {
                self.y -= 360;
            }
            if (self.z > 180)
            {
                self.z -= 360;
            }
            return self;
        }
    }
}
