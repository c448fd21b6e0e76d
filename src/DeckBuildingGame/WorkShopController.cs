/*
 * Lists the installed Steam Workshop mods as tickable rows and saves which ones are switched off.
 * Awake scans this app's workshop content folder and makes one row for each subfolder that holds
 * mod.bin. Each row is named after its folder and ticked unless that name appears in
 * DontLoadModsList.txt. OnEnable re-applies the ticks from that file each time the panel appears,
 * so edits that were never saved are dropped. Update sends mouse, keyboard and gamepad input to
 * opening the store page, closing, or 保存修改, which rewrites the file with the name of every
 * unticked row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DeckBuildingGame;

public class WorkShopController : MonoBehaviour
{
	public GameObject 自定义模式选择项;

	public Slider slider;

	private Vector3 初始位置;

	private List<string> 已选特效;

	/// <summary>
	/// Rows built in Awake, in directory order. Each row's GameObject name is its mod folder name,
	/// which OnEnable and 保存修改 use as the key.
	/// </summary>
	public List<WorkShopClickBoxController> 特效按钮;

	public Challange_[] 特效表数据;

	public WorkShopClickBoxController 创意工坊勾选项;

	private string AppPath;

	public TextMeshPro 文件数文本;

	public GameObject 打开商店按钮;

	public GameObject 关闭按钮;

	public GameObject 保存按钮;

	private void Start()
	{
	}

	public void Awake()
	{
		特效按钮 = new List<WorkShopClickBoxController>();
		slider.onValueChanged.AddListener(delegate(float value)
		{
			滑动(value);
		});
		初始位置 = 自定义模式选择项.transform.localPosition;
		AppPath = Application.dataPath;
		DirectoryInfo directoryInfo = new DirectoryInfo(AppPath);
		// With a data folder like .../steamapps/common/Game/Game_Data, one Parent up is the
		// install folder and three up is steamapps, giving steamapps/workshop/content/<appid>/.
		DirectoryInfo parent = directoryInfo.Parent.Parent.Parent;
		string fullName = directoryInfo.Parent.FullName;
		string text = parent.FullName + "/workshop/content/" + SteamManager.appid + "/";
		string text2 = fullName + "/DontLoadModsList.txt";
		FileInfo fileInfo = new FileInfo(text2);
		List<string> list = new List<string>();
		// With no list file nothing is disabled, so every row starts ticked.
		if (fileInfo.Exists)
		{
			list = File.ReadAllLines(text2).ToList();
		}
		DirectoryInfo directoryInfo2 = new DirectoryInfo(text);
		Transform transform = base.transform.Find("Canvas").Find("Panel").Find("选择项");
		int num;
		if (directoryInfo2.Exists)
		{
			num = 0;
			DirectoryInfo[] directories = directoryInfo2.GetDirectories();
			foreach (DirectoryInfo directoryInfo3 in directories)
			{
				string title = "";
				string des = "";
				// Folders without mod.bin get no row and are not counted in num.
				if (!File.Exists(directoryInfo3.FullName + "/mod.bin"))
				{
					continue;
				}
				// A null result leaves the title and description empty, but the row is still made.
				modUploader.WorkShopItem workShopItem = JsonConvert.DeserializeObject<modUploader.WorkShopItem>(File.ReadAllText(directoryInfo3.FullName + "/mod.bin"));
				if (workShopItem != null)
				{
					modUploader.WorkShopItem workShopItem2 = workShopItem;
					title = workShopItem.Title ?? "";
					des = workShopItem2.Des ?? "";
				}
				WorkShopClickBoxController workShopClickBoxController = UnityEngine.Object.Instantiate(创意工坊勾选项);
				workShopClickBoxController.transform.parent = transform;
				workShopClickBoxController.name = directoryInfo3.Name;
				RectTransform component = workShopClickBoxController.GetComponent<RectTransform>();
				// Rows stack 40 units apart starting at y=300, so the third row (num 2) sits at
				// y=220.
				component.anchoredPosition3D = new Vector3(-120f, 300f + (float)num * -40f);
				component.localScale = new Vector3(1f, 1f, 1f);
				workShopClickBoxController.transform.Find("标题").GetComponent<TextMeshProUGUI>().text = title;
				workShopClickBoxController.transform.Find("钩 (1)").GetComponent<WorkShopDesUIController>().RefreshIntro(des);
				特效按钮.Add(workShopClickBoxController);
				if (list.Contains(directoryInfo3.Name))
				{
					workShopClickBoxController.SetTick(false);
				}
				else
				{
					workShopClickBoxController.SetTick(true);
				}
				num++;
			}
			// The count shows rows made, not subfolders found.
			文件数文本.text = DataManager.GetTextForCurLangById("已安装模组") + "(" + num + ")";
		}
		else
		{
			文件数文本.text = DataManager.GetTextForCurLangById("已安装模组") + "(" + 0 + ")";
		}
	}

	public void 打开网页()
	{
		Application.OpenURL("https://steamcommunity.com/login/home/?goto=workshop%2Fbrowse%3Fappid%3D" + SteamManager.appid);
	}

	/// <summary>
	/// Uses AppPath set in Awake, which Unity runs before the first OnEnable.
	/// </summary>
	public void OnEnable()
	{
		DirectoryInfo directoryInfo = new DirectoryInfo(AppPath);
		DirectoryInfo parent = directoryInfo.Parent.Parent.Parent;
		string fullName = directoryInfo.Parent.FullName;
		string text = parent.FullName + "/workshop/content/" + SteamManager.appid + "/";
		string text2 = fullName + "/DontLoadModsList.txt";
		FileInfo fileInfo = new FileInfo(text2);
		List<string> list = new List<string>();
		if (fileInfo.Exists)
		{
			list = File.ReadAllLines(text2).ToList();
		}
		DirectoryInfo directoryInfo2 = new DirectoryInfo(text);
		Transform transform = base.transform.Find("Canvas").Find("Panel").Find("选择项");
		if (!directoryInfo2.Exists)
		{
			return;
		}
		DirectoryInfo[] directories = directoryInfo2.GetDirectories();
		foreach (DirectoryInfo subDi in directories)
		{
			// Folders with no row, such as those lacking mod.bin, find null here and are skipped.
			WorkShopClickBoxController workShopClickBoxController = 特效按钮.FirstOrDefault((WorkShopClickBoxController i) => i.name == subDi.Name);
			if (workShopClickBoxController != null)
			{
				if (list.Contains(subDi.Name))
				{
					workShopClickBoxController.SetTick(false);
				}
				else
				{
					workShopClickBoxController.SetTick(true);
				}
			}
		}
	}

	public void Update()
	{
		if (Input.mouseScrollDelta.y != 0f)
		{
			// One wheel step up (y=1) lowers the slider by 0.05.
			slider.value -= Input.mouseScrollDelta.y * 0.05f;
		}
		// Gamepad buttons act only while the main menu has the workshop selected. Each branch
		// returns after its action, so at most one fires per frame. Clicks and Escape are read
		// only outside controller mode.
		if (GameManager.Instance.ControllerInputMode && MainMenuManager.Instance.selectedState == MainMenuManager.SelectedState.WorkShopSelected)
		{
			if (Gamepad.current.buttonNorth.wasPressedThisFrame)
			{
				打开网页();
				return;
			}
			if (Gamepad.current.buttonEast.wasPressedThisFrame)
			{
				MainMenuManager.Instance.关闭创意工坊界面();
				MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
				return;
			}
			if (Gamepad.current.buttonSouth.wasPressedThisFrame)
			{
				保存修改();
				MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
				return;
			}
		}
		else
		{
			if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hitInfo) && Input.GetKeyDown(KeyCode.Mouse0))
			{
				if (hitInfo.collider.gameObject == 打开商店按钮)
				{
					打开网页();
				}
				else if (hitInfo.collider.gameObject == 关闭按钮)
				{
					MainMenuManager.Instance.关闭创意工坊界面();
					MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
				}
				else if (hitInfo.collider.gameObject == 保存按钮)
				{
					保存修改();
					MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
				}
			}
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				MainMenuManager.Instance.关闭创意工坊界面();
				MainMenuManager.Instance.selectedState = MainMenuManager.SelectedState.MenuSelected;
			}
		}
	}

	public void 滑动(float value)
	{
		// The container travels 32 units for each row beyond six: with 10 rows at value 1 it rises
		// 128 units, and with six or fewer rows it never moves.
		自定义模式选择项.transform.localPosition = 初始位置 + new Vector3(0f, (float)((特效按钮.Count - 6 > 0) ? ((特效按钮.Count - 6) * 32) : 0)) * value;
	}

	public void 保存修改()
	{
		DirectoryInfo directoryInfo = new DirectoryInfo(AppPath);
		_ = directoryInfo.Parent.Parent.Parent;
		string text = directoryInfo.Parent.FullName + "/DontLoadModsList.txt";
		{
			List<string> list = new List<string>();
			foreach (WorkShopClickBoxController item in 特效按钮)
			{
				// A row counts as enabled exactly when its 钩/Ticked child is active, so the list
				// collects the disabled folders.
				if (!item.transform.Find("钩").Find("Ticked").gameObject
					.activeSelf)
				{
					list.Add(item.name);
				}
			}
			// Overwrites the file. If every row is ticked the file becomes empty, so all mods load
			// on the next read.
			File.WriteAllLines(text, list);
		}
		MainMenuManager.Instance.关闭创意工坊界面();
	}

	/// <summary>
	/// Deterministic seed: the first four bytes of the MD5 hash of the UTF-8 text, read in the
	/// machine's byte order. Equal strings always give equal seeds, and the result can be negative.
	/// </summary>
	public static int GetSeedFromString(string value)
	{
		using MD5 mD = MD5.Create();
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		return BitConverter.ToInt32(mD.ComputeHash(bytes), 0);
	}

	/// <summary>
	/// Looks up the hero row by name and keeps only its id in GameManager.
	/// </summary>
	public void 选择角色(string name)
	{
		Hero_ hero_ = DataManager.Instance.Get<Hero_>(name, true);
		GameManager.Instance.HeroId = hero_.id;
	}
}
