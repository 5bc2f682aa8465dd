/*
 * Stand-in for the Ixvidor.NET framework's catalog of loaded module types, which a host registers
 * as a service.
 */
namespace Ixvidor.Core;

public sealed class ModuleCatalog(IReadOnlyList<Type> modules)
{
    public IReadOnlyList<Type> Modules { get; } = modules;
}
