/*
 * Row classes for the game's data tables. Each is marked serializable and has public fields so
 * Unity's JsonUtility can fill it, and every row carries a string id. In the classes whose fields
 * are language names, each field holds one translated string for that row.
 * LanguageHelper.GetString reads these by reflection, picking the field whose name
 * DataManager.CurLocaleFieldName returns, so those field names work as lookup keys and not just as
 * labels.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// Field names must match the keys in the source JSON exactly, because JsonUtility maps by name
    /// and leaves a field with no matching key at its default, which is null for strings.
    /// </summary>
    [System.Serializable]
    public class System_
    {
        public string id;
        public string Data;
        public string DataPlus;
    }
    /// <summary>
    /// Localized text row. Renaming or removing a language field makes a reflection lookup for that
    /// locale fail. Adding a locale means adding a field with exactly that name to every class that
    /// is read this way.
    /// </summary>
    [System.Serializable]
    public class System_Data
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
    [System.Serializable]
    public class System_DataPlus
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
    [System.Serializable]
    public class System_InCode
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
    /// <summary>
    /// Talent is a string array, so JsonUtility expects a JSON array of strings under this key.
    /// </summary>
    [System.Serializable]
    public class TalentTree_
    {
        public string id;
        public string[] Talent;
    }
    /// <summary>
    /// Bool, int and float fields take JSON booleans and numbers by name, the same as the strings.
    /// Buff is filled from a JSON array of strings.
    /// </summary>
    [System.Serializable]
    public class Talent_
    {
        public string id;
        public string Name;
        public string LittleName;
        public string Pic;
        public string Description;
        public bool Shop;
        public int Price;
        public string Type;
        public string MegaBattleCry;
        public string BattleCry;
        public string Lalala;
        public string LalalaData;
        public string Lalala2;
        public string LalalaData2;
        public bool CannotDrop;
        public string Card;
        public bool UseOutOfBattle;
        public string SkillID;
        public float Weight;
        public string Color;
        public int Rarity;
        public string[] Buff;
    }
    [System.Serializable]
    public class Talent_Description
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
    [System.Serializable]
    public class Talent_LittleName
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
    [System.Serializable]
    public class Talent_Name
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
    /// <summary>
    /// FloorMin and FloorMax are two separate ints that bound a floor range. EventHelper applies
    /// the same kind of pair to Event_ rows, where a floor is accepted when it lies between them
    /// inclusive.
    /// </summary>
    [System.Serializable]
    public class Troop_
    {
        public string id;
        public string Monster1;
        public string Name;
        public float Weight;
        public string Description;
        public int Chapter;
        public string BackGround;
        public string MapNodeBgds;
        public string Preview;
        public int FloorMin;
        public int FloorMax;
        public string Type;
        public int Money;
        public int Money2;
        public bool Item;
        public string Effect;
        public string MapIcon;
        public string ModData;
        public string EnteranceVfx;
        public float EnteranceDelay;
    }
    /// <summary>
    /// This class has only four language fields, unlike the other localized tables. A reflection
    /// lookup for any other locale name finds no field here.
    /// </summary>
    [System.Serializable]
    public class Troop_Description
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string TraditionalChinese;
    }
    [System.Serializable]
    public class Troop_Name
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
    /// <summary>
    /// Buff and Skill are arrays read from JSON arrays. SkillPattern and SkillFirstTurn are single
    /// strings, and Hp, Combo and Armor are integers.
    /// </summary>
    [System.Serializable]
    public class Unit_
    {
        public string id;
        public string Name;
        public bool Spine;
        public string Landing;
        public int Combo;
        public string Pic;
        public string Size;
        public int Hp;
        public bool HPFluctuation;
        public bool ModByAscension;
        public int Armor;
        public string BattleCry;
        public string SkillPattern;
        public string SkillFirstTurn;
        public string[] Buff;
        public string[] Skill;
    }
    [System.Serializable]
    public class Unit_Name
    {
        public string id;
        public string Chinese;
        public string English;
        public string Japanese;
        public string Korean;
        public string German;
        public string French;
        public string Spanish;
        public string TraditionalChinese;
        public string Russian;
    }
}
