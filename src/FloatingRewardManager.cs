/*
 * Animates reward icons from where they appear to the HUD widget that collects them. Receivers
 * register per reward type. CreateFloatingReward takes a pooled FloatingRewardUI and
 * CreateFloatingRewardFromObject animates an existing object; both go through StartFloatingReward,
 * which attaches a trail, tweens toward the receiver and then runs the receiver, cleanup and
 * caller callbacks. The VFX manager arrives through dependency injection and may be absent, in
 * which case trails are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

public class FloatingRewardManager : MonoBehaviour, IProvider, IClient
{
	[Serializable]
	private struct RewardTypeSprite
	{
		public RewardType rewardType;

		public Sprite sprite;
	}

	[SerializeField]
	private List<RewardTypeSprite> defaultRewardTypeSprites = new List<RewardTypeSprite>();

	[SerializeField]
	private BalanceData balanceData;

	[SerializeField]
	private FloatingRewardUI floatingRewardPrefab;

	private Dictionary<RewardType, FloatingRewardReceiver> receivers = new Dictionary<RewardType, FloatingRewardReceiver>();

	private ObjectPoolPrefabs<FloatingRewardUI> floatingRewardPool;

	private Dictionary<RewardType, Sprite> defaultSpritesByRewardType;

	private GameVFXManager vfxManager;

	protected void Awake()
	{
		// Each reward type may appear only once in the serialized list, because ToDictionary
		// throws on a duplicate key.
		defaultSpritesByRewardType = defaultRewardTypeSprites.ToDictionary((RewardTypeSprite x) => x.rewardType, (RewardTypeSprite x) => x.sprite);
	}

	protected void Start()
	{
		DepInjector.AddProvider(this);
		// Rewards that need the pool must be created after Start, which builds it.
		floatingRewardPool = new ObjectPoolPrefabs<FloatingRewardUI>(floatingRewardPrefab, base.transform, 2u, 2u, 0u);
	}

	protected void OnDestroy()
	{
		DepInjector.Remove(this);
		floatingRewardPool.ReleaseAll();
	}

	public void RegisterReceiver(FloatingRewardReceiver receiver)
	{
		// There is one receiver per type, and a later registration replaces the earlier one.
		receivers[receiver.rewardType] = receiver;
	}

	public void UnregisterReceiver(FloatingRewardReceiver receiver)
	{
		// The entry is removed only if this receiver still holds it, so unregistering a replaced
		// receiver leaves its replacement in place.
		if (receivers[receiver.rewardType] == receiver)
		{
			receivers.Remove(receiver.rewardType);
		}
	}

	public FloatingRewardReceiver GetReciever(RewardType type)
	{
		return IEnumerableUtility.GetValueOrDefault(receivers, type, null);
	}

	public void CreateFloatingRewardFromObject(FloatingRewardUI.Data rewardData, GameObject gameObject, Action floatingRewardReceivedCallback = null, bool endWithObjectDisabled = false)
	{
		FloatingRewardObjectUI floatingRewardObjectUI = (gameObject.GetComponent<FloatingRewardObjectUI>() ?? gameObject.AddComponent<FloatingRewardObjectUI>());
		floatingRewardObjectUI.SetParent(base.transform);
		// The object is not pooled; cleanup disables it only when endWithObjectDisabled is set.
		StartFloatingReward(floatingRewardObjectUI, rewardData, floatingRewardReceivedCallback, delegate
		{
			if (endWithObjectDisabled)
			{
				gameObject.SetActive(value: false);
			}
		});
	}

	public void CreateFloatingRewardFromMapNode(FloatingRewardUI.Data rewardData, Vector3 rewardScreenPoint)
	{
		// The point is in the main camera's viewport space and becomes the world start position.
		rewardData.startPos = Camera.main.ViewportToWorldPoint(rewardScreenPoint);
		CreateFloatingReward(rewardData);
	}

	public void CreateFloatingReward(FloatingRewardUI.Data rewardData, Action floatingRewardReceivedCallback = null)
	{
		if (rewardData.sprite == null && defaultSpritesByRewardType.ContainsKey(rewardData.type))
		{
			rewardData.sprite = defaultSpritesByRewardType[rewardData.type];
		}
		// With no sprite nothing is animated, but the caller's callback still runs at once so code
		// waiting on it can continue.
		if (rewardData.sprite == null)
		{
			floatingRewardReceivedCallback?.Invoke();
			return;
		}
		FloatingRewardUI rewardUI = floatingRewardPool.Retrieve();
		rewardUI.transform.position = rewardData.startPos;
		StartFloatingReward(rewardUI, rewardData, floatingRewardReceivedCallback, delegate
		{
			floatingRewardPool.Release(rewardUI);
		});
	}

	private void StartFloatingReward(FloatingRewardUI rewardUI, FloatingRewardUI.Data rewardData, Action floatingRewardReceivedCallback, Action cleanUpCallback = null)
	{
		rewardUI.SetUp(rewardData, balanceData.GetAnimationTimingData().floatingRewardMoveDuration);
		CardTrailManager.TrailType trailColor = CardTrailManager.TrailType.SmallReward;
		if (rewardData.type == RewardType.Card)
		{
			trailColor = CardTrailManager.TrailType.Normal;
		}
		CardTrail rewardTrail = vfxManager?.OrNull<GameVFXManager>()?.CardTrailManager.AttachTrail(rewardUI.transform, trailColor, CardTrailManager.TrailLocation.HUD);
		// Generic rewards need no receiver: they play a highlight tween at the manager's own
		// position.
		if (rewardData.type == RewardType.Generic)
		{
			rewardUI.DoHighlightTween(base.transform.position, delegate
			{
				cleanUpCallback?.Invoke();
				floatingRewardReceivedCallback?.Invoke();
				vfxManager?.OrNull<GameVFXManager>()?.CardTrailManager.ReleaseTrail(rewardTrail);
			});
			return;
		}
		if (!receivers.TryGetValue(rewardData.type, out var receiver) || receiver == null)
		{
			Log.Error(LogGroups.UI, "Can't create a FloatingReward of type " + rewardData.type.ToString() + " because no receiver for that type has been registered!");
			cleanUpCallback?.Invoke();
			return;
		}
		// The receiver supplies the target point and is told first when the tween ends; after that
		// the pooled UI is released, the caller is notified and the trail is freed.
		Vector3 targetPosition = receiver.PrepareToReceiveFloatingReward(rewardUI);
		rewardUI.TweenToPos(targetPosition, delegate
		{
			receiver.ReceiveFloatingReward(rewardUI);
			cleanUpCallback?.Invoke();
			floatingRewardReceivedCallback?.Invoke();
			vfxManager?.OrNull<GameVFXManager>()?.CardTrailManager.ReleaseTrail(rewardTrail);
		}, rewardData.useAlternateYTween ? Ease.InQuart : Ease.InBack);
	}

	public void NewProviderAvailable(IProvider newProvider)
	{
		// vfxManager is set and cleared only through these injector callbacks.
		DepInjector.MapProvider(newProvider, ref vfxManager);
	}

	public void ProviderRemoved(IProvider removeProvider)
	{
		DepInjector.UnmapProvider(removeProvider, ref vfxManager);
	}

	public void NewProviderFullyInstalled(IProvider newProvider)
	{
	}
}
