/*
 * Lets the compiler accept [ModuleInitializer] where the target framework does not declare this
 * attribute.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Method, Inherited = false)]
internal sealed class ModuleInitializerAttribute : Attribute { }
