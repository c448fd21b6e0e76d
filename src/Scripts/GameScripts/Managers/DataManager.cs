/*
 * Loads the game's JSON data tables from Resources into per-type arrays and serves rows by string
 * id. Init runs once and calls Add for each row type. Add deserializes the table and normalizes
 * line endings. When the language isn't Chinese, it then swaps in translated text from text tables
 * loaded earlier; it also drops blank string[] entries and builds an id-to-position index. Get
 * finds rows through a per-type cache, GetAll returns a whole table, the import methods replace or
 * append rows by id, and the static helpers map the current language to a column name and
 * translate scene text through System_InCode.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Managers;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
    public class DataManager
    {
        private static DataManager _instance;
        private static bool _isInitial;

        private const string DataPath = "ExcelData/";

        /// <summary>
        /// Each value is a T[] held as object[]; Get and GetAll cast it back to T[], which works
        /// because every array stored here is created as a T[].
        /// </summary>
        private readonly Dictionary<Type, object[]> _dic = new Dictionary<Type, object[]>();
        /// <summary>
        /// Maps a row's id string to its position in the matching _dic array; an id appearing twice
        /// keeps the later position.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, int>> _dicIndex = new Dictionary<Type, Dictionary<string, int>>();
        
        public static DataManager Instance => _instance ??= new DataManager();

        private Dictionary<Type, Dictionary<string, object>> 表缓存= new Dictionary<Type, Dictionary<string, object>>();
        
        public void Init()
        {        
            if (_isInitial)
                return;
            _isInitial = true;
            // Text tables must be added before the row types that use them, since Add<T>
            // translates only against types already in _dic; for example Hero_Name and
            // Hero_Description precede Hero_.
            Add<Hero_Name>();
            Add<Hero_Description>();
            Add<Troop_Name>();
            Add<Troop_Description>();
            Add<Unit_Name>();
            Add<Talent_Name>();
            Add<Talent_LittleName>();
            Add<Talent_Description>();
            Add<Hex_Intro>();
            Add<Buff_Name>();
            Add<Buff_Description>();
            Add<Card_Name>();
            Add<Card_CardName>();
            Add<Card_Description>();
            Add<Card_Story>();
            Add<Codex_Name>();
            Add<Codex_Story>();
            Add<InEvent_EventTitle>();
            Add<InEvent_EventContent>();
            Add<InEvent_ResultTitle>();
            Add<InEvent_ResultContent>();
            Add<InEvent_ResultContentPlus>();
            Add<Ascension_Description>();
            Add<Dialogue_Text>();
            Add<Bonus_Name>();
            Add<Achievement_Name>();
            Add<Achievement_Description>();
            Add<System_Data>();
            Add<System_DataPlus>();
            Add<System_InCode>();

            Add<Card_>();
            Add<Unit_>();
            Add<Hero_>();
            Add<HeroLevel_>();

            Add<Troop_>();
            Add<Buff_>();
            Add<Hex_>();
            Add<Talent_>();
            Add<Event_>();

            Add<InEvent_>();
            Add<System_>();
            Add<Ascension_>();
            Add<Sound_>();
            Add<Dialogue_>();
            Add<DialogueTiming_>();
            Add<BuffEffect_>();
            Add<CardEffect_>();
            Add<TalentTree_>();
            Add<Bonus_>();
            Add<Places_>();
            Add<Achievement_>();
            Add<Challange_Name>();
            Add<Challange_Description>();
            Add<Challange_>();
            Add<Codex_>();
            表缓存 = new Dictionary<Type, Dictionary<string, object>>();
        }

        public void 导入Mod卡(Card_ card)
        {
            GameManager.Instance.使用mod角色 = true;
            
            //如果表里已经存在一致id卡牌
            int i;
            // An existing id overwrites that row in place, so its index entry stays valid.
            if (_dicIndex[typeof(Card_)].TryGetValue(card.id, out i))
            {
                //直接替换
                _dic[typeof(Card_)][i] = card;
                return;
            }
            
            //不存在直接添加
            var newArr = new Card_[_dic[typeof(Card_)].Length + 1];
            // A new id gets a copy of the table one slot longer, with the card as the last row.
            for (int index = 0; index < newArr.Length-1; index++)
            {
                newArr[index] = _dic[typeof(Card_)][index] as Card_;
            }
            newArr[newArr.Length-1] = card;
            _dic[typeof(Card_)]=newArr;
        }
        
        public void 导入Mod<T>(T unit)
        {
            GameManager.Instance.使用mod角色 = true;
            // The public id field is read by reflection, so T must declare one; its ToString value
            // is the lookup key.
            var fieldInfo = typeof(T).GetField("id");
            
            //如果表里已经存在一致id卡牌
            int i;
            if (_dicIndex[typeof(T)].TryGetValue(fieldInfo.GetValue(unit).ToString(), out i))
            {
                //直接替换
                _dic[typeof(T)][i] = unit;
                return;
            }
            
            //不存在直接添加
            var newArr = new T[_dic[typeof(T)].Length + 1];
            for (int index = 0; index < newArr.Length-1; index++)
            {
                newArr[index] = (T)_dic[typeof(T)][index];
            }
            newArr[newArr.Length-1] = unit;
            // The new array is a T[] seen as object[] through array covariance, so GetAll<T> can
            // still cast it back.
            _dic[typeof(T)]=(object)newArr as object[];
        }

        /// <summary>
        /// 用id从表里查找数据
        /// </summary>
        public T Get<T>(string id, bool showDebugs = true) where T: class
        {
            Type type = typeof(T);
            if (!表缓存.TryGetValue(type,out var 对应Type数据))
            {
                表缓存[type] = new Dictionary<string, object>();
            }

            // Cache hits return directly; otherwise the table is scanned linearly by each row's id
            // field. Only hits are cached, so a missing id is rescanned and logged on every call.
            // The _dic indexer throws KeyNotFoundException if T was never added.
            if(表缓存[type].TryGetValue(id,out var 过去的数据))
            {
                return (T)过去的数据;
            }else if (_dic[type] is T[] array)
            {
                foreach (T item in array)
                {
                    if((string)type.GetField("id").GetValue(item) == id)
                    {
                        表缓存[type][id] = item;
                        return item;
                    }
                }
            }
            if(showDebugs)Debug.Log(type.Name+"的名字"+id+"表里没有");
            return null;
        }

        public T[] GetAll<T>() where T: class
        {
            return _dic[typeof(T)] as T[];
        }
        
        private void Add<T>() where T: class
        {
            // Reads ExcelData/<type name> from Resources (ExcelData/Card_ for Card_), deserializes
            // it as a list of T and turns CRLF into LF in every string field.
            T[] arr = JsonConvert.DeserializeObject<List<T>>(Resources.Load<TextAsset>(DataPath + typeof(T).Name).text).
                Select(NormalizeLineEndingsForAllStringFields).ToArray();

            if (CurLocaleFieldName() != "Chinese")
            {
                foreach (var fieldInfo1 in typeof(T).GetFields())
                {
                    // Each field of T is paired with a text type named T's name plus the field
                    // name, so a field Description on Card_ would pair with Card_Description. When
                    // that type is loaded, the row's field value is treated as an id into it and
                    // replaced by that text row's current-language column.
                    var type = Type.GetType("DeckBuildingGame." + typeof(T).Name + fieldInfo1.Name);
                    if (type != null&&_dic.TryGetValue(type, out var objs))
                    {
                        foreach (var o in arr)
                        {
                            foreach (var obj in objs)
                            {
                                if ((string)type.GetField("id").GetValue(obj) == (string)fieldInfo1.GetValue(o))
                                {
                                    fieldInfo1.SetValue(o,(string)type.GetField(CurLocaleFieldName()).GetValue(obj));
                                }
                            }
                        }                        
                    }
                }
            }
            //easyctrl #与换行的兼容性
            foreach (var element in arr)
            {
                foreach (var fieldInfo in typeof(T).GetFields())
                {
                    // Blank or whitespace-only entries are removed from every string[] field,
                    // which shortens the array.
                    if (fieldInfo.FieldType == typeof(string[]))
                    {
                        if (fieldInfo.GetValue(element) is string[] stringArray)
                        {
                            fieldInfo.SetValue(element,
                                stringArray.Where(s => !string.IsNullOrWhiteSpace(s)
                                ).ToArray());
                        }
                    }

                }
            }
            
            FieldInfo fieldInfo_id = typeof(T).GetField("id");
            var dicIndex = new Dictionary<string, int>();
            for (int i = 0; i < arr.Length; i++)
            {
                dicIndex[fieldInfo_id.GetValue(arr[i]).ToString()] = i;
            }   
            // Dictionary.Add throws for a type already present, so each type can be added only
            // once; Init's _isInitial flag keeps loading to a single pass.
            _dicIndex.Add(typeof(T),dicIndex);
            _dic.Add(typeof(T), arr);
        }

        private T NormalizeLineEndingsForAllStringFields<T>(T obj)
        {
            foreach (FieldInfo field in typeof(T).GetFields())
            {
                if (field.FieldType != typeof(string))
                    continue;
                var oldValue = field.GetValue(obj) as string;
                // Null strings stay null, and only CRLF pairs change; a lone CR is left as is.
                var normalized = oldValue?.Replace("\r\n", "\n");
                field.SetValue(obj, normalized);
            }

            return obj;
        }

        public static string CurLocaleFieldName()
        {
            // The returned names are the field names read by reflection on the text types; any
            // unlisted language falls back to Chinese.
            return GameManager.Instance.CurLanguage switch
            {
                GameManager.Language.中文 => "Chinese",
                GameManager.Language.英语 => "English",
                GameManager.Language.日语 => "Japanese",
                GameManager.Language.韩语 => "Korean",
                GameManager.Language.德语 => "German",
                GameManager.Language.法语 => "French",
                GameManager.Language.西班牙语 => "Spanish",
                GameManager.Language.繁体中文=> "TraditionalChinese",
                GameManager.Language.俄语 => "Russian",
                _ => "Chinese"
            };
        }

        public static string GetTextForCurLangById(string id)
        {
            // When the language is Chinese and 多语言中文走中文表 is false, the id itself is the text
            // shown. Otherwise the System_InCode row with that id supplies the current-language
            // column, and an unknown id comes back unchanged after Get logs it.
            if (CurLocaleFieldName() != "Chinese" || GameManager.Instance.多语言中文走中文表)
            {
                if (Instance.Get<System_InCode>(id) is System_InCode data)
                {
                    return (string)typeof(System_InCode).GetField(CurLocaleFieldName()).GetValue(data);
                }
                else
                {
                    return id;
                }
            }

            return id;
        }



        public static void ParseAllTextInScene()
        {
            // Passing true includes inactive objects, and each text's current content serves as
            // the lookup id.
            var textsInScene = GameObject.FindObjectsOfType<TextMeshPro>(true);
            foreach (var text in textsInScene)
            {
                LanguageUtils.TextMeshChange(text,DataManager.GetTextForCurLangById(text.text),"");
            }
        }

        public static void ParseLoadingTextInScene()
        {
            var text = GameManager.Instance.LoadingText;
            LanguageUtils.TextMeshChange(text,DataManager.GetTextForCurLangById(text.text),"");
        }
    }
}
