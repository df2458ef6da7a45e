using System;

namespace IXRANEX
{
    /// <summary>
    /// A class marked with it is skipped by the save: its objects are counted but no JSON is
    /// written for them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class JsonIgnoreClassSerializationAttribute : Attribute
    {
    }
}
