/*
 * Parses a JSON array into a typed array, which JsonUtility cannot read directly at the top level.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public static class JsonHelper
    {
        public static T[] FromJson<T>(string json)
        {
            // Wraps the text in an object under an Items key, so [1,2] becomes {"Items":[1,2]}.
            // The key must match the Wrapper field name.
            Wrapper<T> wrapper = JsonUtility.FromJson<Wrapper<T>>("{\"Items\":" + json + "}");
            return wrapper.Items;
        }

        [System.Serializable]
        class Wrapper<T>
        {
            public T[] Items;
        }
    }
}
