using PelriVik.WizUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelriVik
{
    /// <summary>
    /// Makes the wizard's steps for a window.
    /// </summary>
    public static class WizardStepsUtility
    {
        /// <summary>
        /// Every step, in Order; steps of the same Order keep this order.
        /// </summary>
        private static readonly Type[] STEP_TYPES =
        {
            typeof(InstallerInitialStep), typeof(LicenseAgreementStep), typeof(ServerTypeStep), typeof(SettingsStep),
            typeof(ServiceAccountSettingStep), typeof(DataBaseConfigurationStep), typeof(FullTextWarningStep),
            typeof(WarningForUpgradeFromOld), typeof(HostingConfiguration), typeof(PortalBaseUrlStep),
            typeof(WebApplicationSettings), typeof(TenantConfigurationStep), typeof(EmailServerStep),
            typeof(EncryptionKeysStep), typeof(FileStorageStep), typeof(InstallModulesStep),
            typeof(InstallLicenseModulesStep), typeof(SystemRequirementStep), typeof(ReviewInstallerOptionsStep),
            typeof(InstallProcessStep), typeof(FinalStep)
        };

        public static List<IWizardStep> GetWizardStepsInstance(MainWindow window)
        {
            return CreateSteps(window, STEP_TYPES);
        }

        /// <summary>
        /// Only the steps that write Settings.xml, as the console install needs.
        /// </summary>
        public static List<IWizardStep> GetSettingsWriterStepsInstance(MainWindow window)
        {
            return CreateSteps(window, STEP_TYPES.Where(t => typeof(ISettingWriter).IsAssignableFrom(t)));
        }

        private static List<IWizardStep> CreateSteps(MainWindow window, IEnumerable<Type> stepTypes)
        {
            return stepTypes.Select(t => (IWizardStep)Activator.CreateInstance(t, window)).OrderBy(s => s.Order).ToList();
        }
    }
}
