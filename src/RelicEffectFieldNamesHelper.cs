/*
 * Turns a RelicEffectFieldNames value into its field name: the value's name with a lowercase first
 * letter, so ParamInt gives paramInt. The names are built on the first call and looked up by the
 * value's int.
 */
using System.Collections.Generic;
using System.Text;

public static class RelicEffectFieldNamesHelper
{
  private static List<string> fieldNames = new List<string>();

  public static string GetFieldName(this RelicEffectFieldNames nameEnum)
  {
    if (fieldNames.Count == 0)
    {
      var enumHelper = new EnumValuesCache<RelicEffectFieldNames>();
      var stringBuilder = new StringBuilder();
      foreach (var elem in enumHelper)
      {
        stringBuilder.Clear();
        stringBuilder.Append(elem.name);
        stringBuilder[0] = char.ToLower(stringBuilder[0]);
        fieldNames.Add(stringBuilder.ToString());
      }
    }

    return fieldNames[(int)nameEnum];
  }
}
