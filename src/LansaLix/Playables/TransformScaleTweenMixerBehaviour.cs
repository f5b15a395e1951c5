/*
 * Mixes the scale-tween clips on one track into the bound Transform's localScale. While a clip has
 * full weight, the scale is interpolated by the clip's elapsed fraction. If the clip loses weight
 * mid-tween, the scale snaps to its end value. When the graph stops, the scale returns to one.
 */
using UnityEngine;
using UnityEngine.Playables;

// ReSharper disable once CheckNamespace
namespace LansaLix.Playables
{
	public class TransformScaleTweenMixerBehaviour : PlayableBehaviour
	{
		Transform trackBinding;
		Vector3 scaleCurrent;
      
		public override void OnBehaviourPlay(Playable playable, FrameData info)
		{
			trackBinding = ( info.output.GetUserData() as Transform );

			if (trackBinding == null)
			{
				return;
			}

			var count = playable.GetInputCount();
			for ( int i = 0; i < count; i++ )
			{
				var p = ( ScriptPlayable<TransformScaleTweenBehaviour>)playable.GetInput( i );
				var b = p.GetBehaviour();	

				// Marks each clip as not started, so the snap branch in ProcessFrame ignores clips
				// that have never run. This reset is skipped when no Transform is bound.
				b.progress = -1f;
			}
		}

		public override void OnGraphStop(Playable playable)
		{
			if (trackBinding == null)
			{
				return;
			}

			// Resets to unit scale regardless of the clips' end values, then drops the binding so
			// the next play resolves it again.
			scaleCurrent.Set(1f, 1f, 1f);
			trackBinding.localScale = scaleCurrent;
			trackBinding = null;
		}

		public override void ProcessFrame(Playable playable, FrameData info, object playerData)
		{
			if (playerData == null)
			{
				return;
			}

			if (trackBinding == null)
			{
				trackBinding = playerData as Transform;
			}

			if (trackBinding == null)
			{
				return;
			}

			var count = playable.GetInputCount();
			for (int i = 0; i < count; i++)
			{
				var weight = playable.GetInputWeight(i);
				var p = (ScriptPlayable<TransformScaleTweenBehaviour>)playable.GetInput(i);
				var b = p.GetBehaviour();

				var currentTime = p.GetTime();
				var duration = p.GetDuration();
				// Example: 0.5 s into a 2 s clip gives 0.25, a quarter of the way from scaleStart
				// to scaleEnd.
				var progress = (float)(currentTime / duration);

				if ( weight == 1.0f) 
				{
					var interp = Vector3.Lerp(b.scaleStart, b.scaleEnd, progress);
					b.progress = progress;
					scaleCurrent.Set(interp.x, interp.y, interp.z);
					trackBinding.localScale = scaleCurrent;
				}
				else if (b.progress > 0.0f && b.progress < 1.0f)
				{
					b.progress = 1f;
					scaleCurrent.Set(b.scaleEnd.x, b.scaleEnd.y, b.scaleEnd.z);
					trackBinding.localScale = scaleCurrent;
				}
			}
		}
	}
}
