/*
 * Builds descriptions for translators of the placeholders in a localized term's main text. Refresh
 * scans the first language's text with one regex, sorts each placeholder into a ParamType, and
 * keeps the stored Param list aligned by position, so a hand-written description survives while
 * its placeholder text and type are unchanged. Each Param reports whether it is complete and
 * produces its own description, where null means incomplete. GenerateDescription combines any
 * replacement header, the trigger description and one line per param into a single block.
 * Replacement lookups use the first LocalizationGlobalParameterHandler registered with I2's
 * LocalizationManager.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using I2.Loc;
using LansaLix.Logging;
using UnityEngine;

[System.Serializable]
public class GeneratedTermDesc
{
	/// <summary>
	/// The member names double as group names in _regexParam, because Refresh looks groups up with
	/// ToString(). Renaming a member therefore breaks classification.
	/// </summary>
	public enum ParamType
	{
		Number = 0,
		Formatting,
		Replacement,
		Story,
		InkInsertion,
		ControllerButton
	}

	[System.Serializable]
	public class Param
	{
		/// <summary>
		/// Holds the raw matched placeholder text, brackets included, exactly as it appears in the
		/// term.
		/// </summary>
		public string param;
		public ParamType type;
		public string desc;

		public Param(string param, ParamType type)
        {
			this.param = param;
			this.type = type;
			this.desc = string.Empty;
        }
		
		/// <summary>
		/// Formatting and InkInsertion placeholders have no automatic description, so a person must
		/// type one into desc.
		/// </summary>
		public bool IsManuallyEnteredDescription()
        {
			return type is ParamType.Formatting or ParamType.InkInsertion;
        }

        /// <summary>
        /// Returns null for non-Replacement params and when no parameter handler is registered.
        /// </summary>
        public ReplacementStringData GetReplacementStringData()
		{
			if (type != ParamType.Replacement)
            {
				return null;
            }
			
			var localizeParamsManager = FindLocalizationGlobalParameterHandler();
			if (localizeParamsManager == null)
			{
				return null;
			}
			
			return localizeParamsManager.LookupReplacement(GetInnerParam());
		}

		public StoryChoiceData.PreviewType GetStoryType()
		{
			// The word before the colon is parsed, ignoring case, into a PreviewType. For example,
			// "{Card:x}" gives Card, while unknown words or non-Story params give None.
			return type == ParamType.Story && System.Enum.TryParse(GetInnerParam(), true, out StoryChoiceData.PreviewType result) ? result : StoryChoiceData.PreviewType.None;
		}

		/// <summary>
		/// Strips the opening brackets and returns the text up to the closing bracket. For example,
		/// "{[trait]}" gives "trait" and "[foo]" gives "foo". Story params instead yield the word
		/// before the colon. If nothing matches, group 1 is empty, so the result is "".
		/// </summary>
		public string GetInnerParam()
		{
			var regX = type == ParamType.Story ? _regexInnerStoryParam : _regexInnerParam;
			var match = regX.Match(param);
			var group = match.Groups[1];
			return group.Value;
		}

		public bool IsComplete()
		{
			if (IsManuallyEnteredDescription())
			{
				return !string.IsNullOrWhiteSpace(desc);
			}

			// These types use fixed sample text, so they need no input.
			if (type is ParamType.Number or ParamType.ControllerButton)
			{
				return true;
			}

			if (type == ParamType.Replacement)
			{
				var replacement = GetReplacementStringData();
				// A replacement counts as complete only once its target text key has a
				// translation.
				return replacement != null && replacement.ReplacementTextKey.HasTranslation();
			}

			if (type == ParamType.Story)
			{
				var storyType = GetStoryType();
				return storyType != StoryChoiceData.PreviewType.None;
			}

			return false;
		}

		public string GenerateDescription()
        {
            // Incomplete params fall through to null. Complete ones get either the typed desc,
            // fixed sample text, or the localized replacement text.
            if (IsComplete())
            {
	            if (IsManuallyEnteredDescription())
	            {
		            return desc;
	            }
	            
	            if (type == ParamType.Number)
	            {
		            return "A number";
	            }

	            if (type == ParamType.ControllerButton)
	            {
		            return "An image of a button.  For example: <sprite name=\"XboxOne_A\">";
	            }

                if (type == ParamType.Replacement)
                {
	                var replacement = GetReplacementStringData();
	                return replacement.ReplacementTextKey.Localize();
                }

                if (type == ParamType.Story)
                {
	                var storyType = GetStoryType();

	                if (storyType == StoryChoiceData.PreviewType.Card)
	                {
		                return "A card name.  For example: Trap Chute";
	                }
	                else if (storyType == StoryChoiceData.PreviewType.Relic)
	                {
		                return "A blessing name.  For example: Pyre Hungry";
	                }
	                else if (storyType == StoryChoiceData.PreviewType.Relic_Name)
	                {
		                return "A blessing name.  For example: Pyre Hungry";
	                }
	                else if (storyType == StoryChoiceData.PreviewType.Upgrade)
	                {
		                return "An upgrade name.  For example: Monster Railspike";
                    }
	                else if (storyType == StoryChoiceData.PreviewType.DelayedEnhanceReward)
	                {
		                return "An upgrade name.  For example: Monster Railspike";
	                }
	                else
	                {
		                // A complete Story type that is not listed above yields an empty string
		                // rather than null, so no warning is logged for it.
		                return string.Empty;
	                }
                }
            }

            return null; // NULL means incomplete
		}
		
		/// <summary>
		/// The "{[" alternative comes first so that both brackets are consumed before the capture
		/// starts.
		/// </summary>
		private static readonly Regex _regexInnerParam = new Regex(@"(?:{\[|{|\[)([^\]}]*)");
		private static readonly Regex _regexInnerStoryParam = new Regex(@"(?i){([a-z]+):", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
	}
	/// <summary>
	/// Kept in the same order as the placeholders in the term text, because Refresh compares
	/// entries by index.
	/// </summary>
	public List<Param> 	paramDescs = new List<Param>(4);
	[System.NonSerialized]
	public string 		triggerDesc = string.Empty;
	
	/// <summary>
	/// A shared empty instance. Its list is still mutable.
	/// </summary>
	public static readonly GeneratedTermDesc Null = new GeneratedTermDesc();
	
	public GeneratedTermDesc()
	{
	}
	
	public GeneratedTermDesc(List<Param> setParamDescs)
    {
		// Copies the list, so later changes to the caller's list do not affect this one. The Param
		// objects themselves are shared.
		paramDescs = new List<Param>(setParamDescs);
    }

	/// <summary>
	/// A term with no placeholders counts as complete.
	/// </summary>
	public bool IsComplete()
	{
		foreach(var paramDesc in paramDescs)
		{
			if (!paramDesc.IsComplete())
            {
				return false;
            }
		}

		return true;
	}

	public void Refresh(TermData termData)
	{
		// Only the first language's main text is scanned for placeholders.
		var desc = new TextPlurals(termData.Languages[0]).GetMainText();
		var matches = _regexParam.Matches(desc);
		for (int i = 0; i < matches.Count; i++)
		{
			var match = matches[i];
			string param = match.Value;

			// Only one top-level alternative of _regexParam can match, so at most one named group
			// succeeds. Formatting is the default. For example, "[effect0.power]" is Number, "{0}"
			// is Formatting, "{card:x}" is Story, and "[foo]" is Replacement.
			var paramType = ParamType.Formatting;
			if (match.Groups[ParamType.Number.ToString()].Success)
			{
				paramType = ParamType.Number;
			}

			if (match.Groups[ParamType.ControllerButton.ToString()].Success)
			{
				paramType = ParamType.ControllerButton;
			}
			
			if (match.Groups[ParamType.Replacement.ToString()].Success)
			{
				paramType = ParamType.Replacement;
			}
			
			if (match.Groups[ParamType.Story.ToString()].Success)
			{
				paramType = ParamType.Story;
			}

			if (match.Groups[ParamType.InkInsertion.ToString()].Success)
			{
				paramType = ParamType.InkInsertion;
			}

			// A changed placeholder text or type at this position replaces the entry with a fresh
			// Param, which discards the old hand-entered desc.
			if (i >= paramDescs.Count || paramDescs[i].param != param || paramDescs[i].type != paramType)
            {
                var paramDesc = new Param(param, paramType);
                if (i < paramDescs.Count)
				{
                    paramDescs[i] = paramDesc; // replace old user entered description params
				}
                else
				{
                    paramDescs.Add(paramDesc); // add new params
                }
            }
		}

		if (matches.Count < paramDescs.Count)
        {
			// remove old params
			paramDescs.RemoveRange(matches.Count, paramDescs.Count - matches.Count);
        }
	}
	
	/// <summary>
	/// Produces a leading newline, an optional replacement header, the trigger description, then
	/// one "param: description" line per placeholder. Missing descriptions are written as empty and
	/// can optionally be logged as warnings.
	/// </summary>
	public string GenerateDescription(TermData termData, bool logWarnings = false)
	{
		var result = new System.Text.StringBuilder(64);
		
		var localizeParamsManager = FindLocalizationGlobalParameterHandler();
		// The header is written when this term is itself the replacement text for some keyword.
		var replacementStringData = localizeParamsManager?.LookupReplacementByTextKey(termData.Term);
		if (replacementStringData != null)
		{
			result.Append("This is the replacement text for: [");
			result.Append(replacementStringData.Keyword);
			result.Append("]");
			result.Append(System.Environment.NewLine);
		}

		if (!string.IsNullOrEmpty(triggerDesc))
		{
			result.Append(triggerDesc);
			result.Append(System.Environment.NewLine);
		}
		
		foreach (var paramDesc in paramDescs)
		{
			var generatedParamDesc = paramDesc.GenerateDescription();

			if (generatedParamDesc == null && logWarnings)
			{
				Log.Warning(LogGroups.Localization,
							"Generating Term Description: Param " + paramDesc.param + " of Term " + termData.Term + " has a missing description.");
			}
			
			generatedParamDesc ??= string.Empty;
			result.Append(paramDesc.param);
			result.Append(": ");
			result.Append(generatedParamDesc);
			result.Append(System.Environment.NewLine);
		}

		if (result.Length > 0)
		{
			result.Insert(0, System.Environment.NewLine);
		}
		
		return result.ToString();
	}

	/// <summary>
	/// Alternatives are tried left to right: known numeric keywords, then Controls., then
	/// inkinsert, then {digits}, then {word:...}. Any other bracketed text falls through to
	/// Replacement.
	/// </summary>
	private static readonly Regex _regexParam = new Regex(@"(?i)(?<Number>{?\[(?:effect|paramint|dynamicint|codeint|statusmultiplier|trait|upgrade|power|secondarypower|triggereffect|status|bonusdamage|bonusequipment|bonushp|costreduction|costreductionabs|charactertrigger|bonussize|trigger|roommodifier)[^\]]*]}?)|(?<ControllerButton>{?\[Controls\.[^\]]*]}?)|(?<InkInsertion>{?\[inkinsert[^\]]*]}?)|(?<Formatting>{\d+})|(?<Story>{[a-z]+:[^}]*})|(?<Replacement>{?\[[^\]]+]}?)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

	/// <summary>
	/// Initializes the LocalizationManager first so that its parameter managers are populated.
	/// Returns the first matching handler, or null if there is none.
	/// </summary>
	public static LocalizationGlobalParameterHandler FindLocalizationGlobalParameterHandler()
	{
		LocalizationManager.InitializeIfNeeded();
		foreach (var paramsManager in LocalizationManager.ParamManagers)
		{
			var localizeParamsManager = paramsManager as LocalizationGlobalParameterHandler;
			if (localizeParamsManager != null)
			{
				return localizeParamsManager;
			}
		}

		return null;
	}
}
