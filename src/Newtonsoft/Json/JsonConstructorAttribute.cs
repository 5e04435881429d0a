using System;

namespace Newtonsoft.Json
{
    /// <summary>
    /// Marker attribute with no data, allowed at most once on each constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class JsonConstructorAttribute : Attribute
    {
        public JsonConstructorAttribute()
        {
        }
    }
}
