/*
 * Keeps one shared list of follow-up events as string and integer pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 后续事件列表，第二个参数是距离控制
    /// </summary>
    public class EventHelper : MonoBehaviour
    {
        /// <summary>
        /// Static, so every instance and caller reads and changes this same list.
        /// </summary>
        public static List<Tuple<string, int>> FollowedEvents = new List<Tuple<string, int>>();
    }
}
