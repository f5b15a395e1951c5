/*
 * Static, writable string settings for the title configuration, plus one field that gives an
 * obsolete warning, not an error.
 */
using LansaLix;
using System;
using UnityEngine;

public static class GdkPlatformSettings
{
    public static string gameConfigTitleId = "YOUR_TITLE_ID";
    public static string gameConfigScid = "YOUR_SCID";

    [Obsolete("gameConfigSandbox will be removed in future releases. Please do not use.", false)]
    public static string gameConfigSandbox = "";
}
