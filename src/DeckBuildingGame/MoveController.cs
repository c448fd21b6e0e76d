/*
 * Records the object's world position at Awake and offers an awaitable tween to another position
 * with a chosen duration and ease.
 */
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 记住物体在场景中的位置，并能缓动移到别处
    /// </summary>
    public class MoveController : MonoBehaviour
    {
        /// <summary>
        /// 场景中摆放的位置
        /// </summary>
        public Vector3 OldPosition;

        private void Awake()
        {
            // This is taken before any MoveTo runs, so it keeps the placed position.
            OldPosition = transform.position;
        }

        public async Task MoveTo(Vector3 position, float duration, Ease ease)
        {
            await TaskHelper.Wait(transform.DOMove(position, duration).SetEase(ease));
        }
    }
}
