/*
 * Shows the child named Glow while the pointer is over this object's collider and hides it when
 * the pointer leaves. Awake finds the child once.
 */
using System;
using UnityEngine;

namespace DeckBuildingGame;

public class 鼠标悬停显示Glow : MonoBehaviour
{
	public GameObject glow;

	public void Awake()
	{
		glow = base.transform.Find("Glow").gameObject;
		if (glow == null)
		{
			throw new Exception(base.gameObject.name + "找不到对应的glow");
		}
	}

	public void OnMouseEnter()
	{
		glow.SetActive(value: true);
	}

	public void OnMouseExit()
	{
		glow.SetActive(value: false);
	}
}
