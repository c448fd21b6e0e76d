/*
 * Singleton that sets the main camera's orthographic size every LateUpdate and plays a short
 * zoom-in-and-back focus effect. The size is a base value times focusRate; CameraFocus animates
 * focusRate and this object's position toward a point, holds, then animates both back on unscaled
 * time.
 */
using UnityEngine;
using DG.Tweening;
using System.Threading.Tasks;
using UnityEngine.Events;


namespace DeckBuildingGame
{
    [System.Serializable]
    public class CameraSizeController : MonoBehaviour
    {
        public static CameraSizeController Instance { get; private set; }
        private float focusRate;
        private Tween curTween;
        void Awake()
        {
			if (Instance != null && Instance != this)
			{
				Destroy(gameObject);
				return;
			}
			Instance = this;
            this.focusRate = 1f;
			this.curTween = null;
		}
        void LateUpdate()
        {
            // With the 分辨率适配 flag off the base size is 5.4 for every aspect ratio.
            if(!GameManager.Instance.分辨率适配)
            {
                Camera.main.orthographicSize = 5.4f * this.focusRate;
                return;
            }

            var aspectRatio = (float)Screen.width / (float)Screen.height;

            // Below 16:9 the size is raised so the view stays 19.2 units wide: at 4:3 it is 9.6 /
            // 1.333 = 7.2 instead of 5.4.
            if (aspectRatio < 1.77777777f)
            {
                Camera.main.orthographicSize = 9.6f / aspectRatio * this.focusRate;
            }
            else
            {
                Camera.main.orthographicSize = 5.4f * this.focusRate;
            }
           
        }

		public async Task CameraFocus(Vector3 focusPos)
        {
            // A call made while a focus is running returns at once instead of stacking effects.
            if (curTween != null)
            {
                return;
            }
            focusPos.z = 0f;
			var mayActionTime = 0.040f;
			var zoomNOzoomDuration = 0.35f;
			var zoomOutDuration = 0.3f;
			var cameraScale = 0.98f;
			var deltaRate = 0.04f;
			// As p goes 0 to 1, focusRate falls to 0.98 and the position moves to 4% of focusPos:
			// focusPos (5, 2) ends at (0.2, 0.08, -100).
			this.curTween = DOTween.To(() => 0f, p => {
				this.focusRate = 1f - (1f - cameraScale) * p;
				var deltaPos = deltaRate * p * focusPos;
                deltaPos.z = -100f;
				transform.position = deltaPos;
			}, 1f, mayActionTime).SetEase(Ease.Linear).SetUpdate(true);
			await TaskHelper.UnscaleWait(mayActionTime);
            // Holds the zoomed-in state for 0.35 s before zooming back out.
            await TaskHelper.UnscaleWait(zoomNOzoomDuration);
            Debug.Log(focusRate);
            this.curTween = DOTween.To(() => 1f, p => {
				this.focusRate = 1f - (1f - cameraScale) * p;
				var deltaPos = deltaRate * p * focusPos;
				deltaPos.z = -100f;
				transform.position = deltaPos;
			}, 0f, zoomOutDuration).SetEase(Ease.Linear).SetUpdate(true);
            await TaskHelper.UnscaleWait(zoomOutDuration);
			// Sets the exact end values after the last tween and clears curTween so the next
			// CameraFocus can start.
			this.focusRate = 1f;
            Camera.main.transform.localPosition = new Vector3(0, 0, -100);
            this.curTween = null;

		}
	}

}
