/*
 * Pools particle-effect prefabs by prefab name, hands out instances, and returns each one to its
 * pool once none of its particle systems is still playing. SetupVfxPool must run for a prefab
 * before SpawnVfx can return an instance of it. Spawned instances join an active list that Update
 * scans every frame. Per-instance data recorded when a pool creates an instance decides whether
 * the effect counts as playing and whether CleanUp may destroy its pool.
 */
using System.Collections.Generic;
using System.Text;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

namespace LansaLix
{
public class GameVFXManager : MonoBehaviour, IProvider, IClient
{
	/// <summary>
	/// Keyed by prefab.name, so two different prefabs with the same name share whichever pool was
	/// set up first.
	/// </summary>
	private Dictionary<string, ObjectPoolWholePrefabs> _particlePoolMap = new Dictionary<string, ObjectPoolWholePrefabs>();
	private List<GameObject> _activeParticleVfx = new List<GameObject>();
	private int _prevUniqueId;
	private SoundManager _soundManager;
	private CardTrailManager _cardTrailManager;
	private SaveManager _saveManager;
	/// <summary>
	/// Filled by SetupVfxInstance for each instance a pool creates; an instance without an entry
	/// never counts as playing.
	/// </summary>
	private Dictionary<GameObject, ExtraVfxInfo> _extraInfos = new Dictionary<GameObject, ExtraVfxInfo>();

	public CardTrailManager CardTrailManager => _cardTrailManager;

	private void Start()
	{
		DepInjector.AddProvider(this);
		_cardTrailManager = GetComponent<CardTrailManager>();
	}

	private void Update()
	{
		try
		{
			// Walks backwards so RemoveAt skips nothing. An exception ends this frame's pass with
			// a warning, and the remaining entries are checked again next frame.
			for (var i = _activeParticleVfx.Count - 1; i >= 0; i--)
			{
				var vfx = _activeParticleVfx[i];
				if (vfx == null)
				{
					_activeParticleVfx.RemoveAt(i);
					continue;
				}

				// IsPlaying returns false when there is no ExtraVfxInfo, so such an instance is
				// despawned on the first Update after it spawns.
				if (!IsPlaying(vfx))
				{
					_activeParticleVfx.RemoveAt(i);
					DespawnVfx(vfx);
				}
			}
		}
		catch (System.Exception e)
		{
			Log.Warning(LogGroups.Engine, CoreUtil.FormatExceptionString("GameVfxManager", "Update ActiveParticleVfx Error", e));
		}
	}

	/// <summary>
	/// Ignores a null prefab and one whose root has no ParticleSystem. For a prefab name that is
	/// already pooled it does nothing, so the later min, growsize, parent and canBeCleanedUp values
	/// are ignored.
	/// </summary>
	public void SetupVfxPool(GameObject prefab, Transform parentContainer = null, uint min = 1, uint growsize = 0, bool canBeCleanedUp = false)
	{
		if (prefab == null)
		{
			return;
		}

		if (prefab.GetComponent<ParticleSystem>() == null)
		{
			return;
		}

		if (!_particlePoolMap.TryGetValue(prefab.name, out var poolValue))
		{
			if (parentContainer == null)
			{
				parentContainer = transform;
			}

			// Falls back to 0 when no addressable prefab id is found; DestroyAddressablePool
			// matches pools on this number.
			var addressablePrefabId = GameObjectUtil.OrNull(prefab.GetComponent<AddressableAssetPrefab>())?.GetPrefabId() ?? 0;
			poolValue = new ObjectPoolWholePrefabs(prefab, parentContainer, min, growsize, addressablePrefabId: addressablePrefabId, setupFunc: item => SetupVfxInstance(item, canBeCleanedUp));
			_particlePoolMap.Add(prefab.name, poolValue);
		}
	}

	/// <summary>
	/// Checks the first child's ParticleSystem, not the root one that SetupVfxPool required.
	/// Dictionary.Add throws if the same instance is set up twice.
	/// </summary>
	private void SetupVfxInstance(GameObject item, bool canBeCleanedUp)
	{
		if (item == null)
		{
			Log.Error(LogGroups.Engine, "[GameVFXManager] SetupVfxInstance(): Expected valid 'item' param (is null)");
			return;
		}

		var ps = GetParticleSystem(item);
		if (ps == null)
		{
			Log.Error(LogGroups.Engine, $"[GameVFXManager] SetupVfxInstance(): Failed to find child ParticleSystem within '{item.name}' prefab");
			return;
		}
		_extraInfos.Add(item, new ExtraVfxInfo(ps, canBeCleanedUp));
	}

	private ExtraVfxInfo GetExtraVfxInfo(GameObject item)
	{
		if (item == null)
		{
			return null;
		}

		if (!_extraInfos.TryGetValue(item, out var info))
		{
			return null;
		}

		return info;
	}

