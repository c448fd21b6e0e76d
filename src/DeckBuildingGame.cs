/*
 * Implements card effects for a card battle and a set of MonoBehaviours that tween the alpha,
 * position or scale of an object and its children. The card classes override AreaHit, Use,
 * UseWeapon or AltEnergy. They read and change shared state on Battle.Instance: the hand, the
 * discard and consume piles, the cost, weapon shot counts and the enemy list. Several of them hit
 * each target in turn, stop once PlayerState becomes End, fire a shot when GetShot is positive and
 * call AddSpawned. Effect amounts come from the Config.Data and Config.Data2 strings, parsed with
 * int.Parse. The animation components drive DOTween tweens, and several record a resting alpha,
 * position or scale early and put it back when the object is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace DeckBuildingGame
{
	public class Upgrade : Discard
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			// The flag is cleared before the cards are requested, so a value left over from an
			// earlier use cannot send cards back to the hand in the loop below.
			this.isSelected = false;
			this.SetHands(0);
			List<Card> hands = await this.GetHands();
			// Walks the returned cards from last to first and adds each one to the hand only while
			// isSelected is set. It leaves the whole effect at once if the battle ended meanwhile.
			for (int i = hands.Count - 1; i >= 0; i--)
			{
				if (this.isSelected)
				{
					Battle.Instance.Hand.Add(hands[i]);
				}
				if (Battle.Instance.PlayerState == BattleState.End)
				{
					return;
				}
			}
			using (List<Card>.Enumerator enumerator = hands.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Card card = enumerator.Current;
					// A "古董" card gets a numbered suffix instead of an extra plus, and stops once
					// its id contains "+18". For example, "X" becomes "X+1" and "X+3" becomes
					// "X+4".
					if (card.Config.Tag != null && card.Config.Tag.Contains("古董") && !card.Id.Contains("+18"))
					{
						string id = card.Id.Contains("+") ? (card.Id.Split(new char[] { '+' })[0] + "+" + (int.Parse(card.Id.Split(new char[] { '+' })[1]) + 1).ToString()) : (card.Id + "+1");
						// The new id is applied only if a Card_ entry with exactly that id exists
						// in DataManager, so a card with no higher level stays as it is.
						if (Enumerable.Any<Card_>(DataManager.Instance.GetAll<Card_>(), (Card_ ci) => ci.id == id))
						{
							card.Id = id;
							// OneMoreTimeId is replaced only when it is already set, so a card
							// without one keeps the empty value.
							if (!string.IsNullOrEmpty(card.OneMoreTimeId))
							{
								card.OneMoreTimeId = id;
							}
							if (card.OldCard != null && Enumerable.Any<Card_>(DataManager.Instance.GetAll<Card_>(), (Card_ ci) => ci.id == card.OldCard.Id + "+"))
							{
								card.OldCard.Id = id;
							}
							card.CardView.AllRefresh();
						}
					}
					else if (Enumerable.Any<Card_>(DataManager.Instance.GetAll<Card_>(), (Card_ ci) => ci.id == card.Id + "+"))
					{
						card.Id += "+";
						if (!string.IsNullOrEmpty(card.OneMoreTimeId))
						{
							card.OneMoreTimeId += "+";
						}
						if (card.OldCard != null && Enumerable.Any<Card_>(DataManager.Instance.GetAll<Card_>(), (Card_ ci) => ci.id == card.OldCard.Id + "+"))
						{
							card.OldCard.Id += "+";
						}
						card.CardView.AllRefresh();
					}
				}
			}
			Battle.Instance.RefreshHand(0.4f, false);
			base.AddSpawned(source);
		}
	}

	public class UseTwiceCount : Card
	{
		/// <summary>
		/// Before hitting, the cost is raised by CurUseTwice, matching the extra energy that
		/// AltEnergy shows for this card.
		/// </summary>
		public override async Task AreaHit(Unit source, Unit target)
		{
			Battle.Instance.SetCost(Battle.Instance.CurCost + Battle.Instance.CurUseTwice, false);
			List<Unit> list = base.GetTargets(source, target);
			foreach (Unit unit in list)
			{
				// A dead target ends the effect right there, so the remaining targets, the shot
				// and AddSpawned are all skipped.
				if (!unit.Alive())
				{
					return;
				}
				await base.Hit(source, unit);
				if (Battle.Instance.PlayerState == BattleState.End)
				{
					return;
				}
			}
			if (base.GetShot() > 0)
			{
				await Battle.Instance.FireShot();
			}
			base.AddSpawned(source);
		}

		/// <summary>
		/// Adds CurUseTwice to the base energy before the base class applies its own changes.
		/// Outside a battle, or once the battle has ended, the base value is returned untouched.
		/// </summary>
		public override int AltEnergy(int baseEnergy)
		{
			if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
			{
				return baseEnergy;
			}
			return base.AltEnergy(baseEnergy + Battle.Instance.CurUseTwice);
		}
	}

	public class Vomit : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			// Each card in the consume pile is rebuilt and sent to the hand from the hit point of
			// the enemy whose Id is "大蛤蟆", one after another with a short pause between them.
			if (Battle.Instance.ConsumePile.Count > 0)
			{
				Enemy toad = Enumerable.FirstOrDefault<Enemy>(Battle.Instance.Enemies, (Enemy e) => e.Id == "大蛤蟆");
				foreach (CardInfo config in Battle.Instance.ConsumePile)
				{
					Card card = Battle.CreateCard(config, true);
					card.Born(null);
					card.Spawn(toad.UnitView.GetPoint("Hit", false) + new Vector3(0f, 0f, -0.1f), null);
					Battle.Instance.AddHand(card, false);
					await Battle.Instance.RefreshHand(0.15f, true);
					await Task.Delay(TimeSpan.FromSeconds(0.029999999329447746));
				}
				// The pile is cleared only after the foreach finishes, because changing a List
				// while enumerating it throws.
				Battle.Instance.ConsumePile.Clear();
				Buff buff = toad.GetBuff("吞牌");
				// Adding the negated stack count brings the "吞牌" buff to zero; a stack of 4, for
				// example, gets -4.
				await buff.AddStack(-buff.Stack);
			}
			if (Battle.Instance.PlayerState == BattleState.End)
			{
				return;
			}
			base.AddSpawned(source);
		}
	}

	public class WaterAboveHead : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			Debug.Log(source.Id + " is using a card " + this.Id + " on " + target?.Id);
			List<Unit> list = base.GetTargets(source, target);
			foreach (Unit unit in list)
			{
				if (!unit.Alive())
				{
					return;
				}
				await base.Hit(source, unit);
				if (Battle.Instance.PlayerState == BattleState.End)
				{
					return;
				}
			}
			// Swaps the scene background: the new object is instantiated from "游戏内场景/" plus
			// Config.Data. The old one is read before RunManager's reference is overwritten, and
			// is destroyed only after that.
			GameObject gameObject = ResHelper.Instantiate("游戏内场景/" + base.Config.Data);
			GameObject background = RunManager.Instance.Background;
			RunManager.Instance.Background = gameObject;
			UnityEngine.Object.Destroy(background);
			Battle.Instance.IsFlooded = true;
			// Only the first enemy whose Id contains "河神" is moved, and only while it is alive.
			// OldPosition is set to RiverLordPos as well, so its view treats the new spot as home.
			if (Enumerable.Any<Enemy>(Battle.Instance.Enemies, (Enemy e) => e.Id.Contains("河神")))
			{
				Enemy enemy = Enumerable.First<Enemy>(Battle.Instance.Enemies, (Enemy e) => e.Id.Contains("河神"));
				if (enemy.Alive())
				{
					Debug.Log("riverlord is moving to a new location");
					enemy.UnitView.OldPosition = Battle.Instance.RiverLordPos;
					await enemy.UnitView.MoveTo(Battle.Instance.RiverLordPos, 0.2f, DG.Tweening.Ease.Linear, true);
				}
			}
			if (base.GetShot() > 0)
			{
				await Battle.Instance.FireShot();
			}
			base.AddSpawned(source);
		}
	}

	public class WaterChoke : Card
	{
	}

	public class WayOfBreathe : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			// Config.Data is parsed again on every pass and gives the number of draws. Passes made
			// after the discard pile is empty do nothing.
			for (int i = 0; i < int.Parse(base.Config.Data); i = i + 1)
			{
				if (Battle.Instance.DiscardPile.Count > 0)
				{
					// Takes the last entry of the discard pile, removes it and spawns the card at
					// the centre of the viewport, with z set to 10 after the conversion.
					CardInfo config = Battle.Instance.DiscardPile[Battle.Instance.DiscardPile.Count - 1];
					Card card = Battle.CreateCard(config, true);
					Battle.Instance.DiscardPile.Remove(config);
					card.Born(null);
					Vector3 vector = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
					vector.z = 10f;
					card.Spawn(vector, null);
					Battle.Instance.AddHand(card, false);
					// RefreshHand is not awaited here; the 0.15 s wait that follows matches its
					// duration, so the cards arrive one at a time.
					Battle.Instance.RefreshHand(0.15f, true);
					await TaskHelper.Wait(0.15f);
				}
			}
			base.AddSpawned(source);
			if (base.GetShot() > 0)
			{
				await Battle.Instance.FireShot();
			}
		}
	}

	public class WeaponPlus : Card
	{
		public override async Task Use(Unit source, Unit target = null, bool conduct = false)
		{
			// A card with no Weapon configured adds Config.Data shots to the current weapon before
			// the normal use runs.
			if (string.IsNullOrEmpty(base.Config.Weapon))
			{
				Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] += int.Parse(base.Config.Data);
			}
			await base.Use(source, target, conduct);
		}

		/// <summary>
		/// Returns true only when the card switches to a different weapon. When the weapon is
		/// already in hand, the shot count grows and false is returned. With Data 3, a card with
		/// the "无损" keyword or a player with the "行云流水不掉耐久" buff adds 3 shots; otherwise it adds 2.
		/// </summary>
		public override async Task<bool> UseWeapon(Unit source, Unit target)
		{
			if (string.IsNullOrEmpty(this.Config.Weapon))
			{
				return false;
			}
			if (Battle.Instance.CurWeapon != this.Config.Weapon)
			{
				await Battle.Instance.ChangeWeapon(this.Config.Weapon, false, false, this);
				return true;
			}
			if (this.Config.Keyword != null && Enumerable.Contains<string>(this.Config.Keyword, "无损"))
			{
				Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] += int.Parse(this.Config.Data);
			}
			else if (Battle.Instance.Player.GetBuff("行云流水不掉耐久") != null)
			{
				// With the "行云流水不掉耐久" buff, the full shot count is paid for by taking 3 stacks
				// from the "行云流水" buff.
				await Battle.Instance.Player.GetBuff("行云流水").AddStack(-3);
				Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] += int.Parse(this.Config.Data);
			}
			else
			{
				Battle.Instance.CurWeaponShots[Battle.Instance.CurWeaponIndex] += int.Parse(this.Config.Data) - 1;
			}
			return false;
		}
	}

	public class WormStrike : Card
	{
		public override async Task AreaHit(Unit source, Unit target)
		{
			Debug.Log("curcost is: " + Battle.Instance.CurCost.ToString());
			// Raises the cost by SummonDieCnt, the same amount AltEnergy adds to the shown energy.
			// The two logs record the value before and after.
			Battle.Instance.SetCost(Battle.Instance.CurCost + Battle.Instance.SummonDieCnt, false);
			Debug.Log("curcost is: " + Battle.Instance.CurCost.ToString());
			List<Unit> list = base.GetTargets(source, target);
			foreach (Unit unit in list)
			{
				if (!unit.Alive())
				{
					return;
				}
				await base.Hit(source, unit);
				if (Battle.Instance.PlayerState == BattleState.End)
				{
					return;
				}
			}
			if (base.GetShot() > 0)
			{
				await Battle.Instance.FireShot();
			}
			base.AddSpawned(source);
		}

		/// <summary>
		/// Adds SummonDieCnt to the base energy. Outside a battle, or after it ends, the base value
		/// is returned as it is.
		/// </summary>
		public override int AltEnergy(int baseEnergy)
		{
			if (Battle.Instance == null || Battle.Instance.PlayerState == BattleState.End)
			{
				return baseEnergy;
			}
			return base.AltEnergy(baseEnergy + Battle.Instance.SummonDieCnt);
		}
	}

	public class TreasureHunt : Card
	{
		public override async Task Use(Unit source, Unit target = null, bool conduct = false)
		{
			// Draws are locked for the whole of the base Use and unlocked once it returns.
			Battle.Instance.DrawLocked = true;
			await base.Use(source, target, conduct);
			Battle.Instance.DrawLocked = false;
		}

		public override async Task AreaHit(Unit source, Unit target)
		{
			int num = int.Parse(base.Config.Data);
			// A Data of 999 means drawing until the hand reaches DrawCap. With a cap of 10 and 6
			// cards in hand this gives 4 draws; a full hand gives zero or fewer, so the loop does
			// not run.
			if (num == 999)
			{
				num = Battle.Instance.DrawCap - Battle.Instance.Hand.Count;
			}
			for (int i = 0; i < num; i = i + 1)
			{
				// Config.Data2 is parsed on each draw and passed to DrawHand among its fixed
				// arguments.
				await Battle.Instance.DrawHand(true, false, false, 0, null, 0, true, int.Parse(base.Config.Data2), false, "");
			}
			List<Unit> list = base.GetTargets(source, target);
			foreach (Unit unit in list)
			{
				if (!unit.Alive())
				{
					return;
				}
				await base.Hit(source, unit);
				if (Battle.Instance.PlayerState == BattleState.End)
				{
					return;
				}
			}
			if (Battle.Instance.PlayerState == BattleState.End)
			{
				return;
			}
			base.AddSpawned(source);
			if (base.GetShot() > 0)
			{
				await Battle.Instance.FireShot();
			}
		}
	}

	/// <summary>
	/// Fades all SpriteRenderer and TextMeshPro children to a given alpha. It remembers their first
	/// alpha so that a negative value restores it.
	/// </summary>
	public class AlphaController : MonoBehaviour
	{
		private void Awake()
		{
			this.RunningTweens = new Dictionary<Component, Tween>();
			this.OldAlphas = new Dictionary<Component, float>();
			this.InitFinished = false;
		}

		private void Start()
		{
			this.Init();
		}

		/// <summary>
		/// Runs only once, whichever of Start, SetAlpha or FadeTo calls it first, and records the
		/// alpha of every child renderer found at that moment.
		/// </summary>
		public void Init()
		{
			if (this.InitFinished)
			{
				return;
			}
			this.InitFinished = true;
			foreach (SpriteRenderer spriteRenderer in base.GetComponentsInChildren<SpriteRenderer>())
			{
				this.OldAlphas.Add(spriteRenderer, spriteRenderer.color.a);
			}
			foreach (TextMeshPro textMeshPro in base.GetComponentsInChildren<TextMeshPro>())
			{
				this.OldAlphas.Add(textMeshPro, textMeshPro.color.a);
			}
		}

		/// <summary>
		/// A negative alpha puts back each child's recorded alpha; any other value is applied to
		/// all children as it is.
		/// </summary>
		public void SetAlpha(float alpha)
		{
			this.Init();
			foreach (SpriteRenderer spriteRenderer in base.GetComponentsInChildren<SpriteRenderer>())
			{
				Color color = spriteRenderer.color;
				color.a = ((alpha < 0f) ? this.OldAlphas[spriteRenderer] : alpha);
				spriteRenderer.color = color;
			}
			foreach (TextMeshPro textMeshPro in base.GetComponentsInChildren<TextMeshPro>())
			{
				Color color2 = textMeshPro.color;
				color2.a = ((alpha < 0f) ? this.OldAlphas[textMeshPro] : alpha);
				textMeshPro.color = color2;
			}
		}

		public async Task FadeTo(float alpha, float speed = 1f)
		{
			List<Task> list = new List<Task>();
			SpriteRenderer[] componentsInChildren = base.GetComponentsInChildren<SpriteRenderer>();
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				SpriteRenderer sprite = componentsInChildren[i];
				// Skips sprites that are null, disabled, inactive in the hierarchy or named
				// "Mask". Text children are not filtered this way.
				if (!(sprite == null) && sprite.enabled && sprite.gameObject.activeInHierarchy && !(sprite.gameObject.name == "Mask"))
				{
					float startAlpha = sprite.color.a;
					float endAlpha;
					float old;
					// An alpha below -0.5 means returning to the recorded alpha. A sprite with no
					// recorded value is tweened to the negative alpha itself.
					if (alpha < -0.5f && this.OldAlphas.TryGetValue(sprite, out old))
					{
						endAlpha = old;
					}
					else
					{
						endAlpha = alpha;
					}
					// The duration scales with the distance to cover: going from 0.2 to 1 at speed
					// 2 takes 0.8 / 2 = 0.4 s, and an equal start and end gives zero.
					Tween tween = DOTween.To(() => startAlpha, delegate(float curAlpha)
					{
						Color color = sprite.color;
						color.a = curAlpha;
						sprite.color = color;
					}, endAlpha, Mathf.Abs(endAlpha - startAlpha) / speed).SetEase(Ease.Linear);
					// Any tween still stored for this component is killed and replaced, so two
					// fades never fight over the same colour.
					if (!this.RunningTweens.ContainsKey(sprite))
					{
						this.RunningTweens.Add(sprite, tween);
					}
					else
					{
						Tween tween2;
						if (this.RunningTweens.TryGetValue(sprite, out tween2) && tween2 != null)
						{
							tween2.Kill(false);
							this.RunningTweens[sprite] = tween;
						}
						else
						{
							this.RunningTweens[sprite] = tween;
						}
					}
					list.Add(TaskHelper.Wait(tween));
				}
			}
			TextMeshPro[] textsInChildren = base.GetComponentsInChildren<TextMeshPro>();
			for (int i = 0; i < textsInChildren.Length; i++)
			{
				TextMeshPro text = textsInChildren[i];
				float startAlpha = text.color.a;
				float endAlpha;
				float old;
				if (alpha < -0.5f && this.OldAlphas.TryGetValue(text, out old))
				{
					endAlpha = old;
				}
				else
				{
					endAlpha = alpha;
				}
				Tween tween = DOTween.To(() => startAlpha, delegate(float curAlpha)
				{
					Color color = text.color;
					color.a = curAlpha;
					text.color = color;
				}, endAlpha, Mathf.Abs(endAlpha - startAlpha) / speed).SetEase(Ease.Linear);
				if (!this.RunningTweens.ContainsKey(text))
				{
					this.RunningTweens.Add(text, tween);
				}
				else
				{
					Tween tween2;
					if (this.RunningTweens.TryGetValue(text, out tween2) && tween2 != null)
					{
						tween2.Kill(false);
						this.RunningTweens[text] = tween;
					}
					else
					{
						this.RunningTweens[text] = tween;
					}
				}
				list.Add(TaskHelper.Wait(tween));
			}
			// Completes once every started tween has finished; with no qualifying children it
			// completes at once.
			await Task.WhenAll(list);
		}

		private Dictionary<Component, Tween> RunningTweens;

		private Dictionary<Component, float> OldAlphas;

		public bool InitFinished;
	}

	public class Anim_FadeAround : MonoBehaviour
	{
		/// <summary>
		/// A non-negative curTime runs the loop in Update, and OnDisable sets it to -1 to stop it.
		/// </summary>
		private void OnEnable()
		{
			this.curTime = 0f;
		}

		public void SetAlpha(float alpha)
		{
			foreach (SpriteRenderer spriteRenderer in base.GetComponentsInChildren<SpriteRenderer>())
			{
				// Children named "Mask" or "Glow" keep their own alpha; every text child is
				// changed.
				if (!(spriteRenderer.gameObject.name == "Mask") && !(spriteRenderer.gameObject.name == "Glow"))
				{
					Color color = spriteRenderer.color;
					color.a = alpha;
					spriteRenderer.color = color;
				}
			}
			foreach (TextMeshPro textMeshPro in base.GetComponentsInChildren<TextMeshPro>())
			{
				Color color2 = textMeshPro.color;
				color2.a = alpha;
				textMeshPro.color = color2;
			}
		}

		private void OnDisable()
		{
			this.curTime = -1f;
			// Stops the loop and leaves the object fully opaque when disabled.
			this.SetAlpha(1f);
		}

		private void Update()
		{
			if (this.curTime >= 0f)
			{
				// A cosine wave that starts at AlphaMax and reaches AlphaMin halfway through each
				// Loop. With max 1, min 0 and Loop 2, t=0 gives 1 and t=1 gives 0.
				float alpha = (this.AlphaMax - this.AlphaMin) / 2f * (Mathf.Cos(this.curTime * 2f * 3.1415927f / this.Loop) + 1f) + this.AlphaMin;
				this.SetAlpha(alpha);
				this.curTime += Time.deltaTime;
			}
		}

		public float AlphaMax = 1f;

		public float AlphaMin;

		public float Loop = 1f;

		private float curTime;
	}

	public class Anim_FadeIn : MonoBehaviour
	{
		private void OnEnable()
		{
			// When enabled, the object is made fully clear first, so the fade always starts from
			// zero.
			if (this.IsTriggeredOnEnable)
			{
				this.SetAlpha(0f);
				this.FadeIn();
			}
		}

		public void SetAlpha(float alpha)
		{
			foreach (SpriteRenderer spriteRenderer in base.GetComponentsInChildren<SpriteRenderer>())
			{
				if (!(spriteRenderer.gameObject.name == "Mask") && !(spriteRenderer.gameObject.name == "Glow"))
				{
					Color color = spriteRenderer.color;
					color.a = alpha;
					spriteRenderer.color = color;
				}
			}
			foreach (TextMeshPro textMeshPro in base.GetComponentsInChildren<TextMeshPro>())
			{
				Color color2 = textMeshPro.color;
				color2.a = alpha;
				textMeshPro.color = color2;
			}
		}

		public async void FadeIn()
		{
			// 延迟 is a wait before the fade starts, while Delay is the length of the fade itself.
			if (this.延迟 > 0f)
			{
				await TaskHelper.Wait(this.延迟);
			}
			// Unity's overloaded == reports a destroyed component as null, so an object destroyed
			// during the wait is left alone.
			if (this == null || base.transform == null)
			{
				return;
			}
			SpriteRenderer[] componentsInChildren = base.GetComponentsInChildren<SpriteRenderer>();
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				SpriteRenderer sprite = componentsInChildren[i];
				if (!(sprite.gameObject.name == "Mask") && !(sprite.gameObject.name == "Glow"))
				{
					float alpha = this.InitAlpha;
					// Sprites named "Shadow" fade to a fixed 89/255 instead of InitAlpha.
					if (sprite.gameObject.name == "Shadow")
					{
						alpha = 89f / 255f;
					}
					// Tweens already running on the renderer are killed so the new fade takes over
					// from the current alpha.
					sprite.DOKill(false);
					sprite.DOFade(alpha, this.Delay).SetEase(this.Curve);
				}
			}
			foreach (TextMeshPro textMeshPro in base.GetComponentsInChildren<TextMeshPro>())
			{
				textMeshPro.DOKill(false);
				textMeshPro.DOFade(this.InitAlpha, this.Delay).SetEase(this.Curve);
			}
		}

		/// <summary>
		/// Same as FadeIn, except that isAll is passed to GetComponentsInChildren, so inactive
		/// children are included when it is true.
		/// </summary>
		public async void FadeIn(bool isAll)
		{
			if (this.延迟 > 0f)
			{
				await TaskHelper.Wait(this.延迟);
			}
			if (this == null || base.transform == null)
			{
				return;
			}
			SpriteRenderer[] componentsInChildren = base.GetComponentsInChildren<SpriteRenderer>(isAll);
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				SpriteRenderer sprite = componentsInChildren[i];
				if (!(sprite.gameObject.name == "Mask") && !(sprite.gameObject.name == "Glow"))
				{
					float alpha = this.InitAlpha;
					if (sprite.gameObject.name == "Shadow")
					{
						alpha = 89f / 255f;
					}
					sprite.DOKill(false);
					sprite.DOFade(alpha, this.Delay).SetEase(this.Curve);
				}
			}
			foreach (TextMeshPro textMeshPro in base.GetComponentsInChildren<TextMeshPro>(isAll))
			{
				textMeshPro.DOKill(false);
				textMeshPro.DOFade(this.InitAlpha, this.Delay).SetEase(this.Curve);
			}
		}

		public float Delay = 0.25f;

		public float InitAlpha = 1f;

		public float 延迟;

		public Ease Curve = Ease.Linear;

		public bool IsTriggeredOnEnable = true;
	}

	public class Anim_FadeOut : MonoBehaviour
	{
		public async void FadeOut(bool falseAfterComplete = true)
		{
			if (this.延迟 > 0f)
			{
				await TaskHelper.Wait(this.延迟);
			}
			if (this == null || base.transform == null)
			{
				return;
			}
			// Holds the tween of the last sprite faded, which is the one that later triggers
			// deactivation.
			Tweener spriteTweener = null;
			foreach (SpriteRenderer spriteRenderer in base.GetComponentsInChildren<SpriteRenderer>())
			{
				if (!(spriteRenderer.gameObject.name == "Mask") && !(spriteRenderer.gameObject.name == "Glow"))
				{
					spriteRenderer.DOKill(false);
					spriteTweener = spriteRenderer.DOFade(0f, this.Delay).SetEase(this.Curve);
				}
			}
			foreach (TextMeshPro textMeshPro in base.GetComponentsInChildren<TextMeshPro>())
			{
				textMeshPro.DOKill(false);
				textMeshPro.DOFade(0f, this.Delay).SetEase(this.Curve);
			}
			// When asked, the object deactivates itself once that sprite tween completes.
			if (falseAfterComplete)
			{
				spriteTweener.OnComplete(new TweenCallback(this.SetFalse));
			}
		}

		private void SetFalse()
		{
			base.gameObject.SetActive(false);
		}

		public float Delay = 0.25f;

		public float 延迟;

		public Ease Curve = Ease.Linear;
	}

	public class Anim_MoveAround : MonoBehaviour
	{
		private void Awake()
		{
			this.oldPosition = base.transform.localPosition;
			this.curTweener = null;
			this.sumMovement = Vector3.zero;
		}

		private void OnDisable()
		{
			if (this.curTweener != null)
			{
				this.curTweener.Kill(false);
			}
			// Kills the wander and snaps back to the position recorded in Awake or by ResetOldPos.
			base.transform.localPosition = this.oldPosition;
		}

		public void ResetOldPos()
		{
			this.oldPosition = base.transform.localPosition;
		}

		/// <summary>
		/// A new random step starts whenever no tween is playing. The current localPosition cancels
		/// out of the sum, so the step equals a random offset within ±PosX, ±PosY minus the offset
		/// already applied. The object therefore stays near its starting point.
		/// </summary>
		private void Update()
		{
			if (this.curTweener == null || !this.curTweener.IsPlaying())
			{
				Vector3 vector = base.transform.localPosition - this.sumMovement + new Vector3(UnityEngine.Random.Range(-this.PosX, this.PosX), UnityEngine.Random.Range(-this.PosY, this.PosY), 0f) - base.transform.localPosition;
				this.sumMovement += vector;
				// The duration scales with step length relative to the range diagonal. With PosX 3
				// and PosY 4 the diagonal is 5, so a step of 2.5 takes half of Delay. Blendable
				// moves let other position tweens stack with this one.
				this.curTweener = base.transform.DOBlendableLocalMoveBy(vector, vector.magnitude / new Vector3(this.PosX, this.PosY, 0f).magnitude * this.Delay, false).SetEase(this.Curve);
			}
		}

		public float PosX;

		public float PosY;

		public float Delay;

		public Ease Curve = Ease.Linear;

		private Vector3 oldPosition;

		private Vector3 sumMovement;

		private Tweener curTweener;
	}

	public class Anim_MoveIn : MonoBehaviour
	{
		private void Awake()
		{
			this.oldPosition = base.transform.localPosition;
		}

		/// <summary>
		/// Use after moving the object on purpose, so that a later disable returns to the new spot.
		/// </summary>
		public void ResetOldPos()
		{
			this.oldPosition = base.transform.localPosition;
		}

		public Vector3 GetOldPos()
		{
			return this.oldPosition;
		}

		private async void OnEnable()
		{
			await TaskHelper.Wait(this.延迟);
			if (base.transform != null && this != null)
			{
				// From() makes the object start offset by (PosX, PosY) and slide back to where it
				// is, after waiting 延迟.
				this.curTweener = base.transform.DOBlendableLocalMoveBy(new Vector3(this.PosX, this.PosY, 0f), this.Delay, false).SetEase(this.Curve).From();
			}
		}

		private void OnDisable()
		{
			if (this.curTweener != null)
			{
				this.curTweener.Kill(false);
			}
			// Restores the rest position, so the next enable starts its slide in from the same
			// offset.
			base.transform.localPosition = this.oldPosition;
		}

		public float 延迟;

		public float PosX;

		public float PosY;

		public float Delay;

		public Ease Curve = Ease.Linear;

		private Vector3 oldPosition;

		private Tweener curTweener;
	}

	public class Anim_RightExpand : MonoBehaviour
	{
		private void Awake()
		{
			// Only the x scale is stored; OnDisable applies it to both x and y and sets z to 1.
			this.oldScale = base.transform.localScale.x;
		}

		private void OnEnable()
		{
		}

		private void OnDisable()
		{
			if (this.curTweener != null)
			{
				this.curTweener.Kill(false);
			}
			base.transform.localScale = new Vector3(this.oldScale, this.oldScale, 1f);
		}

		public float Scale;

		public float Duration;

		public Ease Curve = Ease.Linear;

		private float oldScale;

		private Tweener curTweener;
	}
}
