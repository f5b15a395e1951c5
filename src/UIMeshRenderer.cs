/*
 * Draws a serialized mesh with a serialized material through the sibling CanvasRenderer, in edit
 * and play mode. The mesh is pushed on enable and cleared on disable.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent (typeof(CanvasRenderer))]
public class UIMeshRenderer : MonoBehaviour
{
    [SerializeField] private Mesh _mesh;
    [SerializeField] private Material _material;

    private CanvasRenderer _canvasRenderer;

    public void Awake()
    {
        _canvasRenderer = GetComponent<CanvasRenderer>();
    }
    public void OnEnable()
    {
        SetMesh();
    }

    public void OnDisable()
    {
        _canvasRenderer.Clear();
    }

    private void SetMesh()
    {
        // Clearing first means a missing mesh or material leaves nothing drawn.
        _canvasRenderer.Clear();
        if (_mesh != null && _material != null)
        {
            _canvasRenderer.SetMaterial(_material, null);
            _canvasRenderer.SetMesh(_mesh);
        }
    }
}
