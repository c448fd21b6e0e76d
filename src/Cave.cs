/*
 * On Awake, switches audio to a track looked up from system data, then creates and shows a camp.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class Cave : MonoBehaviour
    {
        public RunManager RunManager => RunManager.Instance;
        
        private void Awake()
        {
            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_休息"));
            CampManager.Instance.Create("Cave", 0, 0);
            CampManager.Instance.Show();
        }
    }
}
