// Stand-in for the PathCreation (Bezier path) plug-in's VertexPath: a polyline in the creator's local space, sampled by fraction of its length.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathCreation
{
    public class VertexPath
    {
        private readonly Vector3[] points;
        private readonly float[] cumulativeLengths;

        public VertexPath(IList<Vector3> localPoints, bool isClosedLoop)
        {
            int count = localPoints.Count;
            points = new Vector3[isClosedLoop && count > 1 ? count + 1 : count];
            for (int i = 0; i < count; i++)
            {
                points[i] = localPoints[i];
            }
            if (points.Length > count)
            {
                points[count] = localPoints[0];
            }

            cumulativeLengths = new float[points.Length];
            for (int i = 1; i < points.Length; i++)
            {
                cumulativeLengths[i] = cumulativeLengths[i - 1] + Vector3.Distance(points[i - 1], points[i]);
            }
            length = points.Length > 0 ? cumulativeLengths[points.Length - 1] : 0f;
        }

        /// <summary>Total length of the path in local units.</summary>
        public readonly float length;

        /// <summary>
        /// The point at fraction t (0 = start, 1 = end) of the path's length; values outside 0..1
        /// wrap, bounce back or stop at the end as the instruction says.
        /// </summary>
        public Vector3 GetPoint(float t, EndOfPathInstruction endOfPathInstruction = EndOfPathInstruction.Loop)
        {
            if (points.Length == 0)
            {
                return Vector3.zero;
            }

            switch (endOfPathInstruction)
            {
                case EndOfPathInstruction.Loop:
                    t -= (float)Math.Floor(t);
                    break;
                case EndOfPathInstruction.Reverse:
                    t -= 2f * (float)Math.Floor(t * 0.5f);
                    if (t > 1f)
                    {
                        t = 2f - t;
                    }
                    break;
                default:
                    t = Math.Max(0f, Math.Min(1f, t));
                    break;
            }

            float distance = t * length;
            int index = Array.BinarySearch(cumulativeLengths, distance);
            if (index >= 0)
            {
                return points[index];
            }

            // BinarySearch gives the complement of the first larger entry: the segment ends there.
            int end = ~index;
            if (end >= points.Length)
            {
                return points[points.Length - 1];
            }
            int start = end - 1;
            float segmentLength = cumulativeLengths[end] - cumulativeLengths[start];
            float along = segmentLength > 0f ? (distance - cumulativeLengths[start]) / segmentLength : 0f;
            return Vector3.Lerp(points[start], points[end], along);
        }
    }
}
