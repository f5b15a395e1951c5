/*
 * On activation, plays the button sound through a signal and opens the configured url with
 * Application.OpenURL. ApplyScreenInput activates only when the button accepts the input.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GameUISelectableButton))]
public class UrlButton : MonoBehaviour, IGameUISubComponent
{
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton button;

	[SerializeField]
	private string url = string.Empty;

	public virtual void Activate()
	{
		SoundManager.PlayButtonActivatedSfxSignal.Dispatch(GetComponent<GameUISelectableButton>());
		GoToUrl();
	}

	protected void GoToUrl()
	{
		Application.OpenURL(url);
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			Activate();
			return true;
		}

		return false;
	}
}
