/*
 * Singleton that shakes or punches the main camera sideways when GameManager's IsScreenShake is
 * on. Each call kills any running effect first so only one tween moves the camera, awaits the
 * tween through TaskHelper, then puts the camera back at startPosition, the position captured in
 * Awake.
 */
using UnityEngine;
using DG.Tweening;
using System.Threading.Tasks;


namespace DeckBuildingGame
{
    [System.Serializable]
    public class CameraShakeController : MonoBehaviour
    {
        public static CameraShakeController Instance { get; private set; }
        public Vector3 startPosition;
        public Tween CurrentShake;
        private void Awake()
        {
            // A second instance destroys its own GameObject so Instance keeps pointing at the
            // first.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            this.startPosition = Camera.main.transform.position;
            CurrentShake = null;
        }

        public async Task CameraShake(float duration, float strength, int vibrato = 10)
        {
            // With screen shake off the call finishes at once and the camera is not moved.
            if(!GameManager.Instance.IsScreenShake)
            {
                return;
            }
            if (CurrentShake != null)
            {
                CurrentShake.Kill();
                CurrentShake = null;
            }
			// Strength is applied on x only, with randomness 0, so the shake moves sideways and
			// never up or down.
			CurrentShake = Camera.main.DOShakePosition(duration, new Vector3(strength, 0, 0), vibrato, 0f);


			await TaskHelper.Wait(CurrentShake);
			// Resets the camera exactly, so the tween's final offset does not persist.
			Camera.main.transform.position = startPosition;
		}

        public async Task CameraPunch(bool isRight, float duration, float strength)
        {
			if (!GameManager.Instance.IsScreenShake)
			{
				return;
			}
			if (CurrentShake != null)
            {
                CurrentShake.Kill();
                CurrentShake = null;
            }
            // Kicks the camera left or right by strength, with vibrato 100 and elasticity 0.6 so
            // it springs back.
            CurrentShake = Camera.main.transform.DOPunchPosition((isRight ? Vector3.right : Vector3.left) * strength, duration, 100, 0.6f);

			await TaskHelper.Wait(CurrentShake);
			Camera.main.transform.position = startPosition;
		}
    }

}
