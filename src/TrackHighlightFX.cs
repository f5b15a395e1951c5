/*
 * Highlights one path with particles: a pooled set of moving particle systems that circle along
 * the path, and a cover system whose particles are spread along it. HighlightPath sets up both for
 * a new path, Update moves them each frame, and UnhighlightPath stops and releases everything.
 * UnhighlightPath also clears currentPath, which turns Update into a no-op. Positions are
 * fractions of the path length from 0 to 1, which GetPosition maps to world points.
 */
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;

using Random = UnityEngine.Random;
using PathCreation;

public class TrackHighlightFX : MonoBehaviour
{
	private Dictionary<ParticleSystem, float> fxDistances = new Dictionary<ParticleSystem, float>();

	[SerializeField] private ParticleSystem movingParticlesPrefab;
	[SerializeField] private float speed;
	[SerializeField] private int count;

	[SerializeField, Space]
	private ParticleSystem coverParticlesPrefab;
	[SerializeField] private float emissionRate;
	private ParticleSystem coverFx;

	private ObjectPoolPrefabs<ParticleSystem> fxPool;
	private PathCreator currentPath;

	private ParticleSystem.Particle[] coverParticles;

	private void Awake()
	{
		if( movingParticlesPrefab != null && count > 0 )
		{
			fxPool = new ObjectPoolPrefabs<ParticleSystem>(movingParticlesPrefab, transform, (uint)count, 1, 0, true);
		}
	}

	private void OnDestroy()
	{
		if( coverFx != null )
		{
			Destroy(coverFx);
			coverFx = null;
		}
	}

	public void HighlightPath(PathCreator pathCreator)
	{
		// Highlighting the current path again does nothing; a different path first clears the old
		// one.
		if( pathCreator == currentPath )
		{
			return;
		}

		UnhighlightPath();
		currentPath = pathCreator;

		if( count > 0 && fxPool != null )
		{
			// Spreads the systems evenly: a count of 4 starts them at 0, 0.25, 0.5 and 0.75.
			float startDistance = 1.0f / count;
			for( int i = 0; i < count; ++i )
			{
				ParticleSystem fx = fxPool.Retrieve();
				fxDistances.Add(fx, i * startDistance);
				Position(fx.transform, fxDistances[fx]);
			}
		}

		if( coverParticlesPrefab != null )
		{
			if( coverFx == null )
			{
				coverFx = Instantiate(coverParticlesPrefab.gameObject).GetComponent<ParticleSystem>();
				coverFx.transform.SetParent(transform);
				coverFx.transform.localScale = Vector3.one;
			}

			if( coverParticles == null )
			{
				// The buffer is sized once from the cover system's max particle count and reused
				// every frame.
				coverParticles = new ParticleSystem.Particle[coverFx.main.maxParticles];
			}

			coverFx.gameObject.SetActive(true);
			ParticleSystem.EmissionModule emission = coverFx.emission;
			// Emission scales with path length, so longer paths get proportionally more cover
			// particles.
			emission.rateOverTime = emissionRate * currentPath.path.length;
			
			coverFx.Play();
		}
		
		SoundManager.PlaySfxSignal.Dispatch("UI_HighlightNormal");
	}

	private void Update()
	{
		if( currentPath == null )
		{
			return;
		}

		if( coverFx != null )
		{
			int particleCount = coverFx.GetParticles(coverParticles);
			// Each particle's seed re-seeds Random, so the same particle maps to the same fraction
			// every frame. The global Random state is restored afterward.
			Random.State savedRandomState = Random.state;
			for(int i = 0; i < particleCount; ++i)
			{
				Random.InitState((int)coverParticles[i].randomSeed);
#pragma warning disable 612
				coverParticles[i].position = GetPosition(Random.value);
			}
			Random.state = savedRandomState;
			coverFx.SetParticles(coverParticles, particleCount);
#pragma warning restore 612
		}

		if( fxPool != null && count > 0 )
		{
			foreach( ParticleSystem fx in fxPool.ToList() )
			{
				if( fxDistances.ContainsKey(fx) )
				{
					// Speed is in world units per second; dividing by the path length turns it
					// into a fraction per frame.
					fxDistances[fx] += Time.deltaTime * speed / currentPath.path.length;
					if( fxDistances[fx] > 1 )
					{
						fx.Stop();
						// Wraps past the end, so 1.03 becomes 0.03. The system is stopped, moved
						// and restarted so it jumps to the start instead of sweeping back.
						fxDistances[fx] = fxDistances[fx] % 1.0f;
						fx.transform.position = GetPosition(fxDistances[fx]);
						fx.Play();
					}
					else
					{
						Position(fx.transform, fxDistances[fx]);
					}
				}
			}
		}
	}

	private void Position(Transform transform, float percent)
	{        
		transform.position = GetPosition(percent);
	}

	private Vector3 GetPosition(float percent)
	{
		// Loop mode wraps fractions outside the 0 to 1 range; the local path point is then
		// converted to world space.
		Vector3 pos = currentPath.path.GetPoint(percent, EndOfPathInstruction.Loop);

		return currentPath.transform.TransformPoint(pos);
	}

	public void UnhighlightPath()
	{
		fxPool?.ToList().ForEach(fx => fx.Stop());
		fxPool?.ReleaseAll();
		fxDistances.Clear();

		coverFx?.Stop();
		coverFx?.gameObject.SetActive(false);

		currentPath = null;
	}
}
