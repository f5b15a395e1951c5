using UnityEngine;

namespace LansaLix
{
    // Validate that a collection is not empty for unit tests
    [System.AttributeUsage( System.AttributeTargets.Field )]
    public class AllowEmptyCollectionForUnitTestAttribute : PropertyAttribute
    {
    }
    
    // Validate that null values are acceptable for an otherwise-checked object field
    [System.AttributeUsage( System.AttributeTargets.Field )]
    public class AllowNullAttribute : PropertyAttribute
    {
    }
    
    // Validate that a field is not null for unit tests
    [System.AttributeUsage( System.AttributeTargets.Field )]
    public class AssertNotNullAttribute : PropertyAttribute
    {
    }
    
    // Validate that the character asset is a subtype of the given enum type
    public class CharacterSubtypeAttribute : PropertyAttribute
    {
    }
    
    // Don't recurse a class for unit tests
    [System.AttributeUsage( System.AttributeTargets.Field )]
    public class DoNotRecurseForUnitTestAttribute : PropertyAttribute
    {
    }
    
    // Don't check an object for use in unit testing
    [System.AttributeUsage( System.AttributeTargets.Field )]
    public class IgnoreForUnitTestAttribute : PropertyAttribute
    {
    }
    
    // Limit text entry fields to a certain number of displayable characters wiht rich text formatting and LANGUAGE TAGS REMOVED
    [System.AttributeUsage( System.AttributeTargets.Field )]
    public abstract class LimitTextAttribute : PropertyAttribute
    {
        /// <summary>
        /// Subclasses carry no data, so the kind of limit is told apart by attribute type alone.
        /// </summary>
        protected LimitTextAttribute()
        {
        }
    }
    
    /// <summary>
    /// The field-only usage declared on the base carries over to these subclasses.
    /// </summary>
    public sealed class LimitLoreTextAttribute : LimitTextAttribute
    {
    }
    
    public sealed class LimitDialogueTextAttribute : LimitTextAttribute
    {
    }
    
    public sealed class LimitDialogueTextNonLocAttribute : LimitTextAttribute
    {
    }
}
