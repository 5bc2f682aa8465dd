/*
 * Registers the default diagnostics service as a singleton when the module configures its
 * services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixvidor.Core;
using Ixvidor.Diagnostics.Internal;

namespace Ixvidor.Diagnostics;

/// <summary>
/// Ixvidor.NET module that registers basic diagnostics services.
/// </summary>
public sealed class DiagnosticsModule : IxvidorModule
{
    /// <inheritdoc />
    public override void ConfigureServices(ModuleContext context)
    {
        // TryAddSingleton keeps any IDiagnosticsService registered earlier, so a registration made
        // first replaces this default.
        context.Services.TryAddSingleton<IDiagnosticsService, DiagnosticsService>();
    }
}
