/*
 * Shows the challenge nodes found under a container, keeps their locked, completed and selected
 * state in line with the save data, and slides the panel in or out with DOTween. Initialize reads
 * the save, tracks unlocks for nodes downstream of completed challenges, sets lock flags and picks
 * a selected node. It also builds four paused move-and-fade sequences from the resizer's
 * "default", "left" and "right" rects, which the SetVisible overloads snap to or replay. Save
 * manager lock and unlock signals later update single nodes. SetIndex is the one place that
 * changes the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeSelectionUI : NavigationGroup
{
	public IReadOnlyList<ChallengeNode> AvailableChallenges
	{
		// Before the list is built this returns a new empty list on every call, so callers can
		// iterate without a null check.
		get { return availableChallenges ?? new List<ChallengeNode>();}
	}

	public ChallengeNode CurrentChallenge { get; private set; }

	/// <summary>
	/// Dispatched with the new node first and the previous node second; the previous node is null
	/// on the first selection.
	/// </summary>
	public Signal<ChallengeNode, ChallengeNode> ChallengeSelectedSignal = new Signal<ChallengeNode, ChallengeNode>();
	public Signal<ChallengeNode> NavInputChallengeSelectedSignal = new Signal<ChallengeNode>();

	[SerializeField]
	private GameObject challengeNodesContainer;

	[SerializeField]
	private RectTransform rectTransform;

	[SerializeField]
	private CanvasGroup canvasGroup;

	[SerializeField]
	private TransformResizer transformResizer;

	private List<ChallengeNode> availableChallenges;

	/// <summary>
	/// A value of -1 means nothing is selected yet. TrySetIndexFromIcon compares against this value
	/// so that clicking the current node does not reselect it.
	/// </summary>
	private int currentChallengeIndex = -1;

	private Sequence defaultToRight;
	private Sequence defaultToLeft;
	private Sequence leftToDefault;
	private Sequence rightToDefault;

	/// <summary>
	/// Prefers the current selection, then the first listed node. Returns null when no nodes exist.
	/// </summary>
	public IGameUIComponent GetDefaultGameUISelectable()
	{
		if (CurrentChallenge != null)
		{
			return CurrentChallenge.Button;
		}
		return AvailableChallenges.FirstOrDefault()?.Button;
	}

	public void Initialize(SaveManager saveManager)
	{
		MetagameSaveData metagameSave = saveManager.GetMetagameSave();
		// The save manager listeners are removed first and re-added after the state is rebuilt, so
		// calling Initialize again does not register them twice.
		saveManager.unlockChallengeSignal?.RemoveListener(HandleUnlockChallengeSignal);
		saveManager.lockChallengeSignal?.RemoveListener(HandleLockChallengeSignal);
		// The node list is built once from the hierarchy and reused by every later call.
		if (availableChallenges == null)
		{
			availableChallenges = PopulateAvailableChallenges(challengeNodesContainer);
		}
		foreach (ChallengeNode availableChallenge in availableChallenges)
		{
			// Removing before adding keeps repeated Initialize calls from forwarding each event
			// several times.
			availableChallenge.NavInputChallengeSelectedSignal.RemoveListener(ForwardNavInputChallengeSelected);
			availableChallenge.NavInputChallengeSelectedSignal.AddListener(ForwardNavInputChallengeSelected);
			SpChallengeData challenge = availableChallenge.Challenge;
			if (challenge != null && challenge != null)
			{
				// For a completed challenge, unlocks are tracked for both downstream node lists.
				// The second pass reads HasUnlockedSpChallenge, so it runs only after every node's
				// completion has been processed.
				if (metagameSave.HasCompletedSpChallenge(challenge.GetID()))
				{
					availableChallenge.SetIsCompleted(isCompleted: true);
					foreach (ChallengeNode nodesUnlockedByThisNode in availableChallenge.NodesUnlockedByThisNode)
					{
						TryUnlockNode(nodesUnlockedByThisNode, metagameSave, saveManager);
					}
					foreach (ChallengeNode additionalNodesUnlockedByThisNode in availableChallenge.AdditionalNodesUnlockedByThisNode)
					{
						TryUnlockNode(additionalNodesUnlockedByThisNode, metagameSave, saveManager);
					}
				}
				else
				{
					availableChallenge.SetIsCompleted(isCompleted: false);
				}
			}
		}
		foreach (ChallengeNode availableChallenge in availableChallenges)
		{
			SpChallengeData challenge = availableChallenge.Challenge;
			if (challenge != null && challenge != null)
			{
				// Nodes flagged IsAlwaysUnlocked show as unlocked whatever the save holds.
				if (metagameSave.HasUnlockedSpChallenge(challenge.GetID()) || availableChallenge.IsAlwaysUnlocked)
				{
					availableChallenge.SetIsLocked(isLocked: false);
				}
				else
				{
					availableChallenge.SetIsLocked(isLocked: true);
				}
			}
		}
		SetSelectedIndex(saveManager, availableChallenges);
		saveManager.unlockChallengeSignal?.AddListener(HandleUnlockChallengeSignal);
		saveManager.lockChallengeSignal?.AddListener(HandleLockChallengeSignal);
		var storedDimensions = transformResizer.storedDimensions;
		Rect defaultRect = storedDimensions.Find((TransformResizer.DimensionsItem d) => d.name == "default").dimensions;
		Rect leftRect = storedDimensions.Find((TransformResizer.DimensionsItem d) => d.name == "left").dimensions;
		Rect rightRect = storedDimensions.Find((TransformResizer.DimensionsItem d) => d.name == "right").dimensions;
		// Outgoing sequences fade alpha from 1 to 0 and incoming ones from 0 to 1. Each sequence
		// is named after its start and end rects.
		defaultToRight = CreateSequence(defaultRect.position, rightRect.position, 1, 0);
		defaultToLeft = CreateSequence(defaultRect.position, leftRect.position, 1, 0);
		leftToDefault = CreateSequence(leftRect.position, defaultRect.position, 0, 1);
		rightToDefault = CreateSequence(rightRect.position, defaultRect.position, 0, 1);
	}

	private void ForwardNavInputChallengeSelected(ChallengeNode n)
	{
		NavInputChallengeSelectedSignal.Dispatch(n);
	}

	private void OnDestroy()
	{
		// The sequences are created with auto-kill off, so they persist until killed here.
		Sequence toRight = defaultToRight;
		if (toRight != null)
		{
			toRight.Kill();
		}
		Sequence toLeft = defaultToLeft;
		if (toLeft != null)
		{
			toLeft.Kill();
		}
		Sequence fromLeft = leftToDefault;
		if (fromLeft != null)
		{
			fromLeft.Kill();
		}
		Sequence fromRight = rightToDefault;
		if (fromRight != null)
		{
			fromRight.Kill();
		}
		defaultToRight = null;
		defaultToLeft = null;
		leftToDefault = null;
		rightToDefault = null;
	}

	public bool HasChallengeInProgress(SaveManager saveManager)
	{
		// A challenge is in progress only when the challenge save exists, is not at GameOver, and
		// holds an id that matches one of the listed nodes.
		SaveData malickaChallengeSaveData = saveManager.GetMalickaChallengeSaveData();
		if (malickaChallengeSaveData != null && malickaChallengeSaveData.GetGameSequence() != SaveData.GameSequence.GameOver)
		{
			string spChallengeId = malickaChallengeSaveData.GetSpChallengeId();
			if (!string.IsNullOrEmpty(spChallengeId))
			{
				foreach (var item in availableChallenges.Select((ChallengeNode item, int index) => new
				{
					item,
					index
				}))
				{
					ChallengeNode challengeNode = item.item;
					if (challengeNode.Challenge != null && challengeNode.Challenge.GetID() == spChallengeId)
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	private void TryUnlockNode(ChallengeNode nodeToUnlock, MetagameSaveData metagameSave, SaveManager saveManager)
	{
		SpChallengeData challenge = nodeToUnlock.Challenge;
		if (challenge != null)
		{
			// A downstream node is tracked as unlocked only when both its main and allied clans
			// are unlocked in the metagame. Otherwise its unlock state is left alone.
			bool mainClanUnlocked = saveManager.IsClassUnlockedInMetagame(challenge.GetMainClan());
			bool alliedClanUnlocked = saveManager.IsClassUnlockedInMetagame(challenge.GetAlliedClan());
			if (mainClanUnlocked && alliedClanUnlocked)
			{
				metagameSave.TrackSpChallengeUnlock(challenge.GetID());
			}
		}
	}

	private void SetSelectedIndex(SaveManager saveManager, IReadOnlyList<ChallengeNode> availableChallenges)
	{
		// Selection precedence: the current challenge if it is still listed; then the node of an
		// unfinished challenge run; then the latest unlocked challenge; then the first
		// always-unlocked node; finally index 0. Example: with no current node, a run save at
		// GameOver and the latest unlocked id matching the node at index 3, index 3 is chosen.
		int selectedIndex = ((CurrentChallenge == null) ? (-1) : availableChallenges.IndexOf(CurrentChallenge));
		if (selectedIndex == -1)
		{
			SaveData malickaChallengeSaveData = saveManager.GetMalickaChallengeSaveData();
			if (malickaChallengeSaveData != null && malickaChallengeSaveData.GetGameSequence() != SaveData.GameSequence.GameOver)
			{
				string spChallengeId = malickaChallengeSaveData.GetSpChallengeId();
				if (!string.IsNullOrEmpty(spChallengeId))
				{
					foreach (var entry in availableChallenges.Select((ChallengeNode item, int index) => new
					{
						item,
						index
					}))
					{
						ChallengeNode challengeNode = entry.item;
						int challengeIndex = entry.index;
						if (challengeNode.Challenge != null && challengeNode.Challenge.GetID() == spChallengeId)
						{
							selectedIndex = challengeIndex;
							break;
						}
					}
				}
			}
			if (selectedIndex == -1)
			{
				string latestUnlockedSpChallenge = saveManager.GetMetagameSave().GetLatestUnlockedSpChallenge();
				if (!string.IsNullOrEmpty(latestUnlockedSpChallenge))
				{
					foreach (var entry in availableChallenges.Select((ChallengeNode item, int index) => new
					{
						item,
						index
					}))
					{
						ChallengeNode challengeNode = entry.item;
						int challengeIndex = entry.index;
						if (challengeNode.Challenge != null && challengeNode.Challenge.GetID() == latestUnlockedSpChallenge)
						{
							selectedIndex = challengeIndex;
							break;
						}
					}
				}
			}
			if (selectedIndex == -1)
			{
				foreach (var entry in availableChallenges.Select((ChallengeNode item, int index) => new
				{
					item,
					index
				}))
				{
					ChallengeNode challengeNode = entry.item;
					int challengeIndex = entry.index;
					if (challengeNode.IsAlwaysUnlocked)
					{
						selectedIndex = challengeIndex;
						break;
					}
				}
			}
			if (selectedIndex == -1)
			{
				Log.Warning(LogGroups.Gameflow, "Could not find a default challenge to select. Initialize index to 0");
				// With an empty list, index 0 leaves CurrentChallenge null, so SetIndex dispatches
				// nothing.
				selectedIndex = 0;
			}
		}
		SetIndex(selectedIndex);
	}

	public void SetVisible(bool isVisible, SaveManager saveManager)
	{
		// The object is activated in both cases; the animation state decides what is seen. Rewind
		// then Complete jumps a sequence to its end state and runs its OnComplete. Shown means
		// sitting at the default rect, opaque and interactable; hidden means sitting at the right
		// rect, transparent and not interactable.
		gameObject.SetActive(value: true);
		if (isVisible && availableChallenges != null)
		{
			SetSelectedIndex(saveManager, availableChallenges);
			leftToDefault?.Rewind();
			leftToDefault?.Complete();
		}
		else
		{
			defaultToRight?.Rewind();
			defaultToRight?.Complete();
		}
	}

	/// <summary>
	/// The animated counterpart: with isNextButton the panel enters from the right or leaves to the
	/// left; otherwise it enters from the left or leaves to the right. Restart replays each
	/// sequence from its start, which works because the sequences are never auto-killed.
	/// </summary>
	public void SetVisible(bool isVisible, bool isNextButton, SaveManager saveManager)
	{
		if (isVisible && availableChallenges != null)
		{
			SetSelectedIndex(saveManager, availableChallenges);
			if (isNextButton)
			{
				rightToDefault?.Restart();
			}
			else
			{
				leftToDefault?.Restart();
			}
		}
		else if (isNextButton)
		{
			defaultToLeft?.Restart();
		}
		else
		{
			defaultToRight?.Restart();
		}
	}

	private void HandleUnlockChallengeSignal(SpChallengeData unlockedChallengeData)
	{
		bool flag = false;
		if (availableChallenges == null)
		{
			availableChallenges = PopulateAvailableChallenges(challengeNodesContainer);
		}
		foreach (ChallengeNode availableChallenge in availableChallenges)
		{
			// Only the first node whose challenge matches is unlocked. A miss is logged at debug
			// level only.
			if (availableChallenge != null && availableChallenge.Challenge == unlockedChallengeData)
			{
				availableChallenge.SetIsLocked(isLocked: false);
				flag = true;
				break;
			}
		}
		if (!flag)
		{
			Log.Debug(LogGroups.Gameplay, $"Could not find challenge in the challenge UI when it was signalled as being unlocked: '{unlockedChallengeData}'");
		}
	}

	private void HandleLockChallengeSignal(SpChallengeData lockedChallengeData)
	{
		bool flag = false;
		if (availableChallenges == null)
		{
			availableChallenges = PopulateAvailableChallenges(challengeNodesContainer);
		}
		foreach (ChallengeNode availableChallenge in availableChallenges)
		{
			if (availableChallenge != null && availableChallenge.Challenge == lockedChallengeData)
			{
				// Always-unlocked nodes ignore lock signals but still count as found, so no debug
				// message is logged for them.
				if (!availableChallenge.IsAlwaysUnlocked)
				{
					availableChallenge.SetIsLocked(isLocked: true);
				}
				flag = true;
				break;
			}
		}
		if (!flag)
		{
			Log.Debug(LogGroups.Gameplay, $"Could not find challenge in the challenge UI when it was signalled as being locked: '{lockedChallengeData}'");
		}
	}

	private static List<ChallengeNode> PopulateAvailableChallenges(GameObject challengeNodesContainer)
	{
		List<ChallengeNode> list = new List<ChallengeNode>();
		ChallengeNode[] componentsInChildren = challengeNodesContainer.GetComponentsInChildren<ChallengeNode>();
		foreach (ChallengeNode challengeNode in componentsInChildren)
		{
			// Only enabled nodes that carry challenge data are listed. Their order follows
			// GetComponentsInChildren, and that order defines every selection index.
			if (challengeNode.Challenge != null && challengeNode.enabled)
			{
				list.Add(challengeNode);
			}
		}
		return list;
	}

	private bool TrySetIndexFromIcon(IGameUIComponent triggeredUI)
	{
		// Resolves the node from the triggered UI's GameObject. Returns true only when the
		// selection actually changes.
		if (triggeredUI?.component.GetComponent<ChallengeNode>() is ChallengeNode challengeNode && challengeNode.Challenge != null && availableChallenges != null)
		{
			int num = availableChallenges.IndexOf(challengeNode);
			if (num > -1 && num != currentChallengeIndex)
			{
				SetIndex(num);
				return true;
			}
		}
		return false;
	}

	private void SetIndex(int newIndex)
	{
		ChallengeNode currentChallenge = CurrentChallenge;
		currentChallengeIndex = newIndex;
		// An index outside the list clears CurrentChallenge and deselects every node, while
		// currentChallengeIndex still keeps the raw value.
		CurrentChallenge = ((availableChallenges != null && availableChallenges.HasIndex(newIndex)) ? availableChallenges[newIndex] : null);
		if (CurrentChallenge != null)
		{
			ChallengeSelectedSignal.Dispatch(CurrentChallenge, currentChallenge);
		}
		if (availableChallenges == null)
		{
			return;
		}
		for (int i = 0; i < availableChallenges.Count; i++)
		{
			availableChallenges[i].SetSelected(i == newIndex);
		}
	}

	private Sequence CreateSequence(Vector2 startPos, Vector2 endPos, float startAlpha, float endAlpha)
	{
		Sequence sequence = DOTween.Sequence();
		// A 0.1 second ease-out move and a fade run in parallel because the fade is joined to the
		// move.
		sequence.Append(rectTransform.DOAnchorPos(endPos, 0.1f).From(startPos, true).SetEase(Ease.OutQuad));
		sequence.Join(canvasGroup.DOFade(endAlpha, 0.1f).From(startAlpha, true).SetEase(Ease.OutQuad));
		sequence.OnComplete(delegate
		{
			// When an incoming sequence finishes, it re-enables interaction and reselects the
			// current node's button while clearing its hover state. When an outgoing sequence
			// finishes, it disables interaction.
			if (endAlpha > 0f)
			{
				canvasGroup.interactable = true;
				if (CurrentChallenge != null)
				{
					CurrentChallenge.Button.Select();
					CurrentChallenge.SetSelected(setSelected: true);
					CurrentChallenge.SetHovered(setHovered: false);
				}
			}
			else
			{
				canvasGroup.interactable = false;
			}
		});
		// Each sequence is kept alive and paused so it can be rewound, completed or restarted any
		// number of times.
		sequence.SetAutoKill(autoKillOnCompletion: false);
		sequence.Pause();
		return sequence;
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (availableChallenges != null)
		{
			// Nodes get the input first. When a node consumes it while hovered in a navigation
			// input mode, the selection also moves to that node.
			foreach (ChallengeNode availableChallenge in availableChallenges)
			{
				if (availableChallenge.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
				{
					if (availableChallenge.IsHovered() && InputManager.Inst.currentInputModeUsesNavigation)
					{
						TrySetIndexFromIcon(triggeredUI);
					}
					return true;
				}
			}
		}
		// A click on a node that is not already selected selects it with a click sound. Clicking
		// the current node returns false.
		if (InputHelper.IsClickInput(triggeredMappingID, mapping) && TrySetIndexFromIcon(triggeredUI))
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Click");
			return true;
		}
		return false;
	}

	public bool ContainsChallenge(SpChallengeData challengeData)
	{
		if (availableChallenges == null)
		{
			return false;
		}
		foreach (ChallengeNode availableChallenge in availableChallenges)
		{
			if (availableChallenge.Challenge == challengeData)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Selects the first node holding the given challenge and moves input focus to its button. Does
	/// nothing if no node holds it.
	/// </summary>
	public void SelectChallenge(SpChallengeData challengeData)
	{
		if (availableChallenges == null)
		{
			return;
		}
		for (int i = 0; i < availableChallenges.Count; i++)
		{
			if (availableChallenges[i].Challenge == challengeData)
			{
				SetIndex(i);
				InputManager.Inst.SelectGameUIComponent(availableChallenges[i].Button);
				break;
			}
		}
	}
}
