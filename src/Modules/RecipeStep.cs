/*
 * Holds one recipe step as public fields: its timing, jump and loop markers with a loop count, end
 * condition settings, and two dictionaries of commands keyed by name, each created empty per step.
 */
using System.Collections.Generic;

namespace VirgoRT.Modules
{
    public class RecipeStep
    {
        public string StepName;
        public double StepTime;
        public bool IsJumpStep;
        public bool IsLoopStartStep;
        public bool IsLoopEndStep;
        public int LoopCount;
        public string EndBy;
        public string EndPointConfig;
        public bool FaultIfNoEPDTrigger;
        public Dictionary<string, string> RecipeCommands = new Dictionary<string, string>();
        public Dictionary<string, object[]> ToleranceCommands = new Dictionary<string, object[]>();
    }
}
