/*
 * Sets up a custom run: the player picks one of three heroes, ticks challenge entries built from
 * data, may enter a seed and steps an ascension level, then 开始游戏 passes these choices to
 * GameManager.StartRun. Start wires the buttons and slider and builds the challenge toggles.
 * OnEnable clears the seed and ascension level each time the screen opens, but not the hero or
 * toggles. The slider, also moved by the mouse wheel, scrolls the options panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace DeckBuildingGame
{
    public class CustomModeController : MonoBehaviour
{
    /// <summary>
    /// 存储自定义模式选择项
    /// </summary>
    public GameObject 自定义模式选择项;

    public Slider slider;

    private Vector3 初始位置;

    /// <summary>
    /// 存储已选特效的名称
    /// </summary>
    private List<string> 已选特效;
    /// <summary>
    /// 存储种子
    /// </summary>
    private string 种子;
    /// <summary>
    /// 存储进阶等级
    /// </summary>
    private int 进阶等级;

    /// <summary>
    /// 角色按钮
    /// </summary>
    public Button 侍卫按钮, 道士按钮, 巫女按钮;
    /// <summary>
    /// 特效
    /// </summary>
    public List<Toggle> 特效按钮;

    /// <summary>
    /// 按钮高亮
    /// </summary>
    public GameObject 侍卫按钮发光, 道士按钮发光, 巫女按钮发光;

    /// <summary>
    /// 种子界面
    /// </summary>
    private GameObject 种子界面;
    /// <summary>
    /// 种子显示文本
    /// </summary>
    public TextMeshProUGUI 种子显示文本;
    /// <summary>
    /// 输入框
    /// </summary>
    public TMP_InputField 输入框;
    private Ascension_[] ascensions;

    /// <summary>
    /// 进阶数
    /// </summary>
    public TextMeshProUGUI 进阶数文本;
    /// <summary>
    /// 进阶效果
    /// </summary>
    public TextMeshProUGUI 进阶效果文本;

    /// <summary>
    /// 特效表
    /// </summary>
    public Challange_[] 特效表数据;

    /// <summary>
    /// 自定义模式特效按钮Prefab
    /// </summary>
    public Toggle 自定模式特效按钮Prefab;
    
    private void Start()
    {
        特效按钮 = new List<Toggle>();
        slider.onValueChanged.AddListener(value =>
        {
            滑动(value);
        });
        
        
        // Selects the first hero by default; each click handler below repeats this
        // select-and-highlight pattern for its own hero.
        侍卫按钮发光.SetActive(true);
        道士按钮发光.SetActive(false);
        巫女按钮发光.SetActive(false);
        选择角色("侍卫");
        侍卫按钮.onClick.AddListener(() =>
        {
            选择角色("侍卫");
            侍卫按钮发光.SetActive(true);
            道士按钮发光.SetActive(false);
            巫女按钮发光.SetActive(false);
        });
        道士按钮.onClick.AddListener(() => 
        {
            选择角色("道士");
            侍卫按钮发光.SetActive(false);
            道士按钮发光.SetActive(true);
            巫女按钮发光.SetActive(false);
        });
        巫女按钮.onClick.AddListener(() =>
        {
            选择角色("巫女");
            侍卫按钮发光.SetActive(false);
            道士按钮发光.SetActive(false);
            巫女按钮发光.SetActive(true);
        });

        初始位置 = 自定义模式选择项.transform.localPosition;

        种子界面 = transform.Find("Canvas").Find("Panel").gameObject;
        种子界面 = transform.Find("Canvas").Find("Panel").gameObject;
        种子界面 = transform.Find("Canvas").Find("Panel").gameObject;
        种子界面 = transform.Find("Canvas").Find("Panel").gameObject;

        特效表数据 = DataManager.Instance.GetAll<Challange_>();


        Transform container = transform.Find("Canvas").Find("选择项").Find("特效");

        // Each Challange_ record gets one toggle named after its id, which 开始游戏 later reads back
        // from toggles that are on.
        for (int i = 0; i < 特效表数据.Length; i++)
        {
            Toggle 新按钮 = UnityEngine.Object.Instantiate(自定模式特效按钮Prefab);
            新按钮.transform.parent = container;
            新按钮.name = 特效表数据[i].id;
            
            RectTransform rect = 新按钮.GetComponent<RectTransform>();


            // Rows stack downward 35 units apart from y = -30, so the third entry (i = 2) sits at
            // y = -100.
            rect.localPosition = new Vector3(9.3f, (-30) - i * 35, 0);
            
            rect.localScale = new Vector3(1, 1, 1);

            新按钮.transform.Find("特效名").GetComponent<TextMeshProUGUI>().text = 特效表数据[i].Name;
            新按钮.transform.Find("描述").GetComponent<TextMeshProUGUI>().text = 特效表数据[i].Description;

            特效按钮.Add(新按钮);
        }

        种子 = "";
    }

    public void Awake()
    {
        // Awake runs before OnEnable and Start, so the ascension data is ready before any level
        // change.
        ascensions = DataManager.Instance.GetAll<Ascension_>();
    }
    
    public void OnEnable()
    {
        种子显示文本.text = "设定种子 ：";
        种子 = "";
        进阶等级 = 0;
        进阶数文本.text = "0";
        进阶效果文本.text = "";
    }

    public void Update()
    {
        if (Input.mouseScrollDelta.y != 0)
        {
            // Scrolling the wheel up (positive y) lowers the slider by 0.05 per unit, and the
            // slider clamps the result to its range.
            slider.value = slider.value - Input.mouseScrollDelta.y * 0.05f;
        }
    }
    
    public void 滑动(float value)
    {
        // Scroll distance grows with the toggles beyond five: with 8 toggles it is 450 + 3 × 250 =
        // 1200 units, so a value of 0.5 lifts the panel 600; with five or fewer it stays 450.
        自定义模式选择项.transform.localPosition = 初始位置 + new Vector3(0, 450 + (特效按钮.Count - 5 > 0 ? ((特效按钮.Count - 5) * 250) : 0), 0) * value;
    }
    
    public void 开始游戏()
    {
        List<string> 所选特效 = new List<string>();
        
        foreach (Toggle 按钮 in 特效按钮)
        {
            if (按钮.isOn)
            {
                所选特效.Add(按钮.name);
            }
        }

        // An empty seed passes false and null, so only a non-empty seed marks the run as seeded.
        GameManager.Instance.StartRun(false, 所选特效, GameType.Custom, 进阶等级, !String.IsNullOrEmpty(种子), !String.IsNullOrEmpty(种子) ? 种子 : null);
    }
    
    public static int GetSeedFromString(string value)
    {
        // Hashes the text's UTF-8 bytes with MD5 and reads the first four hash bytes as an int, so
        // equal strings always give equal seeds.
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
        {
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(value);
            byte[] hash = md5.ComputeHash(inputBytes);
            return BitConverter.ToInt32(hash, 0);
        }
    }
    
    public void 选择角色(string name)
    {
        Hero_ hero = DataManager.Instance.Get<Hero_>(name, true);
        GameManager.Instance.HeroId =  hero.id;
    }

    public void 打开种子界面()
    {
        种子界面.SetActive(true);

        输入框.text = 种子;
    }

    public void 确认输入种子()
    {
        种子界面.SetActive(false);

        // The panel closes either way; text longer than 15 characters is dropped and the previous
        // seed is kept.
        if (输入框.text.Length <= 15)
        {
            种子 = 输入框.text;
            种子显示文本.text = "设定种子 ：" + 种子;
        }
    }

    public void 取消输入种子()
    {
        种子界面.SetActive(false);
    }

    public void 增加进阶()
    {
        // The level cycles through 0 to 20, so stepping up from 20 wraps to 0.
        if (进阶等级 >= 20)
        {
            进阶等级 = 0;
        }
        else
        {
            进阶等级++;
        }

        进阶数文本.text = 进阶等级.ToString();
        // Shows the description of the Ascension_ whose id equals the level as text; with no
        // match, the text is set to null.
        进阶效果文本.text = ascensions.FirstOrDefault(i => i.id == 进阶等级.ToString())?.Description;
    }
    public void 降低进阶()
    {
        // Stepping down from 0 wraps to 20, the reverse of 增加进阶.
        if (进阶等级 <= 0)
        {
            进阶等级 = 20;
        }
        else
        {
            进阶等级--;
        }
        
        进阶数文本.text = 进阶等级.ToString();
        进阶效果文本.text = ascensions.FirstOrDefault(i => i.id == 进阶等级.ToString())?.Description;
    }
}
}
