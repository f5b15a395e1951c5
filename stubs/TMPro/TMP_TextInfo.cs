// Stand-in for the TextMesh Pro plug-in's text info: characters, lines, links and the per-character quads that the stand-in lays out on a simple grid.
using System;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Holds only the fields this stub's layout sets; TextMesh Pro's character info also carries
    /// the other corners, font metrics and style data, which are absent here.
    /// </summary>
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public int lineNumber;
        public int materialReferenceIndex;
        public int vertexIndex;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float length;
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string linkId;

        public string GetLinkID() => linkId ?? string.Empty;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Vector2[] uvs0;
        public Vector2[] uvs2;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int lineCount;
        public int linkCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
        public TMP_MeshInfo[] meshInfo = Array.Empty<TMP_MeshInfo>();

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }

        /// <summary>A deep copy of the mesh data, to restore vertices from later.</summary>
        public TMP_MeshInfo[] CopyMeshInfoVertexData()
        {
            var copy = new TMP_MeshInfo[meshInfo.Length];
            for (int i = 0; i < meshInfo.Length; i++)
            {
                copy[i] = new TMP_MeshInfo
                {
                    vertices = (Vector3[])meshInfo[i].vertices?.Clone(),
                    uvs0 = (Vector2[])meshInfo[i].uvs0?.Clone(),
                    uvs2 = (Vector2[])meshInfo[i].uvs2?.Clone(),
                    colors32 = (Color32[])meshInfo[i].colors32?.Clone()
                };
            }
            return copy;
        }
    }
}
