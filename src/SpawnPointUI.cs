/*
 * A scene component that gives a spawn point a clickable box collider and a highlight sprite.
 * SetParentRoom caches the collider and its starting size, and it must run before the first
 * Update, which reads the collider. SetParentSpawnPoint then links the point and places the object
 * at its world position. Each frame the highlight is resized to match the collider, which
 * SpawnPointGroup resizes and toggles.
 */
using UnityEngine;

using LansaLix;


[RequireComponent(typeof(BoxCollider))]
public sealed class SpawnPointUI : MonoBehaviour, IGameUISubComponent
{
    [SerializeField] private SpriteRenderer highlight = null;
    [SerializeField] private GameUISelectableWithNavigation selectable = null;

    private RoomState _roomState = null;
    private SpawnPoint _spawnPoint = null;

    public BoxCollider BoxCollider { get; private set; }
    public Vector3 InitialColliderSize { get; private set; }

    public RoomState GetParentRoom() => _roomState;

    public SpawnPoint GetParentSpawnPoint() => _spawnPoint;
    public IGameUIComponent SelectableComponent => this.selectable;

    private bool hitboxDisplayEnabled = false;

    // Methods

    void Start()
    {
        this.SetHighlightEnabled(false, UnityEngine.Color.white);
    }

    void Update()
    {
        // Update highlight
        this.highlight.size = this.BoxCollider.size;
        // When visibility differs from the hitbox-display rule, it is reset to that rule in white.
        // A highlight set through SetHighlightEnabled therefore lasts only while it agrees with
        // that rule.
        var rendShouldBeVisible = ShouldDisplayHitBoxHighlight();
        if (rendShouldBeVisible != this.highlight.enabled)
        {
            this.SetHighlightEnabled(rendShouldBeVisible, Color.white);
        }
    }

    void OnDestroy()
    {
        this._roomState = null;
        this._spawnPoint = null;
    }

    private bool ShouldDisplayHitBoxHighlight()
    {
        return (this.hitboxDisplayEnabled
            && this._spawnPoint != null && this._spawnPoint.GetCharacterState() != null
            && this.BoxCollider.enabled);
    }

    public void SetParentRoom(RoomState room)
    {
        this._roomState = room;
        this.BoxCollider = this.GetComponent<BoxCollider>();
        this.InitialColliderSize = this.BoxCollider.size;
    }

    public void SetParentSpawnPoint(SpawnPoint spawnPoint)
    {
        this._spawnPoint = spawnPoint;
        this.transform.position = this._spawnPoint.GetPosition();
        this.name = "SpawnPointUI " + spawnPoint.ToString();
    }

    public void SetHighlightEnabled(bool setVisible, Color highlightColor)
    {
        if (this.highlight == null) { return; }

        // A requested highlight shows only while the collider is enabled. Hitbox display keeps it
        // visible even when hiding is requested.
        setVisible = setVisible && this.BoxCollider.enabled;
        var showFromHitboxDisplay = this.ShouldDisplayHitBoxHighlight();
        this.highlight.enabled = setVisible || showFromHitboxDisplay;
        this.highlight.color = highlightColor;
    }

    public void DisplayHitbox(bool setEnabled)
    {
        this.hitboxDisplayEnabled = setEnabled;
        this.SetHighlightEnabled(this.hitboxDisplayEnabled, Color.white);
    }
}
