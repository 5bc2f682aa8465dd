/*
 * Stand-in for the Ixvidor.NET framework's module context: the service collection a module
 * registers into.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Core;

public sealed class ModuleContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}
