// Stand-in for the PathCreation (Bezier path) plug-in's PathCreator: the component holding a path's points in its local space.
using System.Collections.Generic;
using UnityEngine;

namespace PathCreation
{
    public class PathCreator : MonoBehaviour
    {
        [SerializeField]
        private List<Vector3> points = new List<Vector3>();

        [SerializeField]
        private bool isClosed;

        private VertexPath vertexPath;

        public VertexPath path => vertexPath ??= new VertexPath(points, isClosed);
    }
}
