/*
 * Declares the SanityTier levels in order from Calm to Breaking. It also defines attributes under
 * the framework's own namespaces that newer C# language features look up by name, so those
 * features can be used on a runtime whose libraries lack the types. All are internal, so they stay
 * private to this assembly.
 */
using System;

namespace Sanity { internal enum SanityTier { Calm, Uneasy, Disturbed, Breaking } }

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Marks a constructor as setting every required member, so callers of it need no object
    /// initializer for those members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class UnscopedRefAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ConstantExpectedAttribute : Attribute
    {
        /// <summary>
        /// Min and Max are untyped bounds for the expected constant; nothing in this type checks
        /// them.
        /// </summary>
        public object Min { get; set; }
        public object Max { get; set; }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Version number of the ref safety rules the module follows.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class RequiredMemberAttribute : Attribute
    {
        public RequiredMemberAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class InterpolatedStringHandlerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage, System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class RequiresLocationAttribute : Attribute
    {
        public RequiresLocationAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class OverloadResolutionPriorityAttribute : Attribute
    {
        /// <summary>
        /// Among overloads that are otherwise equally good, the one with the higher Priority is
        /// chosen.
        /// </summary>
        public OverloadResolutionPriorityAttribute(int priority) => Priority = priority;

        public int Priority { get; }
    }

    /// <summary>
    /// Marks a static method to run once when its module is first loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The assembly name is accepted but not stored; nothing on the instance exposes it.
        /// </summary>
        internal IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Carries no members and serves only as a marker.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
