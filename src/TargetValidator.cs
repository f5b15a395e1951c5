/*
 * Base for target checking during card or ability selection. Subclasses decide validity,
 * highlighting and which targets a room offers. The shared state is the active card, set through
 * SetActiveCard, and an optional casting character whose room rules IsValidTargetRoom applies.
 * TargetWrapper packs one candidate target, such as an effect, spawn point UI, character or
 * transform, together with its world position for the selection code.
 */
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;

public abstract class TargetValidator
{
	/// <summary>
	/// Several target kinds can be set at once. The cached position comes from whichever setter
	/// last succeeded.
	/// </summary>
	public class TargetWrapper
	{
		private Vector3 targetWorldPosition = Vector3.zero;

		private ParticleSystem paramTargetingFX;

		private SpawnPointUI paramSpawnPointUI;

		private CharacterState paramCharacterState;

		private Transform paramTransform;

		public ParticleSystem GetParamSpriteRenderer()
		{
			return paramTargetingFX;
		}

		public SpawnPointUI GetParamSpawnPointUI()
		{
			return paramSpawnPointUI;
		}

		public CharacterState GetParamCharacterState()
		{
			return paramCharacterState;
		}

		public Transform GetParamTransform()
		{
			return paramTransform;
		}

		public Vector3 GetTargetWorldPosition()
		{
			return targetWorldPosition;
		}

		/// <summary>
		/// Follows the live transform, in order of preference: particle effect, spawn point UI,
		/// character, then plain transform. If none is set, it falls back to the position cached by
		/// a setter.
		/// </summary>
		public Vector3 GetCurrentTargetWorldPosition()
		{
			if (paramTargetingFX != null)
			{
				return paramTargetingFX.transform.position;
			}
			if (paramSpawnPointUI != null)
			{
				return paramSpawnPointUI.transform.position;
			}
			if (paramCharacterState != null)
			{
				return paramCharacterState.transform.position;
			}
			if (paramTransform != null)
			{
				return paramTransform.position;
			}
			return targetWorldPosition;
		}

		/// <summary>
		/// Only spawn point UI and character carry a spawn point, so a wrapper built from an effect
		/// or a bare transform yields null. For a character, no last-known spawn point is used.
		/// </summary>
		public SpawnPoint GetSpawnPoint()
		{
			if (paramSpawnPointUI != null)
			{
				return paramSpawnPointUI.GetParentSpawnPoint();
			}
			if (paramCharacterState != null)
			{
				return paramCharacterState.GetSpawnPoint(allowLastKnownSpawnPoint: false);
			}
			return null;
		}

		/// <summary>
		/// A null argument is ignored, leaving the earlier reference and cached position unchanged.
		/// The next two setters follow the same rule.
		/// </summary>
		public void SetParamTargetingFX(ParticleSystem setSpriteRenderer)
		{
			if (setSpriteRenderer != null)
			{
				paramTargetingFX = setSpriteRenderer;
				targetWorldPosition = setSpriteRenderer.transform.position;
			}
		}

		public void SetParamSpawnPointUI(SpawnPointUI setSpawnPointUI)
		{
			if (setSpawnPointUI != null)
			{
				paramSpawnPointUI = setSpawnPointUI;
				targetWorldPosition = setSpawnPointUI.transform.position;
			}
		}

		public void SetParamCharacterState(CharacterState setCharacterState)
		{
			if (setCharacterState != null)
			{
				paramCharacterState = setCharacterState;
				targetWorldPosition = setCharacterState.transform.position;
			}
		}

		/// <summary>
		/// Unlike the other setters, this one has no null guard and reads transform.position, so
		/// the argument must be non-null.
		/// </summary>
		public void SetTransform(Transform transform)
		{
			paramTransform = transform;
			targetWorldPosition = transform.position;
		}
	}

	protected CardState activeCard;

	protected CommonSelectionBehavior selectionBehaviour;

	protected CharacterState characterCastingAbility;

	/// <summary>
	/// A single shared instance: each GetKeyboardNoTarget call retargets it and returns the same
	/// object.
	/// </summary>
	protected TargetWrapper keyboardNoTarget = new TargetWrapper();

	public TargetValidator(CommonSelectionBehavior selectionBehaviour)
	{
		this.selectionBehaviour = selectionBehaviour;
	}

	public abstract bool IsValidTarget(CombatManager combatManager, MonsterManager monsterManager, RelicManager relicManager, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, bool roomInFocus, System.Func<CharacterState, bool> characterValidator = null);

	public abstract void HighlightPossibleTargets(RoomTargetingUI targetingUI, SelectionStyle highlightColor, List<TargetWrapper> spawnPointTargets, RoomState selectedRoom);

	public abstract void HighlightDropTarget(RoomTargetingUI targetingUI, SelectionStyle highlightColor, SpawnPointUI spawnPointUITarget, RoomState selectedRoom);

	public abstract void GetTargetsFromRoom(List<TargetWrapper> targetResults, RoomState room, CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI);

	public bool IsSpawnerCard()
	{
		if (activeCard != null)
		{
			return activeCard.IsSpawnerCard();
		}
		return false;
	}

	public bool IsTeleportCard()
	{
		if (activeCard != null)
		{
			return activeCard.IsTeleportCard();
		}
		return false;
	}

	public void SetActiveCard(CardState selectedCard)
	{
		activeCard = selectedCard;
	}

	public CardState GetActiveCard()
	{
		return activeCard;
	}

	protected bool IsValidTargetRoom(int roomIndex)
	{
		// With no casting character set, every room index passes. Otherwise the character decides.
		if (characterCastingAbility != null && !characterCastingAbility.CanTargetUnitAbilityInRoom(roomIndex))
		{
			return false;
		}
		return true;
	}

	public virtual TargetWrapper GetKeyboardNoTarget(RoomTargetingUI targetingUI)
	{
		keyboardNoTarget.SetTransform(targetingUI.GetKeyboardNoTargetCenter());
		return keyboardNoTarget;
	}

	/// <summary>
	/// Defaults to the first target and returns -1 for an empty list.
	/// </summary>
	public virtual int GetKeyboardDefaultTargetIndex(List<TargetWrapper> targets)
	{
		if (targets.Count > 0)
		{
			return 0;
		}
		return -1;
	}

	public void SetCharacterCastingAbility(CharacterState characterState)
	{
		characterCastingAbility = characterState;
	}
}
