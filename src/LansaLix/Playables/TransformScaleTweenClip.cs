/*
 * Defines a Timeline clip that tweens a transform's scale. Each clip's playable is created from a
 * serialized template behaviour that holds the start and end scales.
 */
using System;
using LansaLix.Playables;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

// ReSharper disable once CheckNamespace
namespace LansaLix.Playables
{
	[Serializable]
	public class TransformScaleTweenClip : PlayableAsset, ITimelineClipAsset
	{
		public TransformScaleTweenBehaviour template = new();
		/// <summary>
		/// Declares only the speed-multiplier capability for these clips.
		/// </summary>
		public ClipCaps clipCaps => ClipCaps.SpeedMultiplier;

		public override Playable CreatePlayable ( PlayableGraph graph, GameObject owner )
		{
		    var scriptPlayable = ScriptPlayable<TransformScaleTweenBehaviour>.Create( graph, template );
		    var playableBehaviour = scriptPlayable.GetBehaviour();

			 return scriptPlayable;
		}
	}

	[Serializable] // private messes up serialization here - leave this as class level serializable
	public class TransformScaleTweenBehaviour : PlayableBehaviour
	{
		public Vector3 scaleStart;
		public Vector3 scaleEnd;
		/// <summary>
		/// Written by the mixer: -1 before play, the fraction reached while the clip has full
		/// weight, and 1 once the scale has snapped to scaleEnd.
		/// </summary>
		public float progress;

		public override void OnPlayableCreate(Playable playable)
		{
		}
	}
}
