// Stand-in for the missing framework: a sequence (the route of a wafer through the tool) as the
// scheduler reads it, and the helper that loads one by name from the recipe store. The text of
// the .seq file is turned into a SequenceInfo by the program's sequence file context
// (ISequenceFileContext.GetSequenceInfo, registered with RecipeFileManager.Initialize).
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;

namespace MECF.Framework.Common.Jobs
{
    public class SequenceInfo
    {
        public string Name { get; set; }
        /// <summary>"Thick" or "Thin" (empty when the sequence sets none).</summary>
        public string ThicknessType { get; set; }
        public List<SequenceStepInfo> Steps { get; set; } = new List<SequenceStepInfo>();

        public SequenceInfo() { }

        public SequenceInfo(string name)
        {
            Name = name;
        }
    }

    public class SequenceStepInfo
    {
        /// <summary>Stations of the step; a wafer may use any one of them.</summary>
        public List<ModuleName> StepModules { get; set; } = new List<ModuleName>();
        /// <summary>Step settings by name (e.g. PMARecipe, SlotSelection, CoolingTime).</summary>
        public Dictionary<string, object> StepParameter { get; set; } = new Dictionary<string, object>();
    }

    public static class SequenceInfoHelper
    {
        /// <summary>The sequence of that name (relative path without ".seq"); null when it is missing or not valid.</summary>
        public static SequenceInfo GetInfo(string name)
        {
            var store = RecipeFileManager.Instance;
            string content = store.GetSequence(name, false);
            if (string.IsNullOrEmpty(content))
            {
                LOG.Write($"Sequence '{name}' not found");
                return null;
            }
            if (store.SequenceContext == null)
            {
                LOG.Write("No sequence file context registered, cannot read sequence " + name);
                return null;
            }
            SequenceInfo info = null;
            try
            {
                info = store.SequenceContext.GetSequenceInfo(name, content);
            }
            catch (System.Exception ex)
            {
                LOG.Write(ex, "Sequence " + name + " not valid");
            }
            if (info != null && string.IsNullOrEmpty(info.Name))
                info.Name = name;
            return info;
        }
    }
}
