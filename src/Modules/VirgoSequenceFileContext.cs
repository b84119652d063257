using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;

namespace VirgoRT.Modules
{
    /// <summary>
    /// The tool's rules for sequence files (Recipes\Sequence\&lt;name&gt;.seq):
    /// &lt;Torrozo&gt;&lt;TableSequenceData ThicknessType="Thick|Thin"&gt;&lt;Step Position="PMA,PMB"
    /// PMARecipe=".." PMBRecipe=".." SlotSelection="0,1" CoolingTime="30" .../&gt;...
    /// Position names the stations of the step (',' or ';' separated, any one may be used); every
    /// other attribute is a step parameter (string). A sequence that a running job uses must not be
    /// deleted.
    /// </summary>
    public class VirgoSequenceFileContext : ISequenceFileContext
    {
        public SequenceInfo GetSequenceInfo(string name, string content)
        {
            var doc = new XmlDocument();
            doc.LoadXml(content);

            var table = doc.SelectSingleNode("/Torrozo/TableSequenceData") as XmlElement;
            if (table == null)
            {
                LOG.Write($"Sequence {name}: no /Torrozo/TableSequenceData");
                return null;
            }

            var info = new SequenceInfo(name) { ThicknessType = table.GetAttribute("ThicknessType") };
            foreach (XmlElement stepNode in table.SelectNodes("Step"))
            {
                var step = new SequenceStepInfo();
                foreach (XmlAttribute attr in stepNode.Attributes)
                {
                    if (attr.Name != "Position")
                    {
                        step.StepParameter[attr.Name] = attr.Value;
                        continue;
                    }
                    foreach (var station in attr.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        ModuleName module = ModuleHelper.Converter(station);
                        if (module == ModuleName.NONE)
                        {
                            LOG.Write($"Sequence {name}: unknown station {station}");
                            return null;
                        }
                        step.StepModules.Add(module);
                    }
                }
                if (step.StepModules.Count == 0)
                {
                    LOG.Write($"Sequence {name}: step {info.Steps.Count + 1} has no station");
                    return null;
                }
                info.Steps.Add(step);
            }

            return info.Steps.Any() ? info : null;
        }

        /// <summary>
        /// False, with the reason, when a job in the scheduler uses the sequence.
        /// </summary>
        public bool CheckCanDelete(string sequenceName, out string reason)
        {
            reason = string.Empty;
            if (Singleton<RouteManager>.Instance.CheckSequenceUsedInJob("\\" + sequenceName + ".seq"))
            {
                reason = $"Sequence {sequenceName} is used in a running job, can not be deleted";
                return false;
            }
            return true;
        }
    }
}
