/*
 * Declares an internal Microsoft.CodeAnalysis.EmbeddedAttribute for classes and assemblies,
 * single-use and not inherited.
 */
using System;

#pragma warning disable

namespace Microsoft.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    sealed class EmbeddedAttribute : Attribute
    {
    }
}
