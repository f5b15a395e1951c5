/*
 * Shows a formatted label only in the environments allowed below and hides its whole object
 * otherwise. It keeps the text it built so other code can add debug text to it.
 */
using LansaLix;
using System.IO;
using TMPro;
using UnityEngine;

public sealed class VersionLabel : MonoBehaviour
{
	[SerializeField] private TMP_Text label;
	[SerializeField]
	private string format;
	private string content;

	private void Start()
	{
		bool isEnabled;

		// Development always shows the label. Production needs a demo build and the feedback
		// prompt allowed. Any other environment needs only the feedback prompt allowed.
		switch ( AppManager.EnvironmentConfig.Environment )
		{
			case EnvironmentConfig.NetworkEnvironment.Development:
				isEnabled = true;
				break;
			case EnvironmentConfig.NetworkEnvironment.Production:
				isEnabled = CoreUtil.IsDemoBuild() && AppManager.PlatformServices.IsFeedbackCtaAllowed();
				break;
			default:
				isEnabled = AppManager.PlatformServices.IsFeedbackCtaAllowed();
				break;
		}
		gameObject.SetActive( isEnabled );
		if(isEnabled)
		{
			string changelist = "SS";
			// If this file exists, its first line replaces the default value given to the format
			// string.
			var assignedInPreBuild = Path.Combine( Application.streamingAssetsPath, "watermark.txt" );
			if ( File.Exists( assignedInPreBuild ) )
			{
				using (StreamReader stream = new StreamReader( assignedInPreBuild ))
				{
					changelist = stream.ReadLine();
				}
			}
			content = string.Format( format, changelist );
			label?.SetTextSafe(content);
		}
		
	}
	/// <summary>
	/// Before Start builds content, only debugText shows, because content is still null.
	/// </summary>
	public void AppendDebugText( string debugText )
	{
		label?.SetTextSafe(content + debugText);
	}
	
}
