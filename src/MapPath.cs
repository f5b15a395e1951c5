/*
 * Turns a section position into a world point. The section index picks a map section and its train
 * path by index, and the travel state picks how far along it to go: 0 when entering, the centre
 * offset while visiting, and 1 when leaving. Out-of-range section indices are clamped to the first
 * or last section.
 */
using PathCreation;
using System.Collections.Generic;
using UnityEngine;

public class MapPath : MonoBehaviour
{
    private List<MapSection> sections = new List<MapSection>();

    public void Initialize(List<MapSection> mapSections)
    {
        sections = mapSections;
    }

    public Vector3 GetPosition(SectionPos point)
    {
        return GetPosition(point, GetDistanceAlongPath(point));
    }

    public Vector3 GetPosition(SectionPos point, float distanceAlongPath)
    {
        PathCreator path = GetPath(point);
        // With Stop, positions past either end stay at that end point.
        Vector3 localPosition = path.path.GetPoint(distanceAlongPath, EndOfPathInstruction.Stop);
        return path.transform.TransformPoint(localPosition);
    }
    
    public PathCreator GetPath(SectionPos point)
    {
        int section = point.section;
        // With 3 sections, -1 becomes 0 and 5 becomes 2.
        if (!CoreUtil.INRANGE(section, 0, sections.Count - 1))
        {
            section = Mathf.Clamp(section, 0, sections.Count - 1);
        }
        return sections[section].GetTrainPath(point.pathIndex);
    }

    public float GetDistanceAlongPath(SectionPos point)
    {
        switch (point.travelState)
        {
            case TravelState.Entering:
                return 0;
            case TravelState.Visiting:
                return point.centerOffset;
            case TravelState.Leaving:
            default:
                return 1;
        }
    }
    
    public struct SectionPos
    {
        public int section;
        public TravelState travelState;
        public int pathIndex;
        public float centerOffset;

        public SectionPos(int section, TravelState travelState = TravelState.Visiting, int pathIndex = 0, float centerOffset = 0.5f)
        {
            this.section = section;
            this.travelState = travelState;
            this.pathIndex = pathIndex;
            this.centerOffset = centerOffset;
        }

        /// <summary>
        /// Section and travel state must match. The path index is ignored when leaving, and
        /// centerOffset is never compared.
        /// </summary>
        public bool Equals(SectionPos other)
        {
            return other.section == section && other.travelState == travelState && (other.pathIndex == pathIndex || atBattle) ;
        }

        public bool atBattle => travelState == TravelState.Leaving;

        public void SetCenterOffset(float offset)
        {
            centerOffset = offset;
        }
    }

    public enum TravelState
    {
        Entering,
        Visiting,
        Leaving
    }
}
