/*
 * Renders a character as one textured quad mesh and changes its look through a per-renderer copy
 * of the renderer's material. Setup must run first. It takes that material, puts the sprite's
 * texture on it, scales the quad to the sprite's size and creates the room clipper. The fade,
 * flash, grayscale and dissolve effects then animate shader properties on that material with
 * DOTween. Each effect keeps its tween in a field, so a new call kills the old one before
 * starting, and OnDestroy kills them all and frees the material.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DG.Tweening;
using Random = UnityEngine.Random;

namespace LansaLix {
	[RequireComponent( typeof( MeshRenderer ) )]
	public class CharacterUIMesh : CharacterUIMeshBase {
		// 3d
		Material _clonedMaterial;
		/// <summary>
		/// Created once, on the first Setup call, from that call's mesh bounds; until then it is
		/// null and UpdateClipBottom does nothing.
		/// </summary>
		CharacterClipAgainstRoom _clipAgainstRoom;

		// animers
		Tween _grayscaleTween;
		Tween _colorTween;
		Tween _dissolveTween;

		MeshRenderer _meshRenderer;
		/// <summary>
		/// Looked up on first access and then cached; RequireComponent ensures the GameObject has a
		/// MeshRenderer to find.
		/// </summary>
		public MeshRenderer meshRenderer {
			get {
				if( _meshRenderer == null ) {
					_meshRenderer = GetComponent<MeshRenderer>();
				}
				return _meshRenderer;
			}
		}

		/// <summary>
		/// Reads and writes the tint property on the cloned material, so it needs Setup to have run
		/// first.
		/// </summary>
		public Color MaterialTintColor 
		{
			get 
			{
				AssertNotDestroyed();
				return _clonedMaterial.GetColor( "_TintColor" );
			}
			set { _clonedMaterial.SetColor( "_TintColor", value ); }
		}

		List<CharacterUIMeshSpine.ModelEntry> modelVariations = new List<CharacterUIMeshSpine.ModelEntry>(0);

		/// <summary>
		/// Tweens are killed before the material is destroyed so none keeps writing to it; a
		/// material taken from renderer.material is a per-renderer instance that Unity leaves to
		/// the caller to destroy.
		/// </summary>
		void OnDestroy() {
			KillTween( ref _grayscaleTween );
			KillTween( ref _colorTween );
			KillTween( ref _dissolveTween );

			if( _clonedMaterial != null ) {
				Destroy( _clonedMaterial );
			}

			if( _clipAgainstRoom != null ) {
				_clipAgainstRoom.OnDestroy();
				_clipAgainstRoom = null;
			}
		}

		public override void Setup( Sprite charSprite, float facingDir, string debugName, out Bounds meshBounds ) {
			// The bounds are read from the mesh in its local space, before the scale below is
			// applied.
			meshBounds = GetComponent<MeshFilter>().mesh.bounds;
			if( _clonedMaterial == null ) {
				// Reading renderer.material makes a copy unique to this renderer, so later
				// property changes don't reach other objects sharing the asset.
				_clonedMaterial = meshRenderer.material;
			}
			_clonedMaterial.mainTexture = charSprite.texture;
			// Scales the quad to the sprite's world size; for example, a sprite 1.5 by 2 units
			// gives a scale of (1.5, 2, 1).
			Vector3 scale = new Vector3( charSprite.bounds.size.x, charSprite.bounds.size.y, 1f );
			meshRenderer.transform.localScale = scale;
			if( _clipAgainstRoom == null ) {
				_clipAgainstRoom = new CharacterClipAgainstRoom( transform, meshBounds );
			}
		}

		public override void SetHighlightVisible( bool setVisible, SelectionStyle highlightColor ) {
			AssertNotDestroyed();
			Color color = CharacterUIMeshBase.NoTintColor;
			if( setVisible ) {
				color = highlightColor.OutlineColor;
				// The highlight is the outline color at 30% alpha; hiding it writes NoTintColor
				// back.
				color.a = 0.3f;
			}
			MaterialTintColor = color;
		}

		public override void DoSpriteFadeout( float duration, bool fadeToBlack, float setDelay = 0f ) {
			KillTween( ref _colorTween );
			// Sets the start color before tweening, so the fade always covers the full range even
			// if an earlier tween stopped partway.
			_clonedMaterial.SetColor( "_Color", fadeToBlack ? FadeinColor : FadeoutColor );
			Color targetColor = fadeToBlack ? FadeoutColor : FadeinColor;
			_colorTween = _clonedMaterial.DOColor( targetColor, "_Color", duration ).SetDelay( setDelay );
		}

		public override void DoSpriteFade( float duration, float alpha ) {
			KillTween( ref _colorTween );
			alpha = Mathf.Clamp( alpha, 0f, 1f );
			Color alphaColor = new Color( 1f, 1f, 1f, alpha );
			float currentAlpha = _clonedMaterial.GetColor( "_Color" ).a;
			// Duration scales with the alpha left to cover. Duration 2 from alpha 1 to 0.25 runs 2
			// × 0.75 = 1.5 seconds; a target equal to the current alpha gives a zero-length tween.
			duration *= Mathf.Abs( alpha - currentAlpha ); // only take amount of transition we need
			_colorTween = _clonedMaterial.DOColor( alphaColor, "_Color", duration );
		}

		public override void DoColorFlash( float duration, Color toColor, Action callback = null ) {
			KillTween( ref _colorTween );

			// Resets to opaque white, spends half the duration reaching toColor and the other half
			// returning; duration 1 gives 0.5 + 0.5 seconds. The callback runs when the return
			// half starts, not when it ends.
			_clonedMaterial.SetColor( "_Color", FadeinColor );
			_colorTween = _clonedMaterial.DOColor( toColor, "_Color", duration / 2f ).OnComplete( () =>
			{
				KillTween( ref _colorTween );
				_colorTween = _clonedMaterial.DOColor( FadeinColor, "_Color", duration / 2f );
				callback?.Invoke();
			} );
		}

		public override void DoGrayscale( float transitionTime, float grayscaleValue, Action callback = null ) {
			KillTween( ref _grayscaleTween );
			grayscaleValue = Mathf.Clamp( grayscaleValue, 0f, 1f );
			float currentValue = _clonedMaterial.GetFloat( "_GrayScale_Factor" );
			// Duration scales with distance but never drops below 0.05 seconds. For example,
			// transitionTime 1 from 0.48 to 0.5 gives 0.02, which is raised to 0.05.
			float duration = Mathf.Max( 0.05f, transitionTime * Mathf.Abs( grayscaleValue - currentValue ) );
			_grayscaleTween = _clonedMaterial.DOFloat( grayscaleValue, "_GrayScale_Factor", duration ).OnComplete( () =>
			{
				callback?.Invoke();
			} );
		}

		public override void DoDissolve( float duration, float dissolveAmountDesired ) {

			// lean on the mitosis material + shader to handle the dissolve
			int MitosisType = 5;
			// Switches on a second shader layer, copies the main texture into it and uses
			// dissolveShape as that layer's motion texture.
			_clonedMaterial.SetFloat( "_Layer2Type", MitosisType );
			_clonedMaterial.SetFloat( "_Layer2Enabled", 1f );
			var tex = _clonedMaterial.GetTexture( "_MainTex" );
			_clonedMaterial.SetTexture( "_Layer2Tex", tex );
			_clonedMaterial.SetTexture( "_Layer2Motion", dissolveShape );

			//clear the tweens
            DOTween.Kill( _clonedMaterial );
			//set the color protectively
			Color noalpha = new Color( 0, 0, 0, 0 );
			_clonedMaterial.SetColor( "_Color", noalpha );

			// animate the property
			float dissolveAmount = 0f;
			KillTween( ref _dissolveTween );
			// Tweens a captured local from 0 to 1 over the duration, and each update writes it
			// into the layer's offset; the null check skips updates that arrive after the material
			// is gone.
			_dissolveTween = DOTween.To( () =>
				{
					return dissolveAmount;
				},
				( x ) => dissolveAmount = x,
				1f,
				duration )
				.OnUpdate( () =>
				 {
					if( _clonedMaterial != null )
					{
						// apply way in front of the UV position
						_clonedMaterial.SetVector( "_Layer2LinearOffset", new Vector4( dissolveAmount, 0f, 0f, 0f ) );
					}
				 } );
		}

		// used for drawing to texture by cloned camera
		public override int GetSortingOrder() {
			return meshRenderer.sortingOrder;
		}

		public override SortingLayers GetSortingLayer() {
			return SortingLayers.Default;
		}

		public override bool SetSortingOrder( int sortingOrder ) {
			// Returns true only when the value changed, so a caller can tell whether anything was
			// written.
			if( meshRenderer.sortingOrder != sortingOrder ) {
				meshRenderer.sortingOrder = sortingOrder;
				return true;
			}
			return false;
		}

		public override bool SetSortingLayer( SortingLayers sortingLayer ) {
			if( meshRenderer.sortingLayerID != sortingLayer.LayerID() ) {
				meshRenderer.sortingLayerID = sortingLayer.LayerID();
				return true;
			}
			return false;
		}

		public override void UpdateClipBottom( CharacterState characterState, CameraControls gameCamera, RoomManager roomManager ) {
			// Passes the cloned material so the clipper can act on this quad's shader.
			_clipAgainstRoom?.UpdateClipBottom( characterState, gameCamera, roomManager, _clonedMaterial, null );
		}

		public override void UpdateGradientEffect() {
		}

		public override void UpdateDissolveEffect() {
		}

		public override bool HasAnim( CharacterUI.Anim animType ) {
			return false;
		}

		public override float GetAnimDuration( CharacterUI.Anim animType ) {
			return 0f;
		}

		public override void PlayAnim( CharacterUI.Anim animType, float duration, float startTime, Action<CharacterUI.AnimNote> animCallback ) {
		}

		public override void PlayAnimLoop( CharacterUI.Anim animType, float startTime, Action<CharacterUI.AnimNote> animCallback = null ) {
		}

		public override void GetVfxPositions( List<Vector3> positionsFound, VfxAtLoc.Location location ) {
			// Clears the output list, so callers get an empty result rather than leftover entries.
			positionsFound.Clear();
		}

		public override CharacterUI.Anim GetCurrentAnim() {
			return CharacterUI.Anim.None;
		}

		public override void SpawnPersistentVFX( List<GameObject> vfxSpawned, VfxAtLoc vfxAtLoc ) {
			vfxSpawned.Clear();
		}

		public override void SetRimLight( RimLight rimLight ) {
		}

		public override void SetInSilhouette( bool isInSilhouette ) {
			AssertNotDestroyed();
			// Silhouette tints black; leaving it writes NoTintColor, which also clears any
			// highlight tint.
			MaterialTintColor = isInSilhouette ? Color.black : NoTintColor;
		}

		public override void SetChosenVariantVisuals() {
		}

		public override void SetLifemotherVariantVisuals() {
		}

		public override MeshRenderer GetMeshRenderer( CharacterUI.Anim animType ) {
			return meshRenderer;
		}

		public override IReadOnlyList<CharacterUIMeshSpine.ModelEntry> GetModelVariations() {
			return modelVariations;
		}

		public override void UpdateModelVariation( int modelIndex ) {
		}

		public override void SetDestroyedState( CharacterState.DestroyedState destroyedState ) {
		}

		public override void SetAllowDestroyedAccess( bool allow ) {
		}

		public override void AssertNotDestroyed( CharacterState.DestroyedState destroyedStateNotAllowed = CharacterState.DestroyedState.InRemoveList ) {
		}
	}
}
