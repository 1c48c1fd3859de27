// Replacement for ClickOnce's System.Deployment.Application.ApplicationDeployment (Mono's
// System.Deployment is empty): PelviVan is never network deployed here.
using System;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        /// <summary>
        /// Fixed at false here; the real property is true under ClickOnce.
        /// </summary>
        public static bool IsNetworkDeployed => false;

        public static ApplicationDeployment CurrentDeployment =>
            throw new InvalidDeploymentException("Application is not installed.");

        public DateTime TimeOfLastUpdateCheck => throw new InvalidDeploymentException("Application is not installed.");

        public Version CurrentVersion => throw new InvalidDeploymentException("Application is not installed.");
    }

    public class InvalidDeploymentException : SystemException
    {
        public InvalidDeploymentException(string message) : base(message)
        {
        }
    }
}
