/*
 * Holds the timing, camera-shake and particle settings set in the inspector for one effect, and
 * returns them through getters. The particle system and the sound data are both found on this same
 * object, and each getter looks them up again if they are still missing.
 */
using LansaLix;
using LansaLix.Audio;
using UnityEngine;
public class VFXData : MonoBehaviour
{
	[SerializeField] private float duration;
	[SerializeField] private float cardPlayedFXDisappearTime;
	[SerializeField][Tooltip("When a card is played, seconds for the FX to play before the card is actually played.")] private float cardPlayedFXHeadStart;
	[SerializeField][Tooltip("Time in seconds after the projectile hits its target before it despawns.")] private float projectileDespawnDelay;
	[SerializeField] private bool shouldShake;
	[SerializeField] private ScreenManager.CameraShakeParams shakeParams;
	[SerializeField] private float shakeDelay;
	[SerializeField] private ParticleSystem particleSystem;
	private CoreSoundEffectData soundData;
	private void Awake()
	{
		// Awake replaces any particle system assigned in the inspector with the one on this
		// object, which may be null.
		particleSystem = GetComponent<ParticleSystem>();
		CheckForData();
	}
	public float GetDuration()
	{
		return duration;
	}
	public float GetCardPlayedFXDisappearTime()
	{
		return cardPlayedFXDisappearTime;
	}
	public float GetCardPlayedFXHeadStart()
	{
		return cardPlayedFXHeadStart;
	}
	public float GetProjectileDespawnDelay()
	{
		return projectileDespawnDelay;
	}
	public bool GetShouldShake()
	{
		return shouldShake;
	}
	public float GetShakeDelay()
	{
		return shakeDelay;
	}
	public ScreenManager.CameraShakeParams GetShakeParams()
	{
		return shakeParams;
	}
	public ParticleSystem GetParticleSystem()
	{
		// Looks the particle system up again if Awake has not run yet or found none.
		if(particleSystem == null)
		{
			particleSystem = GetComponent<ParticleSystem>();
		}
		return particleSystem;
	}
	public bool HasSoundData()
	{
		CheckForData();
		return soundData != null;
	}
	public CoreSoundEffectData GetSoundData()
	{
		CheckForData();
		return soundData;
	}
	private void CheckForData()
	{
		// Once sound data is found it is kept; while none is found, each call searches this
		// object's components again.
		if ( soundData != null )
		{
			return;
		}
		var sfxVfxData = GetComponent<CoreSoundEffectHolder>();
		if ( sfxVfxData != null )
		{
			soundData = sfxVfxData.SoundEffectData;
		}
	}
}
