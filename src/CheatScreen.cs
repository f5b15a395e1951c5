#if LANSALIX_CHEATS_ALLOWED
using System.Collections.Generic;
using System.Linq;
using TMPro;

using UnityEngine;
using UnityEngine.UI;
using LansaLix;
using LansaLix.Logging;

public sealed class CheatScreen : UIScreen, IProvider
{
	public enum LayoutGroup
	{
		Global,
		Metagame,
		Run,
		Map,
		Battle
	}
	
	[SerializeField]
	private GameUISelectableButton cheatButton;
	[SerializeField]
	private Transform metagameContent;
	[SerializeField]
	private Transform runContent;
	[SerializeField]
	private Transform mapContent;
	[SerializeField]
	private Transform battleContent;
	[SerializeField]
	private Transform globalContent;
	
	[SerializeField]
	private ScreenDialog _cheatScreenDialog;

	[SerializeField] 
	private SaveDataManipulationScreenDialog _saveDataManipulationDialog;
	[SerializeField] 
	private EventCheatScreenDialog _eventCheatDialog;
	
	
	public delegate void CheatTriggerDelegate();
	private class Cheat
	{
		public GameUISelectableButton button;
		public string label;
		public string category;
		public CheatTriggerDelegate trigger;
		public bool closeCheatScreenOnTrigger;

		public Cheat(GameUISelectableButton setButton, string setLabel, string setCategory, CheatTriggerDelegate setTrigger, bool setCloseCheatScreenOnTrigger)
		{
			button = setButton;
			label = setLabel;
			category = setCategory;
			trigger = setTrigger;
			closeCheatScreenOnTrigger = setCloseCheatScreenOnTrigger;
		}
	}

	private List<Cheat> cheats = new List<Cheat>();

	private SaveManager _saveManager;
	private IPlatformServices _platformServices;
	
	protected override void Start()
	{
		base.Start();

		DepInjector.AddProvider( this );
	}

	public override IGameUIComponent GetDefaultGameUISelectable()
	{
		return cheats.GetValueOrDefault( 0 )?.button;
	}

	public void OpenEventDialog()
	{
		_eventCheatDialog.Open();
	}

	public void OpenSaveManipulationDialog()
	{
		_saveDataManipulationDialog.Open();
	}
	
	protected override void OnDestroy()
	{
		base.OnDestroy();
		
		DepInjector.Remove<CheatScreen>( this );
	}

	public override ScreenName GetScreenName()
	{
		return ScreenName.Cheat;
	}

	public override ScreenManager.ScreenPriority GetScreenPriority()
	{
		return ScreenManager.ScreenPriority.AboveHud;
	}

	public override bool ApplyScreenInput( CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID )
	{
		if( _saveDataManipulationDialog.gameObject.activeSelf )
		{
			return _saveDataManipulationDialog.ApplyScreenInput( mapping, triggeredUI, triggeredMappingID );
		}
		
		if ( _eventCheatDialog.gameObject.activeSelf )
		{
			return _eventCheatDialog.ApplyScreenInput( mapping, triggeredUI, triggeredMappingID );
		}
		
		if ( _cheatScreenDialog.ApplyScreenInput( mapping, triggeredUI, triggeredMappingID ) )
		{
			return true;
		}
		
		if( InputHelper.IsCloseInput( triggeredMappingID ) || triggeredMappingID == InputManager.Controls.Cheat )
		{
			Close();
		}
		else if( InputHelper.IsClickInput( triggeredMappingID, mapping ) )
		{
			var button = triggeredUI as Button;
			if( button )
			{
				TriggerCheat( cheats.FirstOrDefault( c => c.button == button ) );
			}
		}
		
		return true;
	}

	private void TriggerCheat( Cheat cheat )
	{
		if( cheat != null )
		{
			Log.Info(LogGroups.Gameplay, "trigger cheat [" + cheat.label + "]");
			cheat.trigger();
			if( cheat.closeCheatScreenOnTrigger )
			{
				screenManager.SetScreenActive( GetScreenName(), active: false );
			}
		}
	}

	public void Relabel( string labelOld, string labelNew )
	{
		Cheat cheat = cheats.Find( c => c.label == labelOld );
		if( cheat != null )
		{
			cheat.label = labelNew;
			TextMeshProHelper.SetTextSafe( cheat.button.GetComponentInChildren<TMP_Text>(), labelNew, true );
		}
	}

	public void AddCheat( string label, string category, CheatTriggerDelegate cheatTriggerDelegate, bool closeCheatScreenOnTrigger = false, LayoutGroup layoutGroup = LayoutGroup.Metagame )
	{
		Transform[] contents = { globalContent, metagameContent, runContent, mapContent, battleContent };
		GameUISelectableButton button = Instantiate( cheatButton, contents[(int)layoutGroup] );
		TextMeshProHelper.SetTextSafe( button.GetComponentInChildren<TMP_Text>(), label, true );
		cheats.Add( new Cheat( button, label, category, cheatTriggerDelegate, closeCheatScreenOnTrigger ) );
	}

	public void RemoveCheats( string category )
	{
		for( int i = cheats.Count - 1; i >= 0 ; i-- )
		{
			if( cheats[i].category == category )
			{
				if( cheats[i].button )
				{
					Destroy( cheats[i].button.gameObject );
				}
				cheats.RemoveAt( i );
			}
		}
	}

	public override void NewProviderAvailable( IProvider newProvider )
	{
		base.NewProviderAvailable( newProvider );
		DepInjector.MapProvider( newProvider, ref _saveManager );
		DepInjector.MapProvider( newProvider, ref _platformServices );
	}
}
#endif
