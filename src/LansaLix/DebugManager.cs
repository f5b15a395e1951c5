/*
 * Keeps a static handle to the live debug component so that static properties can reach its
 * toggles. It registers with DepInjector to receive a SoundManager as providers come and go.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LansaLix
{
	public class DebugManager : MonoBehaviour, IClient
	{
		[SerializeField]
		Transform rootTransform;
		[SerializeField]
		TMP_Text text;

		/// <summary>
		/// Set by the most recent Awake; OnDestroy undoes only the DepInjector registration, not
		/// this field.
		/// </summary>
		static DebugManager inst;
		static SoundManager soundManager;

		bool showDebugSfx = false;
		bool showBundles = false;
		List<string> listOfPlayingSfx = new List<string>();
		List<string> bundlesLoaded = new List<string>();
		Dictionary<string, float> bundleTimeLoaded = new Dictionary<string, float>();

		void Awake()
		{
			inst = this;
			DepInjector.AddClient( this );
		}

		void OnDestroy()
		{
			DepInjector.Remove( this );
		}

		public void NewProviderAvailable( IProvider newProvider )
		{
			// Passes the static field by ref, so DepInjector writes it directly; ProviderRemoved
			// unmaps it the same way.
			DepInjector.MapProvider( newProvider, ref soundManager );
		}

		public void NewProviderFullyInstalled( IProvider provider )
		{
		}

		public void ProviderRemoved( IProvider removeProvider )
		{
			DepInjector.UnmapProvider( removeProvider, ref soundManager );
		}

		public static bool IsShowingBundles
		{
			// Reads false when no instance exists, and in that case the setter does nothing.
			get => inst?.showBundles ?? false;
			set
			{
				if( inst != null )
				{
					inst.showBundles = value;
				}
			}
		}
	}
}
