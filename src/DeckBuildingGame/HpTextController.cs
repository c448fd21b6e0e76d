/*
 * Shows a current/maximum pair as text, e.g. SetHp(12, 40) gives "12/40".
 */
using UnityEngine;
using TMPro;

namespace DeckBuildingGame
{
    public class HpTextController : MonoBehaviour
    {
        public void SetHp(int hp, int hpMax)
        {
            GetComponent<TextMeshPro>().text = hp.ToString() + "/" + hpMax.ToString();
        }
    }
}
