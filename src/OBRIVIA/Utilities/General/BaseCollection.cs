/*
 * Declares an empty serializable class with no members.
 */
using System;

namespace OBRIVIA.Utilities.General
{
    [Serializable]
    public class BaseCollection
    {
    }
}
