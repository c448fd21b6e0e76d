/*
 * Plain data rows for the game's configuration tables, one [Serializable] class per table, with
 * only public fields and no behaviour, and every row keyed by a string id. Record classes such as
 * Card_ or Hero_ hold stats and string fields. Companion classes, whose names join a record type
 * and one of its field names (Card_Name, Hex_Intro), hold the same id with one string for each of
 * nine languages. Code elsewhere in this document fetches rows by id through
 * DataManager.Instance.Get<T>, as with Hero_ and Ascension_. None of these classes has a
 * constructor, so a new instance holds null strings and arrays, 0 numbers and false flags until a
 * deserializer fills them.
 */
using System;

namespace DeckBuildingGame
{
/// <summary>
/// Achievement row: all five fields are strings, so the two texture fields hold names rather than
/// loaded assets.
/// </summary>
[Serializable]
public class Achievement_
{
    public string id;
    public string Name;
    public string Description;
    public string TextureLocked;
    public string TextureAchieved;
}

/// <summary>
/// Localized text row: the id plus one string for each of a fixed set of nine languages. Every
/// companion class below has this same field layout, and a language the data leaves out stays null
/// rather than empty.
/// </summary>
[Serializable]
public class Achievement_Description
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

[Serializable]
public class Achievement_Name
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
/// Ascension row. WorkShopDesUIController.RefreshText requests the rows with ids "1" up to the
/// current ascension level. It appends each Description as one numbered line, so every id from 1 up
/// to the highest reachable level gets looked up.
/// </summary>
[Serializable]
public class Ascension_
{
    public string id;
    public string Description;
    public string Data;
}

[Serializable]
public class Ascension_Description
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
/// Bonus row: Weight is its only float and Data a free-form string. Nothing here bounds Weight, so
/// zero or negative values pass through to the code that reads it.
/// </summary>
[Serializable]
public class Bonus_
{
    public string id;
    public string Name;
    public string Class;
    public string Type;
    public string InDescription;
    public string Data;
    public float Weight;
}

[Serializable]
public class Bonus_Name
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
/// Visual and audio cues for a buff. Each stage (start, stack, trigger, continuous, end) has a
/// string effect field and a string sound field. Delay is a string rather than a number, and
/// PauseOnStun is the only flag.
/// </summary>
[Serializable]
public class BuffEffect_
{
    public string id;
    public string Delay;
    public string Position;
    public string ContinuousEffect;
    public bool PauseOnStun;
    public string ContinuousSound;
    public string TriggerEffect;
    public string TriggerSound;
    public string StartEffect;
    public string StartSound;
    public string StackEffect;
    public string StackSound;
    public string EndEffect;
    public string EndSound;
}

/// <summary>
/// Buff definition: Debuff, ShowNumber, TriggerOnce, NoRef and ClearAfterShapeShift are flags that
/// default to false. DecNum and IsCounter are strings, not numbers, and ModData is the only array.
/// </summary>
[Serializable]
public class Buff_
{
    public string id;
    public string Name;
    public string Description;
    public string Pic;
    public string BuffViaAtk;
    public string Equal;
    public bool Debuff;
    public string WhenToDec;
    public string DecNum;
    public bool ShowNumber;
    public string Trigger;
    public bool TriggerOnce;
    public string Data;
    public string ActionAfterTrigger;
    public string IsCounter;
    public string Card;
    public string CounterOnTalent;
    public bool NoRef;
    public bool ClearAfterShapeShift;
    public string TriggerEffect;
    public string KeepingEffect;
    public string Effect;
    public string[] ModData;
}

[Serializable]
public class Buff_Description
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

[Serializable]
public class Buff_Name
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
/// Presentation of a played card: the string fields name effects, sounds and positions, and the six
/// floats (CastDelay, ProjectileDelay, HitDelay, Speed, Height, PunchStrength) are numeric tuning
/// values. SingleShot and IsPunch are the only flags.
/// </summary>
[Serializable]
public class CardEffect_
{
    public string id;
    public string FireSound;
    public string HitSound;
    public string ChargeEffect;
    public string CastEffect;
    public float CastDelay;
    public string FireEffect;
    public string HitEffect;
    public string ProjectileEffect;
    public float ProjectileDelay;
    public string ProjectileHitEffect;
    public bool SingleShot;
    public string Trajectory;
    public string CastPosition;
    public string FirePosition;
    public string HitPosition;
    public float Speed;
    public float Height;
    public float HitDelay;
    public float PunchStrength;
    public bool IsPunch;
}

/// <summary>
/// Card row, the widest table: integer stats (Cost, Rarity, Atk, Armor, Combo and others), float
/// PreparationTime, Delay and Weight, and six string arrays (Tag, Keyword, Buff, BuffBeforeHit,
/// CardSpawned, BonusKey). The arrays are null in a fresh instance, so readers should check them
/// before iterating. CardName and Name are separate fields, each with its own companion class.
/// </summary>
[Serializable]
public class Card_
{
    public string id;
    public string CardName;
    public int Cost;
    public string CostType;
    public int Rarity;
    public string Description;
    public string Type;
    public string Data;
    public string Data2;
    public string Data3;
    public string Name;
    public string CardArt;
    public string Effect;
    public string CardColor;
    public string Premise;
    public string Son;
    public string Condition;
    public string SonTiming;
    public string ApproachToUse;
    public int Spirit;
    public int San;
    public int Shot;
    public int Blood;
    public string Weapon;
    public int Atk;
    public int HPDec;
    public int Heal;
    public int Armor;
    public int Combo;
    public float PreparationTime;
    public float Delay;
    public string Action;
    public string MovePattern;
    public string Alignment;
    public string KnockPattern;
    public string Target;
    public string TargetedTag;
    public string SpawnPosition;
    public string EnemyIntent;
    public float Weight;
    public int SkillCD;
    public string GlowOnTalent;
    public string Story;
    public string[] Tag;
    public string[] Keyword;
    public string[] Buff;
    public string[] BuffBeforeHit;
    public string[] CardSpawned;
    public string[] BonusKey;
}

[Serializable]
public class Card_CardName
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

[Serializable]
public class Card_Description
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

[Serializable]
public class Card_Name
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

[Serializable]
public class Card_Story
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
/// Challenge row: Score is its only integer and Buff its only array. The remaining fields,
/// including banlist and Keyword, are single strings.
/// </summary>
[Serializable]
public class Challange_
{
    public string id;
    public string Name;
    public string Description;
    public int Score;
    public string Pic;
    public string GameStart;
    public string BattleCry;
    public string Lalala;
    public string LalalaData;
    public string Lalala2;
    public string LalalaData2;
    public string Keyword;
    public string banlist;
    public string[] Buff;
}

[Serializable]
public class Challange_Description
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

[Serializable]
public class Challange_Name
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
/// Codex row: HP is a string while Chapter is a float, so any numeric use of HP needs parsing by
/// the reader. Skill is the only array.
/// </summary>
[Serializable]
public class Codex_
{
    public string id;
    public string Name;
    public string HP;
    public float Chapter;
    public string Type;
    public string Pic;
    public string Spine;
    public string Story;
    public string[] Skill;
}

[Serializable]
public class Codex_Name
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

[Serializable]
public class Codex_Story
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
/// Timing row: Prob and CD are floats with no range enforced here.
/// </summary>
[Serializable]
public class DialogueTiming_
{
    public string id;
    public float Prob;
    public float CD;
}

/// <summary>
/// Dialogue line: Timing is a plain string, not a DialogueTiming_ object, and Condition is an array
/// that is null until filled.
/// </summary>
[Serializable]
public class Dialogue_
{
    public string id;
    public string Text;
    public float Duration;
    public string Unit;
    public string Action;
    public string Timing;
    public float Prob;
    public string[] Condition;
}

[Serializable]
public class Dialogue_Text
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
/// Event row: Weight, Chapter, FloorMin and FloorMax are integers, and nothing in this class
/// requires FloorMin to be at most FloorMax.
/// </summary>
[Serializable]
public class Event_
{
    public string id;
    public int Weight;
    public int Chapter;
    public int FloorMin;
    public int FloorMax;
    public string \u7B80\u4ECB;
    public string InEvent;
    public string HeroColor;
    public string AntiHeroColor;
}

[Serializable]
public class HeroLevel_
{
    public string id;
    public string Card1;
    public string Card2;
    public string Talent;
}

/// <summary>
/// Hero row. WorkShopController.选择角色 fetches one by name with DataManager.Instance.Get&lt;Hero_&gt;
/// and stores its id in GameManager.Instance.HeroId. SkillCD, Hp and Cost are integers, and
/// DefaultEvent, Item and InitialDeck are string arrays. ModData here is a single string, unlike
/// the string array of the same name on Buff_.
/// </summary>
[Serializable]
public class Hero_
{
    public string id;
    public string Unit;
    public string Color;
    public string Name;
    public string ModData;
    public string Description;
    public string Description2;
    public string Icon;
    public int SkillCD;
    public int Hp;
    public int Cost;
    public string CardColor;
    public string[] DefaultEvent;
    public string[] Item;
    public string[] InitialDeck;
}

[Serializable]
public class Hero_Description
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

[Serializable]
public class Hero_Name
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
/// Hex row: Tier, Min, Max and Weight are integers, Talent and Color are strings, and Intro has the
/// companion class Hex_Intro.
/// </summary>
[Serializable]
public class Hex_
{
    public string id;
    public string Talent;
    public string Intro;
    public string Color;
    public int Tier;
    public int Min;
    public int Max;
    public int Weight;
}

[Serializable]
public class Hex_Intro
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
/// Event-choice row: most outcomes come in pairs of a field and a same-typed "plus" field (Money
/// and Moneyplus are both int, Hp and Hpplus both string). Duplicate, Bigger and Smaller have no
/// such partner. Integer outcomes default to 0 and string outcomes to null when absent.
/// </summary>
[Serializable]
public class InEvent_
{
    public string id;
    public int __EMPTY;
    public int __EMPTY_1;
    public string Pic;
    public string EventTitle;
    public string EventContent;
    public string ResultTitle;
    public string ResultContent;
    public string ResultContentPlus;
    public string ChildEvent;
    public string Consequence;
    public string fghfghfgh;
    public string Special;
    public string Premise;
    public string Premiseplus;
    public string Hp;
    public string Hpplus;
    public string MaxHp;
    public string MaxHpplus;
    public int Money;
    public int Moneyplus;
    public string TalentReward;
    public string TalentRewardplus;
    public string CardReward;
    public string CardRewardplus;
    public string Draw;
    public string Drawplus;
    public string Remove;
    public string Removeplus;
    public int Upgrade;
    public int Upgradeplus;
    public int RandomUpgrade;
    public int RandomUpgradeplus;
    public int Transform;
    public int Transformplus;
    public int Duplicate;
    public int Bigger;
    public int Smaller;
    public string Fight;
}

[Serializable]
public class InEvent_EventContent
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

[Serializable]
public class InEvent_EventTitle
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

[Serializable]
public class InEvent_ResultContent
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

[Serializable]
public class InEvent_ResultContentPlus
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

[Serializable]
public class InEvent_ResultTitle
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
/// Places row: Floor is a bool array that is null until filled.
/// </summary>
[Serializable]
public class Places_
{
    public string id;
    public bool[] Floor;
}

/// <summary>
/// Sound row pairing an id with a File string.
/// </summary>
[Serializable]
public class Sound_
{
    public string id;
    public string File;
}
}
