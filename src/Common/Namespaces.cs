// Namespaces that first-commit files import but from which they use no type.

namespace StaticallyTypedCodeGeneration.Utility.Expressions
{
    /// <summary>
    /// Marks the namespace (imported by presenters, no type used).
    /// </summary>
    internal static class ExpressionsNamespaceMarker
    {
    }
}
