using PelriVik.Utilities;
using System.Collections.Generic;

namespace PelriVik
{
    /// <summary>
    /// Warns when modules installed in the existing database are selected neither as modules nor
    /// as licensed modules, so the update would leave them out.
    /// </summary>
    public class RemovedModulesCheckTask : CheckTask
    {
        private WizardSetup setup;

        public RemovedModulesCheckTask(WizardSetup setup) : base("Removed Modules")
        {
            this.setup = setup;
        }

        public override TaskStatus DoCheck()
        {
            List<string> notSelected = DbHelper.GetListOfModulesNotSelectedForInstall(setup, null);
            if (notSelected.Count > 0)
            {
                FailedDescription = string.Join(",", notSelected) + " module(s) were previously installed but have not been selected.";
                return TaskStatus.Warning;
            }
            return TaskStatus.Success;
        }
    }
}
