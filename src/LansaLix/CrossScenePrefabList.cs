using System;
using System.Collections.Generic;
using UnityEngine;

namespace LansaLix {
	[CreateAssetMenu( menuName = "Hades/CrossScenePrefabList", order = 2504 )]
	public class CrossScenePrefabList : ScriptableObject {
		/// <summary>
		/// Flags enum: bits may be combined on one item. An item with None has no restriction and
		/// always passes the platform check.
		/// </summary>
		[Flags]
		public enum PlatformRestrictions {
			None             = 0,
			SteamEnabled     = 1 << 0,
			StandaloneDesktop = 1 << 2,
			DevelopmentBuild = 1 << 4
		}

		[Serializable]
		public class PrefabItem {
			public PlatformRestrictions restriction;
			public GameObject prefab;
		}

		[SerializeField] List<PrefabItem> _crossScenePrefabList;
		public List<PrefabItem> toList => _crossScenePrefabList;

		// return true if this item should be created, false if this
		// item should be skipped
		public bool ShouldInstantiatePrefab( PrefabItem entry ) {
			PlatformRestrictions restrictions = entry.restriction;

			// DevelopmentBuild is checked separately because the platform mask is not used for it;
			// a dev-only entry is skipped in any non-development build.
			if( restrictions.HasFlag( PlatformRestrictions.DevelopmentBuild ) && !CoreUtil.IsDevelopmentBuild() ) {
				return false;
			}

			// remove the DevelopmentBuild flag, we don't need it from here on
			restrictions &= ~PlatformRestrictions.DevelopmentBuild;

			// Only the platform bits are left here, so the item passes when every bit it asks for
			// is also in the allowed mask. For example SteamEnabled|StandaloneDesktop against an
			// allowed mask with only StandaloneDesktop fails.
			PlatformRestrictions platformAllowed = AppManager.PlatformServices.GetPlatformRestrictionsAllowed();

			// all restrictions must pass
			return (restrictions & platformAllowed) == restrictions;
		}
	}
}
