/*
 * Exposes the static PluginContext services as virtual instance properties so they can be
 * injected. Each getter reads PluginContext at access time, and a subclass can override it.
 */
using Resto.Front.Api.FirstDataPlugin.Interfaces;

namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    internal class PluginContextWrapper : IPluginContextWrapper
    {
        public virtual ILog Log => PluginContext.Log;

        public virtual IOperationService OperationService => PluginContext.Operations;

        public virtual IPluginIntegrationService PluginIntegrationService => PluginContext.Integration;

        public virtual INotificationService NotificationService => PluginContext.Notifications;
    }
}