	private bool RemoveExtraVfxInfo(GameObject item)
	{
		if (item == null)
		{
			return false;
		}

		return _extraInfos.Remove(item);
	}

	public GameObject SpawnVfx(GameObject prefab, Vector3 position, Quaternion rotation, bool keepPrefabPosition = false, bool playSfx = true)
	{
		if (prefab == null)
		{
			return null;
		}

		// If any SFX asscoiated, play those as well
		var vfxWithSound = prefab.GetComponent<VFXData>();
		// The sound plays before the pool lookup, so a prefab with no pool still plays its sound
		// while SpawnVfx returns null.
		if (playSfx && vfxWithSound != null && vfxWithSound.HasSoundData())
		{
			_soundManager.PlaySfx("Triggered", vfxWithSound.GetSoundData());
		}

		if (_particlePoolMap.TryGetValue(prefab.name, out var poolValue))
		{
			var prefabItem = poolValue.Retrieve();
			var ps = GetParticleSystem(prefabItem);
			if (ps == null)
			{
				Log.Error(LogGroups.Engine, $"[GameVFXManager] SpawnVfx(): Failed to find child ParticleSystem within '{prefab.name}' prefab");
				return null;
			}
				
			prefabItem.transform.localScale = Vector3.one;
			prefabItem.transform.position = position;
			prefabItem.transform.localRotation = rotation;

			// Unless keepPrefabPosition is set, the child system's local offset is zeroed so the
			// effect sits exactly at position.
			if (!keepPrefabPosition)
			{
				ps.transform.localPosition = Vector3.zero;

			}

			VFXModifyHelper.ResetVfxModifications(ps);

			if (_saveManager != null)
			{
				VFXModifyHelper.ApplyStartSpeedMultiplier(ps, _saveManager.GetActiveGameSpeed());
			}

			var info = GetExtraVfxInfo(prefabItem);
			if (info != null)
			{
				info.SpawnTime = Time.realtimeSinceStartup;
			}
			ps.time = 0;
			ps.Play();
			_activeParticleVfx.Add(prefabItem);
			return prefabItem;
		}
		return null;
	}

	public GameObject SpawnVfx(GameObject prefab, Vector3 position, bool keepPrefabPosition = false, bool previewMode = false, bool playSfx = true)
	{
		if (previewMode)
		{
			return null;
		}

		return SpawnVfx(prefab, position, Quaternion.identity, keepPrefabPosition, playSfx);
	}

	/// <summary>
	/// Searches every pool because only the instance is known. Particles are cleared and stopped
	/// before release, and the active list is not changed here.
	/// </summary>
	public void DespawnVfx(GameObject item)
	{
		if (item == null)
		{
			return;
		}

		foreach (var keyPair in _particlePoolMap)
		{
			var particlePool = keyPair.Value;
			if (particlePool.Contains(item))
			{
				var ps = GetParticleSystem(item);
				if (ps != null)
				{
					ps.Clear();
					ps.Stop();
				}
				particlePool.Release(item);
			}
		}
	}

	public void DespawnAllInstances(GameObject prefab)
	{
		if (prefab == null)
		{
			return;
		}

		if (_particlePoolMap.TryGetValue(prefab.name, out var poolValue))
		{
			for (var i = 0; i < _activeParticleVfx.Count; i++)
			{
				if (poolValue.Contains(_activeParticleVfx[i]))
				{
					var ps = GetParticleSystem(_activeParticleVfx[i]);
					if (ps != null)
					{
						ps.Clear();
						ps.Stop();
					}
					poolValue.Release(_activeParticleVfx[i]);
				}
			}
		}
	}

	public void CleanUp()
	{
		var pairs = new List<KeyValuePair<string, ObjectPoolWholePrefabs>>(_particlePoolMap);
		foreach (var keyPair in pairs)
		{
			var poolValue = keyPair.Value;
			if (poolValue.NumInstancesInUse > 0)
			{
				// skip this one if any instances are still in use
				continue;
			}

			var anyObjectIsntCleanable = false;
			// A pool is destroyed only when nothing is in use and every object has ExtraVfxInfo
			// with canBeCleanedUp set; a pool holding no objects passes and is destroyed. The pair
			// copy above lets entries be removed during the loop.
			var objs = poolValue.ToList();
			foreach (var obj in objs)
			{
				var info = GetExtraVfxInfo(obj);
				if (info == null || !info.canBeCleanedUp)
				{
					anyObjectIsntCleanable = true;
					break;
				}
			}

			if (anyObjectIsntCleanable)
			{
				// skip this one, it contains VFX objects that aren't cleanable
				continue;
			}

			// The callback drops each destroyed instance's ExtraVfxInfo, so no destroyed object
			// stays a key.
			poolValue.DestroyAll(item => RemoveExtraVfxInfo(item));
			_particlePoolMap.Remove(keyPair.Key);
		}
	}

