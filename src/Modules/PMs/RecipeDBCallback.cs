using System.Collections.Generic;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.DBCore;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Writes the recipe runs of a chamber to the database through the process data recorder:
    /// the run (process_data, linked to the wafer in the chamber slot), its status, each step
    /// (recipe_step_data) and each step's FDC summary (step_fdc_data).
    /// </summary>
    public class RecipeDBCallback
    {
        public void RecipeStart(string module, int slot, string guid, string recipeName)
        {
            ProcessDataRecorder.Start(guid, module, slot, recipeName);
        }

        public void RecipeUpdateStatus(string guid, string status, float recipeTotalTime)
        {
            ProcessDataRecorder.UpdateStatus(guid, status, recipeTotalTime);
        }

        public void RecipeStepStart(string guid, int stepNumber, string stepName, float stepTime)
        {
            ProcessDataRecorder.StepStart(guid, stepNumber, stepName, stepTime);
        }

        public void RecipeStepEnd(string guid, int stepNumber, List<FdcDataItem> fdc)
        {
            ProcessDataRecorder.StepEnd(guid, stepNumber, fdc);
        }

        public void RecipeComplete(string guid)
        {
            ProcessDataRecorder.End(guid, "Completed");
        }

        public void RecipeFailed(string guid)
        {
            ProcessDataRecorder.End(guid, "Failed");
        }
    }
}
