/*
 * Collects particle effects under this object and destroys each effect's GameObject once it stops
 * playing. AddVfx can stop emission first so that live particles finish, and DepInjector exposes
 * the manager as a provider.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LansaLix
{
	public class SceneVFXManager : MonoBehaviour, IProvider
	{
		void Start()
		{
			DepInjector.AddProvider(this);
		}

		void OnDestroy()
		{
			DepInjector.Remove<SceneVFXManager>(this);
		}

		private List<ParticleSystem> _activeParticleVfx = new List<ParticleSystem>();
		void Update()
		{
			// Iterates backwards so that RemoveAt does not skip the next entry.
			for (int i = _activeParticleVfx.Count - 1; i >= 0; --i)
			{
				ParticleSystem vfx = _activeParticleVfx[i];
				if ( !vfx.isPlaying )
				{
					_activeParticleVfx.RemoveAt(i);
					Object.Destroy(vfx.gameObject);
				}
			}
		}

		// default optional stop for effects that should only play once and then be killed
		public void AddVfx(ParticleSystem ps, bool stop = true)
		{
			// Reparenting is what makes IsManagingVfx return true for this effect.
			ps.transform.parent = transform;

			if ( stop )
			{
				ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				VFXModifyHelper.ApplyStopSpeedMultiplier(ps);
			}
			_activeParticleVfx.Add(ps);
		}

		public bool IsManagingVfx(ParticleSystem ps)
		{
			if ( ps == null )
			{
				return false;
			}

			return GameObjectUtil.HasParent(ps.transform, this.transform);
		}
	}
}
