/*
 * On scene load, sets up the rest stop: it resets IsFinished, switches music to the track named by
 * system data "音乐_休息", and builds and shows the camp view through CampManager.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class Inn : MonoBehaviour
    {
        public GameObject RestBtn;
        public GameObject DeleteBtn;
        public bool IsFinished;
        public GameObject SkipBtn;

        private void Awake()
        {
            IsFinished = false;

            AudioManager.Instance.CutOff(GameManager.GetSystemData("音乐_休息"));
            CampManager.Instance.Create("Inn", 0, 0, false, false);
            CampManager.Instance.Show();
        }
        public RunManager RunManager => RunManager.Instance;
    }
}
