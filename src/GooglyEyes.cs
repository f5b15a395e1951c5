/*
 * Moves a pupil sprite around inside a circular eye with a simple Verlet step, so it sways under a
 * gravity that depends on the team. FixedUpdate advances the simulation in world space and keeps
 * the current and previous pupil positions. Update blends between those two positions and writes
 * the clamped result to the pupil's local position. Awake records the three sprites' starting
 * sorting orders. SetSortingOrder uses them as the base for absolute placement, while
 * BringLayersForward only adds to whatever order is current.
 */
using UnityEngine;

public sealed class GooglyEyes : MonoBehaviour
{
    private const int LAYER_FORWARD_ADDITION = 10;

    [SerializeField]
    private float radius = 1f;
    [SerializeField]
    private Transform pupil = null;

    [SerializeField]
    private SpriteRenderer spriteBase = null;
    [SerializeField]
    private SpriteRenderer spritePupil = null;
    [SerializeField]
    private SpriteRenderer spriteOverlay = null;

    private Vector3 pupilPosition;
    private Vector3 pupilPositionOld;
    private float interpolation;

    private Team.Type gravityTeam = Team.Type.Heroes;

    private int baseInitialSortingOrder = 0;
    private int pupilInitialSortingOrder = 0;
    private int overlayInitialSortingOrder = 0;

    private void Awake()
    {
      baseInitialSortingOrder = spriteBase.sortingOrder;
      pupilInitialSortingOrder = spritePupil.sortingOrder;
      overlayInitialSortingOrder = spriteOverlay.sortingOrder;
    }
    
    public void SetGravityBias(Team.Type team)
    {
        gravityTeam = team;
    }
    
    public void BringLayersForward(Vector3 localOffset, int sortingOrderTweak)
    {
      spriteBase.sortingOrder += sortingOrderTweak;
      spritePupil.sortingOrder += sortingOrderTweak;
      spriteOverlay.sortingOrder += sortingOrderTweak;
      this.transform.localPosition += localOffset;
    }

    public void SetSortingOrder(int sortingLayer, int sortingOrderOffset)
    {
      spriteBase.sortingLayerID = sortingLayer;
      spritePupil.sortingLayerID = sortingLayer;
      spriteOverlay.sortingLayerID = sortingLayer;
      
      spriteBase.sortingOrder = baseInitialSortingOrder + sortingOrderOffset;
      spritePupil.sortingOrder = pupilInitialSortingOrder + sortingOrderOffset;
      spriteOverlay.sortingOrder = overlayInitialSortingOrder + sortingOrderOffset;
    }

    /// <summary>
    /// Returns a local position, not a world one: z is flattened to the sprite plane and anything
    /// past radius is pulled back onto the rim, e.g. radius 1 and local (3, 4) becomes (0.6, 0.8).
    /// </summary>
    private Vector3 ClampPupilToLocal(Vector3 worldPos)
    {
        var localPos = transform.InverseTransformPoint(worldPos);
        localPos.z = 0;
        if (localPos.sqrMagnitude > (radius * radius))
        {
            localPos = localPos.normalized * radius;
        }

        return localPos;
    }

    private Vector3 GetGravity()
    {
        // With Unity's default gravity of (0, -9.81, 0), the halved vector is (0, -4.905, 0), so
        // Heroes get (-4.905, 0, 0) and Monsters get (4.905, 0, 0); any other team keeps the
        // halved vector unswapped.
        var gravity = Physics.gravity * 0.5f;
        (var x, var y, var z) = (gravity.x, gravity.y, gravity.z);
        switch (gravityTeam)
        {
            // concerning the weird switching in Y/X around here.
            // sprite assets are animated pre-transformed in accordance with camera perspective,
            // so we know that they're legwork being an approximation
            case Team.Type.Heroes:
                gravity = new Vector3(y, z, x);
                break;
            case Team.Type.Monsters:
                gravity = new Vector3(-y, z, x);
                break;
        }

        return gravity;
    }

    private Vector3 GetNewPupilPosition()
    {
        // In this Verlet step, velocity is implied by the gap between the current and previous
        // positions, so no velocity field is stored; the result is clamped in local space and
        // turned back into world space.
        var newPosition = (2 * pupilPosition) - pupilPositionOld + 
            (GetGravity() * (Time.deltaTime * Time.deltaTime));
        newPosition = ClampPupilToLocal(newPosition);
        return transform.TransformPoint(newPosition);
    }
    
    private void FixedUpdate()
    {
        var newPosition = GetNewPupilPosition();

        pupilPositionOld = pupilPosition;
        pupilPosition = newPosition;
        
        interpolation += Time.deltaTime;
    }

    private void Update()
    {    
        //Interpolate smoothly between fixed updates (same velocity is used for both, just fractionated)
        interpolation = Mathf.Clamp01((Time.deltaTime - interpolation)/Time.fixedDeltaTime);
        // The lerp runs on world positions and the blend is clamped again, so the pupil stays
        // within radius of the eye centre even if the transform moved since the last fixed step.
        var pos = ClampPupilToLocal(Vector3.Lerp(pupilPositionOld, pupilPosition, interpolation));

        pupil.localPosition = pos;
        interpolation = 0;
    }
}
