/*
 * Extension methods that register contributor and log source implementations as scoped services
 * under their interfaces. Each returns the same collection for chaining.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixvidor.Diagnostics;

/// <summary>
/// Dependency-injection helpers for diagnostic contributors.
/// </summary>
public static class DiagnosticsExtensions
{
    /// <summary>
    /// Registers a scoped diagnostic contributor.
    /// </summary>
    public static IServiceCollection AddDiagnosticContributor<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TContributor>(
        this IServiceCollection services)
        where TContributor : class, IDiagnosticContributor
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAddEnumerable accepts several different contributor types for one interface. It skips
        // a repeat of the same implementation type, so registering one type twice adds it once.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IDiagnosticContributor, TContributor>());

        return services;
    }

    /// <summary>
    /// Registers a scoped diagnostic log source.
    /// </summary>
    public static IServiceCollection AddDiagnosticLogSource<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TSource>(
        this IServiceCollection services)
        where TSource : class, IDiagnosticLogSource
    {
        ArgumentNullException.ThrowIfNull(services);
        // Same rule as above: one descriptor per implementation type. Resolving
        // IEnumerable<IDiagnosticLogSource> in a scope yields one instance of each registered
        // type.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IDiagnosticLogSource, TSource>());

        return services;
    }
}