	/// <summary>
	/// Destroys every pool with a matching id, whether in use or not and regardless of
	/// canBeCleanedUp. Passing 0 also matches pools whose prefab had no addressable id.
	/// </summary>
	public void DestroyAddressablePool(int addressablePrefabId)
	{
		var pairs = new List<KeyValuePair<string, ObjectPoolWholePrefabs>>(_particlePoolMap);
		foreach (var keyPair in pairs)
		{
			var poolValue = keyPair.Value;
			if (poolValue.AddressablePrefabId == addressablePrefabId)
			{
				poolValue.DestroyAll(item => RemoveExtraVfxInfo(item));
				_particlePoolMap.Remove(keyPair.Key);
			}
		}
	}

	public bool IsManagingVfx(GameObject item)
	{
		if (item != null)
		{
			foreach (var pair in _particlePoolMap)
			{
				if (pair.Value.Contains(item))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// allParticleSystems is gathered once at creation and includes inactive descendants and the
	/// main system itself; systems added later are not seen.
	/// </summary>
	class ExtraVfxInfo
	{
		public readonly ParticleSystem particleSystem;
		public readonly ParticleSystem[] allParticleSystems;
		public readonly bool canBeCleanedUp;
		public float SpawnTime { get; set; }

		public ExtraVfxInfo(ParticleSystem particleSystem, bool canBeCleanedUp)
		{
			this.particleSystem = particleSystem;
			this.canBeCleanedUp = canBeCleanedUp;
			this.allParticleSystems = particleSystem.GetComponentsInChildren<ParticleSystem>(true);
		}
	}

	/// <summary>
	/// An effect counts as playing while its main system or any gathered descendant plays, so it
	/// stays active until its longest sub-system ends.
	/// </summary>
	private bool IsPlaying(GameObject item)
	{
		if (item == null)
		{
			Log.Warning(LogGroups.Engine, "[GameVfxManager] IsPlaying(): Expected valid 'item' param");
			return false;
		}
		
		var info = GetExtraVfxInfo(item);
		if (info != null)
		{
			if (info.particleSystem.isPlaying)
			{
				return true;
			}

			if (info.allParticleSystems != null)
			{
				foreach (var ps in info.allParticleSystems)
				{
					if (ps != null && ps.isPlaying)
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Stops emission on the system and its children but lets live particles finish; Update returns
	/// the instance once nothing is playing.
	/// </summary>
	public static void StopVfxGently(GameObject poolItem)
	{
		var ps = GetParticleSystem(poolItem);
		if (ps != null)
		{
			ps.Stop(withChildren: true, stopBehavior: ParticleSystemStopBehavior.StopEmitting);
			VFXModifyHelper.ApplyStopSpeedMultiplier(ps);
		}
	}

	/// <summary>
	/// Reads only the first child's ParticleSystem, never the root's. Returns null when the object
	/// is null or has no children.
	/// </summary>
	public static ParticleSystem GetParticleSystem(GameObject poolItem)
	{
		if (poolItem != null && poolItem.transform.childCount > 0)
		{
			var ps = poolItem.transform.GetChild(0).GetComponent<ParticleSystem>();
			return ps;
		}

		return null;
	}

	/// <summary>
	/// Never returns 0. The first call gives 1; once the counter wraps past int.MaxValue in the
	/// default unchecked context, it climbs through the negatives and skips from 0 to 1.
	/// </summary>
	public int GetNextUniqueId()
	{
		_prevUniqueId++;
		if (_prevUniqueId == 0)
		{
			_prevUniqueId++;
		}

		return _prevUniqueId;
	}

	public void NewProviderAvailable(IProvider newProvider)
	{
		DepInjector.MapProvider(newProvider, ref _soundManager);
		DepInjector.MapProvider(newProvider, ref _saveManager);
	}

	public void NewProviderFullyInstalled(IProvider newProvider)
	{
	}

	public void ProviderRemoved(IProvider removeProvider)
	{
	}

	// for debugging purposes
	public string GetActiveVfxDump(string seperator)
	{
		// The output starts with the active count, then adds the separator, name and age in
		// seconds (two decimals) for each entry, e.g. "2|FxA 1.25|FxB 0.40". Entries that are null
		// or have no info are counted but not listed.
		var sb = new StringBuilder();
		sb.Append(_activeParticleVfx.Count);
		foreach (var item in _activeParticleVfx)
		{
			if (item != null)
			{
				var info = GetExtraVfxInfo(item);
				if (info != null)
				{
					var timeElapsed = Time.realtimeSinceStartup - info.SpawnTime;
					sb.Append($"{seperator}{item.name} {timeElapsed:f2}");
				}
			}
		}
		return sb.ToString();
	}

}
}
