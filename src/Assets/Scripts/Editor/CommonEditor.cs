/*
 * A component with an empty Awake, so attaching it changes nothing at runtime.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class CommonEditor : MonoBehaviour
    {
        private void Awake()
        {

        }

    }
}
