// Stand-in for the CorgiTools search-window editor extension's SearchWindowPathAttribute: the folder a class is listed under in the editor's search window.
// The game names it with and without "using CorgiTools.SearchWindowExtensions", so it lives in the global namespace.
using System;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class SearchWindowPathAttribute : Attribute
{
    public SearchWindowPathAttribute(string path)
    {
        Path = path;
    }

    public string Path { get; }
}
