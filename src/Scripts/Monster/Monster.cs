/*
 * MonoBehaviour that attaches a Codex_ config to a GameObject.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class Monster : MonoBehaviour
    {
        public Codex_ config;
    }
}
