using UnityEngine;
using TMPro;

namespace DeckBuildingGame
{
	public class VersionTextController : MonoBehaviour
	{
		TextMeshPro versionText;
		void Awake()
		{
			versionText = GetComponent<TextMeshPro>();
		}

		// Start is called before the first frame update
		void Start()
		{
			versionText.text = Application.version;
		}

	}
}
