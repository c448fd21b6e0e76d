/*
 * Tracks one combatant's battle state (stats loaded from data tables, hit points, armor and an
 * ordered list of Buff objects) and drives its scene view. Born loads stats, Spawn builds the
 * UnitView from the unit prefab, and the phase methods BattleStart, TurnStart, AnyTime,
 * BeforeTurnEnd, TurnEnd and BattleEnd pass each phase on to the buffs. GetHarm runs a long damage
 * pipeline of reductions, armor, death saves and trigger fan-out, and hands lethal hits to Die and
 * CheckEnd. Buffs react through named triggers checked with IsValidTrigger and fired with UseMore,
 * and most loops over Buffs are written to survive buffs being added or removed during awaited
 * callbacks. Battle, run, item and achievement state is shared through singleton managers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DG.Tweening;
using GameTool;
using Managers;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DeckBuildingGame;

/// <summary>
/// Base for battle combatants; Enemy derives from it (the code casts this to Enemy), and several
/// members are virtual so subclasses can change birth, damage, healing and end-of-run handling.
/// </summary>
public class Unit
{
	/// <summary>
	/// Scene-side view, created or replaced by Spawn and set to null near the end of Die, so it is
	/// null for a unit that has fully died unless Die kept it as a ghost.
	/// </summary>
	public UnitView UnitView;

	public string Id;

	/// <summary>
	/// Hero table row looked up by Id in Born; its Unit field names the Unit_ row stored in Config,
	/// and its Color picks the resource display that Spawn turns on.
	/// </summary>
	public Hero_ HeroConfig;

	public Unit_ Config;

	/// <summary>
	/// Set by Spawn; compared with the source's IsAlly so that 炎火弹 and 流弹 spread damage only
	/// between opposite sides.
	/// </summary>
	public bool IsAlly;

	/// <summary>
	/// Set by Die unless isFalseDead is passed; Die returns at once when it is already set, so a
	/// unit dies once, and Alive reports false once it is set even with hit points left.
	/// </summary>
	public bool IsDead;

	/// <summary>
	/// Set when 充沛 is added at full hit points and cleared when that buff is removed, so the 神力
	/// bonus from 充沛 is granted once per application.
	/// </summary>
	public bool IsFull;

	/// <summary>
	/// Born sets it to the larger of the hero's cost and the game's per-turn recovery; AddBuff adds
	/// buff bonuses on top of it when it recomputes the battle's CostInc.
	/// </summary>
	public int Cost;

	/// <summary>
	/// A negative value marks a unit with no health bar: Spawn hides the bar and GetHarm returns
	/// before doing anything. 魂裂 lowers it (not below 0) and removing 生命值双倍 halves it.
	/// </summary>
	public int MaxHp;

	public int CurHp;

	/// <summary>
	/// Absorbs non-true damage in GetHarm before hit points do; GetBlock adds to it with no cap,
	/// and ClearArmor zeroes or caps it.
	/// </summary>
	public int CurArmor;

	public int DialogueCnt;

	/// <summary>
	/// Ordered buff list. Buffs fire from callbacks that can add or remove buffs mid-loop, which is
	/// why the loops here either walk it backwards with a bounds check, re-find the current buff's
	/// index, or iterate a ToList snapshot.
	/// </summary>
	public List<Buff> Buffs = new List<Buff>();

	/// <summary>
	/// Read by SetDialogueAndTopPos to mirror the dialogue bubble and its offset when the unit
	/// faces left.
	/// </summary>
	public bool FaceRight = true;

	public GameObject ContinueEffect;

	/// <summary>
	/// Static, so shared by every unit: raised while one unit passes damage on to the other 连接
	/// holders, so their own GetHarm calls skip passing it on again and the damage does not bounce
	/// between linked units without end.
	/// </summary>
	private static bool linkDamagePassing;

	/// <summary>
	/// Resets identity and stats from the data tables. A curHp of -1 means start at full; any other
	/// value is used as given, with no clamping against MaxHp.
	/// </summary>
	public virtual void Born(string id, int curHp = -1, bool isRevived = false)
	{
		Id = id;
		IsDead = false;
		DialogueCnt = 0;
		HeroConfig = DataManager.Instance.Get<Hero_>(id);
		Config = DataManager.Instance.Get<Unit_>(HeroConfig.Unit, showDebugs: true);
		// Cost never falls below the per-turn recovery: a hero cost of 2 with a recovery of 3
		// gives 3.
		Cost = Mathf.Max(HeroConfig.Cost, GameManager.Instance.每回合行动力回复);
		MaxHp = HeroConfig.Hp;
		CurHp = ((curHp != -1) ? curHp : MaxHp);
	}

	/// <summary>
	/// Applies run-wide bonuses at battle start; every check compares against RunManager's Player,
	/// so other units calling this get nothing here.
	/// </summary>
	public async Task BattleStart()
	{
		// For the 道士 hero the first loaded ammo name is also applied to the battle's player as a
		// one-stack buff.
		if (RunManager.Instance.HeroColor == "道士" && this == RunManager.Instance.Player && Battle.Instance.Ammos.Count > 0)
		{
			await Battle.Instance.Player.AddBuff(Battle.Instance.Ammos[0], 1);
		}
		if (this == RunManager.Instance.Player && RunManager.Instance.StrStack > 0)
		{
			await AddBuff("神力", RunManager.Instance.StrStack);
		}
		if (this == RunManager.Instance.Player && RunManager.Instance.DexStack > 0)
		{
			await AddBuff("坚韧", RunManager.Instance.DexStack);
		}
		// 锋利 stacks are ClawSharpenCnt / 25 with integer division, given a 挥爪训练 item in either
		// item field: 24 gives nothing (the check needs more than 24), 49 gives 1, 75 gives 3.
		if (this == RunManager.Instance.Player && RunManager.Instance.ClawSharpenCnt > 24 && RunManager.Instance != null && RunManager.Instance.Items != null && RunManager.Instance.Items.Any((Item it) => it.Config.Lalala == "挥爪训练" || it.Config.Lalala2 == "挥爪训练"))
		{
			await AddBuff("锋利", RunManager.Instance.ClawSharpenCnt / 25);
		}
	}

	/// <summary>
	/// Resets battle-only resources and strips the unit back to its out-of-battle state; for the 道士
	/// player it then rebuilds the ammo display up to the run's cap and reloads InitialShot stones.
	/// </summary>
	public async Task BattleEnd()
	{
		await Battle.Instance.SetBlood(0);
		await Battle.Instance.SetShot(0, outOfBattle: true);
		Battle.Instance.SetCharm(0, outOfBattle: true);
		// Leaves dragon form on screen by dropping the long_ prefix from the animation prefix and
		// returning to the standing animation.
		if (RunManager.Instance.HeroColor == "龙妹" && this == RunManager.Instance.Player && GetBuff("龙") != null)
		{
			UnitView.ShapeShiftPrefix = UnitView.ShapeShiftPrefix.Replace("long_", "");
			UnitView.SetAnim("zhanli");
		}
		await Battle.Instance.SetSan(RunManager.Instance.San, outOfBattle: true);
		if (RunManager.Instance.HeroColor == "盗贼")
		{
			// Refills the current weapon's shots to its cap before ChangeWeapon("") switches back.
			Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] = Battle.Instance.WeaponShotCaps[Battle.Instance.CurWeaponIndex];
			await Battle.Instance.ChangeWeapon("");
		}
		RunManager.Instance.ShootCnt = 0;
		// Backwards with a bounds check: RemoveBuff can fire removal triggers that take out other
		// buffs, shrinking the list below i.
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			if (i < Buffs.Count)
			{
				await RemoveBuff(Buffs[i]);
			}
		}
		// ClearArmor runs after the buffs are gone, so 扎马步 and the armor-keeping buffs no longer
		// apply and armor drops to 0.
		await ClearArmor();
		if (RunManager.Instance.HeroColor == "道士" && this == RunManager.Instance.Player)
		{
			Debug.Log("战斗外弹药上限为：" + RunManager.Instance.Shot + "，记录弹药名字的数组长度：" + Battle.Instance.Ammos.Count + "，场景里弹药个数：" + RunManager.Instance.Player.UnitView.transform.Find("ShotPos").childCount);
			// Grows the displayed shot cap back to the run value when it was lowered during
			// battle.
			if (Battle.Instance.ShotCap < RunManager.Instance.Shot)
			{
				UnitView.AddShotCap(RunManager.Instance.Shot - Battle.Instance.ShotCap, outOfBattle: true);
			}
			// Each pass raises the shot count by one and then loads a 石弹 into it.
			for (int j = 0; j < RunManager.Instance.InitialShot; j++)
			{
				await Battle.Instance.SetShot(Battle.Instance.CurShot + 1);
				await Battle.Instance.LoadShot("石弹");
			}
			Debug.Log("战斗外弹药上限为：" + RunManager.Instance.Shot + "，记录弹药名字的数组长度：" + Battle.Instance.Ammos.Count + "，场景里弹药个数：" + RunManager.Instance.Player.UnitView.transform.Find("ShotPos").childCount);
		}
	}

	/// <summary>
	/// Armor decay. Armor survives untouched with 钻洞, 坚守 or 鳖壳; otherwise 扎马步 caps it at its stack
	/// (armor 12 with a stack of 5 leaves 5), and without 扎马步 armor goes to 0. 护甲清零 triggers fire
	/// only when armor ends at 0, including when it was 0 already.
	/// </summary>
	public async Task ClearArmor()
	{
		if (GetBuff("钻洞") == null && GetBuff("坚守") == null && GetBuff("鳖壳") == null)
		{
			if (GetBuff("扎马步") != null)
			{
				ItemManager.Instance.TriggerGlow("扎马步");
				CurArmor = Mathf.Min(CurArmor, GetBuff("扎马步").Stack);
				// The stance effect plays only when some armor was actually kept.
				if (CurArmor > 0)
				{
					Buff stanceBuff = GetBuff("扎马步");
					stanceBuff.InstantEfx(stanceBuff.EfxConfig.TriggerSound, stanceBuff.EfxConfig.TriggerEffect, 0f);
				}
			}
			else
			{
				CurArmor = 0;
			}
		}
		await UnitView.UpdateHp();
		// Any armor left means no 护甲清零 triggers.
		if (CurArmor != 0)
		{
			return;
		}
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			Buff buff = Buffs[i];
			if (buff.IsValidTrigger("护甲清零"))
			{
				await buff.UseMore();
			}
		}
	}

	/// <summary>
	/// Two full passes: every buff's MegaTurnStart runs before any buff's TurnStart, so the second
	/// pass sees whatever the first pass set up.
	/// </summary>
	public async Task TurnStart()
	{
		for (int i = 0; i < Buffs.Count; i++)
		{
			Buff buff = Buffs[i];
			await buff.MegaTurnStart();
			// Re-syncs the index after the await: if the buff is still present, i jumps to its
			// current slot (earlier buffs may have been removed); if it removed itself, i steps
			// back so the buff that slid into slot i is not skipped. With [A,B,C] and B removing
			// itself at i=1, i becomes 0 and the loop goes on to C at 1.
			if (Buffs.Contains(buff))
			{
				i = Buffs.IndexOf(buff);
			}
			else
			{
				i--;
			}
		}
		for (int i = 0; i < Buffs.Count; i++)
		{
			Buff buff = Buffs[i];
			// 陵墓诅咒 deals its stack as damage before its own TurnStart runs; the stack is read
			// first because the awaited damage can change the buff.
			if (buff.Id == "陵墓诅咒")
			{
				int curseStack = buff.Stack;
				await GetHarm(curseStack);
			}
			await buff.TurnStart();
			// 烟雾缭绕 turns all its stacks into armor, then drops to zero stacks.
			if (buff.Id == "烟雾缭绕")
			{
				int smokeStack = buff.Stack;
				await GetBlock(smokeStack);
				await buff.AddStack(-smokeStack);
			}
			if (Buffs.Contains(buff))
			{
				i = Buffs.IndexOf(buff);
			}
			else
			{
				i--;
			}
		}
		if (this == RunManager.Instance.Player)
		{
			AchievementManager.Instance.OnTurnStartPlayer();
		}
	}

	/// <summary>
	/// End-of-turn processing on snapshots: each pass iterates a ToList copy, skips buffs removed
	/// earlier in the pass, and stops once the unit dies. Every TurnEnd call comes before every
	/// MegaTurnEnd call. Afterwards it checks whether a summoning enemy should call reinforcements.
	/// </summary>
	public async Task TurnEnd()
	{
		foreach (Buff buff in Buffs.ToList())
		{
			if (!Buffs.Contains(buff))
			{
				continue;
			}
			await buff.TurnEnd();
			if (!Alive())
			{
				break;
			}
		}
		foreach (Buff buff in Buffs.ToList())
		{
			if (!Buffs.Contains(buff))
			{
				continue;
			}
			await buff.MegaTurnEnd();
			if (!Alive())
			{
				break;
			}
		}
		// 蜘蛛精大 reinforces while fewer than three 蜘蛛精 are on the field and it has no 小蜘蛛CD; the
		// first buff with the matching trigger does the summoning.
		if (Id == "蜘蛛精大" && Battle.Instance.Enemies.Count((Enemy e) => e.Id == "蜘蛛精") < 3 && GetBuff("小蜘蛛CD") == null && Buffs.Any((Buff bf) => bf.IsValidTrigger("场上小蜘蛛不到3个且没有小蜘蛛CD")))
		{
			Debug.Log("add spiderling triggered.");
			await Buffs.First((Buff bf) => bf.IsValidTrigger("场上小蜘蛛不到3个且没有小蜘蛛CD")).UseMore();
		}
		// The summoner is the first enemy whose summonPos is -1. Its trigger buff's Data is split
		// on the full-width comma into an enemy Id and a cap; it summons while fewer enemies with
		// that Id than the cap are present and 召唤CD is absent.
		Enemy summoner = Battle.Instance.Enemies.FirstOrDefault((Enemy e) => e.summonPos == -1);
		if (summoner != null && summoner.Buffs.Any((Buff bf) => bf.IsValidTrigger("场上召唤物不到个数且没有召唤CD")))
		{
			Buff canSummon = summoner.Buffs.First((Buff bf) => bf.IsValidTrigger("场上召唤物不到个数且没有召唤CD"));
			if (summoner.GetBuff("召唤CD") == null && Battle.Instance.Enemies.Count((Enemy e) => e.Id == canSummon.Config.Data.Split('，')[0]) < int.Parse(canSummon.Config.Data.Split('，')[1]))
			{
				Debug.Log("add spiderling triggered.");
				await canSummon.UseMore();
			}
		}
	}

	/// <summary>
	/// Same index re-sync as TurnStart, for AnyTime callbacks.
	/// </summary>
	public async Task AnyTime()
	{
		for (int i = 0; i < Buffs.Count; i++)
		{
			Buff buff = Buffs[i];
			await buff.AnyTime();
			if (Buffs.Contains(buff))
			{
				i = Buffs.IndexOf(buff);
			}
			else
			{
				i--;
			}
		}
	}

	/// <summary>
	/// Builds the unit's scene object from the shared Unit prefab, then copies anchor positions,
	/// shadow, name plate, range and the Spine rig from the unit-specific prefab named by
	/// Config.Pic. Any earlier view is destroyed first, so Spawn can be called again to rebuild a
	/// unit.
	/// </summary>
	public async Task Spawn(Vector3 position, bool isAlly, bool isMinion = false)
	{
		// Depth from screen height: z is 42 plus the viewport y of the position, so units placed
		// higher on screen get a larger z. Hydra heads add their trailing digit, the hydra body
		// adds 7, and 龙王 ids take a depth from Utils using the number after the first two
		// characters (龙王3 gives 3).
		position.z = 42f + Camera.main.WorldToViewportPoint(new Vector3(0f, position.y, 0f)).y;
		if (Id.Contains("九头蛇头"))
		{
			position.z += int.Parse(Id.Substring(Id.Length - 1));
		}
		else if (Id.Contains("龙王"))
		{
			position.z = Utils.DragonKingDepth(int.Parse(Id.Substring(2)));
		}
		else if (Id == "九头蛇")
		{
			position.z += 7f;
		}
		IsAlly = isAlly;
		if (UnitView != null)
		{
			UnityEngine.Object.Destroy(UnitView.gameObject);
			UnitView = null;
		}
		GameObject unitObject = ResHelper.Instantiate("Prefabs/Unit");
		unitObject.transform.position = position;
		UnitView = unitObject.GetComponent<UnitView>();
		UnitView.Unit = this;
		UnitView.OldPosition = position;
		// Summons are drawn at 85% scale.
		if (Battle.Instance.Summons != null && Battle.Instance.Summons.Contains(this))
		{
			unitObject.transform.localScale = new Vector3(0.85f, 0.85f, 1f);
		}
		Debug.Log(ResHelper.GetUnitPrefab(Config.Pic)?.ToString() + "1123456");
		GameObject unitPrefab = ResHelper.GetUnitPrefab(Config.Pic);
		// Both the HP bar and the PpBase anchor take the prefab's HpPos offset; 龙王1 then moves its
		// HP bar 30 units toward the camera along z.
		UnitView.transform.Find("HpBase").localPosition = unitPrefab.transform.Find("HpPos").localPosition;
		UnitView.transform.Find("PpBase").localPosition = unitPrefab.transform.Find("HpPos").localPosition;
		if (Id == "龙王1")
		{
			UnitView.transform.Find("HpBase").localPosition += new Vector3(0f, 0f, -30f);
		}
		UnitView.transform.Find("Shadow").GetComponent<SpriteRenderer>().sprite = unitPrefab.transform.Find("Shadow").GetComponent<SpriteRenderer>().sprite;
		UnitView.transform.Find("Shadow").GetComponent<SpriteRenderer>().color = unitPrefab.transform.Find("Shadow").GetComponent<SpriteRenderer>().color;
		UnitView.transform.Find("Shadow").localPosition = unitPrefab.transform.Find("Shadow").localPosition;
		// The shadow sits 0.15 further back in z than in the prefab; its scale is kept in
		// OldShadowScale.
		UnitView.transform.Find("Shadow").localPosition += new Vector3(0f, 0f, 0.15f);
		UnitView.transform.Find("Shadow").localScale = unitPrefab.transform.Find("Shadow").localScale;
		UnitView.OldShadowScale = UnitView.transform.Find("Shadow").localScale;
		// The intent icon goes above the head: the prefab's TopPos scaled by the Spine node's x
		// scale, plus the Spine node's offset, moved 0.03 toward the camera. The name plate reuses
		// that spot.
		UnitView.transform.Find("Intent").localPosition = unitPrefab.transform.Find("Spine").Find("TopPos").localPosition * unitPrefab.transform.Find("Spine").localScale.x + new Vector3(0f, 0f, -0.03f) + unitPrefab.transform.Find("Spine").localPosition;
		UnitView.transform.Find("Name").localPosition = UnitView.transform.Find("Intent").localPosition;
		UnitView.transform.Find("Name").GetComponent<Anim_MoveIn>().ResetOldPos();
		// The name is activated and its mesh rebuilt before and after the text change so
		// textBounds hold the real widths; it is hidden again afterwards.
		UnitView.transform.Find("Name").gameObject.SetActive(value: true);
		UnitView.transform.Find("Name").GetComponent<TextMeshPro>().ForceMeshUpdate(ignoreActiveState: true);
		Vector3 oldSize = UnitView.transform.Find("Name").GetComponent<TextMeshPro>().textBounds.size;
		Managers.LanguageUtils.TextMeshChange(UnitView.transform.Find("Name").GetComponent<TextMeshPro>(), Config.Name, "");
		UnitView.transform.Find("Name").GetComponent<TextMeshPro>().ForceMeshUpdate(ignoreActiveState: true);
		Vector3 newSize = UnitView.transform.Find("Name").GetComponent<TextMeshPro>().textBounds.size;
		Vector3 bgdScale = UnitView.transform.Find("Name").Find("Bgd").localScale;
		// The backing plate stretches with the text: an old width of 2 and a new width of 3
		// multiply its x scale by 1.5.
		bgdScale.x *= newSize.x / oldSize.x;
		UnitView.transform.Find("Name").Find("Bgd").localScale = bgdScale;
		UnitView.transform.Find("Name").gameObject.SetActive(value: false);
		// Attack range is read from the name of the first child under a Range node in the prefab,
		// defaulting to 3.
		UnitView.Range = ((unitPrefab.transform.Find("Range") != null) ? Utils.ParseFloat(unitPrefab.transform.Find("Range").GetChild(0).name) : 3f);
		GameObject spine = UnityEngine.Object.Instantiate(unitPrefab.transform.Find("Spine").gameObject, UnitView.transform.Find("Avatar"));
		// Config.Size is a full-width-comma list: x factor, y factor, then optional x and y
		// offsets. Both factors multiply the Spine's x scale, so factors of 1 and 1.2 on a 0.5
		// scale give 0.5 by 0.6.
		string[] sizeParts = Config.Size.Split('，');
		spine.transform.localScale = new Vector3(float.Parse(sizeParts[0]) * spine.transform.localScale.x, float.Parse(sizeParts[1]) * spine.transform.localScale.x, spine.transform.localScale.z);
		if (sizeParts.Length > 2)
		{
			spine.transform.localPosition = new Vector3(spine.transform.localPosition.x + float.Parse(sizeParts[2]), spine.transform.localPosition.y, spine.transform.localPosition.z);
		}
		if (sizeParts.Length > 3)
		{
			spine.transform.localPosition = new Vector3(spine.transform.localPosition.x, spine.transform.localPosition.y + float.Parse(sizeParts[3]), spine.transform.localPosition.z);
		}
		spine.name = "Spine";
		// Layer follows role: battle player, summon, enemy, else Default.
		spine.layer = LayerMask.NameToLayer((this == Battle.Instance.Player) ? "Player" : (Battle.Instance.Summons.Contains(this) ? "Summon" : (Battle.Instance.Enemies.Contains(this) ? "Enemy" : "Default")));
		if (spine.GetComponent<BoxCollider>() != null)
		{
			Vector3 colliderSize = spine.GetComponent<BoxCollider>().size;
			// Flattens the collider in z to 0.01.
			colliderSize.z = 0.01f;
			spine.GetComponent<BoxCollider>().size = colliderSize;
			_ = spine.GetComponent<BoxCollider>().bounds;
		}
		if (unitPrefab.transform.Find("Spine").GetComponent<MeshRenderer>() != null)
		{
			// Shaders are set on the prefab's sharedMaterials, so every renderer using those
			// materials picks up the change; three ids get the VFX unit shader instead of the
			// plain skeleton one.
			Material[] sharedMaterials = unitPrefab.transform.Find("Spine").GetComponent<MeshRenderer>().sharedMaterials;
			foreach (Material material in sharedMaterials)
			{
				if (material != null)
				{
					Debug.Log(Id + " is setting materials of " + material.name);
					material.shader = Shader.Find("Spine/Skeleton");
					if (Id == "男幽灵" || Id == "女幽灵" || Id == "剑魔")
					{
						material.shader = Shader.Find("VFX/Spine_单位");
					}
				}
			}
		}
		spine.AddComponent<TintController>();
		UnitView.transform.Find("Frame").GetComponent<SpriteRenderer>().gameObject.SetActive(value: false);
		// Turns on the resource display for the hero's Color and sizes it from the run's stored
		// values; 龙妹 also pushes the stored San into the battle.
		switch (HeroConfig.Color)
		{
		case "道士":
			UnitView.transform.Find("ShotPos").gameObject.SetActive(value: true);
			UnitView.AddShotCap(RunManager.Instance.Shot);
			break;
		case "侍卫":
			UnitView.transform.Find("BloodSword").gameObject.SetActive(value: true);
			UnitView.transform.Find("BloodSword").GetComponent<BuffTextController>().RefreshText("怒气值");
			break;
		case "巫女":
			UnitView.transform.Find("CharmPos").gameObject.SetActive(value: true);
			UnitView.AddCharmCap(RunManager.Instance.Charm);
			break;
		case "龙妹":
			UnitView.transform.Find("SanPos").gameObject.SetActive(value: true);
			UnitView.transform.Find("SanPos").GetComponent<BuffTextController>().RefreshText("失控值");
			UnitView.AddSanCap(RunManager.Instance.San);
			await Battle.Instance.SetSan(RunManager.Instance.San);
			break;
		case "盗贼":
			UnitView.transform.Find("WeaponPos").gameObject.SetActive(value: true);
			UnitView.transform.Find("WeaponPos").GetChild(0).gameObject.SetActive(value: true);
			UnitView.transform.Find("WeaponPos").GetChild(1).gameObject.SetActive(value: true);
			UnitView.transform.Find("WeaponPos").GetChild(2).gameObject.SetActive(value: true);
			break;
		// 和尚 shows five slots: the first three start in the Harmony state and the last two in
		// DisHarmony.
		case "和尚":
		{
			Transform harmony = UnitView.transform.Find("Harmony");
			harmony.gameObject.SetActive(value: true);
			for (int i = 0; i < 5; i++)
			{
				harmony.GetChild(i).gameObject.SetActive(value: true);
				if (i < 3)
				{
					harmony.GetChild(i).Find("Harmony").gameObject.SetActive(value: true);
					harmony.GetChild(i).Find("Harmony").GetComponent<Anim_FadeIn>()
						.FadeIn();
					harmony.GetChild(i).Find("DisHarmony").GetComponent<Anim_FadeOut>()
						.FadeOut();
				}
				else
				{
					harmony.GetChild(i).Find("Harmony").GetComponent<Anim_FadeOut>()
						.FadeOut();
					harmony.GetChild(i).Find("DisHarmony").gameObject.SetActive(value: true);
					harmony.GetChild(i).Find("DisHarmony").GetComponent<Anim_FadeIn>()
						.FadeIn();
				}
			}
			break;
		}
		}
		// Extra body parts (hydra heads, 龙王 segments other than 龙王1, numbered 剑魔之魂 parts) get no
		// HP bar or shadow of their own.
		if (Id.Contains("九头蛇头") || (Id.Contains("龙王") && Id != "龙王1") || (Id.Contains("剑魔之魂") && Id != "剑魔之魂"))
		{
			UnitView.transform.Find("HpBase").gameObject.SetActive(value: false);
			UnitView.transform.Find("Shadow").gameObject.SetActive(value: false);
		}
		else
		{
			UnitView.transform.Find("HpBase").gameObject.SetActive(value: true);
			UnitView.transform.Find("Shadow").gameObject.SetActive(value: true);
		}
		// These two bodies render nothing through Spine; other units enable the Spine renderer and
		// animation only when Config.Spine is set, then call SetMix.
		if (Id == "九头蛇" || Id == "狼王的肚子")
		{
			spine.GetComponent<MeshRenderer>().enabled = false;
			spine.GetComponent<SkeletonAnimation>().enabled = false;
		}
		else if (Config.Spine)
		{
			spine.GetComponent<MeshRenderer>().enabled = true;
			spine.GetComponent<SkeletonAnimation>().enabled = true;
			UnitView.SetMix();
		}
		// Units with no health bar hide every HpBase child except BuffPos, whose x is reduced by
		// (-MaxHp)/2*0.19 - 0.15: MaxHp -4 gives 0.38 - 0.15, moving it 0.23 to the left.
		if (MaxHp < 0)
		{
			UnitView.transform.Find("HpBase").GetComponent<SpriteRenderer>().enabled = false;
			for (int j = 0; j < UnitView.transform.Find("HpBase").childCount; j++)
			{
				GameObject child = UnitView.transform.Find("HpBase").GetChild(j).gameObject;
				if (child.name != "BuffPos")
				{
					child.SetActive(value: false);
					continue;
				}
				child.transform.localPosition -= new Vector3((float)(-MaxHp) / 2f * 0.19f - 0.15f, 0f, 0f);
			}
		}
		// Summoned minions play the summon animation ending in the standing pose; others switch to
		// Idle.
		if (isMinion)
		{
			UnitView.SetAnim("beizhaohuan", 1f, isEndedWithStand: true);
		}
		else
		{
			UnitView.SwitchTo("Idle");
		}
		SetDialogueAndTopPos();
		UnitView.UpdateScale();
		// The HP bar is initialised with the integer parsed from the name of HpPos's first child
		// in the prefab.
		await UnitView.Init(int.Parse(unitPrefab.transform.Find("HpPos").GetChild(0).name));
	}

	/// <summary>
	/// Places the dialogue bubble and, for 盗贼, the intent and name plate; it needs the view and
	/// Spine child that Spawn creates. A default offset is mirrored when facing left; if the rig
	/// has a DialoguePos anchor the bubble moves to that anchor plus a facing-dependent x offset of
	/// 1.555.
	/// </summary>
	public void SetDialogueAndTopPos()
	{
		UnitView.transform.Find("Dialogue").localPosition = new Vector3(1.98f, 3.16f, -10f);
		if (!FaceRight)
		{
			Vector3 localPosition = UnitView.transform.Find("Dialogue").localPosition;
			UnitView.transform.Find("Dialogue").localPosition = new Vector3(0f - localPosition.x, localPosition.y, 0f);
			UnitView.transform.Find("Dialogue").Find("Bgd").localScale = new Vector3(-1f, 1f, 0f);
		}
		if (UnitView.transform.Find("Avatar").Find("Spine").Find("DialoguePos") != null)
		{
			if (Id == "盗贼")
			{
				// 盗贼 anchors depend on the current weapon: indexes 0, 1 and 2 map to anchor
				// suffixes 1, 3 and 2.
				string[] weaponPoints = "1 3 2 ".Split(' ');
				UnitView.transform.Find("Dialogue").transform.position = UnitView.GetPoint("DialoguePos" + weaponPoints[Battle.Instance.CurWeaponIndex]) + new Vector3(FaceRight ? 1.555f : (-1.555f), 0.215f, -10f);
			}
			else
			{
				UnitView.transform.Find("Dialogue").transform.position = UnitView.GetPoint("Dialogue") + new Vector3(FaceRight ? 1.555f : (-1.555f), 0.215f, -10f);
			}
		}
		if (Id == "盗贼")
		{
			Transform intent = UnitView.transform.Find("Intent");
			string[] weaponPoints = "1 3 2 ".Split(' ');
			// The wave animation's Delta is added to y, and the name plate is moved to the
			// intent's spot with its stored position reset.
			intent.transform.position = UnitView.GetPoint("TopPos" + weaponPoints[Battle.Instance.CurWeaponIndex]) + new Vector3(0f, intent.GetComponent<Anim_Wave>().Delta, -0.03f);
			UnitView.transform.Find("Name").localPosition = intent.localPosition;
			UnitView.transform.Find("Name").GetComponent<Anim_MoveIn>().ResetOldPos();
		}
	}

	/// <summary>
	/// Applies one hit. Stages in order: early exits, flat reductions, dodge or blind, wound
	/// bonuses, caps and full negations, armor, halving, hit-point loss, feedback, death saves,
	/// on-hit triggers, then either the death branch or the survival branch. preArmorDamage (after
	/// caps, before armor) and damage (after armor and halving) feed different triggers. Trace: 10
	/// with 滑溜溜 at 2 gives 8; 5 armor absorbs 5, leaving 3 and breaking the armor; 忍耐 halves that
	/// to 1 HP lost.
	/// </summary>
	public virtual async Task GetHarm(int damage, bool isTrueDamage = false, Card card = null, Unit source = null, float delay = 0f, bool isCalamity = false, bool isDodgeComputed = false, bool isDodged = false)
	{
		// Units marked with a negative MaxHp take no damage at all.
		if (MaxHp < 0)
		{
			return;
		}
		// 碗妖的碗 takes no damage; outside the enemy turn a hit hides its intent and HP bar. Hits on
		// 碗妖变成的碗 do the same to any 碗妖的碗 whose intent is showing, then carry on normally.
		if (Id == "碗妖的碗")
		{
			if (!Battle.Instance.OnEnemyTurn)
			{
				(this as Enemy).HideIntent();
				UnitView.transform.Find("HpBase").gameObject.SetActive(value: false);
			}
			return;
		}
		if (Id == "碗妖变成的碗" && !Battle.Instance.OnEnemyTurn)
		{
			foreach (Enemy enemy in Battle.Instance.Enemies)
			{
				if (enemy.Id == "碗妖的碗" && enemy.IntentIsShowed)
				{
					enemy.HideIntent();
					enemy.UnitView.transform.Find("HpBase").gameObject.SetActive(value: false);
				}
			}
		}
		// Flat reductions stop at 0: 滑溜溜 subtracts its stack, and 蓄力 with 忘我 subtracts 4.
		Buff slippery = GetBuff("滑溜溜");
		if (slippery != null)
		{
			damage -= slippery.Stack;
			if (damage < 0)
			{
				damage = 0;
			}
		}
		if (GetBuff("蓄力") != null && GetBuff("忘我") != null)
		{
			damage -= 4;
			if (damage < 0)
			{
				damage = 0;
			}
		}
		Buff dodge = GetBuff("闪避");
		Buff blind = source?.GetBuff("致盲");
		Buff agile = GetBuff("灵敏");
		// Dodge and blind apply only to card damage that is not true damage and lies in 1..333. 闪避
		// succeeds at 50% odds, 90% with 灵敏, uses a stack and marks the card dodged; otherwise the
		// attacker's 致盲 cancels the hit at 50% odds. Both roll on the run's seeded buff RNG.
		if (!isTrueDamage && card != null && damage >= 1 && damage <= 333)
		{
			if (dodge != null && RunManager.Instance.Buff概率种子.NextDouble() < ((agile != null) ? 0.9f : 0.5f))
			{
				dodge.InstantEfx(dodge.EfxConfig.TriggerSound, dodge.EfxConfig.TriggerEffect);
				await dodge.AddStack(-1);
				damage = 0;
				UnitView.DodgeAnim();
				card.IsDodged = true;
			}
			else if (blind != null && RunManager.Instance.Buff概率种子.NextDouble() < 0.5)
			{
				await blind.AddStack(-1);
				damage = 0;
			}
			else
			{
				card.PlayHitAnim(this);
			}
		}
		else
		{
			// Outside that window the hit animation plays whenever there is a card.
			card?.PlayHitAnim(this);
		}
		Buff wound = GetBuff("伤口");
		bool woundTriggered = false;
		// 伤口 adds its stack to card hits that were not dodged and whose card type is not Carnage;
		// an attacker with 割裂 adds 3 more. The stack is used up later, after the hit resolves.
		if (card != null && wound != null && TypeHelper.CardName(card.Config.Type) != "Carnage" && !card.IsDodged)
		{
			damage += wound.Stack;
			if (source.GetBuff("割裂") != null)
			{
				ItemManager.Instance.TriggerGlow("割裂");
				damage += 3;
			}
			woundTriggered = true;
		}
		Buff laceration = GetBuff("裂伤");
		if (card != null && laceration != null)
		{
			damage += laceration.Stack;
		}
		// Caps after the bonuses: 鳖壳 limits a hit to 1, 毒壳绝对生命值 to 3.
		if (GetBuff("鳖壳") != null && damage >= 1)
		{
			damage = 1;
		}
		if (GetBuff("毒壳绝对生命值") != null && damage >= 3)
		{
			damage = 3;
		}
		bool isSpirited = false;
		Buff spirit = GetBuff("灵体");
		// 灵体 cancels any non-true hit that was not dodged, zero included, using a stack;
		// isSpirited then blocks the flinch animation.
		if (!isTrueDamage && spirit != null && (card == null || !card.IsDodged))
		{
			if (damage >= 0)
			{
				await spirit.AddStack(-1);
				damage = 0;
				UnitView.SpiritAnim();
				isSpirited = true;
			}
		}
		Buff oldSlippery = GetBuff("滑溜溜旧版");
		if (oldSlippery != null && damage > 3)
		{
			await oldSlippery.AddStack(-1);
			damage = 3;
		}
		// 灵蛇之舞 zeroes card damage while a summon with 牺牲 exists; that summon dies after the HP
		// update through snakeDead.
		Buff snakeDance = GetBuff("灵蛇之舞");
		bool snakeDead = false;
		if (card != null && snakeDance != null && Battle.Instance.Summons.Any((Enemy s) => s.GetBuff("牺牲") != null))
		{
			damage = 0;
			snakeDead = true;
		}
		Buff swordSoul = GetBuff("剑魂");
		if (swordSoul != null)
		{
			// 剑魂 caps damage so its stack plus the hit stays within 200: with 180 stacks a 30 hit
			// becomes 20. The survival branch later adds the damage taken to the stack.
			damage = Mathf.Min(damage, 200 - swordSoul.Stack);
		}
		if (GetBuff("剑魂免伤") != null)
		{
			damage = 0;
		}
		// preArmorDamage is fixed here, after every cap and negation but before armor and halving.
		int preArmorDamage = damage;
		int armorBlocked = 0;
		bool armorBroken = false;
		bool armorDisappear = false;
		int oldArmor = CurArmor;
		// Armor absorbs up to its amount: 5 armor against 8 leaves 0 armor and 3 damage, with
		// armorBroken (strictly more than the armor) and armorDisappear (at least the armor) both
		// set. True damage skips armor.
		if (CurArmor > 0 && !isTrueDamage)
		{
			armorBroken = damage > CurArmor;
			armorDisappear = damage >= CurArmor;
			CurArmor -= Mathf.Min(oldArmor, damage);
			armorBlocked = Mathf.Min(oldArmor, damage);
			damage -= Mathf.Min(oldArmor, damage);
		}
		// After absorption this holds for true damage or any damage left over, marking the card as
		// having gone through.
		if (isTrueDamage || damage > CurArmor)
		{
			if (card != null)
			{
				card.IsPenetrated = true;
			}
		}
		bool temperTriggered = false;
		// Each halving rounds down: 5 becomes 2, and with both 忍耐 and 香炉庇护 5 becomes 1. 忍耐 loses a
		// stack later only if it fired here.
		if (damage > 0 && GetBuff("忍耐") != null)
		{
			ItemManager.Instance.TriggerGlow("忍耐");
			damage /= 2;
			temperTriggered = true;
		}
		if (damage > 0 && GetBuff("香炉庇护") != null)
		{
			ItemManager.Instance.TriggerGlow("香炉庇护");
			damage /= 2;
		}
		// 咬紧牙关 turns hits of 2 or 3 into 1.
		if (GetBuff("咬紧牙关") != null && damage <= 3 && damage > 1)
		{
			damage = 1;
		}
		// Overkill for 灵魂链接, measured before HP drops: 10 damage on 4 HP gives 6.
		int overDmg = damage - CurHp;
		// With the global no-HP-loss switch on, hit points stay but every later trigger still
		// runs. The player's loss goes into the floor tally, and damage from anyone but the player
		// clears the no-hit flag.
		if (!GameManager.Instance.所有人都不掉血)
		{
			CurHp -= damage;
			if (this == RunManager.Instance.Player)
			{
				RunManager.Instance.hpChangeCurrFloor -= damage;
				if (damage > 0 && source != RunManager.Instance.Player)
				{
					RunManager.Instance.无伤通关 = false;
				}
			}
		}
		if (this == Battle.Instance.Player)
		{
			// Player hurt reaction by size: 1–7 uses level 3, 8–15 level 2, 16 and up level 1.
			if (damage >= 1 && damage <= 7)
			{
				UnitView.HurtAnim(3);
			}
			else if (damage >= 8 && damage <= 15)
			{
				UnitView.HurtAnim(2);
			}
			else if (damage >= 16)
			{
				UnitView.HurtAnim(1);
			}
		}
		// A remark plays once per combo, on its last hit (HitIdx equal to Combo - 1), picking the
		// HP-lost or blocked line.
		if (this == Battle.Instance.Player && card != null && card.HitIdx == card.Combo - 1)
		{
			if (damage > 0)
			{
				Battle.Instance.ShowDialogue("", "挨打掉血", this);
			}
			else
			{
				Battle.Instance.ShowDialogue("", "挨打防住", this);
			}
		}
		if (preArmorDamage > 0 && card != null && Id.Contains("九头蛇头"))
		{
			await AddBuff("击晕", 1);
		}
		// Flinch animations need real HP loss on a Spine unit not shielded by 灵体, not from 血引术掉血,
		// and not in melee; 绞杀 and 顶膝痛击 add special reactions on their first hit, and fastHit
		// skips the flinch.
		if (damage > 0 && Config.Spine && !isSpirited && (card == null || card.Id != "血引术掉血") && !UnitView.IsInMelee)
		{
			if (card != null && card.Id.Contains("绞杀") && card.HitIdx == 0)
			{
				UnitView.HungAnim();
			}
			if (card != null && card.Id.Contains("顶膝痛击") && card.HitIdx == 0)
			{
				UnitView.KnockBackAnim();
			}
			if (!Battle.Instance.fastHit)
			{
				UnitView.AddAnim("aida", delay);
			}
		}
		// When the player's card hits another unit, the damage goes to achievements and the block
		// reaction is skipped; otherwise any absorbed damage plays the block reaction.
		if (card != null && source == Battle.Instance.Player && this != RunManager.Instance.Player)
		{
			AchievementManager.Instance.OnDamagedEnemy(damage);
		}
		else if (armorBlocked > 0)
		{
			if (!Battle.Instance.fastHit)
			{
				UnitView.AddAnim("aida2", delay);
			}
			UnitView.BlockAnim();
		}
		// Grey number for armor-absorbed damage, red for HP damage; the red one shows when there
		// was no armor, when damage got through, or for true damage.
		if (oldArmor > 0 && !isTrueDamage)
		{
			UnitView.ShowDamage(armorBlocked, new Color(0.5f, 0.5f, 0.5f), 1, "没掉血", delay);
		}
		if (oldArmor <= 0 || preArmorDamage - Mathf.Min(oldArmor, preArmorDamage) > 0 || isTrueDamage)
		{
			UnitView.ShowDamage(damage, new Color(1f, 0.3f, 0.3f), -1, "掉血", delay);
		}
		// Camera punch direction depends on side, reversed for 背刺 cards; with controller input the
		// gamepad also vibrates in proportion to the punch strength.
		if (card != null && card.EfxConfig.PunchStrength > 0f)
		{
			CameraShakeController.Instance.CameraPunch((card.Config.MovePattern == "背刺") ? (!IsAlly) : IsAlly, 0.14f, card.EfxConfig.PunchStrength);
			if (GameManager.Instance.ControllerInputMode)
			{
				GamepadManager.Instance.GamepadVibrate(card.EfxConfig.PunchStrength / 4f, card.EfxConfig.PunchStrength / 2f, 0.25f);
			}
		}
		CurHp = Mathf.Clamp(CurHp, 0, MaxHp);
		// Death saves are tried in order after the clamp, each only while CurHp is still 0, so the
		// first to work stops the rest: 坚毅不倒 leaves 1 HP and is removed; 死亡契约 with Counter left
		// and a summon present sacrifices the last summon for 5 HP; 狐灵 leaves 1 HP through a card
		// named from its stack; 绝气丹 restores half of MaxHp.
		Buff unyielding = GetBuff("坚毅不倒");
		if (CurHp == 0 && unyielding != null)
		{
			CurHp = 1;
			await RemoveBuff(unyielding);
		}
		Buff substitudeBuff = GetBuff("死亡契约");
		if (CurHp == 0 && substitudeBuff != null)
		{
			Debug.Log(substitudeBuff.Counter);
		}
		if (CurHp == 0 && substitudeBuff != null && substitudeBuff.Counter > 0 && Battle.Instance.Summons.Count > 0)
		{
			CurHp = 5;
			await Battle.Instance.Summons[Battle.Instance.Summons.Count - 1].Die();
			substitudeBuff.Counter--;
			// The saved death is taken back off the run's death counter.
			RunManager.Instance.DieCnt--;
		}
		Buff 狐灵Buff = GetBuff("狐灵");
		if (CurHp == 0 && 狐灵Buff != null && 狐灵Buff.Stack > 0)
		{
			CurHp = 1;
			Card foxCard = Battle.CreateCard($"九尾狐减狐灵{狐灵Buff.Stack}");
			foxCard.Born();
			await foxCard.Use(this, this);
			狐灵Buff.AddStack(-1);
		}
		Buff revivePill = GetBuff("绝气丹");
		if (CurHp == 0 && revivePill != null)
		{
			// Half rounds down: MaxHp 45 gives 22. The pill's icon and item are removed and the
			// later icons are moved into place.
			CurHp = MaxHp / 2;
			int pillIdx = 0;
			for (int i = 0; i < ItemManager.Instance.ItemIcons.Count; i++)
			{
				if (ItemManager.Instance.ItemIcons[i].name == "绝气丹")
				{
					pillIdx = i;
					break;
				}
			}
			GameObject pillIcon = ItemManager.Instance.ItemIcons[pillIdx];
			pillIcon.SetActive(value: false);
			ItemManager.Instance.ItemIcons.Remove(pillIcon);
			ItemManager.Instance.ItemCnt--;
			Item pillItem = RunManager.Instance.Items.FirstOrDefault((Item efx) => efx.Id == "绝气丹");
			if (pillItem != null)
			{
				RunManager.Instance.Items.Remove(pillItem);
			}
			for (int j = pillIdx; j < ItemManager.Instance.ItemIcons.Count; j++)
			{
				ItemManager.Instance.ItemIcons[j].transform.localPosition = ItemManager.Instance.getItemIconLocation(j - (ItemManager.Instance.ItemIcons.Count - ItemManager.Instance.ItemCnt));
			}
			revivePill.UseMore();
		}
		await UnitView.UpdateHp();
		if (snakeDead)
		{
			Enemy sacrificed = Battle.Instance.Summons.FirstOrDefault((Enemy s) => s.GetBuff("牺牲") != null);
			if (sacrificed != null)
			{
				await sacrificed.Die();
			}
		}
		// On-attack stage: needs pre-armor damage, a card, and a source other than the unit
		// itself. Hydra heads act through the body's buff list and 瞄准 while the body is present.
		if (preArmorDamage > 0 && card != null && source != this)
		{
			if (card.CanShot())
			{
				Buff aim = GetBuff("瞄准");
				if (aim != null)
				{
					if (Id.Contains("九头蛇头") && Battle.Instance.Enemies.Any((Enemy e) => e.Id == "九头蛇"))
					{
						await Battle.Instance.Enemies.First((Enemy e) => e.Id == "九头蛇").RemoveBuff(aim);
					}
					else
					{
						await RemoveBuff(aim);
					}
				}
			}
			List<Buff> buffList = Buffs;
			if (Id.Contains("九头蛇头") && Battle.Instance.Enemies.Any((Enemy e) => e.Id == "九头蛇"))
			{
				buffList = Battle.Instance.Enemies.First((Enemy e) => e.Id == "九头蛇").Buffs;
			}
			// 霜寒 is read before the loop because the loop's triggers can remove buffs.
			Buff frost = GetBuff("霜寒");
			for (int k = buffList.Count - 1; k >= 0; k--)
			{
				if (k >= buffList.Count)
				{
					continue;
				}
				Buff hitBuff = buffList[k];
				// WhenToDec can list several events joined by 或; a buff loses stacks through
				// TriggerDec when any listed event matches.
				List<string> whenToDec = (hitBuff.Config.WhenToDec.Contains("或") ? hitBuff.Config.WhenToDec.Split('或').ToList() : new List<string> { hitBuff.Config.WhenToDec });
				if (hitBuff.IsValidTrigger("受到攻击"))
				{
					await hitBuff.UseMore(source);
				}
				if (whenToDec.Contains("受到攻击"))
				{
					await hitBuff.TriggerDec();
				}
				if (hitBuff.TypeId == "中邪")
				{
					await hitBuff.AddStack(-1);
				}
				// On the last hit of a combo, 反击 buffs fire and decrement once per hit in the
				// combo: a 3-hit card runs them 3 times.
				if (card.HitIdx == card.Combo - 1 && hitBuff.IsValidTrigger("反击"))
				{
					for (int l = 0; l < card.Combo; l++)
					{
						await hitBuff.UseMore(source);
					}
				}
				if (card.HitIdx == card.Combo - 1 && whenToDec.Contains("反击"))
				{
					for (int l = 0; l < card.Combo; l++)
					{
						await hitBuff.TriggerDec();
					}
				}
				// 回声 sends the pre-armor damage back to the attacker and loses a stack.
				if (hitBuff.TypeId == "回声")
				{
					hitBuff.InstantEfx(hitBuff.EfxConfig.TriggerSound, hitBuff.EfxConfig.TriggerEffect);
					await source.GetHarm(preArmorDamage);
					await hitBuff.AddStack(-1);
				}
			}
			// Player attacks on a target with 霜寒 fire the player's 触发霜寒 buffs.
			if (source == Battle.Instance.Player && frost != null)
			{
				for (int k = source.Buffs.Count - 1; k >= 0; k--)
				{
					if (k >= source.Buffs.Count)
					{
						continue;
					}
					Buff sourceBuff = source.Buffs[k];
					if (sourceBuff.IsValidTrigger("触发霜寒"))
					{
						await sourceBuff.UseMore();
					}
				}
			}
		}
		// HP-loss stage: 掉血 decrement rules run, and when the player loses HP every enemy's 瞄准
		// drops one stack unless the player has 手稳.
		if (damage > 0)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff hpLossBuff = Buffs[i];
				List<string> whenToDec = (hpLossBuff.Config.WhenToDec.Contains("或") ? hpLossBuff.Config.WhenToDec.Split('或').ToList() : new List<string> { hpLossBuff.Config.WhenToDec });
				if (whenToDec.Contains("掉血"))
				{
					await hpLossBuff.TriggerDec();
				}
			}
			if (this == Battle.Instance.Player)
			{
				foreach (Enemy aimer in Battle.Instance.Enemies)
				{
					Buff enemyAim = aimer.GetBuff("瞄准");
					if (enemyAim != null && GetBuff("手稳") == null)
					{
						await enemyAim.AddStack(-1);
					}
				}
			}
		}
		if (damage > 0 && this == Battle.Instance.Player)
		{
			Battle.Instance.HpLostCnt++;
			Battle.Instance.HpLostSum += damage;
		}
		// 伤口 is used up after the hit unless the player has 残忍; an attacker with 榨取 also gains 3
		// crystals.
		if (woundTriggered)
		{
			wound.InstantEfx(wound.EfxConfig.TriggerSound, wound.EfxConfig.TriggerEffect);
			if (Battle.Instance.Player.GetBuff("残忍") == null)
			{
				await wound.AddStack(-1);
			}
			if (card != null && source?.GetBuff("榨取") != null)
			{
				ItemManager.Instance.TriggerGlow("榨取");
				UnitView.ShowMoney(3, "Crystal");
				RunManager.Instance.SetCrystal(3, UnitView.GetPoint("Hit"));
				RunManager.Instance.exploitCrystalAmount += 3;
				AchievementManager.Instance.OnExploitGain();
			}
		}
		// While the battle's player is 侍卫, CurBlood rises by 1 for every call that reaches this
		// point, whichever unit was hit and even at 0 damage, unless the card is a blood card; a
		// 侍卫 target with 受到伤害额外加怒气 gains its stack more from non-player card hits.
		if (Battle.Instance.Player.HeroConfig.Color == "侍卫" && (card == null || !card.IsBlood))
		{
			await Battle.Instance.SetBlood(Battle.Instance.CurBlood + 1);
		}
		if (HeroConfig.Color == "侍卫" && card != null && GetBuff("受到伤害额外加怒气") != null && source != Battle.Instance.Player)
		{
			await Battle.Instance.SetBlood(Battle.Instance.CurBlood + GetBuff("受到伤害额外加怒气").Stack);
			Buff extraRage = GetBuff("受到伤害额外加怒气");
			extraRage.InstantEfx(extraRage.EfxConfig.TriggerSound, extraRage.EfxConfig.TriggerEffect);
		}
		if (temperTriggered)
		{
			await GetBuff("忍耐").AddStack(-1);
		}
		// 受到伤害 triggers key on pre-armor damage, so fully blocked hits count; the 掉血 triggers
		// below need real HP loss.
		if (preArmorDamage > 0)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff damagedBuff = Buffs[i];
				List<string> whenToDec = (damagedBuff.Config.WhenToDec.Contains("或") ? damagedBuff.Config.WhenToDec.Split('或').ToList() : new List<string> { damagedBuff.Config.WhenToDec });
				if (damagedBuff.IsValidTrigger("受到伤害"))
				{
					await damagedBuff.UseMore();
				}
				if (whenToDec.Contains("受到伤害"))
				{
					await damagedBuff.TriggerDec();
				}
			}
		}
		// Player-attack triggers are suppressed while the player has 龙.
		if (preArmorDamage > 0 && card != null && source == Battle.Instance.Player && Battle.Instance.Player.GetBuff("龙") == null)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff attackedByPlayer = Buffs[i];
				if (attackedByPlayer.IsValidTrigger("受到攻击来自玩家"))
				{
					await attackedByPlayer.UseMore();
				}
			}
		}
		if (damage > 0)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff hpLoss = Buffs[i];
				if (hpLoss.IsValidTrigger("掉血"))
				{
					await hpLoss.UseMore();
				}
			}
			// In a 龙妹 run, HP lost to an enemy card breaks 蓄力: the charging card is taken out of
			// hand (its info re-added to the removed list if the battle goes on) and the buff
			// removed. 逞强 absorbs one such break and is removed instead.
			if (RunManager.Instance.HeroColor == "龙妹" && card != null && source != Battle.Instance.Player)
			{
				Buff charge = GetBuff("蓄力");
				if (charge != null)
				{
					if (GetBuff("逞强") == null)
					{
						Tuple<Card, Unit> cardForConduct = charge.CardForConduct;
						Card conductCard = cardForConduct.Item1;
						List<CardInfo> removed = await Battle.Instance.RemoveHand(conductCard);
						if (removed != null && Battle.Instance.PlayerState != BattleState.End)
						{
							removed.Add(new CardInfo(conductCard));
						}
						await RemoveBuff(charge);
					}
					else
					{
						await RemoveBuff(GetBuff("逞强"));
					}
				}
			}
		}
		// damage > 9 matches the 掉血大于等于10 trigger, so 10 or more.
		if (damage > 9)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff bigHpLoss = Buffs[i];
				if (bigHpLoss.IsValidTrigger("掉血大于等于10"))
				{
					await bigHpLoss.UseMore();
				}
			}
		}
		if (damage > 0 && card != null && source == Battle.Instance.Player && Battle.Instance.Player.GetBuff("龙") == null)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff hpLossByPlayer = Buffs[i];
				if (hpLossByPlayer.IsValidTrigger("掉血来自玩家"))
				{
					await hpLossByPlayer.UseMore();
				}
			}
		}
		// Runs whenever armor is 0 after the hit, including for units that had none.
		if (CurArmor == 0)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				if (i < Buffs.Count)
				{
					Buff armorCleared = Buffs[i];
					if (armorCleared.IsValidTrigger("护甲清零"))
					{
						await armorCleared.UseMore();
					}
				}
			}
		}
		// 生命值小于N thresholds come from Config.Data: "n" compares with the buff's stack, an integer
		// is an absolute HP, anything else a fraction of MaxHp. Data 0.5 with MaxHp 40 fires at 20
		// HP or less.
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			Buff lowHp = Buffs[i];
			if (!lowHp.IsValidTrigger("生命值小于N"))
			{
				continue;
			}
			bool triggered = false;
			if (lowHp.Config.Data == "n")
			{
				if (CurHp <= lowHp.Stack)
				{
					triggered = true;
				}
			}
			else if (int.TryParse(lowHp.Config.Data, out var threshold))
			{
				if (CurHp <= threshold)
				{
					triggered = true;
				}
			}
			else if ((float)CurHp <= (float)MaxHp * Utils.ParseFloat(lowHp.Config.Data))
			{
				triggered = true;
			}
			if (triggered)
			{
				await lowHp.UseMore();
			}
		}
		// Suck cards heal the attacker floor(preArmorDamage × Data): 7 with 0.5 heals 3. 火凤凰
		// healing on the player also adds to the 浴火 count for achievements.
		if (card != null && card.GetType().Name == "Suck" && source != null && source.Alive())
		{
			int healAmount = Mathf.FloorToInt((float)preArmorDamage * Utils.ParseFloat(card.Config.Data));
			await source.GetHealing(healAmount);
			if (card.Id.Contains("火凤凰") && source == Battle.Instance.Player)
			{
				Battle.Instance.浴火计数 += Mathf.FloorToInt(healAmount);
				AchievementManager.Instance.OnHealSelf(Battle.Instance.浴火计数);
			}
			source.UnitView.AnimOnPoint("莫三治疗", source.UnitView.GetPoint("Hit"), isAttached: true);
		}
		// 大口吃肉 heals the attacker half the HP damage, rounded down.
		if (card != null && source != null && source.Alive() && source.GetBuff("大口吃肉") != null)
		{
			Buff bigBite = source.GetBuff("大口吃肉");
			bigBite.InstantEfx(bigBite.EfxConfig.TriggerSound, bigBite.EfxConfig.TriggerEffect);
			await source.GetHealing(damage / 2);
		}
		// PoisonStrike applies poison equal to the pre-armor damage.
		if (card != null && card.GetType().Name == "PoisonStrike")
		{
			await AddBuff("中毒", preArmorDamage);
		}
		// Death branch. Kills are credited to the card and its deck entry (matched by No), and the
		// attacker's 杀人 buffs fire. Everything Die will clear is read first: retaliation and
		// bounty stacks, link state, attacker buffs, neighbours in the enemy list and the hit
		// point. Then Die runs, retaliation and spreading effects apply, and CheckEnd runs. The
		// branch ends with return, so the survival effects below are skipped.
		if (CurHp <= 0)
		{
			Debug.Log(Id + " is dying");
			if (card != null)
			{
				card.Kills++;
				if (Id == "国王" || Id == "国王飞升")
				{
					if (card is Execute)
					{
						AchievementManager.Instance.ChangeAchievementStatus("处刑国王");
					}
				}
				if (RunManager.Instance.Deck.Any((CardInfo ci) => ci.No == card.No))
				{
					RunManager.Instance.Deck.First((CardInfo ci) => ci.No == card.No).Kills++;
				}
				if (source != null)
				{
					for (int i = source.Buffs.Count - 1; i >= 0; i--)
					{
						Buff killBuff = source.Buffs[i];
						if (killBuff.IsValidTrigger("杀人"))
						{
							await killBuff.UseMore();
						}
					}
				}
			}
			bool hasSoulLink = GetBuff("灵魂链接") != null;
			int thornsDamage = ((GetBuff("反伤") != null) ? GetBuff("反伤").Stack : 0);
			int explosionDamage = ((GetBuff("爆炸") != null) ? GetBuff("爆炸").Stack : 0);
			int bountyCnt = ((GetBuff("悬赏") != null) ? GetBuff("悬赏").Stack : 0);
			Buff frostBuff = GetBuff("连接");
			Buff fireShot = source?.GetBuff("炎火弹");
			Enemy enemyLeft = null;
			Enemy enemyRight = null;
			// Neighbours are taken by list index before Die removes this enemy from Enemies.
			if (Battle.Instance.Enemies.Any((Enemy e) => e == this))
			{
				int idx = Battle.Instance.Enemies.IndexOf(this as Enemy);
				if (idx > 0)
				{
					enemyLeft = Battle.Instance.Enemies[idx - 1];
				}
				if (idx < Battle.Instance.Enemies.Count - 1)
				{
					enemyRight = Battle.Instance.Enemies[idx + 1];
				}
			}
			Vector3 hitPos = UnitView.GetPoint("Hit");
			Buff ricochetBuff = source?.GetBuff("流弹");
			if (isCalamity)
			{
				Battle.Instance.calamityCounter++;
			}
			// 剑魔之魂 hit by a melee card is not killed here; instead the player state becomes
			// BladeEnd and CheckEnd is skipped.
			if (Id != "剑魔之魂" || card == null || !(card.Config.MovePattern?.Contains("近战") ?? false))
			{
				await Die();
			}
			if (source != null && thornsDamage > 0 && source.Alive() && this != Battle.Instance.Player)
			{
				await source.GetHarm(thornsDamage, isTrueDamage: false, null, null, 0f, isCalamity: false, isDodgeComputed: false, isDodged: false);
				Debug.Log("反伤结束了");
			}
			if (source != null && explosionDamage > 0 && source.Alive() && card.Config.MovePattern == "近战" && this != Battle.Instance.Player)
			{
				await source.GetHarm(explosionDamage);
			}
			// 灵魂链接 passes the overkill to the battle's player.
			if (hasSoulLink && overDmg > 0)
			{
				await Battle.Instance.Player.GetHarm(overDmg);
			}
			// With 连接, every enemy still holding 连接 takes the pre-armor damage.
			if (frostBuff != null && Battle.Instance.Enemies.Any((Enemy e) => e.GetBuff("连接") != null))
			{
				foreach (Enemy linked in Battle.Instance.Enemies.ToList())
				{
					if (linked.GetBuff("连接") != null)
					{
						await linked.GetHarm(preArmorDamage);
					}
				}
			}
			// 炎火弹 on an opposing shot card gives each living neighbour 炎火计数 equal to the pre-armor
			// damage.
			if (fireShot != null && IsAlly != source.IsAlly && card.CanShot())
			{
				RunManager.Instance.AnimOnPoint("炎火弹特效", hitPos + new Vector3(0f, 0f, -1f));
				if (enemyLeft != null && Battle.Instance.Enemies.Contains(enemyLeft) && enemyLeft.Alive())
				{
					Debug.Log(Id + "打左了");
					await enemyLeft.AddBuff("炎火计数", preArmorDamage);
				}
				if (enemyRight != null && Battle.Instance.Enemies.Contains(enemyRight) && enemyRight.Alive())
				{
					Debug.Log(Id + "打右了");
					await enemyRight.AddBuff("炎火计数", preArmorDamage);
				}
			}
			// 流弹 on a single-target shot sends half the pre-armor damage, rounded down, to a
			// random other living enemy, unless any candidate is 剑魔之魂.
			if (ricochetBuff != null && IsAlly != source.IsAlly && card.CanShot() && card.AoeCnt == 1)
			{
				List<Enemy> targets = Battle.Instance.Enemies.Where((Enemy e) => e.Alive() && e != this).ToList();
				if (targets.Count > 0 && targets.All((Enemy e) => e.Id != "剑魔之魂"))
				{
					Enemy target = targets[Utils.随机数(0, targets.Count)];
					ItemManager.Instance.TriggerGlow("流弹");
					await target.GetHarm(preArmorDamage / 2);
				}
			}
			// Bounty stacks are added to the battle total.
			Battle.Instance.Bounty += bountyCnt;
			Debug.Log("开始Check End了");
			if (source == this && this == RunManager.Instance.Player)
			{
				AchievementManager.Instance.ChangeAchievementStatus("自杀");
			}
			if (Id != "剑魔之魂" || card == null || !(card.Config.MovePattern?.Contains("近战") ?? false))
			{
				await CheckEnd();
			}
			else
			{
				Battle.Instance.PlayerState = BattleState.BladeEnd;
			}
			return;
		}
		// Survival branch. Stack counters grow with the hit: 螃蟹钳 and 吐出 by pre-armor damage, 蝎壳,
		// 剑魂 and 藏宝 by HP damage.
		if (GetBuff("螃蟹钳") != null)
		{
			await GetBuff("螃蟹钳").AddStack(preArmorDamage);
		}
		if (GetBuff("蝎壳") != null)
		{
			Debug.Log("preArmorDamage: " + preArmorDamage + "damage: " + damage);
			await GetBuff("蝎壳").AddStack(damage);
		}
		if (GetBuff("剑魂") != null)
		{
			await GetBuff("剑魂").AddStack(damage);
		}
		if (GetBuff("吐出") != null)
		{
			await GetBuff("吐出").AddStack(preArmorDamage);
		}
		if (GetBuff("藏宝") != null)
		{
			await GetBuff("藏宝").AddStack(damage);
		}
		Buff stickyBombBuff = GetBuff("黏黏雷");
		// 黏黏雷 goes off on a shot hit for its stack, then is removed. The nested GetHarm passes no
		// card, so it cannot set the bomb off again.
		if (stickyBombBuff != null && card != null && card.CanShot())
		{
			stickyBombBuff.InstantEfx(stickyBombBuff.EfxConfig.TriggerSound, stickyBombBuff.EfxConfig.TriggerEffect);
			await GetHarm(stickyBombBuff.Stack);
			await RemoveBuff(stickyBombBuff);
		}
		// Each living enemy with 痛苦镣铐 takes its stack as damage when the player loses HP; walked
		// backwards with a bounds check because those hits can kill and remove enemies.
		if (this == Battle.Instance.Player && damage > 0 && Battle.Instance.Enemies.Any((Enemy e) => e.Alive() && e.GetBuff("痛苦镣铐") != null))
		{
			for (int i = Battle.Instance.Enemies.Count - 1; i >= 0; i--)
			{
				if (i >= Battle.Instance.Enemies.Count)
				{
					continue;
				}
				Enemy shackled = Battle.Instance.Enemies[i];
				Buff shackles = shackled.GetBuff("痛苦镣铐");
				if (shackled.Alive() && shackles != null)
				{
					await shackled.GetHarm(shackles.Stack);
				}
			}
		}
		// 反伤 hits back after a 0.12 delay; if that kills the attacker, the rest of this hit is
		// skipped. 爆炸 does the same for melee cards.
		if (source != null && GetBuff("反伤") != null && source.Alive() && source != this)
		{
			Buff thorns = GetBuff("反伤");
			thorns.InstantEfx(thorns.EfxConfig.TriggerSound, thorns.EfxConfig.TriggerEffect);
			await source.GetHarm(thorns.Stack, isTrueDamage: false, null, null, 0.12f);
			if (!source.Alive())
			{
				return;
			}
		}
		if (source != null && GetBuff("爆炸") != null && source.Alive() && card.Config.MovePattern == "近战")
		{
			await source.GetHarm(GetBuff("爆炸").Stack);
			if (!source.Alive())
			{
				return;
			}
		}
		// Passes the pre-armor damage to every other 连接 holder. The static flag is raised for the
		// loop so their GetHarm calls do not relay it again, and finally lowers it even if a call
		// throws.
		if (!linkDamagePassing && GetBuff("连接") != null && Battle.Instance.Enemies.Any((Enemy e) => e != this && e.GetBuff("连接") != null))
		{
			linkDamagePassing = true;
			try
			{
				foreach (Enemy linked in Battle.Instance.Enemies.ToList())
				{
					if (linked != this && linked.GetBuff("连接") != null)
					{
						await linked.GetHarm(preArmorDamage);
					}
				}
			}
			finally
			{
				linkDamagePassing = false;
			}
		}
		if (preArmorDamage > 0)
		{
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff hitBuff = Buffs[i];
				if (hitBuff.IsValidTrigger("挨打"))
				{
					await hitBuff.UseMore();
				}
			}
		}
		// Same 炎火弹 and 流弹 spreading as in the death branch, for a surviving target; here 流弹 has no
		// 剑魔之魂 check.
		if (source?.GetBuff("炎火弹") != null && IsAlly != source.IsAlly && card.CanShot() && Battle.Instance.Enemies.Any((Enemy e) => e == this))
		{
			RunManager.Instance.AnimOnPoint("炎火弹特效", UnitView.GetPoint("Hit") + new Vector3(0f, 0f, -1f));
			int idx = Battle.Instance.Enemies.IndexOf(this as Enemy);
			Debug.Log("idx is : " + idx + " id is : " + Id);
			if (idx > 0)
			{
				await Battle.Instance.Enemies[idx - 1].AddBuff("炎火计数", preArmorDamage);
			}
			if (idx < Battle.Instance.Enemies.Count - 1)
			{
				await Battle.Instance.Enemies[idx + 1].AddBuff("炎火计数", preArmorDamage);
			}
		}
		if (source?.GetBuff("流弹") != null && IsAlly != source.IsAlly && card.CanShot() && card.AoeCnt == 1)
		{
			List<Enemy> targets = Battle.Instance.Enemies.Where((Enemy e) => e.Alive() && e != this).ToList();
			if (targets.Count > 0)
			{
				await targets[Utils.随机数(0, targets.Count)].GetHarm(preArmorDamage / 2);
			}
		}
		// 崩坏 on the attacker adds 4 易伤 when the hit broke the armor (damage strictly above it).
		if (armorBroken && source?.GetBuff("崩坏") != null && source != this)
		{
			ItemManager.Instance.TriggerGlow("崩坏");
			await AddBuff("易伤", 4);
		}
		// When the hit used up all armor (damage at least equal to it), every buff whose config
		// has the 失去护甲 trigger fires, taken from a snapshot; 厚甲 also plays its effect.
		if (armorDisappear && Buffs != null && Buffs.Count > 0)
		{
			List<Buff> armorLossBuffs = Buffs.Where((Buff eps) => eps.Config.IsValidTrigger("失去护甲")).ToList();
			foreach (Buff armorLossBuff in armorLossBuffs)
			{
				if (armorLossBuff.Id == "厚甲")
				{
					armorLossBuff.InstantEfx(armorLossBuff.EfxConfig.TriggerSound, armorLossBuff.EfxConfig.TriggerEffect);
				}
				await armorLossBuff.UseMore();
			}
		}
	}

	/// <summary>
	/// Takes the unit out of battle and plays its death. isFalseDead leaves IsDead false so the
	/// unit can die again, isFollower marks a leader's followers (no relic, no slow motion),
	/// skipAction skips the death animation and destroys the view at once, and dieCount forces the
	/// slay record even with HP left. Returns at once for a unit already dead.
	/// </summary>
	public async Task Die(bool isFalseDead = false, bool isFollower = false, bool skipAction = false, bool dieCount = false)
	{
		Debug.Log(Id + "is entering die");
		if (IsDead)
		{
			return;
		}
		if (!isFalseDead)
		{
			IsDead = true;
		}
		AchievementManager.Instance.OnUnitDeath(this);
		// 剑魔之魂 finale: strips the player's buffs except the core effect, hides tail parts 2 to 7,
		// plays the death effect and a timed collapse sequence, and fades to black before the
		// normal death steps go on.
		if (Id == "剑魔之魂")
		{
			GameManager.Instance.controllerState = GameManager.ControllerState.FinishState;
			Battle.Instance.SlowMotion();
			CameraSizeController.Instance.CameraFocus(UnitView.transform.position);
			RunManager.Instance.HideBottomUI();
			PotionManager.Instance.Hide();
			ItemManager.Instance.gameObject.GetComponent<Anim_FadeOut>().FadeOut();
			GameObject.Find("Game/TopBar").GetComponent<Anim_FadeOut>().FadeOut();
			if (Battle.Instance.Player.Id == "龙妹" && Battle.Instance.Player.GetBuff("龙") != null)
			{
				await Battle.Instance.Player.GetBuff("龙").UseMore(null, anyTime: true);
			}
			for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
			{
				if (Battle.Instance.Player.Buffs[i].Id != "剑魔核心特效")
				{
					await Battle.Instance.Player.RemoveBuff(Battle.Instance.Player.Buffs[i]);
				}
			}
			UnitView.transform.Find("HpBase").gameObject.SetActive(value: false);
			UnitView.transform.Find("Shadow").gameObject.SetActive(value: false);
			UnitView.transform.Find("Intent").gameObject.SetActive(value: false);
			for (int i = 2; i <= 7; i++)
			{
				Enemy tail = Battle.Instance.DragonTails.FirstOrDefault((Enemy e) => e.Id == $"剑魔之魂{i}");
				if (tail != null && tail.UnitView.gameObject.activeSelf)
				{
					Battle.Instance.DragonTails.Remove(tail);
					tail.UnitView.gameObject.SetActive(value: false);
				}
			}
			UnitView.AnimationOnPoint("剑魔死亡", UnitView.GetPoint("Hit"), isAttached: true);
			await Task.Delay(2000);
			Battle.Instance.Player.RemoveBuff(Battle.Instance.Player.GetBuff("剑魔核心特效"));
			await Task.Delay(1000);
			RunManager.Instance.Background.SetActive(value: true);
			if (Battle.Instance.BladeBgd != null)
			{
				Battle.Instance.BladeBgd.SetActive(value: false);
			}
			// Hero-specific cleanup: 盗贼 drops 弩箭机关 and resets weapons, 巫女 kills every summon.
			switch (Battle.Instance.Player.Id)
			{
			case "盗贼":
				if (Battle.Instance.Player.GetBuff("弩箭机关") != null)
				{
					await Battle.Instance.Player.RemoveBuff(Battle.Instance.Player.GetBuff("弩箭机关"));
				}
				await Battle.Instance.ChangeWeapon("", isTurnStart: true);
				break;
			case "巫女":
				for (int k = Battle.Instance.Summons.Count - 1; k >= 0; k--)
				{
					await Battle.Instance.Summons[k].Die();
				}
				break;
			}
			RealQuakeShaker.Instance.StartQuake(new List<Transform>
			{
				RunManager.Instance.Background.transform,
				UnitView.transform,
				Battle.Instance.Player.UnitView.transform
			});
			SettingManager.FadeInnerRatio(1f, 0f, 3f);
			await Task.Delay(2000);
			RealQuakeShaker.Instance.RemoveTarget(Battle.Instance.Player.UnitView.transform);
			GameObject asset = ResHelper.GetAsset<GameObject>("Effects/降妖塔_塌方");
			if (asset != null)
			{
				GameObject collapseSfx = UnityEngine.Object.Instantiate(asset, Camera.main.transform);
				collapseSfx.name = "Sfx降妖塔_塌方";
				// The collapse sound object lives 5 seconds or the clip's length, whichever is
				// longer.
				float time = Mathf.Max(collapseSfx.GetComponent<AudioSource>().clip.length, 5f);
				RealQuakeShaker.Instance.AddTarget(collapseSfx.transform);
				UnityEngine.Object.Destroy(collapseSfx, time);
			}
			await RunManager.Instance.PlayerOutAnim();
			await RunManager.Instance.BlackCurtain.GetComponent<AlphaController>().FadeTo(1f);
			RealQuakeShaker.Instance.StopQuake();
			await Task.Delay(2000);
		}
		Debug.Log(Id + "is executing die");
		Debug.Log(Battle.Instance?.ToString() + " Battle.Instance ");
		Debug.Log(Battle.Instance.Enemies?.ToString() + " Battle.Instance.Enemies ");
		Debug.Log(UnitView?.ToString() + " UnitView");
		Debug.Log(this);
		Debug.Log("[Die-RelicCheck] " + $"BattleNull={Battle.Instance == null}, " + $"ConfigNull={Battle.Instance?.Config == null}, " + "ConfigType=" + (Battle.Instance?.Config?.Type ?? "NULL"));
		// Slow motion and camera focus for the blow that kills the last enemy or a 领袖.
		if (!isFalseDead && !isFollower && Id != "狼王的肚子" && Battle.Instance.Enemies?.Contains(this) == true && (Battle.Instance.Enemies?.Count == 1 || GetBuff("领袖") != null) && Id != "剑魔之魂")
		{
			Battle.Instance.SlowMotion();
			CameraSizeController.Instance.CameraFocus(UnitView.transform.position);
		}
		if (!skipAction)
		{
			if (Id == "龙妹" && GetBuff("龙") != null)
			{
				await GetBuff("龙").UseMore(null, anyTime: true);
			}
			UnitView.SwitchTo("si");
		}
		bool isLeader = false;
		bool isDirectLeader = false;
		bool isSummon = false;
		if (this is Enemy)
		{
			Enemy self = this as Enemy;
			// Summon death: counted, removed from Summons, charm lowered by one, and its slot's
			// placeholder collider re-enabled. 符尸 also frees the two slots at the next lower
			// indexes. The player's 死了个队友 buffs fire.
			if (Battle.Instance.Summons.Contains(self))
			{
				isSummon = true;
				Battle.Instance.SummonDieCnt++;
				Battle.Instance.DeadSummonsCurTurn.Add(Id);
				self.UnitView.SummonDeathAnim();
				Battle.Instance.Summons.Remove(self);
				Battle.Instance.SetCharm(Battle.Instance.CurCharm - 1);
				Battle.Instance.SummonPositions[self.summonPos].Find("Placeholder").GetComponent<BoxCollider>().enabled = true;
				if (self.Id == "符尸")
				{
					Battle.Instance.SummonPositions[self.summonPos - 1].Find("Placeholder").GetComponent<BoxCollider>().enabled = true;
					Battle.Instance.SummonPositions[self.summonPos - 2].Find("Placeholder").GetComponent<BoxCollider>().enabled = true;
				}
				for (int i = Battle.Instance.Player.Buffs.Count - 1; i >= 0; i--)
				{
					Buff allyDeathBuff = Battle.Instance.Player.Buffs[i];
					if (allyDeathBuff.IsValidTrigger("死了个队友"))
					{
						await allyDeathBuff.UseMore();
					}
				}
			}
			else
			{
				// Enemy death: removed from Enemies, the minion count lowered for summoned minions
				// (summonPos not -1), the summoner re-checks reinforcements, and every remaining
				// enemy's 死了个队友 buffs fire.
				Battle.Instance.Enemies.Remove(self);
				if (self.summonPos != -1)
				{
					Battle.Instance.MinionCnt--;
				}
				Enemy summoner = Battle.Instance.Enemies.FirstOrDefault((Enemy e) => e.summonPos == -1);
				if (summoner != null && summoner.Buffs.Any((Buff bf) => bf.IsValidTrigger("场上召唤物不到个数且没有召唤CD")))
				{
					Buff canSummon = summoner.Buffs.First((Buff bf) => bf.IsValidTrigger("场上召唤物不到个数且没有召唤CD"));
					if (summoner.GetBuff("召唤CD") == null && Battle.Instance.Enemies.Count((Enemy e) => e.Id == canSummon.Config.Data.Split('，')[0]) < int.Parse(canSummon.Config.Data.Split('，')[1]))
					{
						Debug.Log("add spiderling triggered.");
						await canSummon.UseMore();
					}
				}
				for (int i = Battle.Instance.Enemies.Count - 1; i >= 0; i--)
				{
					for (int j = Battle.Instance.Enemies[i].Buffs.Count - 1; j >= 0; j--)
					{
						Buff mateDeathBuff = Battle.Instance.Enemies[i].Buffs[j];
						if (mateDeathBuff.IsValidTrigger("死了个队友"))
						{
							await mateDeathBuff.UseMore();
						}
					}
				}
				Buff poison = GetBuff("中毒");
				// With 尸爆会转移中毒给随机敌人 on the player, this unit's poison stacks move to a random
				// remaining enemy.
				if (Battle.Instance.Player.GetBuff("尸爆会转移中毒给随机敌人") != null && poison != null && Battle.Instance.Enemies.Count > 0)
				{
					await Battle.Instance.Enemies[Utils.随机数(0, Battle.Instance.Enemies.Count)].AddBuff("中毒", poison.Stack);
				}
				// Leader flags decide below whether the remaining enemies die with it.
				if (GetBuff("领袖") != null)
				{
					isLeader = true;
				}
				else if (GetBuff("领袖直接死") != null)
				{
					isDirectLeader = true;
				}
			}
		}
		if (this == RunManager.Instance.Player)
		{
			if (RunManager.Instance.HeroColor == "道士")
			{
				await Battle.Instance.SetShot(0, outOfBattle: true);
			}
			else if (RunManager.Instance.HeroColor == "龙妹")
			{
				await Battle.Instance.SetSan(RunManager.Instance.San, outOfBattle: true);
			}
		}
		// Relic drop for the non-false death of a non-summon, non-follower unit that ends a typed,
		// non-elite battle (last enemy, or a 领袖 or 多头怪). No relic at stage 4 or for the 大BOSS at
		// stage 3. IsCompleted gets a fresh completion source first.
		if (!isFalseDead && !isFollower && !isSummon && Battle.Instance?.Config != null && Id != "狼王的肚子" && Id != "剑魔" && (Battle.Instance.Enemies.Count == 0 || GetBuff("领袖") != null || GetBuff("多头怪") != null) && !string.IsNullOrEmpty(Battle.Instance.Config.Type) && Battle.Instance.Config.Type != "精锐")
		{
			RelicManager.Instance.IsCompleted = new TaskCompletionSource<bool>();
			if (Battle.Instance.Config.Type != "大BOSS" || RunManager.Instance.StageCnt != 3)
			{
				if (RunManager.Instance.StageCnt != 4)
				{
					RunManager.Instance.ProduceRelic(UnitView.GetPoint("Hit"));
				}
			}
		}
		if (Id == "石敢当守护灵" && Battle.Instance.Enemies.Any((Enemy e) => e.Id == "石敢当"))
		{
			await Battle.Instance.Enemies.First((Enemy e) => e.Id == "石敢当").AddBuff("击晕", 1, 0, isForBowl: false, skipProtection: true);
		}
		// 大蛤蟆 returns every card in the consume pile to hand, spawning each at its hit point, then
		// empties the pile.
		if (Id == "大蛤蟆" && Battle.Instance.ConsumePile.Count > 0)
		{
			foreach (CardInfo item in Battle.Instance.ConsumePile)
			{
				Card card = Battle.CreateCard(item);
				card.Born();
				card.Spawn(UnitView.GetPoint("Hit") + new Vector3(0f, 0f, -0.1f));
				Battle.Instance.AddHand(card);
				await Battle.Instance.RefreshHand();
			}
			Battle.Instance.ConsumePile.Clear();
		}
		if ((Id.Contains("冰蚕") || Id.Contains("百足")) && Battle.Instance.Player.GetBuff("肥虫") != null)
		{
			foreach (Enemy summon in Battle.Instance.Summons)
			{
				await summon.AddBuff("神力", 5);
			}
		}
		// 死 triggers fire while the buffs still exist, then every buff is removed backwards.
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			Buff deathBuff = Buffs[i];
			if (deathBuff.IsValidTrigger("死"))
			{
				await deathBuff.UseMore();
			}
		}
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			await RemoveBuff(Buffs[i]);
		}
		UnitView.ClearStatus();
		bool fadeGhost = false;
		// In the 女祭司姐妹 fight, a sister who dies while enemies remain stays as a ghost (no HP bar,
		// shadow or intent, Default layer, looping sihou animation) in Ghosts, and Die returns
		// here. The last one sets fadeGhost to dissolve the first ghost at the end.
		if (Id.Contains("女祭司") && Battle.Instance.Config.Monster1 == "2_B_女祭司姐妹")
		{
			UnitView.transform.Find("Avatar").Find("Spine").GetComponent<OrbController>()
				.ScaleDown();
			if (Battle.Instance.Enemies.Count > 0)
			{
				UnitView.transform.Find("HpBase").gameObject.SetActive(value: false);
				UnitView.transform.Find("Shadow").gameObject.SetActive(value: false);
				UnitView.transform.Find("Avatar").Find("Spine").gameObject.layer = LayerMask.NameToLayer("Default");
				UnitView.transform.Find("Intent").gameObject.SetActive(value: false);
				UnitView.transform.Find("Avatar").Find("Spine").GetComponent<SkeletonAnimation>()
					.AnimationState.AddAnimation(0, "sihou", loop: true, 0f);
				Battle.Instance.Ghosts.Add(this as Enemy);
				return;
			}
			fadeGhost = true;
		}
		foreach (ParticleSystem particle in UnitView.transform.Find("Avatar").Find("Spine").GetComponentsInChildren<ParticleSystem>())
		{
			particle.Stop();
		}
		// Non-player deaths fade out, switch to the VFX shader with a noise size of 0.3, dissolve
		// over 0.75 s for Spine units with a TintController, and destroy the view after 0.75 s;
		// 龙王1 does the same for every dragon tail. Otherwise skipAction or isFalseDead destroy the
		// view at once, and a player's normal death keeps it.
		if (this != Battle.Instance.Player && !skipAction)
		{
			UnitView.GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: false);
			if (UnitView.transform.Find("Avatar").Find("Spine").GetComponent<MeshRenderer>() != null)
			{
				Material[] sharedMaterials = UnitView.transform.Find("Avatar").Find("Spine").GetComponent<MeshRenderer>()
					.sharedMaterials;
				foreach (Material material in sharedMaterials)
				{
					if (material != null)
					{
						Debug.Log(Id + " is setting materials of " + material.name);
						material.shader = Shader.Find("VFX/Spine_单位");
						material.SetFloat("_NoiseSize", 0.3f);
					}
				}
			}
			if (Config.Spine && UnitView.GetComponentInChildren<TintController>() != null)
			{
				UnitView.GetComponentInChildren<TintController>().Dissolve(0.75f, Id.Contains("九头蛇头") || Id.Contains("龙王"));
			}
			UnityEngine.Object.Destroy(UnitView.gameObject, 0.75f);
			if (Id == "龙王1")
			{
				foreach (Enemy dragonTail in Battle.Instance.DragonTails)
				{
					dragonTail.UnitView.GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: false);
					if (dragonTail.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<MeshRenderer>() != null)
					{
						Material[] sharedMaterials = dragonTail.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<MeshRenderer>()
							.sharedMaterials;
						foreach (Material material2 in sharedMaterials)
						{
							if (material2 != null)
							{
								Debug.Log(Id + " is setting materials of " + material2.name);
								material2.shader = Shader.Find("VFX/Spine_单位");
								material2.SetFloat("_NoiseSize", 0.3f);
							}
						}
					}
					if (Config.Spine && dragonTail.UnitView.GetComponentInChildren<TintController>() != null)
					{
						dragonTail.UnitView.GetComponentInChildren<TintController>().Dissolve(0.75f, dragonTail.Id.Contains("九头蛇头") || dragonTail.Id.Contains("龙王"));
					}
					UnityEngine.Object.Destroy(dragonTail.UnitView.gameObject, 0.75f);
				}
			}
		}
		else if (skipAction | isFalseDead)
		{
			UnityEngine.Object.Destroy(UnitView.gameObject);
		}
		// 狼王的肚子 escape: the player moves through Pos2, Pos1 and Pos0 shrinking 0.15 each step, the
		// wolf background goes, 狼王 rejoins Enemies with TurnCnt reset, and on its tuchu
		// animation's hit event the player appears 1.15 times the way from its old position to
		// 狼王's hit point, regrowing by 0.45 (undoing the three shrinks) while moving home.
		if (Id == "狼王的肚子")
		{
			Camera.main.GetComponent<CameraShakeController>().CameraShake(2.3f, 0.5f, 30);
			RunManager.Instance.BlackCurtain.GetComponent<AlphaController>().FadeTo(1f);
			Battle.Instance.Player.UnitView.MoveTo(Battle.Instance.WolfBgd.transform.Find("Pos2").position, 0.2f);
			await TaskHelper.Wait(Battle.Instance.Player.UnitView.transform.DOBlendableScaleBy(new Vector3(-0.15f, -0.15f, 0f), 0.2f));
			Battle.Instance.Player.UnitView.MoveTo(Battle.Instance.WolfBgd.transform.Find("Pos1").position, 0.2f);
			await TaskHelper.Wait(Battle.Instance.Player.UnitView.transform.DOBlendableScaleBy(new Vector3(-0.15f, -0.15f, 0f), 0.2f));
			Battle.Instance.Player.UnitView.MoveTo(Battle.Instance.WolfBgd.transform.Find("Pos0").position, 0.2f);
			await TaskHelper.Wait(Battle.Instance.Player.UnitView.transform.DOBlendableScaleBy(new Vector3(-0.15f, -0.15f, 0f), 0.2f));
			UnityEngine.Object.Destroy(Battle.Instance.WolfBgd);
			Battle.Instance.WolfBgd = null;
			RunManager.Instance.Background.SetActive(value: true);
			Battle.Instance.Enemies.Add(Battle.Instance.WolfKing as Enemy);
			Battle.Instance.Enemies[0].UnitView.transform.position = Battle.Instance.Enemies[0].UnitView.OldPosition;
			Battle.Instance.Enemies[0].TurnCnt = 0;
			Vector3 point = Battle.Instance.WolfKing.UnitView.GetPoint("Hit");
			Vector3 oldPosition = Battle.Instance.Player.UnitView.OldPosition;
			Battle.Instance.Player.UnitView.transform.position = new Vector3(50f, 0f, 0f);
			RunManager.Instance.BlackCurtain.GetComponent<AlphaController>().FadeTo(0f);
			await TaskHelper.WaitEvent(Battle.Instance.Enemies[0].UnitView.SetAnim("tuchu", 1f, isEndedWithStand: true), "hit");
			Battle.Instance.Player.UnitView.transform.position = oldPosition + (point - oldPosition) * 1.15f;
			Battle.Instance.Player.UnitView.SetAnim("si");
			Battle.Instance.Player.UnitView.transform.DOBlendableScaleBy(new Vector3(0.45f, 0.45f, 0f), 0.18f);
			await Battle.Instance.Player.UnitView.MoveTo(oldPosition, 0.18f);
			await TaskHelper.Wait(0.7f);
			Battle.Instance.Player.UnitView.SetAnim("silezaizhanqilai", 1f, isEndedWithStand: true);
		}
		else if (Id == "国王飞升")
		{
			// Restores the normal background and fades out the king background, which is destroyed
			// after 2 s.
			RunManager.Instance.Background.SetActive(value: true);
			Battle.Instance.KingBgd.GetComponent<Anim_FadeOut>().FadeOut();
			Battle.Instance.KingBgd.GetComponentInChildren<SkeletonAnimation>().AnimationState.SetAnimation(0, "jianyin", loop: false);
			UnityEngine.Object.Destroy(Battle.Instance.KingBgd, 2f);
			Battle.Instance.KingBgd = null;
		}
		// Drops the view reference; for non-players the object was destroyed or scheduled for
		// destruction above.
		UnitView = null;
		// Leader deaths take the other enemies with them. An ordinary 领袖 first waits 0.3 s
		// unscaled and starts escape animations; each remaining enemy then dies as a follower. The
		// bounds check covers enemies removed by earlier follower deaths.
		if (isLeader || isDirectLeader || Id.Contains("九头蛇"))
		{
			if (Id != "碗妖" && !isDirectLeader && !Id.Contains("九头蛇") && Id != "石敢当")
			{
				await TaskHelper.UnscaleWait(0.3f);
				List<Task> escapeTasks = new List<Task>();
				for (int i = Battle.Instance.Enemies.Count - 1; i >= 0; i--)
				{
					escapeTasks.Add(Battle.Instance.Enemies[i].UnitView.EscapeAnim());
				}
			}
			for (int i = Battle.Instance.Enemies.Count - 1; i >= 0; i--)
			{
				if (i <= Battle.Instance.Enemies.Count - 1)
				{
					await Battle.Instance.Enemies[i].Die(isFalseDead: false, isFollower: true);
				}
			}
		}
		if (fadeGhost)
		{
			Enemy ghost = Battle.Instance.Ghosts[0];
			foreach (ParticleSystem particle in ghost.UnitView.transform.Find("Avatar").Find("Spine")
				.GetComponentsInChildren<ParticleSystem>())
			{
				particle.Stop();
			}
			ghost.UnitView.GetComponent<Anim_FadeOut>().FadeOut(falseAfterComplete: false);
			if (ghost.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<MeshRenderer>() != null)
			{
				Material[] sharedMaterials = ghost.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<MeshRenderer>()
					.sharedMaterials;
				foreach (Material material3 in sharedMaterials)
				{
					if (material3 != null)
					{
						Debug.Log(Id + " is setting materials of " + material3.name);
						material3.shader = Shader.Find("VFX/Spine_单位");
					}
				}
			}
			if (ghost.Config.Spine && ghost.UnitView.GetComponentInChildren<TintController>() != null)
			{
				ghost.UnitView.GetComponentInChildren<TintController>().Dissolve(0.75f);
			}
			UnityEngine.Object.Destroy(ghost.UnitView.gameObject, 0.75f);
			ghost.UnitView = null;
		}
		// Once no enemies remain, the 唯快不破 countdown is hidden and its timer flag cleared.
		if (Battle.Instance.Enemies != null && Battle.Instance.Enemies.Count <= 0 && GameManager.Instance.唯快不破Countdown != null)
		{
			GameManager.Instance.唯快不破Countdown.gameObject.SetActive(value: false);
			RunManager.Instance.唯快不破计时 = false;
		}
		// Slay records need a real kill (CurHp at 0 or below) or dieCount, plus a live run, play
		// history and battle config.
		bool canRecord = RunManager.Instance != null && GameManager.Instance.PlayHistory != null && Battle.Instance != null && Battle.Instance.Config != null;
		if ((CurHp <= 0 || dieCount) && canRecord)
		{
			GameManager.Instance.PlayHistory.OnSlay(Id);
			AchievementManager.Instance.OnUnitSlain(Id);
			SlayCount();
		}
	}

	/// <summary>
	/// Folds variant unit ids into the id tracked in killCount; 老猴子 variants count only once no 老猴子
	/// remains. 剑魔 and 剑魔之魂 are swapped. Counts rise only for ids already in killCount at 0 or
	/// more, so an id still at -1 is not counted.
	/// </summary>
	private void SlayCount()
	{
		string id = Config.id;
		if (id.Contains("老猴子"))
		{
			if (Battle.Instance.Enemies != null && Battle.Instance.Enemies.Any((Enemy enemy) => enemy.Id.Contains("老猴子")))
			{
				return;
			}
			id = "老猴子";
		}
		switch (id)
		{
		case "鱼怪女祭司":
			id = "鱼怪女祭司1号";
			break;
		case "牛头人举锤":
			id = "牛头人";
			break;
		case "河神水里":
			id = "河神";
			break;
		case "变身的鳖丞相":
			id = "鳖丞相";
			break;
		case "山神猪":
			id = "山神人";
			break;
		case "狼被召唤":
			id = "狼";
			break;
		case "大野猪睡觉":
			id = "大野猪";
			break;
		case "龙王2":
		case "龙王3":
		case "龙王4":
		case "龙王5":
			id = "龙王1";
			break;
		case "国王飞升":
			id = "国王";
			break;
		case "灯笼怪2":
		case "灯笼怪3":
			id = "灯笼怪1";
			break;
		case "小鬼2":
		case "小鬼3":
		case "小鬼4":
		case "小鬼5":
			id = "小鬼1";
			break;
		case "剑魔":
			id = "剑魔之魂";
			break;
		case "剑魔之魂":
			id = "剑魔";
			break;
		}
		if (GameManager.Instance.killCount.ContainsKey(id) && GameManager.Instance.killCount[id] >= 0)
		{
			GameManager.Instance.killCount[id]++;
		}
	}

	/// <summary>
	/// Marks a unit as met: an id at -1 in killCount moves to 0, which lets SlayCount start
	/// counting it. It folds fewer variants than SlayCount does.
	/// </summary>
	internal void MeetCount()
	{
		string id = Config.id;
		switch (id)
		{
		case "鱼怪女祭司":
			id = "鱼怪女祭司1号";
			break;
		case "大野猪睡觉":
			id = "大野猪";
			break;
		case "狼被召唤":
			id = "狼";
			break;
		}
		if (GameManager.Instance.killCount.ContainsKey(id) && GameManager.Instance.killCount[id] == -1)
		{
			GameManager.Instance.killCount[id]++;
		}
	}

	/// <summary>
	/// Needs both positive HP and no death flag; after a false death the HP alone decides.
	/// </summary>
	public bool Alive()
	{
		if (CurHp > 0 && !IsDead)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Ends the run after a death: the result is End if the battle had already reached End, else
	/// Lose. It closes display panels, marks the battle ended, waits 0.5 s, shows the summary panel
	/// as a loss (passing top ascension at stage 4 when the hero's recorded level equals the run's
	/// level plus one) and abandons the save. Does nothing once the run has ended.
	/// </summary>
	public virtual async Task CheckEnd()
	{
		if (RunManager.Instance == null)
		{
			return;
		}
		bool hasBattle = Battle.Instance != null;
		bool hasConfig = hasBattle && Battle.Instance.Config != null;
		if (!RunManager.Instance.IsRunEnded)
		{
			RunResult endResult = ((hasBattle && Battle.Instance.PlayerState == BattleState.End) ? RunResult.End : RunResult.Lose);
			RunManager.Instance.result = endResult;
			if (DisplayManager.Instance.IsShowed)
			{
				DisplayManager.Instance.Hide();
				if (hasBattle)
				{
					Battle.Instance.HidePile();
				}
			}
			if (DisplayManager.Instance.IsShowingDeck)
			{
				Debug.Log("should open talent");
				RunManager.Instance.ReturnIcon.SetActive(value: false);
				DisplayManager.Instance.Hide();
			}
			if (hasBattle)
			{
				Battle.Instance.PlayerState = BattleState.End;
			}
			await TaskHelper.Wait(0.5f);
			bool isTopAscension = ((GameManager.Instance.HeroIdx() != -1) ? GameManager.Instance.AscensionLevels[GameManager.Instance.HeroIdx()] : GameManager.Instance.ModAscensionLevel[GameManager.Instance.HeroId]) == RunManager.Instance.AscensionLevel + 1;
			string title = (hasConfig ? Battle.Instance.Config.Name : DataManager.GetTextForCurLangById("死亡结算"));
			GameObject summaryPanel = GameObject.Find("SummaryPanel");
			if (summaryPanel != null)
			{
				summaryPanel.GetComponent<SummaryController>().Show(isVictory: false, true, RunManager.Instance.StageCnt == 4 && isTopAscension, title);
			}
			RunManager.Instance.result = endResult;
			SaveHelper.AbandonRun();
		}
	}

	/// <summary>
	/// Adds cnt stacks of buff id, or merges them into an existing buff with the same Id. Special
	/// cases run before the merge (blocks, renames, bonuses, protection) and after it (chained
	/// buffs, visuals, hand rewrites). Ignored for the player once the battle has ended; hydra
	/// heads pass everything but 击晕 to the body.
	/// </summary>
	public async Task AddBuff(string id, int cnt = 1, int counter = 0, bool isForBowl = false, bool skipProtection = false)
	{
		if (this == RunManager.Instance.Player && Battle.Instance.PlayerState == BattleState.End)
		{
			return;
		}
		if (Id.Contains("九头蛇头") && id != "击晕")
		{
			if (Battle.Instance.Enemies.Any((Enemy e) => e.Id == "九头蛇"))
			{
				await Battle.Instance.Enemies.First((Enemy e) => e.Id == "九头蛇").AddBuff(id, cnt, counter);
			}
			return;
		}
		Buff_ buffConfig = DataManager.Instance.Get<Buff_>(id, showDebugs: true);
		// Swaps a digit in the loaded config's description depending on the unit or hero, in both
		// directions, so repeated adds leave it matching the current case.
		if (id == "潜行的说明")
		{
			if (Config.Name == DataManager.GetTextForCurLangById("敖雨"))
			{
				buffConfig.Description = buffConfig.Description.Replace("7", "5");
			}
			else
			{
				buffConfig.Description = buffConfig.Description.Replace("5", "7");
			}
		}
		if (id == "灵魂汲取")
		{
			if (RunManager.Instance.HeroColor == "龙妹")
			{
				buffConfig.Description = buffConfig.Description.Replace("4", "3");
			}
			else
			{
				buffConfig.Description = buffConfig.Description.Replace("3", "4");
			}
		}
		// Guards compare typeId, which is computed from the config before 猎杀 may rename id, so a
		// renamed 标记 still counts as 标记 type.
		string typeId = TypeHelper.BuffId(buffConfig);
		if (typeId == "标记" && Battle.Instance.Player.GetBuff("标记不生效") != null)
		{
			return;
		}
		if (id == "摇扇子")
		{
			Utils.FindInChildren(UnitView.transform, "九尾扇子大")?.gameObject.SetActive(value: true);
			Utils.FindInChildren(UnitView.transform, "九尾扇子小")?.gameObject.SetActive(value: false);
		}
		if (id == "九尾狐球")
		{
			Utils.FindInChildren(UnitView.transform, "九尾鬼火")?.gameObject.SetActive(value: true);
		}
		if (id == "虚弱" && this == Battle.Instance.Player && Battle.Instance.Player.GetBuff("冰心丹") != null)
		{
			return;
		}
		if (id == "易伤" && this == Battle.Instance.Player && Battle.Instance.Player.GetBuff("黄泉丹") != null)
		{
			return;
		}
		if (id == "标记" && Battle.Instance.Player.GetBuff("猎杀") != null)
		{
			id = "猎杀标记";
		}
		if (id == "易伤" && Battle.Instance.Player.GetBuff("欺凌") != null && this != Battle.Instance.Player)
		{
			cnt++;
		}
		// 移除生命 is not kept as a buff: cnt is dealt as true damage.
		if (typeId == "移除生命")
		{
			await GetHarm(cnt, isTrueDamage: true);
			return;
		}
		if (typeId == "恩赐")
		{
			ItemManager.Instance.TriggerGlow("请神上身");
		}
		Buff buff;
		// A debuff is cancelled by one 保护 stack unless skipProtection is set.
		if (buffConfig.Debuff && !skipProtection)
		{
			buff = GetBuff("保护");
			if (buff != null)
			{
				await buff.AddStack(-1);
				return;
			}
		}
		// One unit holds 标记 at a time: a new mark removes the previous holder's; isForBowl skips
		// this.
		if (typeId == "标记" && Battle.Instance.Marked != this && !isForBowl)
		{
			if (Battle.Instance.Marked != null && Battle.Instance.Marked.GetBuff("标记") != null)
			{
				await Battle.Instance.Marked.RemoveBuff(Battle.Instance.Marked.GetBuff("标记"));
			}
			Battle.Instance.Marked = this;
		}
		// 水牢 breaks 蓄力 the same way an enemy hit does, then lifts the unit 1 unit up with the
		// shuilao animation; RemoveBuff puts it back.
		if (typeId == "水牢")
		{
			Debug.Log("上水牢了");
			if (GetBuff("蓄力") != null)
			{
				Debug.Log("上水牢了需要打断蓄力");
				Buff chargeBuff = GetBuff("蓄力");
				Tuple<Card, Unit> cardForConduct = chargeBuff.CardForConduct;
				Card conductCard = cardForConduct.Item1;
				List<CardInfo> removed = await Battle.Instance.RemoveHand(conductCard);
				if (removed != null && Battle.Instance.PlayerState != BattleState.End)
				{
					removed.Add(new CardInfo(conductCard));
				}
				await RemoveBuff(chargeBuff);
			}
			UnitView.SetAnim("shuilao");
			UnitView.MoveTo(UnitView.OldPosition + new Vector3(0f, 1f, 0f), 0.2f, Ease.Linear);
		}
		if (typeId == "潜行")
		{
			UnitView.transform.Find("HpBase").GetComponent<Anim_FadeOut>().FadeOut();
		}
		if (id == "中毒" && Battle.Instance.Player.GetBuff("蛊毒") != null && Battle.Instance.Player != this)
		{
			cnt += 2;
		}
		// Merges by Id, while GetBuff matches TypeId, so two ids of one type can both be present.
		if (Buffs.Any((Buff bf) => bf.Id == id))
		{
			buff = Buffs.First((Buff bf) => bf.Id == id);
			await buff.AddStack(cnt);
		}
		else
		{
			// Added to the list before Born so Born's effects can find it; the view icon and every
			// living intent refresh afterwards.
			buff = new Buff();
			Buffs.Add(buff);
			await buff.Born(id, cnt, counter, this);
			if (UnitView != null)
			{
				UnitView.AddBuff(buff);
			}
			foreach (Enemy enemy in Battle.Instance.Enemies)
			{
				if (enemy.Alive())
				{
					enemy.RefreshIntent();
				}
			}
			foreach (Enemy summon in Battle.Instance.Summons)
			{
				if (summon.Alive())
				{
					summon.RefreshIntent();
				}
			}
			// A new buff born at or past its counter cap fires at once; 藏宝 raises the cap by 10
			// first.
			if (buff.IsValidTrigger("层数到N") && buff.Stack >= buff.StackCapForCounter)
			{
				if (typeId == "藏宝")
				{
					buff.StackCapForCounter += 10;
				}
				await buff.UseMore();
			}
		}
		// Recomputes extra cost as Cost, plus 1 for 血脉偾张, plus 长个子 stacks: Cost 3 with both
		// present and 2 stacks gives 6, shown as "+6".
		if (buff.TypeId == "血脉偾张" || buff.TypeId == "长个子")
		{
			if (this == Battle.Instance.Player)
			{
				Battle.Instance.CostInc = Battle.Instance.Player.Cost + ((Battle.Instance.Player.GetBuff("血脉偾张") != null) ? 1 : 0) + ((Battle.Instance.Player.GetBuff("长个子") != null) ? Battle.Instance.Player.GetBuff("长个子").Stack : 0);
				RunManager.Instance.CostIncText.text = "+" + Battle.Instance.CostInc;
			}
		}
		// Stun pulls two shape-shift skills back to their normal prefix, raises the name plate for
		// enemies and summons, and plays the stun animation.
		if (buff.TypeId == "击晕")
		{
			if (Battle.Instance.Enemies.Contains(this) || Battle.Instance.Summons.Contains(this))
			{
				Enemy self = this as Enemy;
				if (self.OverriddenSkill == "铁球劫匪砸铁球" || self.GetCurSkill() == "鲤鱼精水溅跃")
				{
					UnitView.ShapeShiftPrefix = UnitView.ShapeShiftPrefix.Replace("gaidongzuohou_", "");
				}
				self.UnitView.MoveNameUp();
			}
			UnitView.SetAnim("jiyun");
		}
		// 飞升 reveals the eye node numbered by its stack.
		if (typeId == "飞升" && Alive() && UnitView != null)
		{
			Transform eye = UnitView.transform.Find("Avatar").Find("Spine")
				.Find("眼睛" + buff.Stack);
			if (eye != null)
			{
				eye.gameObject.SetActive(value: true);
				RunManager.Instance.AnimOnPoint("眼睛睁眼", eye.position + new Vector3(0f, 0f, -2f));
			}
		}
		// Chained debuffs: 易伤 with 皮鞭沾凉水 adds the same count of 虚弱; 霜寒 with 寒入骨髓 adds 2 虚弱.
		if (buff.TypeId == "易伤" && Battle.Instance.Player.GetBuff("皮鞭沾凉水") != null)
		{
			ItemManager.Instance.TriggerGlow("皮鞭沾凉水");
			await AddBuff("虚弱", cnt);
		}
		if (buff.TypeId == "霜寒" && Battle.Instance.Player.GetBuff("寒入骨髓") != null)
		{
			ItemManager.Instance.TriggerGlow("寒入骨髓");
			await AddBuff("虚弱", 2);
		}
		if (typeId == "灵魂碎片")
		{
			UnitView.SetSoulCharge();
		}
		// 魂裂 cuts MaxHp by cnt (not below 0), clamps HP, and kills the unit if nothing is left.
		if (typeId == "魂裂")
		{
			MaxHp -= cnt;
			if (MaxHp < 0)
			{
				MaxHp = 0;
			}
			CurHp = Mathf.Clamp(CurHp, 0, MaxHp);
			await UnitView.UpdateHp();
			if (!Alive())
			{
				await Die();
				await CheckEnd();
			}
		}
		// One summon at a time keeps 受宠.
		if (typeId == "受宠")
		{
			foreach (Enemy summon in Battle.Instance.Summons)
			{
				if (summon != this)
				{
					Buff favored = summon.GetBuff("受宠");
					if (favored != null)
					{
						await summon.RemoveBuff(favored);
					}
				}
			}
		}
		if (typeId == "脱臼" && Battle.Instance.Player.GetBuff("裂骨") != null)
		{
			await AddBuff("易伤", 2);
		}
		if (CurHp == MaxHp && typeId == "充沛" && !IsFull)
		{
			IsFull = true;
			await AddBuff("神力", 4);
		}
		// Entering 龙 ends 蓄力 and 祈雨 and swaps each hand card without 底牌 or 真身 for a new 爪击 card
		// that keeps the original in OldCard and takes over its CardView. Buffs with the 变龙后
		// trigger then fire from a snapshot.
		if (typeId == "龙")
		{
			if (GetBuff("蓄力") != null)
			{
				await RemoveBuff(GetBuff("蓄力"));
			}
			if (GetBuff("祈雨") != null)
			{
				await RemoveBuff(GetBuff("祈雨"));
			}
			for (int i = 0; i < Battle.Instance.Hand.Count; i++)
			{
				Card card = Battle.Instance.Hand[i];
				if (KeywordHelper.HasKeyword(card.Config.Keyword, "底牌") || KeywordHelper.HasKeyword(card.Config.Keyword, "真身"))
				{
					card.CardView.ReleaseCard();
					continue;
				}
				Card_ clawConfig = DataManager.Instance.Get<Card_>("爪击", showDebugs: true);
				Card clawCard = Battle.InitCardType(clawConfig.Type);
				clawCard.Id = clawConfig.id;
				clawCard.OldCard = card;
				clawCard.Born();
				GameManager.Instance.PlayHistory.AddSeenCard("爪击");
				clawCard.CardView = card.CardView;
				clawCard.CardView.Card = clawCard;
				card.CardView = null;
				clawCard.CardView.AllRefresh();
				Battle.Instance.Hand[i] = clawCard;
				clawCard.CardView.ReleaseCard();
			}
			List<Buff> buffsSnapshot = Buffs.ToList();
			foreach (Buff item in buffsSnapshot)
			{
				if (Buffs.Contains(item) && item.IsValidTrigger("变龙后"))
				{
					Debug.Log(item.Id + "is causing dragon form");
					await item.UseMore(null, anyTime: true);
				}
			}
		}
		// 人 reverses that: non-底牌 cards with an OldCard get the original back with the same
		// CardView.
		if (typeId == "人" && Battle.Instance != null && Battle.Instance.Hand != null)
		{
			for (int i = 0; i < Battle.Instance.Hand.Count; i++)
			{
				Card handCard = Battle.Instance.Hand[i];
				if (!KeywordHelper.HasKeyword(handCard.Config.Keyword, "底牌") && handCard.OldCard != null)
				{
					Card oldCard = handCard.OldCard;
					oldCard.CardView = handCard.CardView;
					oldCard.CardView.Card = oldCard;
					handCard.CardView = null;
					oldCard.CardView.AllRefresh();
					Battle.Instance.Hand[i] = oldCard;
				}
			}
		}
		// These types change card text, so the hand refreshes; 蛮力 below refreshes the non-底牌
		// cards.
		if (typeId == "会心一击" || typeId == "万法自然" || typeId == "警惕" || typeId == "阴阳转化")
		{
			if (Battle.Instance != null && Battle.Instance.Hand != null)
			{
				foreach (Card item2 in Battle.Instance.Hand)
				{
					item2.CardView.Refresh();
				}
			}
		}
		if (!(typeId == "蛮力") || Battle.Instance.Hand == null)
		{
			return;
		}
		foreach (Card item3 in Battle.Instance.Hand)
		{
			if (!KeywordHelper.HasKeyword(item3.Config.Keyword, "底牌"))
			{
				item3.CardView.Refresh();
			}
		}
	}

	/// <summary>
	/// Tears a buff down: end effects, the pooled particle effect returned after 0.3 s, the looping
	/// sound stopped, type-specific rollbacks, removal triggers and an intent refresh. The buff
	/// leaves Buffs before its triggers fire.
	/// </summary>
	public async Task RemoveBuff(Buff buff)
	{
		Debug.Log(Id + "is removing a buff named " + buff.Id);
		buff.InstantEfx(buff.EfxConfig.EndSound, buff.EfxConfig.EndEffect);
		if (buff.Effect != null)
		{
			buff.Effect.GetComponent<ParticleSystem>().Stop();
			ObjectPoolManager.Instance.ReleaseObject(buff.Effect, 0.3f);
			buff.Effect = null;
		}
		if (!string.IsNullOrEmpty(buff.EfxConfig.ContinuousSound))
		{
			SfxManager.Instance.ClearSfx(buff.EfxConfig.ContinuousSound);
		}
		if (buff.TypeId == "水牢")
		{
			UnitView.SetAnim("zhanli");
			UnitView.MoveTo(UnitView.OldPosition, 0.2f, Ease.Linear);
		}
		Buffs.Remove(buff);
		// 蓄力 removal: stand up unless casting; while in 龙 form or after the battle ends, the
		// charged card is taken out of hand.
		if (buff.TypeId == "蓄力")
		{
			if (!Battle.Instance.IsCasting)
			{
				UnitView.SetAnim("zhanli");
			}
			if (GetBuff("龙") != null || Battle.Instance.IsEnded)
			{
				Tuple<Card, Unit> cardForConduct = buff.CardForConduct;
				Card conductCard = cardForConduct.Item1;
				List<CardInfo> removed = await Battle.Instance.RemoveHand(conductCard);
				if (removed != null && !Battle.Instance.IsEnded)
				{
					removed.Add(new CardInfo(conductCard));
				}
			}
		}
		if (buff.TypeId == "潜行")
		{
			UnitView.transform.Find("HpBase").gameObject.SetActive(value: true);
			UnitView.transform.Find("HpBase").GetComponent<Anim_FadeIn>().FadeIn();
			(this as Enemy).ShowIntent();
		}
		if (buff.TypeId == "充沛" && IsFull)
		{
			IsFull = false;
		}
		if (buff.TypeId == "击晕" && Alive())
		{
			UnitView.SetAnim("zhanli");
			if (Battle.Instance.Summons.Contains(this) || Battle.Instance.Enemies.Contains(this))
			{
				UnitView.MoveNameDown();
			}
		}
		if (UnitView != null)
		{
			UnitView.RemoveBuff(buff);
		}
		// 玩家回合被移除 fires outside the enemy turn and while the unit is not dead; 被移除 fires in every
		// case.
		if (!Battle.Instance.OnEnemyTurn && buff.IsValidTrigger("玩家回合被移除") && !IsDead)
		{
			await buff.UseMore();
		}
		if (buff.IsValidTrigger("被移除"))
		{
			await buff.UseMore();
		}
		foreach (Enemy enemy in Battle.Instance.Enemies)
		{
			if (enemy.Alive())
			{
				enemy.RefreshIntent();
			}
		}
		foreach (Enemy summon in Battle.Instance.Summons)
		{
			if (summon.Alive())
			{
				summon.RefreshIntent();
			}
		}
		// 生命值双倍 ending halves MaxHp with integer division (45 becomes 22) and clamps HP.
		if (buff.TypeId == "生命值双倍")
		{
			MaxHp /= 2;
			CurHp = Mathf.Clamp(CurHp, 0, MaxHp);
			await UnitView.UpdateHp();
		}
		if (buff.TypeId == "标记" && Battle.Instance.Marked == this)
		{
			Battle.Instance.Marked = null;
		}
		if (buff.TypeId == "无尽狂怒")
		{
			await Battle.Instance.SetBlood(0);
		}
		if (buff.Id == "摇扇子")
		{
			Utils.FindInChildren(UnitView.transform, "九尾扇子大")?.gameObject.SetActive(value: false);
			Utils.FindInChildren(UnitView.transform, "九尾扇子小")?.gameObject.SetActive(value: true);
		}
		if (buff.Id == "九尾狐球")
		{
			Utils.FindInChildren(UnitView.transform, "九尾鬼火")?.gameObject.SetActive(value: false);
		}
	}

	/// <summary>
	/// Finds the first buff whose TypeId equals id (AddBuff merges on Id instead). Hydra heads read
	/// the body's buffs except 击晕 and 痛苦镣铐, which stay per head.
	/// </summary>
	public Buff GetBuff(string id)
	{
		if (Id.Contains("九头蛇头") && id != "击晕" && id != "痛苦镣铐" && Battle.Instance.Enemies.Any((Enemy e) => e.Id == "九头蛇"))
		{
			return Battle.Instance.Enemies.First((Enemy e) => e.Id == "九头蛇").GetBuff(id);
		}
		for (int i = 0; i < Buffs.Count; i++)
		{
			if (Buffs[i].TypeId == id)
			{
				return Buffs[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Heals, clamped at MaxHp; 涌动 multiplies by 1.5 rounded down (5 becomes 7). The floor tally
	/// gets the real gain, so 38/40 healed by 5 records +2, while the number shown is the requested
	/// heal. With no view it updates the run's HP text instead. 受到治疗 buffs fire afterwards.
	/// </summary>
	public virtual async Task GetHealing(int heal)
	{
		if (GetBuff("涌动") != null)
		{
			ItemManager.Instance.TriggerGlow("涌动");
			heal = Mathf.FloorToInt((float)heal * 1.5f);
		}
		int curHp = CurHp;
		CurHp += heal;
		CurHp = Mathf.Clamp(CurHp, 0, MaxHp);
		if (RunManager.Instance.Player == this)
		{
			RunManager.Instance.hpChangeCurrFloor += CurHp - curHp;
		}
		if (UnitView == null)
		{
			if (RunManager.Instance.Player == this)
			{
				RunManager.Instance.HpText.SetHp(RunManager.Instance.Player.CurHp, RunManager.Instance.Player.MaxHp);
				if (GameManager.Instance.联机模式)
				{
					SteamManager.Instance.广播血量(RunManager.Instance.Player.CurHp, GameManager.Instance.联机index);
				}
			}
		}
		else
		{
			UnitView.ShowDamage(heal, Color.green, 0, "治疗");
			await UnitView.UpdateHp();
		}
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			if (i < Buffs.Count)
			{
				Buff buff = Buffs[i];
				if (buff.IsValidTrigger("受到治疗"))
				{
					await buff.UseMore();
				}
			}
		}
	}

	/// <summary>
	/// Adds armor with no cap, then fires 获得护甲 buffs; needs a view for the HP bar update.
	/// </summary>
	public async Task GetBlock(int block)
	{
		CurArmor += block;
		await UnitView.UpdateHp();
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			Buff buff = Buffs[i];
			if (buff.IsValidTrigger("获得护甲"))
			{
				await buff.UseMore();
			}
		}
	}

	/// <summary>
	/// Where is lazy, so each snapshot entry is checked against the live Buffs when reached and
	/// buffs removed earlier in the pass are skipped; stops if the unit dies.
	/// </summary>
	public async Task BeforeTurnEnd()
	{
		foreach (Buff item in Buffs.ToList().Where((Buff buff) => Buffs.Contains(buff)))
		{
			await item.BeforeTurnEnd();
			if (!Alive())
			{
				break;
			}
		}
	}
}
