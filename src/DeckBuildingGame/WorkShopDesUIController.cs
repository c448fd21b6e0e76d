/*
 * Hover tooltip for an object with a BoxCollider. A Refresh method builds the text and replaces
 * any earlier tooltip with a fresh UI/InfoText instance. It places the instance with GetPos or
 * GetLeftPos and parents it here, hidden. Each frame Update raycasts from the mouse; while this
 * collider is hit it counts down the delay and shows the tooltip once the count reaches zero. When
 * the pointer leaves, Update hides the tooltip and restarts the count.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DeckBuildingGame;

public class WorkShopDesUIController : MonoBehaviour
{
	/// <summary>
	/// Margin as a viewport fraction: GetPos keeps tooltips between 2% and 98% of the screen width
	/// and below 98% of its height.
	/// </summary>
	private readonly float borderGap = 0.02f;

	/// <summary>
	/// yGap and xGap are world-unit gaps between the collider's edge and the tooltip.
	/// </summary>
	private readonly float yGap = 0.07f;

	private readonly float xGap = 0.3f;

	private readonly float iconGap = 0.27f;

	public GameObject InfoObj;

	public string IconName;

	public bool NotAutod;

	public bool 小路InfoTextUI;

	private float showDelay;

	/// <summary>
	/// curTime starts at 0, so the first hover shows the tooltip at once. The delay applies only
	/// after the pointer has left once and reset curTime to showDelay.
	/// </summary>
	private float curTime;

	private void Update()
	{
		if ((bool)InfoObj && Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hitInfo) && hitInfo.collider == GetComponent<BoxCollider>())
		{
			if (curTime > 0f)
			{
				curTime -= Time.deltaTime;
			}
			// With 小路InfoTextUI set, the tooltip stays hidden while the run has the 黑灯瞎火 effect.
			if (curTime <= 0f && (!小路InfoTextUI || !RunManager.Instance.HasEffect("黑灯瞎火")))
			{
				ShowText();
			}
		}
		else if ((bool)InfoObj)
		{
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

	public void ClearText()
	{
		if (!(InfoObj == null))
		{
			UnityEngine.Object.Destroy(InfoObj);
			InfoObj = null;
		}
	}

	public void RefreshText(string iconName = null, bool isOnLeft = false, float delay = 0f)
	{
		if (!string.IsNullOrEmpty(iconName))
		{
			IconName = iconName;
		}
		showDelay = delay;
		string text = "";
		// For 妖气 the text is the title and level followed by one numbered line per level. For
		// example, level 3 adds the Description of the Ascension_ rows with ids 1, 2 and 3.
		if (IconName == "妖气")
		{
			text = GameManager.GetSystemData(IconName + "标题") + ": " + RunManager.Instance.AscensionLevel;
			for (int i = 1; i <= RunManager.Instance.AscensionLevel; i++)
			{
				text = text + "\n" + i + ". " + DataManager.Instance.Get<Ascension_>(i.ToString(), true).Description;
			}
		}
		else
		{
			text = GameManager.GetSystemData(IconName + "标题") + "\n" + GameManager.GetSystemData(IconName + "详细");
		}
		// Clearing first keeps a single tooltip per object. Setting the parent after the position
		// keeps that world position.
		ClearText();
		InfoObj = UnityEngine.Object.Instantiate(Resources.Load("UI/InfoText")) as GameObject;
		InfoObj.GetComponent<TextHeightController>().SetText(text, null, iconName == "妖气");
		InfoObj.transform.Find("Icon").gameObject.SetActive(value: false);
		InfoObj.transform.position = (isOnLeft ? GetLeftPos(InfoObj) : GetPos(InfoObj));
		InfoObj.SetActive(value: false);
		InfoObj.transform.parent = base.transform;
	}

	public void RefreshIntro(Troop_ troopConfig, bool isOnLeft = false, float delay = 0f)
	{
		showDelay = delay;
		string text = troopConfig.Name + "\n" + troopConfig.Description;
		ClearText();
		InfoObj = UnityEngine.Object.Instantiate(Resources.Load("UI/InfoText")) as GameObject;
		InfoObj.GetComponent<TextHeightController>().SetText(text);
		InfoObj.transform.Find("Icon").gameObject.SetActive(value: false);
		InfoObj.transform.position = (isOnLeft ? GetLeftPos(InfoObj) : GetPos(InfoObj));
		InfoObj.SetActive(value: false);
		InfoObj.transform.parent = base.transform;
	}

	public void RefreshIntro(string des, bool isOnLeft = false, float delay = 0f)
	{
		showDelay = delay;
		string text = des;
		ClearText();
		InfoObj = UnityEngine.Object.Instantiate(Resources.Load("UI/InfoText")) as GameObject;
		InfoObj.GetComponent<TextHeightController>().SetText(text);
		InfoObj.transform.Find("Icon").gameObject.SetActive(value: false);
		InfoObj.transform.position = (isOnLeft ? GetLeftPos(InfoObj) : GetPos(InfoObj));
		InfoObj.SetActive(value: false);
		InfoObj.transform.parent = base.transform;
	}

	public void ShowText()
	{
		if (!(InfoObj == null))
		{
			InfoObj.SetActive(value: true);
		}
	}

	public void HideText()
	{
		if (!(InfoObj == null))
		{
			InfoObj.SetActive(value: false);
		}
	}

	public Vector3 GetQuadSize(GameObject obj)
	{
		return obj.transform.Find("Quad").GetComponent<SpriteRenderer>().bounds.size;
	}

	public Vector3 GetPos(GameObject obj)
	{
		Vector3 vector = GetComponent<BoxCollider>().bounds.center + new Vector3(0f, (GetComponent<BoxCollider>().size.y * base.transform.lossyScale.y + GetQuadSize(obj).y) / 2f + yGap);
		// The tooltip sits above the collider by half the collider's scaled height plus half the
		// tooltip's height plus yGap. If its top would pass 98% of the viewport it flips below the
		// collider, capped so its top stays under 93%.
		if (vector.y + GetQuadSize(obj).y / 2f >= Camera.main.ViewportToWorldPoint(new Vector3(0f, 1f - borderGap)).y)
		{
			vector = GetComponent<BoxCollider>().bounds.center + new Vector3(0f, -(GetComponent<BoxCollider>().size.y * base.transform.lossyScale.y + GetQuadSize(obj).y) / 2f - yGap);
			float y = Camera.main.ViewportToWorldPoint(new Vector3(0f, 0.93f)).y;
			if (vector.y + GetQuadSize(obj).y / 2f >= y)
			{
				vector.y = y - GetQuadSize(obj).y / 2f;
			}
		}
		// Fixed depth, whatever the collider's z.
		vector.z = -79f;
		float x = Camera.main.ViewportToWorldPoint(new Vector3(borderGap, 0f)).x;
		float x2 = Camera.main.ViewportToWorldPoint(new Vector3(1f - borderGap, 0f)).x;
		if (vector.x - GetQuadSize(obj).x / 2f <= x)
		{
			vector.x = x + GetQuadSize(obj).x / 2f;
		}
		if (vector.x + GetQuadSize(obj).x / 2f >= x2)
		{
			vector.x = x2 - GetQuadSize(obj).x / 2f;
		}
		return vector;
	}

	public Vector3 GetLeftPos(GameObject obj)
	{
		// Left of the collider by half of both widths plus xGap. Unlike GetPos, this does no
		// screen clamping.
		Vector3 vector = GetComponent<BoxCollider>().bounds.center + new Vector3(-(GetComponent<BoxCollider>().size.x * base.transform.lossyScale.x + GetQuadSize(obj).x) / 2f - xGap, 0f);
		vector.z = -79f;
		return vector;
	}
}
