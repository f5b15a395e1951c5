/*
 * Models character placement slots in a room. SpawnPoint stores a local position, its room and the
 * character occupying it. It computes its x coordinate from placement ranges that widen as unit
 * count or capacity grows. SpawnPointGroup pairs a room's spawn points by index with SpawnPointUI
 * objects, sizes and toggles their box colliders, answers occupancy and capacity queries, and
 * moves characters between slots. While combat preview is calculating, queries and moves run
 * against copies of the points, so the primary points keep their state until preview ends.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix.Logging;


public class SpawnPoint
{
    /// <summary>
    /// Offset from the owning room's root; GetPosition adds the root to get the world position.
    /// </summary>
    protected Vector3 position;

    private CharacterState characterState;
    private RoomState roomState;
    private int indexInRoom;
    private RoomState.SpawnPlacement spawnPlacement = RoomState.SpawnPlacement.None;
    private Team.Type team;
    /// <summary>
    /// Set only through DeepCopy; marks copies made for combat preview.
    /// </summary>
    private bool isPreview;
    /// <summary>
    /// Copies each field except isPreview, which comes from the argument. SpawnPointGroup builds
    /// its preview list this way.
    /// </summary>
    public SpawnPoint DeepCopy(bool isPreview = false) => new SpawnPoint()
    {
        position = this.position,
        characterState = this.characterState,
        roomState = this.roomState,
        indexInRoom = this.indexInRoom,
        spawnPlacement = this.spawnPlacement,
        team = this.team,
        isPreview = isPreview
    };

    /// <summary>
    /// Chooses this team's x range from the placement tiers. Tier 3 is tested first, so the highest
    /// tier whose unit or capacity trigger is met wins, and either trigger alone is enough. Falls
    /// back to DefaultXRange when no trigger is reached. Every team other than Monsters uses the
    /// hero fields.
    /// </summary>
    public Vector2 GetRange(int numUnits, int capacity)
    {
        RoomState.TeamPlacementFields teamSpawnPlacementFields = this.team == Team.Type.Monsters
            ? this.spawnPlacement.MonsterPlacementFields
            : this.spawnPlacement.HeroPlacementFields;

        if (numUnits >= this.spawnPlacement.ExtendedUnitTrigger3 || capacity >= this.spawnPlacement.ExtendedCapacityTrigger3)
        {
            return teamSpawnPlacementFields.ExtendedPlacementField3;
        }
        if (numUnits >= this.spawnPlacement.ExtendedUnitTrigger2 || capacity >= this.spawnPlacement.ExtendedCapacityTrigger2)
        {
            return teamSpawnPlacementFields.ExtendedPlacementField2;
        }
        if (numUnits >= this.spawnPlacement.ExtendedUnitTrigger1 || capacity >= this.spawnPlacement.ExtendedCapacityTrigger1)
        {
            return teamSpawnPlacementFields.ExtendedPlacementField1;
        }
        return teamSpawnPlacementFields.DefaultXRange;
    }

    /// <summary>
    /// True for points outside the train; SpawnPointGroup leaves these out of its point count.
    /// </summary>
    public virtual bool IsOutsideTrain => false;

    public virtual RoomState GetRoomOwner() => this.roomState;

    public int GetIndexInRoom()
    {
        return this.indexInRoom;
    }

    public virtual Transform GetParent()
    {
        return this.roomState.OrNull()?.transform;
    }


    public CharacterState GetCharacterState() => this.characterState;

    /// <summary>
    /// World position: room root plus local offset, or the origin when no room is assigned.
    /// </summary>
    public virtual Vector3 GetPosition()
    {
        if (this.roomState == null) return Vector3.zero;
        return this.roomState.GetRootPosition() + GetLocalPosition();
    }

    public Vector3 GetLocalPosition()
    {
        return this.position;
    }

    public Team.Type GetTeam() => this.team;

    public bool IsPreview => this.isPreview;

    /// <summary>
    /// Places slot index across range. With more than 3 slots they spread evenly end to end: range
    /// (0,10) with 5 slots gives spacing 2.5, so index 2 sits at 5. Three slots use 85 percent of
    /// the width, centered, giving 0.75, 5 and 9.25. Two slots use 55 percent, giving 2.25 and
    /// 7.75. One slot or fewer sits at the midpoint, 5. The clamp keeps indexes past the last slot,
    /// and reversed ranges, inside the range bounds.
    /// </summary>
    private float GetSpawnXPosition(Vector2 range, int capacity, int index)
    {
        float deltaX = range.y - range.x;
        float spacing = capacity > 1 ? deltaX / (capacity - 1) : 0;
        float xPos = range.x + deltaX / 2.0f;
        if (capacity > 3)
        {
            xPos = range.x + index * spacing;
        }
        else if (capacity == 3)
        {
            spacing = deltaX * 0.85f;
            xPos = range.x + (deltaX - spacing) / 2.0f + index * spacing / 2.0f;
        }
        else if (capacity == 2)
        {
            spacing = deltaX * 0.55f;
            xPos = range.x + (deltaX - spacing) / 2.0f + index * spacing;
        }

        return Mathf.Clamp(xPos, Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y));
    }

    // Constructors

    public SpawnPoint() {}

    public void UpdateExtendedSpawnPoints(RoomState.SpawnPlacement setSpawnPlacement) => this.spawnPlacement = setSpawnPlacement;

    /// <summary>
    /// Initial layout: total serves as both unit count and slot count. Capacity is passed as 0, so
    /// the tier is chosen by unit count alone unless a capacity trigger is 0 or less.
    /// </summary>
    public SpawnPoint(Team.Type setTeam, RoomState.SpawnPlacement setSpawnPlacement, int total, int index, float y, float z)
    {
        this.spawnPlacement = setSpawnPlacement;
        this.team = setTeam;
        // Setup the X positioning properly here
        var xRange = this.GetRange(total, 0);
        float xPos = this.GetSpawnXPosition(xRange, total, index);
        SetLocalPosition(xPos, y, z);
    }

    // Methods

    public void OnDestroy()
    {
        // Clears only the references; position and placement stay set.
        this.characterState = null;
        this.roomState = null;
    }

    /// <summary>
    /// The range tier comes from the monster count and capacity, but slot spacing comes from
    /// groupCount. Only x changes; y and z keep their values.
    /// </summary>
    public void SetLocationFromUnitCountAndCapacity(int groupCount, int monsterCount, int monsterCapacity, int index)
    {
        Vector3 overwritePosition = GetLocalPosition();
        Vector2 xRange = GetRange(monsterCount, monsterCapacity);

        overwritePosition.x = GetSpawnXPosition(xRange, groupCount, index);
        SetLocalPosition(overwritePosition);
    }

    public void SetRoomOwner(RoomState setRoomOwner, int setIndexInRoom)
    {
        this.roomState = setRoomOwner;
        this.indexInRoom = setIndexInRoom;
    }

    public void SetCharacterState(CharacterState setCharacterState)
    {
        this.characterState = setCharacterState;
    }

    protected void SetLocalPosition(Vector3 v)
    {
        this.position = v;
    }

    protected void SetLocalPosition(float x, float y, float z)
    {
        this.position.x = x;
        this.position.y = y;
        this.position.z = z;
    }

    public override string ToString()
    {
        // Formats as (roomIndex,indexInRoom), with 88 in place of the room index when no room is
        // set. SpawnPointUI uses this in its object name.
        return string.Format("({0},{1})", this.roomState?.GetRoomIndex() ?? 88, this.indexInRoom);
    }
}



public sealed class SpawnPointGroup
{
    public enum CapacityAdjustmentError
    {
        None,
        MinBounds,
        MaxBounds,
    }

    public const int MinCapacity = 1;
    public const int MaxCapacity = 30;
    public const int HideUIAtCapacity = 6;

    /// <summary>
    /// The override, when given, replaces the counted number. Loops bounded by this property visit
    /// only the first NumSpawnPoints entries, while others walk the whole list.
    /// </summary>
    public int NumSpawnPoints => this.numSpawnPointsOverride ?? this.numSpawnPoints;
    private int? numSpawnPointsOverride;
    private readonly int numSpawnPoints;

    private readonly int baseCapacity;
    private RoomState room;

    private List<SpawnPointUI> spawnPointUIs;
    /// <summary>
    /// The primary points hold live state. The temporary points are preview copies, rebuilt from
    /// the primary ones when preview starts.
    /// </summary>
    private List<SpawnPoint> _primarySpawnPoints;
    private List<SpawnPoint> _temporarySpawnPoints;
    /// <summary>
    /// Queries and moves read points through this property, so in preview mode they act on the
    /// copies and leave the primary points untouched.
    /// </summary>
    private List<SpawnPoint> SpawnPoints
    {
        get
        {
            if (this.PreviewMode)
            {
                return this._temporarySpawnPoints;
            }
            return this._primarySpawnPoints;
        }
    }

    public bool PreviewMode { get; private set; } = false;

    /// <summary>
    /// Shared buffer returned by GetCharacters. Each call clears and refills it, so a caller
    /// holding the result sees it change when GetCharacters runs again.
    /// </summary>
    private List<CharacterState> toProcessCharacters;

    /// <summary>
    /// Running sum of AdjustCapacity calls, added to baseCapacity.
    /// </summary>
    private int capacityAdjustment;

    // CachedLists
    private List<Vector3> _cachedPositionList;

    /// <summary>
    /// The override must be set before numSpawnPoints and baseCapacity are computed, since
    /// baseCapacity reads NumSpawnPoints. A negative charactersPlayablePerFloor makes the capacity
    /// equal the point count. Throws when the point and UI lists differ in length, because they are
    /// paired by index.
    /// </summary>
    public SpawnPointGroup(RoomState room, List<SpawnPoint> spawnPoints, List<SpawnPointUI> spawnPointUIs, int charactersPlayablePerFloor, int? numSpawnPointsOverride = null)
    {
        this.room = room;
        this.spawnPointUIs = spawnPointUIs;
        this.numSpawnPointsOverride = numSpawnPointsOverride;

        this._primarySpawnPoints = spawnPoints;
        this.DeepCopyTemporarySpawnPointsList();

        // Exclude outside character spawn point
        this.numSpawnPoints = this.SpawnPoints.FindAll((SpawnPoint point) => !point.IsOutsideTrain).Count;

        this.baseCapacity = charactersPlayablePerFloor > -1 ? charactersPlayablePerFloor : this.NumSpawnPoints;

        this.toProcessCharacters = new List<CharacterState>(this.SpawnPoints.Count);

        if (this.SpawnPoints.Count != this.spawnPointUIs.Count)
        {
            throw new System.ArgumentOutOfRangeException($"Spawn points [{this.SpawnPoints.Count}] and spawn point UIs [{this.spawnPointUIs.Count}] not same size.");
        }
    }

    private void DeepCopyTemporarySpawnPointsList()
    {
        // Reuses the list and refills it with fresh preview copies, so changes made during an
        // earlier preview are discarded.
        this._temporarySpawnPoints = this._temporarySpawnPoints ?? new List<SpawnPoint>(this._primarySpawnPoints.Count);
        this._temporarySpawnPoints.Clear();
        foreach (SpawnPoint sp in this._primarySpawnPoints)
        {
            this._temporarySpawnPoints.Add(sp.DeepCopy(true));
        }
    }

    // Methods
    public void OnDestroy()
    {
        this.room = null;
        this.spawnPointUIs.Clear();
        this.toProcessCharacters.Clear();
        // Points are released before the lists are cleared; null entries are skipped.
        foreach (var sp in this._primarySpawnPoints) { sp?.OnDestroy(); }
        this._primarySpawnPoints.Clear();
        foreach (var sp in this._temporarySpawnPoints) { sp?.OnDestroy(); }
        this._temporarySpawnPoints.Clear();
    }

    /// <summary>
    /// Only primary points get the new placement; preview copies pick it up the next time they are
    /// rebuilt.
    /// </summary>
    public void UpdateExtendedSpawnPoints(RoomState.SpawnPlacement spawnPlacement)
    {
        foreach (var point in this._primarySpawnPoints)
        {
            point.UpdateExtendedSpawnPoints(spawnPlacement);
        }
    }

    /// <summary>
    /// With includeOuterTrain false, characters flagged as outer train bosses are left out. Dead
    /// characters are still included.
    /// </summary>
    public List<CharacterState> GetCharacters(bool includeOuterTrain = true)
    {
        this.toProcessCharacters.Clear();
        foreach (SpawnPoint spawnPoint in this.SpawnPoints)
        {
            var character = spawnPoint.GetCharacterState();
            if (character != null && (includeOuterTrain || !character.IsOuterTrainBoss()))
            {
                this.toProcessCharacters.Add(character);
            }
        }
        return this.toProcessCharacters;
    }

    /// <summary>
    /// Sums the sizes of living characters, excluding outer train bosses. For example, sizes 2 and
    /// 1 plus a dead size-3 character give 3.
    /// </summary>
    public int GetRoomCapacity()
    {
        int size = 0;
        foreach (var character in GetCharacters(false)) // Does not use capacity limits established by effects
        {
            if (character.IsAlive)
            {
                size += character.GetSize();
            }
        }
        return size;
    }

    public int GetRemainingSpawnPointCount()
    {
        // Never negative, even when more characters are placed than points are counted.
        return Mathf.Max(this.NumSpawnPoints - this.GetCharacters(false).Count, 0);
    }

    /// <summary>
    /// Adjustments accumulate, and only a lower bound is enforced. With base 5, a total of -7 is
    /// raised to -5, so GetMaxCapacity returns 0.
    /// </summary>
    public void AdjustCapacity(int amount)
    {
        this.capacityAdjustment += amount;

        if (this.capacityAdjustment < -this.baseCapacity)
        {
            this.capacityAdjustment = -this.baseCapacity;
        }
    }

    public bool IsAtMaxSpawnPoints()
    {
        return this.GetCharacters(false).Count >= this.NumSpawnPoints;
    }

    public int GetMaxCapacity()
    {
        return this.baseCapacity + this.capacityAdjustment;
    }

    /// <summary>
    /// The test is strictly greater. With max 5 and current size 4, a size-1 character gives 5 and
    /// returns false, while a size-2 character gives 6 and returns true.
    /// </summary>
    public bool WillBeAtCapacity(int characterSize = 0)
    {
        return this.GetRoomCapacity() + characterSize > this.baseCapacity + this.capacityAdjustment;
    }

    public void GetAll(out List<SpawnPoint> spawnPoints, out List<SpawnPointUI> spawnPointUIs)
    {
        spawnPoints = this.SpawnPoints;
        spawnPointUIs = this.spawnPointUIs;
    }

    /// <summary>
    /// Out-of-range indexes yield null for both outputs instead of throwing.
    /// </summary>
    public void GetAtIndex(int index, out SpawnPoint spawnPoint, out SpawnPointUI spawnPointUI)
    {
        if (index < 0 || index >= this.NumSpawnPoints)
        {
            spawnPoint = null;
            spawnPointUI = null;
            return;
        }
        spawnPoint = this.SpawnPoints[index];
        spawnPointUI = this.spawnPointUIs[index];
    }

    /// <summary>
    /// Searches the whole list, not just the counted points; passing null finds the first empty
    /// point.
    /// </summary>
    public bool TryGetPointWithCharacter(CharacterState character, out SpawnPoint spawnPoint, out SpawnPointUI spawnPointUI)
    {
        for (int i = 0; i < this.SpawnPoints.Count; i++)
        {
            if (this.SpawnPoints[i].GetCharacterState() == character)
            {
                spawnPoint = this.SpawnPoints[i];
                spawnPointUI = this.spawnPointUIs[i];
                return true;
            }
        }
        spawnPoint = null;
        spawnPointUI = null;
        return false;
    }

    public bool GetFirstEmpty(out SpawnPoint spawnPoint, out SpawnPointUI spawnPointUI)
    {
        for (var i = 0; i < this.NumSpawnPoints; i++)
        {
            if (this.SpawnPoints[i].GetCharacterState() == null)
            {
                spawnPoint = this.SpawnPoints[i];
                spawnPointUI = this.spawnPointUIs[i];
                return true;
            }
        }
        spawnPoint = null;
        spawnPointUI = null;
        return false;
    }

    public bool GetFirstFilled(out SpawnPoint spawnPoint, out SpawnPointUI spawnPointUI)
    {
        for (var i = 0; i < this.NumSpawnPoints; i++)
        {
            if (this.SpawnPoints[i].GetCharacterState() != null)
            {
                spawnPoint = this.SpawnPoints[i];
                spawnPointUI = this.spawnPointUIs[i];
                return true;
            }
        }
        spawnPoint = null;
        spawnPointUI = null;
        return false;
    }

    /// <summary>
    /// Same scan as GetFirstEmpty, but from the last counted point toward the front.
    /// </summary>
    public bool GetFirstEmptyFromBack(out SpawnPoint spawnPoint, out SpawnPointUI spawnPointUI)
    {
        for (int i = this.NumSpawnPoints - 1; i >= 0; i--)
        {
            if (this.SpawnPoints[i].GetCharacterState() == null)
            {
                spawnPoint = this.SpawnPoints[i];
                spawnPointUI = this.spawnPointUIs[i];
                return true;
            }
        }
        spawnPoint = null;
        spawnPointUI = null;
        return false;
    }

    /// <summary>
    /// Checks the active list and the primary list, so a primary point is still recognized while
    /// preview copies are active.
    /// </summary>
    public bool Contains(SpawnPoint p)
    {
        return SpawnPoints.Contains(p) || _primarySpawnPoints.Contains(p);
    }

    /// <summary>
    /// Returns a cached list, cleared on each call, holding local positions in list order.
    /// </summary>
    public List<Vector3> GetPositions()
    {
        this._cachedPositionList = this._cachedPositionList ?? new List<Vector3>(this.SpawnPoints.Capacity);
        this._cachedPositionList.Clear();

        foreach (var node in this.SpawnPoints)
        {
            this._cachedPositionList.Add(node.GetLocalPosition());
        }
        return this._cachedPositionList;
    }

    public Vector3 GetPositionAt(int index)
    {
        List<Vector3> positions = this.GetPositions();
        if (index >= 0 && index < positions.Count)
        {
            return positions[index];
        }
        // An invalid index falls back to the first position, or the origin when there are no
        // points.
        return positions.Count > 0 ? positions[0] : Vector3.zero;
    }

    /// <summary>
    /// Opens a slot at point's index by moving each living occupant from there onward one slot
    /// toward the back; a negative index leaves everything in place. Walking from the back means
    /// each receiver is already emptied: with [A,B,C,empty] and index 1, C moves to 3, then B to 2,
    /// freeing slot 1. A character only moves into a slot that is empty, dead or destroyed, and the
    /// occupant of the last counted slot never moves.
    /// </summary>
    public void ShiftPointOccupants(SpawnPoint point)
    {
        int a = point.GetIndexInRoom();
        if (a < 0)
        {
            return;
        }

        for (int i = this.NumSpawnPoints - 2; i >= a; i--)
        {
            var giverPoint = this.SpawnPoints[i];
            var giver = giverPoint.GetCharacterState();
            if (giver != null && giver.IsAlive && !giver.IsDestroyed)
            {
                int x = i + 1;
                var receiverPoint = this.SpawnPoints[x];
                var receiver = receiverPoint.GetCharacterState();
                if (receiver == null || (!receiver.IsAlive || receiver.IsDestroyed))
                {
                    giver.SetSpawnPoint(receiverPoint);
                    // The old point is cleared explicitly once the character has been handed to
                    // the receiver.
                    giverPoint.SetCharacterState(null);
                }
            }
        }
    }

    /// <summary>
    /// Moves a character one step at a time, swapping with each neighbour, so the characters in
    /// between shift one slot toward the start index. For example, [A,B,C,D] moving 0 to 2 gives
    /// [B,A,C,D], then [B,C,A,D]. Empty slots take part in swaps too. Out-of-range indexes trigger
    /// an assert and then return without changes.
    /// </summary>
    public void RearrangeCharacter(int charToMoveIndex, int goalIndex)
    {
        Log.Assert(charToMoveIndex.INRANGE(0, this.NumSpawnPoints - 1));
        Log.Assert(goalIndex.INRANGE(0, this.NumSpawnPoints - 1));

        if (!charToMoveIndex.INRANGE(0, this.NumSpawnPoints - 1) || !goalIndex.INRANGE(0, this.NumSpawnPoints - 1))
        {
            return;
        }

        charToMoveIndex = System.Math.Clamp(charToMoveIndex, 0, this.NumSpawnPoints - 1);
        goalIndex = System.Math.Clamp(goalIndex, 0, this.NumSpawnPoints - 1);

        while (charToMoveIndex != goalIndex)
        {
            bool goalIsRight = charToMoveIndex < goalIndex;
            int nextIndex = charToMoveIndex + (goalIsRight ? 1 : -1);

            SpawnPoint currentPoint = this.SpawnPoints[charToMoveIndex];
            SpawnPoint nextPoint = this.SpawnPoints[nextIndex];
            CharacterState movingCharacter = currentPoint.GetCharacterState();
            CharacterState displacedCharacter = nextPoint.GetCharacterState();
            if (movingCharacter != null)
            {
                movingCharacter.SetSpawnPoint(nextPoint, true);
            }
            if (displacedCharacter != null)
            {
                displacedCharacter.SetSpawnPoint(currentPoint, true);
            }
            charToMoveIndex = nextIndex;
        }
    }

    /// <summary>
    /// Repositions every counted point and sets which colliders are active; counts are capped at
    /// the number of points. The collider flag acts differently per team. For heroes it disables
    /// all colliders and skips the UI pass. For monsters it enables one extra collider past the
    /// occupied ones.
    /// </summary>
    public void UpdateSpawnPointPositions(int groupCount, int numMonsters, int monsterCapacity, Team.Type team, bool shouldUseSpawnColliders = false)
    {
        groupCount = Mathf.Min(groupCount, this.NumSpawnPoints);
        numMonsters = Mathf.Min(numMonsters, this.NumSpawnPoints);

        bool neverUseColliders = shouldUseSpawnColliders && team == Team.Type.Heroes;
        shouldUseSpawnColliders = shouldUseSpawnColliders && team == Team.Type.Monsters;

        int numOccupied = this.GetCharacters(false).Count;
        if (shouldUseSpawnColliders)
        {
            // Example: two placed monsters give numOccupied 3, so colliders 0 to 2 are enabled.
            numOccupied += 1; // Reserve one spot
        }

        for (int i = 0; i < this.NumSpawnPoints; ++i)
        {
            var point = this.SpawnPoints[i];
            var pointUI = this.spawnPointUIs[i];
            point.SetLocationFromUnitCountAndCapacity(groupCount, numMonsters, monsterCapacity, i);
            // In this loop, outside-train points keep whatever collider state they had.
            if (!point.IsOutsideTrain)
            {
                if (i >= numOccupied || neverUseColliders)
                {
                    pointUI.BoxCollider.enabled = false;
                }
                else
                {
                    pointUI.BoxCollider.enabled = true;
                }
            }
        }

        // This returns early only in the heroes case with the flag set, since the two flags are
        // never both true.
        if (!shouldUseSpawnColliders && neverUseColliders)
        {
            return;
        }
        UpdateSpawnPointUI(numOccupied, team);
    }

    /// <summary>
    /// Gives every counted collider an equal share of the placement range. The range comes from the
    /// first primary point, so at least one primary point must exist. Example: range -2 to 4 with 3
    /// occupied gives (1 + 6) / 3 = 2.33 per collider. Each UI also moves to its point's local
    /// position, and colliders at or past numOccupied are turned off.
    /// </summary>
    private void UpdateSpawnPointUI(int numOccupied, Team.Type team)
    {
        var xRange = this._primarySpawnPoints[0].GetRange(numOccupied, this.GetRoomCapacity());
        float spacingX = (1f + Mathf.Abs(xRange.y - xRange.x)) / Mathf.Max(numOccupied, 1); // Add 1 to range x offset because the collider needs some time to catch on

        for (int i = 0; i < this.NumSpawnPoints; ++i)
        {
            var point = this.SpawnPoints[i];
            var pointUI = this.spawnPointUIs[i];
            var pointCollider = pointUI.BoxCollider;

            pointUI.transform.localPosition = point.GetLocalPosition();
            var v = pointCollider.size;
            v.x = spacingX;
            pointCollider.size = v;
            pointCollider.enabled = i < numOccupied;
        }
    }

    /// <summary>
    /// Covers every UI, including any past the counted points.
    /// </summary>
    public void SetCollidersEnabled(bool enabled)
    {
        for (var i = 0; i < this.spawnPointUIs.Count; ++i)
        {
            this.spawnPointUIs[i].BoxCollider.enabled = enabled;
        }
    }

    /// <summary>
    /// Off and On both leave preview mode. Calculating enters it and snapshots the primary points
    /// only on entry, so repeated Calculating calls keep the changes made to the copies. Other
    /// values change nothing.
    /// </summary>
    public void SetPreviewState(CharacterState.CombatPreviewState previewState)
    {
        switch (previewState)
        {
            case CharacterState.CombatPreviewState.Off:
            case CharacterState.CombatPreviewState.On:
                {
                    this.PreviewMode = false;
                }
                break;
            case CharacterState.CombatPreviewState.Calculating:
                {
                    if (!this.PreviewMode)
                    {
                        this.PreviewMode = true;
                        this.DeepCopyTemporarySpawnPointsList();
                    }
                }
                break;

            default: return;
        }

    }
}
