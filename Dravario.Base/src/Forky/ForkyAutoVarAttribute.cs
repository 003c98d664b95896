/*
 * Declares a parameterless marker attribute that may be applied only to classes.
 */
using System;

namespace Dravario.Base.Forky
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ForkyAutoVarAttribute : Attribute
    {
        public ForkyAutoVarAttribute() {}
    }
}
