using System;
using System.Collections.Generic;

namespace OBRIVIA.Utilities.General
{
    /// <summary>
    /// A collection of objects keyed by name.
    /// </summary>
    [Serializable]
    public class ClassCollection<T> : Dictionary<string, T>
    {
    }
}
