/*
 * Declares part of a helper class that holds one I2 Localization language source.
 */
using Febucci.UI;
using I2.Loc;
using UnityEngine;
using Path = System.IO.Path;

public partial class InkLocalizationHelper
{
    /// <summary>
    /// Has no initializer, so it starts as null.
    /// </summary>
    I2.Loc.LanguageSourceData _source;
}
