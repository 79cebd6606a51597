/*
 * Holds the plugin name used in log entries and notification messages.
 */
namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    internal class GlobalConst
    {
        internal const string PluginName = "FirstDataPlugin";
    }
}
