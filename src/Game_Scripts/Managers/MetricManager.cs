/*
 * Stores this component in its own Instance property during Awake, or destroys the GameObject when
 * that property already holds a different object.
 */
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using System.Collections.Concurrent;
using UnityEngine.SceneManagement;

namespace DeckBuildingGame
{
    using UnityEngine;
    public class MetricManager : MonoBehaviour
    {
        public MetricManager Instance { get; private set; }

        private void Awake()
        {
            if(Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
            }
            else
            {
                Instance = this;
            }
        }
    }
}
