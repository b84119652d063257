/*
 * Declares process-module support types: a verify mode choice, a recipe progress callback, and a
 * three-way result for monitoring a step.
 */
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.OperationCenter;
using MECF.Framework.RT.EquipmentLibrary.EquipmentDevices.PMs;
using System.Collections.Generic;

namespace VirgoRT.Modules.PMs
{
    public enum VerifyMode
    {
        OnePoint,
        TenPoint,
    }

    public interface IRecipeFACallback
    {
        void RecipeStart(string module, string recipeName);

        void RecipeComplete(string module, string recipeName);

        void RecipeStepStart(string module, string recipeName, int stepNumber);

        /// <summary>
        /// Step end is the only callback that carries data: a list of FdcDataItem values for that
        /// step.
        /// </summary>
        void RecipeStepEnd(string module, string recipeName, int stepNumber, List<MECF.Framework.Common.CommonData.FdcDataItem> fdc);

        void RecipeFailed(string module, string recipeName);
    }

    /// <summary>
    /// Continue, Failed and Break give a step check three outcomes, not a pass or fail flag.
    /// </summary>
    public enum MonitorStepState
    {
        Continue,
        Failed,
        Break
    };
}
