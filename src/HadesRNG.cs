/*
 * Keeps a private Unity random state that is serialized with the object, so a sequence can be
 * saved and resumed. Each draw swaps this state into Unity's global Random, draws, stores the
 * advanced state, and then restores the caller's global state, so outside uses of Random are not
 * shifted.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Deterministic RNG using Unity's Random API, but offers locked in/saveable state.
/// </summary>
[Serializable]
public class HadesRNG {
	[SerializeField] private int _seed;
	[SerializeField] private Random.State _state;
	
	public int GetSeed() {
		return _seed;
	}

	public Random.State GetState() {
		return _state;
	}

	public HadesRNG(int seed) {
		Init(seed);
	}

	public HadesRNG(HadesRNG hadesRngOther) {
		Init(hadesRngOther);
	}

	public HadesRNG(Random.State state) {
		Init(state);
	}

	public void Init(int seed) {
		SetState(seed);
		_seed = seed;
	}

	public void Init(HadesRNG hadesRngOther) {
		_seed  = hadesRngOther._seed;
		_state = hadesRngOther._state;
	}

	public void Init(Random.State state) {
		// A copied state has no known seed, so a later Reset reseeds from zero plus the offset.
		_seed  = 0;
		_state = state;
	}
	
	public void Reset(int offset = 0) {
		SetState(_seed + offset);
	}

	private void SetState(int seed) {
		// Seeding goes through the global generator, so it is wrapped in the same swap, and the
		// state kept afterwards is the freshly seeded one.
		Random.State externalState = ApplyInternalState();
		Random.InitState(seed);
		RevertState(externalState);
	}

	// Random.Range is exclusive at the top end for ints!
	public int Range(int min, int max) {
		Random.State externalState = ApplyInternalState();
		int r = Random.Range(min, max);
		RevertState(externalState);
		return r;
	}
	
	// Random.Range is inclusive at the top end for floats!
	public float Range(float min, float max) {
		Random.State externalState = ApplyInternalState();
		float r = Random.Range(min, max);
		RevertState(externalState);
		return r;
	}

	private Random.State ApplyInternalState() {
		Random.State externalState = Random.state;
		Random.state = _state;
		return externalState;
	}

	private void RevertState(Random.State externalState) {
		_state       = Random.state;
		Random.state = externalState;
	}
	
}
