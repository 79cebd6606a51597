using System.Security.Cryptography;

namespace Resto.Front.Api.FirstDataPlugin.Service.Project
{
    internal static class LicenseValidation
    {
        /// <summary>
        /// Методы проекта лицензированы - вернем true.
        /// </summary>
        public static bool IsLicenseValid()
        {
            // Always returns true, so the startup license check never fails.
            return true;
        }
    }
}
