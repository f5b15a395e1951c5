/*
 * Compares a previous export's English column with the current language source to classify each
 * row for a new export. Init must run first: it records each replacement keyword's current text
 * under its loc key. AddPreviousEnglish is then fed once per old export row; it stores the old
 * English by key column and marks replacement strings whose text changed. IsEnglishSame and
 * GetReplacementStringInstructionsDesc read both dictionaries to classify a row and to explain
 * changed replacement text.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;


namespace I2.Loc
{
	public sealed class DiffInfo
	{
		public enum IsEnglishSameResult
		{
			Same,
			ForceUnchanged,
			NewEntry,
			EnglishDifferent,
			ReplacementStringDifferent
		}

		/// <summary>
		/// Previous export's English text keyed by key column value; filled only by
		/// AddPreviousEnglish.
		/// </summary>
		private Dictionary<string, string> _dict = new Dictionary<string, string>();
		/// <summary>
		/// One entry per replacement string, keyed by its loc key, so AddPreviousEnglish can match
		/// old rows whose key column equals that loc key.
		/// </summary>
		private Dictionary<string, ReplacementInfo> _replacementInfos = new Dictionary<string, ReplacementInfo>();

		[System.Serializable]
		public sealed class ReplacementInfo
		{
			public string name;
			public string replacementSymbol;
			public string locKey;
			public string textOld;
			public string textNew;
			public bool hasTextOld;
			public bool changed;
		}

		public Dictionary<string, ReplacementInfo> GetReplacementInfos()
		{
			return _replacementInfos;
		}

		public void Init( LanguageSourceData sourceMainNew )
		{
			// A null handler and a null list both lead to the error branch below.
			IEnumerable<ReplacementStringData> strings = GeneratedTermDesc.FindLocalizationGlobalParameterHandler()?.GetReplacementStrings();
			if (strings != null)
			{
				foreach (ReplacementStringData replacementString in strings)
				{
					TermData termData = sourceMainNew.GetTermData(replacementString.ReplacementTextKey, false);
					if (termData == null)
					{
						Debug.LogWarning("DiffInfo.Init: Could not find replacement loc key for " + replacementString.Keyword + ", " + replacementString.ReplacementTextKey);
					}
					else
					{
						ReplacementInfo replacementInfo = new ReplacementInfo();
						replacementInfo.name = replacementString.Keyword;
						// The keyword wrapped in square brackets, e.g. keyword Gold gives
						// "[Gold]", is what the counting helpers search for in text.
						replacementInfo.replacementSymbol = "[" + replacementString.Keyword + "]";
						replacementInfo.locKey = replacementString.ReplacementTextKey;
						replacementInfo.textNew = termData.Languages[0];
						// Dictionary.Add throws if two replacement strings share a loc key.
						_replacementInfos.Add(replacementInfo.locKey, replacementInfo);
					}
				}
			}
			else
			{
				Debug.LogError("DiffInfo.Init: Could not find replacement string list");
			}
		}

		public void AddPreviousEnglish(string keyColumnValue, string englishColumnValue)
		{
			// A duplicate key column is logged and ignored, so the first value added wins.
			if (_dict.ContainsKey(keyColumnValue))
			{
				Debug.LogError("DiffInfo.AddPreviousEnglish: Already has key " + keyColumnValue);
				return;
			}

			_dict.Add(keyColumnValue, englishColumnValue);

			if (_replacementInfos.ContainsKey(keyColumnValue))
			{
				ReplacementInfo replacementInfo = _replacementInfos[keyColumnValue];
				replacementInfo.textOld = englishColumnValue;
				replacementInfo.hasTextOld = true;
				// Changed is computed only here, so replacement infos with no matching old row
				// never count as changed.
				replacementInfo.changed = LocalizationUtilEditorProxy.HasReplacementStringChangedForExport(replacementInfo.textOld, replacementInfo.textNew);
				if (replacementInfo.changed) 
				{
					Debug.Log("DiffInfo: Replacement string changed: " + replacementInfo.name + ", old: " + replacementInfo.textOld + ", new: " + replacementInfo.textNew);
				}
			}
		}

		/// <summary>
		/// Logs replacement strings in three groups: in the old export and unchanged, absent from
		/// it, and in it but changed.
		/// </summary>
		public void Dump()
		{
			Debug.Log("DiffInfo Dump: Replacement strings unchanged:");
			foreach (ReplacementInfo replacementInfo in _replacementInfos.Values)
			{
				if (replacementInfo.hasTextOld && !replacementInfo.changed)
				{
					Debug.Log("    " + replacementInfo.name + ", old: " + replacementInfo.textOld + ", new: " + replacementInfo.textNew);
				}
			}

			Debug.Log("DiffInfo Dump: Replacement strings not in old export:");
			foreach (ReplacementInfo replacementInfo in _replacementInfos.Values)
			{
				if (!replacementInfo.hasTextOld)
				{
					Debug.Log("    " + replacementInfo.name + ", old: <unset>, new: " + replacementInfo.textNew);
				}
			}

			Debug.Log("DiffInfo Dump: Replacement strings changed:");
			foreach (ReplacementInfo replacementInfo in _replacementInfos.Values)
			{
				if (replacementInfo.hasTextOld && replacementInfo.changed)
				{
					Debug.Log("    " + replacementInfo.name + ", old: " + replacementInfo.textOld + ", new: " + replacementInfo.textNew);
				}
			}
		}

		public IsEnglishSameResult IsEnglishSame( string keyColumnValue, string[] translationColumnValues )
		{
			// A key never added through AddPreviousEnglish is a new entry; GetPrevEnglish's
			// bracket fallbacks play no part in this check.
			if (!_dict.ContainsKey(keyColumnValue))
			{
				return IsEnglishSameResult.NewEntry;
			}

			string prevEnglish = GetPrevEnglish(keyColumnValue);
			// Index 0 of the translation columns holds the English text, which must equal the old
			// English exactly.
			if (prevEnglish != translationColumnValues[0])
			{
				return IsEnglishSameResult.EnglishDifferent;
			}

			// For all replacement strings that have changed, if the previous English string had at least one,
			// then check the number for that replacement string's translation.
			foreach (ReplacementInfo replacementInfo in _replacementInfos.Values)
			{
				if (!replacementInfo.changed)
				{
					continue;
				}

				int count = GetNumReplacementStrings(replacementInfo.replacementSymbol, prevEnglish);
				if (count > 0)
				{
					// Example: with "[Gold]" changed and previous English "Pay [Gold] or [Gold]",
					// count is 2, so any column from index 1 on with one or three "[Gold]" gives
					// ReplacementStringDifferent.
					for (int i = 1; i < translationColumnValues.Length; i++)
					{
						if (GetNumReplacementStrings(replacementInfo.replacementSymbol, translationColumnValues[i]) != count)
						{
							return IsEnglishSameResult.ReplacementStringDifferent;
						}
					}
				}
			}

			return IsEnglishSameResult.Same;
		}

		private static bool HasReplacementString( string replacementSymbol, string text )
		{
			// Case is ignored here, unlike GetNumReplacementStrings, which calls IndexOf without a
			// comparison argument.
			return (text.IndexOf(replacementSymbol, System.StringComparison.OrdinalIgnoreCase) >= 0);
		}

		public static int GetNumReplacementStrings( string replacementSymbol, string text )
		{
			// An empty symbol would match at searchFrom forever with a zero-length step, so it
			// counts as zero.
			if (string.IsNullOrEmpty(replacementSymbol)) {
				return 0;
			}
			int count = 0;
			int searchFrom = 0;
			while ((searchFrom = text.IndexOf(replacementSymbol, searchFrom)) >= 0) {
				count++;
				// Stepping past the whole match counts non-overlapping occurrences, e.g. "[A][A]"
				// gives 2.
				searchFrom += replacementSymbol.Length;
			}
			return count;
		}

		public string GetPrevEnglish( string keyColumnValue )
		{
			string result;
			if (_dict.TryGetValue(keyColumnValue, out result))
			{
				return result;
			}

			// Lookup order: exact key, then the part before the first '[' (e.g. "Coins[Plural]"
			// tries "Coins"), then, for keys without a bracket, the key plus "[Plural]".
			int bracketIndex = keyColumnValue.IndexOf("[");
			if (bracketIndex >= 0)
			{
				// There might be a pluralization after the '[' character
				string keyColumnValueCoreName = keyColumnValue.Substring(0, bracketIndex);
				if (_dict.TryGetValue(keyColumnValueCoreName, out result))
				{
					return result;
				}
			}

			if (bracketIndex < 0)
			{
				string withPluralization = keyColumnValue + "[" + "Plural" + "]";
				if (_dict.TryGetValue(withPluralization, out result))
				{
					return result;
				}
			}

			return string.Empty;
		}

		public string GetReplacementStringInstructionsDesc( string keyColumnValue, string englishColumnValue )
		{
			string prevEnglish = GetPrevEnglish(keyColumnValue);
			StringBuilder sb = new StringBuilder();
			foreach (ReplacementInfo replacementInfo in _replacementInfos.Values)
			{
				// A paragraph is added only for changed replacements whose symbol appears,
				// ignoring case, in both the old and the current English.
				if (replacementInfo.changed && HasReplacementString(replacementInfo.replacementSymbol, prevEnglish) && HasReplacementString(replacementInfo.replacementSymbol, englishColumnValue))
				{
					// Paragraphs are separated by a blank line; with no match the result is an
					// empty string.
					if (sb.Length > 0) {
						sb.Append("\n\n");
					}
					sb.Append("The old content of " + replacementInfo.replacementSymbol + " was '" + replacementInfo.textOld + "' but it has been changed to '" + replacementInfo.textNew + "'. You need to replace your translation of '" + replacementInfo.textOld + "' with your translation for '" + replacementInfo.textNew + "' in this line.");
				}
			}

			return sb.ToString();
		}
	}
}
