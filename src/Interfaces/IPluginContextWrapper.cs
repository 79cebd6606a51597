/*
 * Exposes the log and the front's operation, plugin integration and notification services.
 */
namespace Resto.Front.Api.FirstDataPlugin.Interfaces
{
    public interface IPluginContextWrapper
    {
        ILog Log { get; }
        IOperationService OperationService { get; }
        IPluginIntegrationService PluginIntegrationService { get; }
        INotificationService NotificationService { get; }
    }
}
