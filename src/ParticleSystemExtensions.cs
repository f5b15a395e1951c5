/*
 * Returns true only when a non-null particle system's start lifetime is a constant set to positive
 * infinity.
 */
using UnityEngine;

public static class ParticleSystemExtensions
{
	public static bool IsInfinite( this ParticleSystem ps )
	{
		if(ps != null)
		{
			if ( ps.main.startLifetime.mode == ParticleSystemCurveMode.Constant )
			{
				return float.IsPositiveInfinity( ps.main.startLifetime.constant );
			}
		
		}
		return false;
	}
}
