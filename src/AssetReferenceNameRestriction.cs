/*
 * Defines an attribute that takes any number of allowed label strings.
 */
using System;

public sealed class AssetReferenceNameRestriction : Attribute {
       /// <summary>
       /// The constructor keeps none of the labels it is given.
       /// </summary>
       public AssetReferenceNameRestriction( params string[] allowedLabels ) { }
   }
