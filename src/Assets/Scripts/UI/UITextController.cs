/*
 * Shows a hover tooltip, made from the "UI/InfoText" prefab, next to this object's BoxCollider. A
 * Refresh method builds the text and records the show delay. It then destroys any earlier tooltip
 * and creates a new hidden one, positioned and parented to this transform. Each frame, Update
 * raycasts from the mouse, or from the map's road position in controller end state. While the ray
 * hits this collider in the WaitForOperation or End state, Update counts down curTime and then
 * shows the tooltip. Otherwise it hides the tooltip and re-arms the countdown. OnDisable hides the
 * tooltip and OnDestroy destroys it.
 */
using Sirenix.Utilities;
using UnityEngine;

namespace DeckBuildingGame
{
	public class UITextController : MonoBehaviour
	{
		public GameObject InfoObj;
		public string IconName;

		/// <summary>
		/// Fraction of the viewport kept clear at the screen edges by GetPos, so 0.02 keeps the
		/// tooltip between 2% and 98% of the view.
		/// </summary>
		private readonly float borderGap = 0.02f;

		/// <summary>
		/// World-space vertical gap between the collider's edge and the tooltip's edge in GetPos.
		/// </summary>
		private readonly float yGap = 0.07f;

		/// <summary>
		/// World-space horizontal gap between the collider and the tooltip in GetLeftPos.
		/// </summary>
		private readonly float xGap = 0.3f;

		private readonly float iconGap = 0.27f;

		public bool NotAutod;

		public bool 小路InfoTextUI;

		/// <summary>
		/// Seconds of continuous hover needed before showing; set by each Refresh method and copied
		/// into curTime whenever the hover breaks.
		/// </summary>
		private float showDelay;

		/// <summary>
		/// Starts at zero and Refresh methods don't reset it, so a tooltip can appear at once until
		/// it has been hidden once.
		/// </summary>
		private float curTime;

		private void Awake()
		{
			// With the 繁体中文 language on the "EndTurn" object, the "Text" child is swapped for the
			// "TraditionalText" child.
			if (GameManager.Instance != null && GameManager.Instance.CurLanguage == GameManager.Language.繁体中文 && gameObject != null && gameObject.name == "EndTurn")
			{
				transform.Find("Text").gameObject.SetActive(false);
				transform.Find("TraditionalText").gameObject.SetActive(true);
			}
		}

		private void Update()
		{
			Vector3 ins = Input.mousePosition;
			// In controller mode at endState the ray comes from the map's road position, so the
			// tooltip follows controller selection instead of the mouse.
			if (GameManager.Instance.ControllerInputMode && GameManager.Instance.controllerState == GameManager.ControllerState.endState)
			{
				ins = RunManager.Instance.Map.roadPosition;
			}

			// Only the first hit counts, so another collider in front of this one counts as
			// leaving it.
			if ((InfoObj != null && Physics.Raycast(Camera.main.ScreenPointToRay(ins), out var hitInfo) && hitInfo.collider == gameObject.GetComponent<BoxCollider>())
				&& (Battle.Instance.PlayerState == BattleState.WaitForOperation || Battle.Instance.PlayerState == BattleState.End)
			  )
			{
				if (Battle.Instance.PlayerState == BattleState.WaitForOperation)
				{
					// While any hand card is being dragged, the tooltip is hidden and the delay
					// re-armed before the countdown runs.
					foreach (var card in Battle.Instance.Hand)
					{
						if (card.CardView.RefreshState == CardView.CardRefreshState.Dragged)
						{
							HideText();
							curTime = showDelay;
							return;
						}

					}
				}

				// With showDelay 0.5 at 60 frames per second, the tooltip appears after about 30
				// frames of hover.
				if (curTime > 0)
				{
					curTime -= Time.deltaTime;
				}

				// Nothing is shown when 小路InfoTextUI is set and the run has the effect named by
				// this string.
				if (curTime <= 0 && !(小路InfoTextUI && RunManager.Instance.HasEffect("黑灯瞎火")))
				{
					// For these two icons the tooltip also stays off while SummaryPanel's Root is
					// active or the history page is showing info.
					if (IconName == "牌组" || IconName == "设置")
					{
						var panel = GameObject.Find("SummaryPanel");
						var root = panel.transform.Find("Root");
						if (root.gameObject.activeSelf)
						{
							return;
						}
						else if (HistoryPageManager.Instance.isShowingInfo)
						{
							return;
						}
					}
					ShowText();
				}
			}
			else if (InfoObj != null)
			{
				// Leaving the collider hides the tooltip and reloads the full delay for the next
				// hover.
				HideText();
				curTime = showDelay;
			}
		}

		private void OnDestroy()
		{
			ClearText();
		}

		private void OnDisable()
		{
			HideText();
		}

        /// <summary>
        /// Nulling the field turns ShowText, HideText and Update's tooltip branches into no-ops
        /// until a Refresh method runs again.
        /// </summary>
        public void ClearText()
        {
            if (InfoObj == null)
            {
                return;
            }
            Destroy(InfoObj);
            InfoObj = null;
        }

