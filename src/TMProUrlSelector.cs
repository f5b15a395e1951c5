using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TMProUrlSelector : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// The hover color used on the link.
    /// </summary>
    [SerializeField]
    Color hoverColor;

    /// <summary>
    /// Index into textInfo.linkInfo of the highlighted link; -1 means no link is highlighted.
    /// </summary>
    int m_selectedLink = -1;
    TextMeshProUGUI m_TextMeshPro;
    Canvas m_Canvas;
    /// <summary>
    /// Stays null for Screen Space Overlay, which is what the link hit test expects in that mode.
    /// </summary>
    Camera m_Camera;
    bool isHoveringObject;
    /// <summary>
    /// Copy of this text's mesh data, taken on each regeneration; restoring a link writes back from
    /// it.
    /// </summary>
    TMP_MeshInfo[] m_cachedMeshInfoVertexData;


    void Awake()
    {
        m_TextMeshPro = gameObject.GetComponent<TextMeshProUGUI>();
        m_Canvas = gameObject.GetComponentInParent<Canvas>();

        // Get a reference to the camera if Canvas Render Mode is not ScreenSpace Overlay.
        if (m_Canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            m_Camera = null;
        else
            m_Camera = m_Canvas.worldCamera;
    }

    void OnEnable()
    {
        // Subscribe to event fired when text object has been regenerated.
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(ON_TEXT_CHANGED);
    }


    void OnDisable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(ON_TEXT_CHANGED);
    }


    void ON_TEXT_CHANGED(UnityEngine.Object obj)
    {
        // The event fires for every TextMesh Pro object, so only this component's own text is
        // cached.
        if (obj == m_TextMeshPro)
            m_cachedMeshInfoVertexData = m_TextMeshPro.textInfo.CopyMeshInfoVertexData();
    }


    void LateUpdate()
    {
        // Set by pointer enter and exit, so the link hit test runs only while the pointer is over
        // this text.
        if (isHoveringObject)
        {
            // Check if Mouse intersects any of the links.
            int linkIndex = TMP_TextUtilities.FindIntersectingLink(m_TextMeshPro, Input.mousePosition, m_Camera);

            // Clears the highlight whenever the link under the pointer differs from the
            // highlighted one, including moving off all links, so at most one link is coloured.
            if (linkIndex == -1 && m_selectedLink != -1 || linkIndex != m_selectedLink)
            {
                RestoreLinkColor();
                m_selectedLink = -1;
            }


            // After the clear above m_selectedLink is -1, so any link now under the pointer is
            // coloured afresh.
            if (linkIndex != -1 && linkIndex != m_selectedLink)
            {
                m_selectedLink = linkIndex;
                TMP_LinkInfo linkInfo = m_TextMeshPro.textInfo.linkInfo[linkIndex];

                // Iterate through each of the characters of the link and change vertex colors.
                for (int i = 0; i < linkInfo.linkTextLength; i++)
                {
                    int characterIndex = linkInfo.linkTextfirstCharacterIndex + i;

                    // Invisible characters such as spaces have no quad, so their vertex index is
                    // not recoloured.
                    if (!m_TextMeshPro.textInfo.characterInfo[characterIndex].isVisible)
                        continue;

                    int meshIndex = m_TextMeshPro.textInfo.characterInfo[characterIndex].materialReferenceIndex;
                    int vertexIndex = m_TextMeshPro.textInfo.characterInfo[characterIndex].vertexIndex;

                    // Get a reference to the vertex color
                    Color32[] vertexColors = m_TextMeshPro.textInfo.meshInfo[meshIndex].colors32;
                    Color32 c = hoverColor;

                    // Each visible character is a quad of four vertices starting at vertexIndex.
                    vertexColors[vertexIndex + 0] = c;
                    vertexColors[vertexIndex + 1] = c;
                    vertexColors[vertexIndex + 2] = c;
                    vertexColors[vertexIndex + 3] = c;

                }
                // Update Geometry
                m_TextMeshPro.UpdateVertexData(TMP_VertexDataUpdateFlags.All);
            }
        }
        else
        {
            // Once the pointer has left, the highlight is cleared on the next LateUpdate.
            if (m_selectedLink != -1)
            {
                RestoreLinkColor();
                m_selectedLink = -1;
            }
        }
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        isHoveringObject = true;
    }


    public void OnPointerExit(PointerEventData eventData)
    {
        isHoveringObject = false;
    }


    public void OnPointerClick(PointerEventData eventData)
    {
        // Check if Mouse intersects any of the links.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(m_TextMeshPro, Input.mousePosition, m_Camera);

        // Uses the same mouse position and camera as the hover test, so the clicked link matches
        // the highlighted one.
        if (linkIndex != -1) // was a link clicked?
        {
            // The link ID is the value given inside the link tag in the text.
            TMP_LinkInfo linkInfo = m_TextMeshPro.textInfo.linkInfo[linkIndex];

            // open the link id as a url, which is the metadata we added in the text field
            Application.OpenURL(linkInfo.GetLinkID());
        }
    }

    /// <summary>
    /// Restores every character of the highlighted link from the cache; does nothing when no link
    /// is highlighted.
    /// </summary>
    void RestoreLinkColor()
    {
        // Make sure we have a valid link selection
        if (m_selectedLink == -1)
        {
            return;
        }

        TMP_LinkInfo linkInfo = m_TextMeshPro.textInfo.linkInfo[m_selectedLink];

        // Iterate through each of the characters of the link and restore vertex attributes.
        for (int i = 0; i < linkInfo.linkTextLength; i++)
        {
            int characterIndex = linkInfo.linkTextfirstCharacterIndex + i;

            RestoreCachedVertexAttributes(characterIndex);
        }

        // Update Geometry
        m_TextMeshPro.UpdateVertexData(TMP_VertexDataUpdateFlags.All);
    }


    void RestoreCachedVertexAttributes(int index)
    {
        // An index of -1 or past the last character returns without touching the mesh.
        if (index == -1 || index > m_TextMeshPro.textInfo.characterCount - 1) return;

        // Get the index of the material / sub text object used by this character.
        int meshIndex = m_TextMeshPro.textInfo.characterInfo[index].materialReferenceIndex;

        // Get the index of the first vertex of this character.
        int vertexIndex = m_TextMeshPro.textInfo.characterInfo[index].vertexIndex;

        // Get a reference to the cached meshes vertex data.
        Vector3[] src_vertices = m_cachedMeshInfoVertexData[meshIndex].vertices;

        // Get a reference to the meshInfo vertices
        Vector3[] dest_vertices = m_TextMeshPro.textInfo.meshInfo[meshIndex].vertices;

        dest_vertices[vertexIndex + 0] = src_vertices[vertexIndex + 0];
        dest_vertices[vertexIndex + 1] = src_vertices[vertexIndex + 1];
        dest_vertices[vertexIndex + 2] = src_vertices[vertexIndex + 2];
        dest_vertices[vertexIndex + 3] = src_vertices[vertexIndex + 3];


        // Colors
        Color32[] src_colors = m_cachedMeshInfoVertexData[meshIndex].colors32;
        Color32[] dest_colors = m_TextMeshPro.textInfo.meshInfo[meshIndex].colors32;

        dest_colors[vertexIndex + 0] = src_colors[vertexIndex + 0];
        dest_colors[vertexIndex + 1] = src_colors[vertexIndex + 1];
        dest_colors[vertexIndex + 2] = src_colors[vertexIndex + 2];
        dest_colors[vertexIndex + 3] = src_colors[vertexIndex + 3];


        // UVs0
        Vector2[] src_uvs0 = m_cachedMeshInfoVertexData[meshIndex].uvs0;
        Vector2[] dest_uvs0 = m_TextMeshPro.textInfo.meshInfo[meshIndex].uvs0;

        dest_uvs0[vertexIndex + 0] = src_uvs0[vertexIndex + 0];
        dest_uvs0[vertexIndex + 1] = src_uvs0[vertexIndex + 1];
        dest_uvs0[vertexIndex + 2] = src_uvs0[vertexIndex + 2];
        dest_uvs0[vertexIndex + 3] = src_uvs0[vertexIndex + 3];


        // UVS2
        Vector2[] src_uvs2 = m_cachedMeshInfoVertexData[meshIndex].uvs2;
        Vector2[] dest_uvs2 = m_TextMeshPro.textInfo.meshInfo[meshIndex].uvs2;

        dest_uvs2[vertexIndex + 0] = src_uvs2[vertexIndex + 0];
        dest_uvs2[vertexIndex + 1] = src_uvs2[vertexIndex + 1];
        dest_uvs2[vertexIndex + 2] = src_uvs2[vertexIndex + 2];
        dest_uvs2[vertexIndex + 3] = src_uvs2[vertexIndex + 3];


        // Start of the last quad in the buffer: 40 vertices give (10 - 1) * 4 = 36, covering
        // vertices 36 to 39.
        int lastVertexIndex = (src_vertices.Length / 4 - 1) * 4;

        // We need to check if we are dealing with a character that is on the last index of the vertex buffer as this might not be a quad.
        // Vertices
        dest_vertices[lastVertexIndex + 0] = src_vertices[lastVertexIndex + 0];
        dest_vertices[lastVertexIndex + 1] = src_vertices[lastVertexIndex + 1];
        dest_vertices[lastVertexIndex + 2] = src_vertices[lastVertexIndex + 2];
        dest_vertices[lastVertexIndex + 3] = src_vertices[lastVertexIndex + 3];

        // Colors
        src_colors = m_cachedMeshInfoVertexData[meshIndex].colors32;
        dest_colors = m_TextMeshPro.textInfo.meshInfo[meshIndex].colors32;

        dest_colors[lastVertexIndex + 0] = src_colors[lastVertexIndex + 0];
        dest_colors[lastVertexIndex + 1] = src_colors[lastVertexIndex + 1];
        dest_colors[lastVertexIndex + 2] = src_colors[lastVertexIndex + 2];
        dest_colors[lastVertexIndex + 3] = src_colors[lastVertexIndex + 3];


        // UVs0
        src_uvs0 = m_cachedMeshInfoVertexData[meshIndex].uvs0;
        dest_uvs0 = m_TextMeshPro.textInfo.meshInfo[meshIndex].uvs0;

        dest_uvs0[lastVertexIndex + 0] = src_uvs0[lastVertexIndex + 0];
        dest_uvs0[lastVertexIndex + 1] = src_uvs0[lastVertexIndex + 1];
        dest_uvs0[lastVertexIndex + 2] = src_uvs0[lastVertexIndex + 2];
        dest_uvs0[lastVertexIndex + 3] = src_uvs0[lastVertexIndex + 3];


        // UVs2
        src_uvs2 = m_cachedMeshInfoVertexData[meshIndex].uvs2;
        dest_uvs2 = m_TextMeshPro.textInfo.meshInfo[meshIndex].uvs2;

        dest_uvs2[lastVertexIndex + 0] = src_uvs2[lastVertexIndex + 0];
        dest_uvs2[lastVertexIndex + 1] = src_uvs2[lastVertexIndex + 1];
        dest_uvs2[lastVertexIndex + 2] = src_uvs2[lastVertexIndex + 2];
        dest_uvs2[lastVertexIndex + 3] = src_uvs2[lastVertexIndex + 3];

        // Update Geometry
        m_TextMeshPro.UpdateVertexData(TMP_VertexDataUpdateFlags.All);
    }
}
