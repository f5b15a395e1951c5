/*
 * Defines the members every character visual must implement: setup, tinting, fade and color
 * effects, sort order, clipping, animation, VFX and destroyed-state checks. It also supplies
 * shared color constants and a tween-kill helper.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DG.Tweening;

namespace LansaLix {
	/// <summary>
	/// Subclasses share the serialized dissolveShape texture and the static colors; each subclass
	/// holds its own effect tweens and clears them with KillTween.
	/// </summary>
	public abstract class CharacterUIMeshBase : MonoBehaviour
	{
		// misc
		public static readonly Color FadeinColor = new Color( 1f, 1f, 1f, 1f );
		/// <summary>
		/// FadeoutColor is FadeinColor with alpha 0, so fades between the two change only opacity.
		/// </summary>
		public static readonly Color FadeoutColor = new Color( 1f, 1f, 1f, 0f );
		/// <summary>
		/// Holds the same value as FadeoutColor but serves as the tint that means no highlight or
		/// silhouette.
		/// </summary>
		public static readonly Color NoTintColor = new Color( 1f, 1f, 1f, 0f );

		// shared properties
		[SerializeField] protected Texture dissolveShape;

		// lifecycle
		public abstract void Setup( Sprite charSprite, float facingDir, string debugName, out Bounds meshBounds );

		// tinting
		public abstract void SetHighlightVisible( bool setVisible, SelectionStyle highlightColor );

		// fx
		public abstract void DoSpriteFadeout( float duration, bool fadeToBlack, float setDelay = 0f );
		/// <summary>
		/// The alpha argument is the target opacity; the mesh subclass clamps it to 0..1 and
		/// shortens the duration by the distance left.
		/// </summary>
		public abstract void DoSpriteFade( float duration, float alpha );
		public abstract void DoColorFlash( float duration, Color toColor, Action callback = null );
		public abstract void DoGrayscale( float transitionTime, float grayscaleValue, Action callback = null );
		public abstract void DoDissolve( float duration, float dissolveAmount );
		
		// orderin'
		public abstract int GetSortingOrder();
		public abstract SortingLayers GetSortingLayer();
		public abstract bool SetSortingOrder( int sortingOrder );
		public abstract bool SetSortingLayer( SortingLayers sortingLayer );

		// evolutions
		public abstract void UpdateClipBottom( CharacterState characterState, CameraControls gameCamera, RoomManager roomManager );
		public abstract void UpdateGradientEffect();
		public abstract void UpdateDissolveEffect();

		// anims/vfx
		public abstract CharacterUI.Anim GetCurrentAnim();
		public abstract bool HasAnim( CharacterUI.Anim animType );
		public abstract float GetAnimDuration( CharacterUI.Anim animType );
		/// <summary>
		/// Callers using this base type get these defaults for startTime and animCallback, whatever
		/// the override declares, because C# takes optional-argument defaults from the static type.
		/// </summary>
		public abstract void PlayAnim( CharacterUI.Anim animType, float duration, float startTime = 0f, Action<CharacterUI.AnimNote> animCallback = null );
		public abstract void PlayAnimLoop( CharacterUI.Anim animType, float startTime = 0f, Action<CharacterUI.AnimNote> animCallback = null );
		public abstract void GetVfxPositions( List<Vector3> positionsFound, VfxAtLoc.Location location );
		public abstract void SpawnPersistentVFX( List<GameObject> vfxSpawned, VfxAtLoc vfxAtLoc );
		public abstract void SetRimLight( RimLight rimLight );
		public abstract void SetInSilhouette( bool isInSilhouette );
		public abstract void SetChosenVariantVisuals();
		public abstract void SetLifemotherVariantVisuals();

		// model abstractions
		public abstract MeshRenderer GetMeshRenderer( CharacterUI.Anim animType );
		public abstract IReadOnlyList<CharacterUIMeshSpine.ModelEntry> GetModelVariations();
		public abstract void UpdateModelVariation( int modelIndex );

		// destroyed state api
		public abstract void SetDestroyedState( CharacterState.DestroyedState destroyedState );
		public abstract void SetAllowDestroyedAccess( bool allow );
		public abstract void AssertNotDestroyed( CharacterState.DestroyedState destroyedStateNotAllowed = CharacterState.DestroyedState.InRemoveList );

		// helpers

		protected static void KillTween( ref Tween tweener ) {
			// Takes the field by ref so it is set to null after the kill, letting later calls and
			// null checks see no tween; it does nothing when the field is already null.
			if( tweener != null ) {
				tweener.Kill();
				tweener = null;
			}
		}
	}
}
