using System.Collections.Generic;
using System.Text;

// Helper methods to make extra sure that we stay consistent when dealing with field names.
// Only used from data and editor code.
// We've seen this help to prevent incorrect names in cases where enums are renamed.
public static class CardTraitFieldNamesHelper
{
    public static string GetFieldName(this CardTraitFieldNames nameEnum)
    {
        // The cache is filled once, on the first call. This assumes enum values run 0..n-1 in
        // declaration order, since they are indexed by their int value.
        if (fieldNames.Count == 0)
        {
            var enumValuesCache = new EnumValuesCache<CardTraitFieldNames>();
            var fieldNameBuilder = new StringBuilder();
            foreach (var valueInfo in enumValuesCache)
            {
                fieldNameBuilder.Clear();
                fieldNameBuilder.Append(valueInfo.name);
                // Lower-cases only the first letter to match camelCase field names. An empty name
                // would throw here.
                fieldNameBuilder[0] = char.ToLower(fieldNameBuilder[0]);
                fieldNames.Add(fieldNameBuilder.ToString());
            }
        }
        
        var fieldName = fieldNames[(int)nameEnum];
        return fieldName;
    }
    
    private static List<string> fieldNames = new List<string>();
}
