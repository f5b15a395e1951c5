using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

/// <summary>
/// Since I2localization uses substring operations so much, we have to make a specific effort to avoid creating
/// these which is undue garbage. An example there are calls to Localize, even without the ability to use plurals,
/// and ParameterValueTerm which calls this class repeatedly.
/// </summary>
public class TextPlural {

	/// <summary>
	/// Holds the whole string plus a range so a plural piece can be read without allocating a
	/// substring.
	/// </summary>
	private string _text = string.Empty;
	private int _substringBeg;
	private int _substringLen;
	
	public void Clear() {
		_text = string.Empty;
		_substringBeg = 0;
		_substringLen = 0;
	}
	
	public bool HasText() { return _substringLen > 0; }
	
	// Some cards use plural clauses for "not used" or "place old text here", which is mostly filtered out 
	// as pure whitespace.
	public bool HasNonWhitespaceText() {

		// English (and maybe others) should have a plural declaration for "zero" that exactly matches SpreadsheetExportNotApplicablePlural,
		// so we'll treat that as non-whitespace text.  Otherwise a single "key: ----------" in the export will overwrite 0 amount strings.
		int sub = _text.IndexOf(LocalizationUtil.SpreadsheetExportNotApplicablePlural, _substringBeg);
		if (sub >= _substringBeg && sub < _substringBeg + _substringLen) {
			return false;
		}
		
		for (int i = 0; i < _substringLen; i++) {
			if (!char.IsWhiteSpace(_text[_substringBeg+i])) {
				return true;
			}
		}
		return false;
	}

	public string GetText() {
		// Allocates a substring only when the range is shorter than the whole text.
		if (_substringLen != _text.Length) {
			return _text.Substring(_substringBeg, _substringLen);
		}

		return _text;
	}

	public void SetText(string text, int substringBeg, int substringLen) {
		text = text ?? string.Empty;
		// Bad ranges are asserted, then clamped into the string so later reads stay in bounds.
		Log.Assert(substringLen >= 0 && substringBeg <= text.Length, LogGroups.Localization);
		Log.Assert(substringBeg >= 0 && substringBeg + substringLen <= text.Length, LogGroups.Localization);
		
		substringBeg = CoreUtil.Clamp(substringBeg, 0, text.Length);
		// Length is clamped after the start, so it never runs past the end of the text.
		substringLen = CoreUtil.Clamp(substringLen, 0, text.Length-substringBeg);
		
		_text = text;
		_substringBeg = substringBeg;
		_substringLen = substringLen;
	}

	public void SetText(string text) {
		text = text ?? string.Empty;
		SetText(text, 0, text.Length);
	}
}
