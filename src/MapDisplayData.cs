/*
 * Asset that lists display settings for each map section in order. Each entry has a localized name
 * key and two comma-separated strings of slot numbers, which are parsed into integer lists every
 * time they are requested.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/MapDisplayData", fileName = "MapDisplayData", order = 2304)]
public sealed class MapDisplayData : ScriptableObject
{
	[Serializable]
	public sealed class SectionDisplayData
	{
		[SerializeField, LocalizedTextKey(true, true)] private string sectionNameKey = string.Empty;
		[SerializeField]
		private string leftNodeSlotOrder = string.Empty;
		[SerializeField]
		private string rightNodeSlotOrder = string.Empty;

		public string SectionNameKey => sectionNameKey;

		public IReadOnlyList<int> GetLeftNodeSlotOrder() => GetNodeList(leftNodeSlotOrder);
		public IReadOnlyList<int> GetRightNodeSlotOrder() => GetNodeList(rightNodeSlotOrder);
		
		/// <summary>
		/// Each call builds a new list. Pieces that don't parse as integers after trimming are
		/// dropped, so "2, x,5" gives [2, 5] and an empty string gives an empty list.
		/// </summary>
		private IReadOnlyList<int> GetNodeList(string order)
		{
			List<int> list = new List<int>();
			foreach (string line in order.Split(','))
			{
				if (int.TryParse(line.Trim(), out int slot))
				{
					list.Add(slot);
				}
			}

			return list;
		}
	}
	
	[SerializeField] private List<SectionDisplayData> sectionDisplayData = new List<SectionDisplayData>();

	public IReadOnlyList<SectionDisplayData> DisplayData => sectionDisplayData;
}
