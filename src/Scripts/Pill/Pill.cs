/*
 * MonoBehaviour that attaches a Talent_ config to a GameObject.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class Pill : MonoBehaviour
    {
        public Talent_ config;
    }
}
