/*
 * Attribute holding two flags, set once in the constructor: key field hidden and copy token shown
 * by default.
 */
using UnityEngine;

public class LocalizedTextKeyAttribute : PropertyAttribute {

    public bool ShowKeyField { get; private set; }
    public bool ShowCopyToken { get; private set; }
    public LocalizedTextKeyAttribute(bool showKeyField = false, bool showCopyToken = true) {
        ShowKeyField = showKeyField;
        ShowCopyToken = showCopyToken;
    }
}
