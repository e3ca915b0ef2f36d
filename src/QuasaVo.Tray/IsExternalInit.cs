namespace System.Runtime.CompilerServices;

/// <summary>
/// Lets the compiler emit the init-only setters of records, a type net48 lacks.
/// </summary>
internal static class IsExternalInit;
