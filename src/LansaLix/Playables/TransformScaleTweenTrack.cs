/*
 * Declares a Timeline track that accepts scale-tween clips, binds to a Transform and blends its
 * inputs with TransformScaleTweenMixerBehaviour.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

// ReSharper disable once CheckNamespace
namespace LansaLix.Playables
{
	[TrackClipType(typeof(TransformScaleTweenClip))]
	[TrackColor(0.2122642f, 0.4622642f, 0.1591759f)]
	[TrackBindingType(typeof(Transform))]
	public class TransformScaleTweenTrack : TrackAsset
	{
		public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
		{
			return ScriptPlayable<TransformScaleTweenMixerBehaviour>.Create(graph, inputCount);
		}
	}
}
