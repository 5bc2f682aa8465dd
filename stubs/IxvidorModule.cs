/*
 * Stand-in for the Ixvidor.NET framework's module base class: a host calls ConfigureServices on
 * each module it loads.
 */
namespace Ixvidor.Core;

public abstract class IxvidorModule
{
    public abstract void ConfigureServices(ModuleContext context);
}
