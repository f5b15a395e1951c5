/*
 * Keeps a section's children in draw order by local y, higher y first and lower y later, and
 * tracks moving trains parented under the same transform. Obstacles are sorted on setup. Each
 * frame, trains whose y changed, or all of them after an obstacle sort, are moved to the matching
 * sibling index. Trains that reach the lowest child of the next section are handed to that
 * section's sorter.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using LansaLix;

public class MapObstacleSorter : MonoBehaviour
{
    private Dictionary<Transform, float> lastTrainPositions = new Dictionary<Transform, float>();
    private List<Transform> trainsToSort = new List<Transform>();

    private bool trainResortRequired;
    private MapObstacleSorter nextSectionSorter;
    
    public void Reset()
    {
        lastTrainPositions.Clear();
    }

    public void Initialize(List<Transform> obstaclesToAdd = null)
    {
        Reset();
        // A null or empty list still sorts the existing children.
        if (obstaclesToAdd != null && obstaclesToAdd.IsNullOrEmpty() == false)
        {
            foreach (Transform obstacle in obstaclesToAdd)
            {
                obstacle.SetParent(transform);
            }
        }            
        SortObstacles();
    }

    public void InitNextSectionSorter(MapObstacleSorter setNextSectionSorter)
    {
        nextSectionSorter = setNextSectionSorter;
    }
    
    public void SortObstacles()
    {
        List<Transform> siblings = new List<Transform>();
        // The children are copied to a list first, so reordering siblings does not disturb the
        // iteration.
        foreach (Transform child in transform)
        {
            siblings.Add(child);
        }
        
        siblings.Sort((left, right) => left.localPosition.y.CompareTo(right.localPosition.y));
        
        // Moving each child to the front in ascending y leaves the highest y first: children at y
        // 10, 30, 20 end up ordered 30, 20, 10.
        foreach (Transform sibling in siblings)
        {
            sibling.transform.SetAsFirstSibling();
        }
        
        // Forces every tracked train to be placed again on the next Update, because the obstacle
        // order changed.
        trainResortRequired = true;
    }

    public void AddTrain(Transform train)
    {
        if (!lastTrainPositions.ContainsKey(train))
        {
            lastTrainPositions.Add(train, train.localPosition.y);
            train.SetParent(transform);
            SortTrain(train);
        }
    }

    public void RemoveTrain(Transform train)
    {
        lastTrainPositions.Remove(train);
    }

    void Update()
    {
        MoveTrainsToNextSection();
        
        trainsToSort.Clear();
        
        foreach (var (train, lastTrainPosition) in lastTrainPositions)
        {
            if (trainResortRequired || train.localPosition.y != lastTrainPosition)
            {
                trainsToSort.Add(train);
            }
        }
        
        foreach (Transform train in trainsToSort)
        {
            lastTrainPositions[train] = train.localPosition.y;
            SortTrain(train);
        }

        trainResortRequired = false;
    }

    private void SortTrain(Transform train)
    {
        // Counts the other children at or above the train's y until the first lower one, and uses
        // that count as the new index. This relies on those children already being in descending y
        // order. For others at 30, 20, 10 and a train at 15, the index is 2, between 20 and 10.
        int siblingIndex = 0;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform neighbor = transform.GetChild(i);
            if (neighbor == train) continue;

            if (neighbor.localPosition.y < train.localPosition.y)
                break;

            siblingIndex++;
        }

        train.SetSiblingIndex(siblingIndex);
    }

    private void MoveTrainsToNextSection()
    {
        if (nextSectionSorter != null)
        {
            // Overlapping trains are collected in a pooled list, then dropped here and added to
            // the next sorter, which reparents and places them.
            using (GenericPools.GetList<Transform>(out var trainsToMove))
            {
                foreach (var kvp in lastTrainPositions)
                {
                    var train = kvp.Key;

                    if (nextSectionSorter.DoesTrainOverlap(train))
                    {
                        trainsToMove.Add(train);
                    }
                }

                foreach (var train in trainsToMove)
                {
                    RemoveTrain(train);
                    nextSectionSorter.AddTrain(train);
                }
            }
        }
    }
    
    private bool DoesTrainOverlap(Transform train)
    {
        if (transform.childCount == 0) return false;

        // After sorting, the last child is the lowest one. A child or train without a
        // RectTransform counts as not overlapping.
        var lastChild = transform.GetChild(transform.childCount - 1) as RectTransform;
        if (lastChild == null) return false;

        var trainRect = train as RectTransform;
        if (trainRect == null) return false;

        // get the y coordinate if the top of the train rect in world space using 
        // Rect.y is position of the bottom
        // Rect.y + Rect.height = top
        float trainTopWorldY = trainRect.TransformPoint(0, trainRect.rect.yMax, 0).y;
        float unitBottomWorldY = lastChild.TransformPoint(0, lastChild.rect.yMin, 0).y;

        // A train overlaps once its top has reached or passed the bottom of that lowest child in
        // world y.
        return trainTopWorldY >= unitBottomWorldY;
    }
}