        /// <summary>
        /// A null or empty iconName keeps the previous IconName. For "妖気" the text is a title with
        /// the ascension level, then one numbered line per level. Level 2 gives the title, then "1.
        /// …" and "2. …". Other icons get a title and a detail line, each looked up from IconName
        /// plus a suffix.
        /// </summary>
        public void RefreshText(string iconName = null, bool isOnLeft = false, float delay = 0)
        {
            if (!string.IsNullOrEmpty(iconName))
            {
                IconName = iconName;
            }
            showDelay = delay;

            string text = "";
            if (IconName == "妖气")
            {
                text = GameManager.GetSystemData(IconName + "标题") + ": " + RunManager.Instance.AscensionLevel.ToString();

                for (int i = 1; i <= RunManager.Instance.AscensionLevel; i++)
                {
                    text += '\n' + i.ToString() + ". " + DataManager.Instance.Get<Ascension_>(i.ToString(), true).Description;
                }
            }
			else
			{
				text = GameManager.GetSystemData(IconName + "标题") + '\n' + GameManager.GetSystemData(IconName + "详细");
			}
            // Clearing first keeps at most one tooltip per controller.
            ClearText();

            InfoObj = Instantiate(Resources.Load("UI/InfoText")) as GameObject;
            InfoObj.GetComponent<TextHeightController>().SetText(text, null, iconName == "妖气", false);
            InfoObj.transform.Find("Icon").gameObject.SetActive(false);

            InfoObj.transform.position = isOnLeft ? GetLeftPos(InfoObj) : GetPos(InfoObj);
            // Hidden until Update shows it; assigning Transform.parent keeps the world position
            // just computed.
            InfoObj.SetActive(false);
            InfoObj.transform.parent = transform;
        }

        /// <summary>
        /// Builds the text from the troop's Name and Description; IconName is left unchanged.
        /// </summary>
        public void RefreshIntro(Troop_ troopConfig, bool isOnLeft = false, float delay = 0)
        {
            showDelay = delay;

            string text = troopConfig.Name + '\n' + troopConfig.Description;

            ClearText();

            InfoObj = Instantiate(Resources.Load("UI/InfoText")) as GameObject;
            InfoObj.GetComponent<TextHeightController>().SetText(text, null, false,false);
            InfoObj.transform.Find("Icon").gameObject.SetActive(false);

            InfoObj.transform.position = isOnLeft ? GetLeftPos(InfoObj) : GetPos(InfoObj);
            InfoObj.SetActive(false);
            InfoObj.transform.parent = transform;
        }

        public void RefreshIntro(string des, bool isOnLeft = false, float delay = 0)
        {
            showDelay = delay;

            string  text = des;

            ClearText();

            InfoObj = Instantiate(Resources.Load("UI/InfoText")) as GameObject;
            InfoObj.GetComponent<TextHeightController>().SetText(text, null, false, false);
            InfoObj.transform.Find("Icon").gameObject.SetActive(false);

            InfoObj.transform.position = isOnLeft ? GetLeftPos(InfoObj) : GetPos(InfoObj);
            InfoObj.SetActive(false);
            InfoObj.transform.parent = transform;
        }


		public void ShowText()
		{
			if (InfoObj == null)
			{
				return;
			}
			InfoObj.SetActive(true);
		}

		public void HideText()
		{
			if (InfoObj == null)
			{
				return;
			}
			InfoObj.SetActive(false);
		}

		/// <summary>
		/// World-space size of the tooltip's "Quad" sprite, used as the tooltip's extent.
		/// </summary>
		public Vector3 GetQuadSize(GameObject obj)
		{
			return obj.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.size;
		}

		/// <summary>
		/// put text in up of the object, mindful of the border
		/// </summary>
		/// <returns>pos of text</returns>
		public Vector3 GetPos(GameObject obj)
		{
			// Puts the tooltip's bottom yGap above the collider's top. A collider height of 1 at
			// scale 1 with a 0.6 quad gives an offset of (1+0.6)/2+0.07 = 0.87.
			var pos = GetComponent<BoxCollider>().bounds.center + new Vector3(0, ((GetComponent<BoxCollider>().size.y) * transform.lossyScale.y + GetQuadSize(obj).y) / 2f + yGap, 0);
			// on border
			if (pos.y + GetQuadSize(obj).y / 2f >= Camera.main.ViewportToWorldPoint(new Vector3(0, 1 - borderGap, 0)).y)
			{
				// put text in below
				pos = GetComponent<BoxCollider>().bounds.center + new Vector3(0, -((GetComponent<BoxCollider>().size.y * transform.lossyScale.y) + GetQuadSize(obj).y) / 2f - yGap, 0);
				// After flipping below, the tooltip's top is clamped to 93% of the viewport
				// height.
				float upBoarder = Camera.main.ViewportToWorldPoint(new Vector3(0, 0.93f, 0)).y;
				if (pos.y + GetQuadSize(obj).y / 2f >= upBoarder)
				{
					pos.y = upBoarder - GetQuadSize(obj).y / 2f;
				}
			}
			pos.z = -79;
            // The right clamp runs last, so it wins when the quad is wider than the allowed span.
            float leftBoarder = Camera.main.ViewportToWorldPoint(new Vector3(borderGap, 0, 0)).x;
            float rightBoarder = Camera.main.ViewportToWorldPoint(new Vector3(1 - borderGap, 0, 0)).x;
            if (pos.x - GetQuadSize(obj).x / 2f <= leftBoarder)
            {
                pos.x = leftBoarder + GetQuadSize(obj).x / 2f;
            }
            if (pos.x + GetQuadSize(obj).x / 2f >= rightBoarder)
            {
                pos.x = rightBoarder - GetQuadSize(obj).x / 2f;
            }

            return pos;
		}

		/// <summary>
		/// put text in left of the object
		/// </summary>
		/// <returns></returns>
		public Vector3 GetLeftPos(GameObject obj)
		{
			// Puts the tooltip's right edge xGap left of the collider's left edge, with no border
			// clamp.
			var pos = GetComponent<BoxCollider>().bounds.center + new Vector3(-((GetComponent<BoxCollider>().size.x) * transform.lossyScale.x + GetQuadSize(obj).x) / 2f - xGap, 0, 0);
			pos.z = -79;

			return pos;
		}
	}
}
