using System;

namespace MCSharp
{
    /// <summary>
    /// Marks a class whose objects may move with a movable method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MobileAttribute : Attribute
    {
    }
}
