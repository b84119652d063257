using System;
using System.Collections.Generic;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// The recipe a chamber is running: id, head, steps and times; filled by ProcessRoutine and
    /// published through PMEntity.RecipeRunningInfo.
    /// </summary>
    public class RecipeRunningInfo
    {
        public Guid InnerId { get; set; }
        public RecipeHead Head { get; set; }
        public List<RecipeStep> RecipeStepList { get; set; }

        public string RecipeName { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public int StepNumber { get; set; }
        public string StepName { get; set; }
        public double StepTime { get; set; }
        public double StepElapseTime { get; set; }
        public double TotalTime { get; set; }
        public double TotalElapseTime { get; set; }
    }
}
