/*
 * Each frame, UpdateClipBottom computes a world-space Y below which the shader hides the bottom of
 * a character's quad, so the character looks cut off by a room's edge. It tracks which room index
 * does the clipping. Moving to a lower index switches at once; moving to a higher one waits until
 * the mesh's mid-height is above that room's clip edge. Clipping is on only while the selected
 * room index is below the clip room's, and each change tweens the clip alpha. Values go to a
 * Material, or through CharacterUIMeshSpine when no material is given. The owner must call
 * OnDestroy to stop a running tween.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;

// A helper class so a character clips against the outline of a room
public sealed class CharacterClipAgainstRoom
{
	/// <summary>
	/// Full fade lengths. DoFadeClipBottom scales them by how far the alpha still has to move.
	/// </summary>
	private const float FADE_CLIP_BOTTOM_TO_CLIPPING_DURATION = 0.2f;
	private const float FADE_CLIP_BOTTOM_TO_SHOWING_DURATION = 0.5f;
	private const string MAT_PROP_CLIP_BOTTOM_V = "_ClipBottomV";
	private const string MAT_PROP_CLIP_BOTTOM_ALPHA = "_ClipBottomAlpha";

	/// <summary>
	/// Room whose edge currently clips the character. The value -1 means it has not been set, and
	/// the first full update fills it in.
	/// </summary>
	private int _clipRoomIdx = -1;
	private Transform _quadTransform;
	private Bounds _meshBounds;
	/// <summary>
	/// Clipping state from the previous update. It starts false to match the alpha of 1 set on
	/// initialization, and a change starts a fade.
	/// </summary>
	private bool _wasClippingBottom;
	private Tweener _clipTween;
	private int _matPropClipBottomV, _matPropClipBottomAlpha;

	public CharacterClipAgainstRoom(Transform quadTransform, Bounds meshBounds)
	{
		_quadTransform = quadTransform;
		_meshBounds = meshBounds;
		// Property IDs are looked up once here so the per-frame calls avoid string lookups.
		_matPropClipBottomV = Shader.PropertyToID(MAT_PROP_CLIP_BOTTOM_V);
		_matPropClipBottomAlpha = Shader.PropertyToID(MAT_PROP_CLIP_BOTTOM_ALPHA);
	}

	public void OnDestroy()
	{
		KillClipTween();
	}

	public void UpdateClipBottom(CharacterState characterState, CameraControls gameCamera, RoomManager roomManager, Material material, CharacterUIMeshSpine charMeshSpine = null)
	{
		if (characterState == null || gameCamera == null || roomManager == null)
		{
			return;
		}

		// Get the player's room
		RoomState playerRoomState = characterState.GetSpawnPoint()?.GetRoomOwner();
		Camera camera = gameCamera.mainCamera.OrNull();
		if (playerRoomState == null || camera == null)
		{
			return;
		}
		if (characterState.IsOuterTrainBoss())
		{
			return;
		}

		// Spine meshes can change, so bounds and transform are re-read every call instead of
		// keeping the constructor values.
		if (charMeshSpine != null)
		{
			_meshBounds = charMeshSpine.Mesh.bounds;
			_quadTransform = charMeshSpine.MeshRenderer.transform;
		}

		// Handle _clipRoomIdx
		if (_clipRoomIdx < 0)
		{
			_clipRoomIdx = playerRoomState.GetRoomIndex();
			InitFadeClipBottom(material, charMeshSpine);
		}
		if (_clipRoomIdx != playerRoomState.GetRoomIndex())
		{
			if (_clipRoomIdx > playerRoomState.GetRoomIndex())
			{
				// Player moved up to a room that isn't focused on this frame. Don't have to start clipping it
				_clipRoomIdx = playerRoomState.GetRoomIndex();
			}
			else
			{
				// Player moved down to a room. Only change _clipRoomIdx once the player's feet have crossed the point
				float worldYFeet = _quadTransform.TransformPoint(0, (_meshBounds.min.y + _meshBounds.max.y) * 0.5f, 0).y;
				float y = playerRoomState.GetCharClipEdgePt().y;
				if (worldYFeet > y)
				{
					_clipRoomIdx = playerRoomState.GetRoomIndex();
				}
			}
		}
		RoomState clipRoomState = roomManager.GetRoom(_clipRoomIdx);
		// The fade starts only when this result changes, so a running tween is not restarted every
		// frame.
		bool clippingBottom = roomManager.CurrentSelectedRoom < clipRoomState.GetRoomIndex();
		if (clippingBottom != _wasClippingBottom)
		{
			DoFadeClipBottom(clippingBottom, material, charMeshSpine);
		}
		_wasClippingBottom = clippingBottom;

		// Keep character clip point at the same x
		float charQuadX = _quadTransform.position.x;

		Vector3 charClipPointWorld = clipRoomState.GetCharClipEdgePt();
		charClipPointWorld.x = charQuadX;
		Vector3 charClipSpawnPointWorld = clipRoomState.GetCharClipSpawnPt();
		charClipSpawnPointWorld.x = charQuadX;

		// Determine alpha clip V
		Vector3 quadTopWorld = _quadTransform.TransformPoint(0, _meshBounds.max.y, 0);
		Vector3 quadBottomWorld = _quadTransform.TransformPoint(0, _meshBounds.min.y, 0);

		// Assigning to Vector2 drops the viewport depth for the 2D projection. The Vector3 copies
		// keep it, so ViewportToWorldPoint below gets a usable depth.
		Vector2 charClipPointVpt = camera.WorldToViewportPoint(charClipPointWorld);
		Vector2 charClipSpawnPointVpt = camera.WorldToViewportPoint(charClipSpawnPointWorld);
		Vector3 quadTopVpt = camera.WorldToViewportPoint(quadTopWorld);
		Vector3 quadBottomVpt = camera.WorldToViewportPoint(quadBottomWorld);

		Vector2 quadTop = quadTopVpt;
		Vector2 quadBottom = quadBottomVpt;

		// Using the clip point, compute the projection of the clip point onto the quad, and use the quad's uv-space to determine the clip percent
		Vector2 quadTopBottomDiff = quadTop - quadBottom;
		float quadHeight = quadTopBottomDiff.magnitude;
		float projClipPercent = 0;
		// Guards against division by zero for a quad with no screen height; the percent then stays
		// 0 and the clip sits at the quad bottom. For example, a quad spanning viewport y 0.2 to
		// 0.6 (height 0.4), with the clip point at 0.3 and the spawn point at 0.25, gives
		// distances 0.1 and 0.05. The larger one, divided by 0.4, gives 0.25.
		if (quadHeight > 0.0001f)
		{
			quadTopBottomDiff /= quadHeight;
			float clipPointDist = Vector2.Dot(charClipPointVpt - quadBottom, quadTopBottomDiff);
			float clipSpawnPointDist = Vector2.Dot(charClipSpawnPointVpt - quadBottom, quadTopBottomDiff);
			projClipPercent = Mathf.Max(clipPointDist, clipSpawnPointDist);
			projClipPercent /= quadHeight;
		}

		// Put clip point back in middle of character so it's easier to see
		Vector3 clipMidCharVpt = quadBottomVpt + (quadTopVpt - quadBottomVpt) * projClipPercent;
		Vector3 clipMidCharWorld = camera.ViewportToWorldPoint(clipMidCharVpt);

		if (material != null)
		{
			material.SetFloat(_matPropClipBottomV, clipMidCharWorld.y);
		}
		else
		{
			charMeshSpine.SetMaterialPropFloat(_matPropClipBottomV, clipMidCharWorld.y);
		}
	}

	private void InitFadeClipBottom(Material material, CharacterUIMeshSpine charMeshSpine)
	{
		if (material != null )
		{
			material.SetFloat(MAT_PROP_CLIP_BOTTOM_ALPHA, 1);
		}
		else
		{
			charMeshSpine.SetMaterialPropFloat(_matPropClipBottomAlpha, 1f);
		}
	}

	private void DoFadeClipBottom(bool clipBottom, Material material, CharacterUIMeshSpine charMeshSpine)
	{
		// The previous tween is stopped so two tweens never drive the same alpha.
		KillClipTween();
		float clipTo = clipBottom ? 0 : 1;
		float clippingDuration = clipBottom ? FADE_CLIP_BOTTOM_TO_CLIPPING_DURATION : FADE_CLIP_BOTTOM_TO_SHOWING_DURATION;

		float initClip = material != null ? material.GetFloat(_matPropClipBottomAlpha) : charMeshSpine.GetMaterialPropFloat(_matPropClipBottomAlpha);
		// Duration is proportional to the remaining change. For example, starting from alpha 0.4
		// and clipping to 0 takes 0.2 × 0.4 = 0.08 s, and any fade lasts at least 0.05 s.
		float time = Mathf.Max(0.05f, clippingDuration * Mathf.Abs(clipTo - initClip));
		if (material != null)
		{
			_clipTween = material.DOFloat(clipTo, MAT_PROP_CLIP_BOTTOM_ALPHA, time);
		}
		else
		{
			_clipTween = DOTween.To(() => charMeshSpine.GetMaterialPropFloat(_matPropClipBottomAlpha), (x) =>
			{
				charMeshSpine.SetMaterialPropFloat(_matPropClipBottomAlpha, x);
			}, clipTo, time);
		}
	}

	private void KillClipTween() {
		if (_clipTween != null)
		{
			_clipTween.Kill();
		}
	}
}
