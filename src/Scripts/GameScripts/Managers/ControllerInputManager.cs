/*
 * A MonoBehaviour that stores itself in its own Instance property on Awake, destroying this
 * component if that property is already set.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class ControllerInputManager : MonoBehaviour
    {
        public ControllerInputManager Instance  { get; private set; }
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(this); 
                return;
            }
            Instance  = this;
        }
    }
}
