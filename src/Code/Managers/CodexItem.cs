/*
 * Codex entry component that carries the Talent_ config it shows.
 */
using UnityEngine;

namespace DeckBuildingGame.Codex
{
    /// <summary>
    /// 图鉴中的一个道具
    /// </summary>
    public class CodexItem : MonoBehaviour
    {
        public Talent_ config;
    }
}
