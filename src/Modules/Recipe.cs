/*
 * Turns a recipe XML string into a header object and a list of step objects for one chamber. Parse
 * loads the allowed control names from RecipeFormat.xml and keeps only the step attributes whose
 * names are in that set. It then reshapes each step's name/value dictionary using SC values for
 * the chamber: RF and bias RF on/off flags, match key renaming, endpoint settings and tolerance
 * commands. Whatever keys are left become the step's recipe commands. ParseEPD and MapType only
 * validate an endpoint configuration string and read its fault flag, and any exception inside
 * Parse is passed to LOG.Write and gives a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Torrozo.Common.Util;
using Torrozo.Core.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;

using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;

namespace VirgoRT.Modules
{
    public class Recipe
    {
        public static Guid CurrentRecipeRunGuid;

        /// <summary>
        /// Returns true only when every step parses. The out values are created before the try
        /// block, so after a false result callers still hold a header and every step appended
        /// before the failure.
        /// </summary>
        public static bool Parse(string chamberId, string recipe, out RecipeHead recipeHead, out List<RecipeStep> recipeData)
        {
            recipeHead = new RecipeHead();
            recipeData = new List<RecipeStep>();

            try
            {
                HashSet<string> controlNames = new HashSet<string>();
                XmlDocument doc = new XmlDocument();

                string path = PathManager.GetCfgDir() + "RecipeFormat.xml";
                doc.Load(path);
                // Each Step element in the format file must have a ControlName attribute, or a
                // NullReferenceException fails the parse. The file is read again on every call.
                XmlNodeList stepList = doc.SelectNodes("/Torrozo/TableRecipeFormat/Catalog/Group/Step");
                foreach (XmlElement item in stepList)
                    controlNames.Add(item.Attributes["ControlName"].Value);

                XmlDocument recipeDoc = new XmlDocument();
                // Malformed recipe text throws here, which also ends in a false result.
                recipeDoc.LoadXml(recipe);

                // Header values are read from the root element's attributes and kept as raw
                // strings. An absent attribute becomes an empty string, except PumpingPinState and
                // VentingPinState, which default to "Down", and PinDownPressure, which defaults to
                // "1000".
                recipeHead.PressureMode = recipeDoc.DocumentElement.HasAttribute("PressureMode") ? recipeDoc.DocumentElement.Attributes["PressureMode"].Value : "";
                recipeHead.BasePressure = recipeDoc.DocumentElement.HasAttribute("BasePressure") ? recipeDoc.DocumentElement.Attributes["BasePressure"].Value : "";
                recipeHead.PumpDownLimit = recipeDoc.DocumentElement.HasAttribute("PumpDownLimit") ? recipeDoc.DocumentElement.Attributes["PumpDownLimit"].Value : "";
                recipeHead.PurgeActive = recipeDoc.DocumentElement.HasAttribute("PurgeActive") ? recipeDoc.DocumentElement.Attributes["PurgeActive"].Value : "";
                recipeHead.MatchPositionC1 = recipeDoc.DocumentElement.HasAttribute("MatchPositionC1") ? recipeDoc.DocumentElement.Attributes["MatchPositionC1"].Value : "";
                recipeHead.MatchPositionC2 = recipeDoc.DocumentElement.HasAttribute("MatchPositionC2") ? recipeDoc.DocumentElement.Attributes["MatchPositionC2"].Value : "";
                recipeHead.Barcode = recipeDoc.DocumentElement.HasAttribute("Barcode") ? recipeDoc.DocumentElement.Attributes["Barcode"].Value : "";
                recipeHead.SubstrateTemp = recipeDoc.DocumentElement.HasAttribute("SubstrateTemp") ? recipeDoc.DocumentElement.Attributes["SubstrateTemp"].Value : "";
                recipeHead.PumpingPinState = recipeDoc.DocumentElement.HasAttribute("PumpingPinState") ? recipeDoc.DocumentElement.Attributes["PumpingPinState"].Value : "Down";
                recipeHead.NotToPurgeOrVent = recipeDoc.DocumentElement.HasAttribute("NotToPurgeOrVent") ? recipeDoc.DocumentElement.Attributes["NotToPurgeOrVent"].Value : "";
                recipeHead.VentingPinState = recipeDoc.DocumentElement.HasAttribute("VentingPinState") ? recipeDoc.DocumentElement.Attributes["VentingPinState"].Value : "Down";
                recipeHead.PinDownPressure = recipeDoc.DocumentElement.HasAttribute("PinDownPressure") ? recipeDoc.DocumentElement.Attributes["PinDownPressure"].Value : "1000";

                // Steps are found only under a root element named TableRecipeData. A recipe with
                // another root yields no steps, and Parse still returns true with an empty list.
                XmlNodeList list = recipeDoc.SelectNodes("/TableRecipeData/Step");

                for (int i = 0; i < list.Count; i++)
                {
                    RecipeStep step = new RecipeStep();
                    // The step is added before its fields are filled, so a step that fails later
                    // stays in recipeData partly filled.
                    recipeData.Add(step);

                    XmlElement xe = list[i] as XmlElement;
                    // Attributes are gathered from the step element, its child elements and their
                    // children, and no deeper. Names missing from the format file are dropped.
                    // Dictionary.Add throws when one step repeats a name, for example on two child
                    // elements, and that aborts the whole parse.
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    foreach (XmlAttribute att in xe.Attributes)
                    {
                        if (controlNames.Contains(att.Name))
                        {
                            parameters.Add(att.Name, att.Value);
                        }
                    }

                    // Child nodes are cast to XmlElement, so a comment or text node inside a step
                    // throws InvalidCastException and fails the parse.
                    foreach (XmlElement node in xe.ChildNodes)
                    {
                        foreach (XmlAttribute att in node.Attributes)
                        {
                            if (controlNames.Contains(att.Name))
                            {
                                parameters.Add(att.Name, att.Value);
                            }
                        }

                        foreach (XmlElement node1 in node.ChildNodes)
                        {
                            foreach (XmlAttribute att in node1.Attributes)
                            {
                                if (controlNames.Contains(att.Name))
                                {
                                    parameters.Add(att.Name, att.Value);
                                }
                            }
                        }
                    }

                    // Name, Time, Loop and EndBy must be present and listed in the format file, or
                    // a KeyNotFoundException fails the parse. Time is parsed with the current
                    // culture.
                    step.IsJumpStep = true;
                    step.StepName = parameters["Name"];
                    step.StepTime = double.Parse(parameters["Time"]);

                    var s = parameters["Loop"];
                    // "Loop 3" marks a loop start and "Loop End" a loop end. Any other value,
                    // including an empty one, marks neither.
                    step.IsLoopStartStep = System.Text.RegularExpressions.Regex.Match(s, @"Loop\x20\d+\s*$").Success;
                    step.IsLoopEndStep = System.Text.RegularExpressions.Regex.Match(s, @"Loop End$").Success;

                    // The word Loop is stripped before conversion: "Loop 3" becomes " 3", which
                    // Convert.ToInt32 reads as 3 because surrounding whitespace is allowed.
                    if (step.IsLoopStartStep)
                        step.LoopCount = Convert.ToInt32(s.Replace("Loop", string.Empty));
                    else
                        step.LoopCount = 0;


                    step.EndBy = parameters["EndBy"];
                    // For steps ending by RF time, Rf.SetPowerOnTime replaces Time as the duration
                    // and must be positive. For example, Time 10 with an on-time of 4 gives a
                    // StepTime of 4, while an on-time of 0 logs an error and fails.
                    if (step.EndBy == "EndByRfTime")
                    {
                        step.StepTime = double.Parse(parameters["Rf.SetPowerOnTime"]);
                        if (step.StepTime <= 0)
                        {
                            LOG.Error("recipe 没有定义RF Power on的时间");
                            return false;
                        }
                    }

                    // Rf.SetPower is parsed as a double and truncated, so "0.6" gives 0 and the
                    // flag "false", while "150" gives "true". Rf.SetPower itself stays in the
                    // dictionary and is sent along with the derived flag.
                    var setRFPower = (int)Convert.ToDouble(parameters["Rf.SetPower"]);
                    parameters.Add("Rf.SetPowerOnOff", setRFPower > 0 ? "true" : "false");

                    // BIAS RF
                    if (SC.GetValue<bool>(chamberId + ".BiasRf.EnableBiasRF"))
                    {
                        // When bias RF is enabled for this chamber, BiasRf.SetPower must exist and
                        // gets the same truncate-and-compare on/off flag as Rf.
                        int setBiasRFPower = (int)Convert.ToDouble(parameters["BiasRf.SetPower"]);
                        parameters.Add("BiasRf.SetPowerOnOff", setBiasRFPower > 0 ? "true" : "false");
                        // When both SC values equal 1, the three bias match settings move from the
                        // BiasRf prefix to the match prefix, so the commands are issued under
                        // match.* keys. Each of the three BiasRf keys must exist or the parse
                        // fails.
                        if (SC.GetValue<int>(chamberId + ".match.CommunicationType") == 1 && SC.GetValue<int>(chamberId + ".match.MFG") == 1)
                        {
                            parameters["match.SetMatchProcessMode"] = parameters["BiasRf.SetMatchProcessMode"];
                            parameters.Remove("BiasRf.SetMatchProcessMode");
                            parameters["match.SetMatchPositionC1"] = parameters["BiasRf.SetMatchPositionC1"];
                            parameters.Remove("BiasRf.SetMatchPositionC1");
                            parameters["match.SetMatchPositionC2"] = parameters["BiasRf.SetMatchPositionC2"];
                            parameters.Remove("BiasRf.SetMatchPositionC2");
                        }
                    }
                    else
                    {
                        // With bias RF disabled, its power and match keys are dropped so no bias
                        // commands remain. Removing an absent key does nothing.
                        parameters.Remove("BiasRf.SetPower");
                        parameters.Remove("BiasRf.SetMatchProcessMode");
                        parameters.Remove("BiasRf.SetMatchPositionC1");
                        parameters.Remove("BiasRf.SetMatchPositionC2");
                    }

                    //EPD config
                    var hasEPDInstalled = SC.ContainsItem("System.SetUp.EPDInstalled") && SC.GetValue<bool>("System.SetUp.EPDInstalled");
                    // A missing EPDInstalled item counts as not installed. When it is installed,
                    // EPD.SetConfig is left in parameters, so it also reaches RecipeCommands
                    // unchanged, even if EndPointConfig is later replaced by the default.
                    if (!hasEPDInstalled)
                    {
                        if (parameters.ContainsKey("EPD.SetConfig"))
                            parameters.Remove("EPD.SetConfig");
                    }
                    else
                    {
                        step.EndPointConfig = parameters.ContainsKey("EPD.SetConfig") ? parameters["EPD.SetConfig"] : null;
                        if (String.IsNullOrEmpty(step.EndPointConfig))
                        {
                            // An empty config is an error only for steps that end by endpoint.
                            // Other steps fall back to the SC default string, which is not run
                            // through ParseEPD, so their FaultIfNoEPDTrigger is left as RecipeStep
                            // set it.
                            if (step.EndBy == "EndByEndPoint")
                            {
                                EV.PostWarningLog(ModuleName.System.ToString(), "EndPoint is empty");
                                return false;
                            }

                            step.EndPointConfig = SC.GetStringValue("System.EndPoint.EndPointDefaultValue");
                        }
                        else
                        {
                            EPInterface.Datas.EPDConfig epdConfig;
                            // A non-empty config must parse. Only its FaultIfNoEPDTrigger flag is
                            // copied to the step, and the string is kept as given.
                            if (!ParseEPD(step.EndPointConfig, out epdConfig))
                            {
                                EV.PostWarningLog(ModuleName.System.ToString(), "EndPoint config is not valid");
                                return false;
                            }

                            step.FaultIfNoEPDTrigger = epdConfig.FaultIfNoEPDTrigger;
                        }
                    }


                    // Each group becomes one <group>.SetRecipeTolerance entry holding the ignore
                    // time, the soft tolerance and the hard tolerance, with "0" for a missing
                    // value. For example, Rf.SoftTolerance "5" with no hard value gives
                    // {ignoreTime, "5", "0"}. The tolerance keys are then removed so they are not
                    // also sent as commands.
                    var tolerances = new List<string> { "MfcGas1", "MfcGas2", "MfcGas3", "MfcGas4", "MfcGas5", "PressureControl", "Rf", "BiasRf" };
                    Dictionary<string, object[]> toleranceCommands = new Dictionary<string, object[]>();
                    foreach (string s1 in tolerances)
                    {
                        // With bias RF disabled, BiasRf gets no tolerance entry at all.
                        if (s1 == "BiasRf" && !SC.GetValue<bool>(chamberId + ".BiasRf.EnableBiasRF"))
                        {
                            parameters.Remove(s1 + ".SoftTolerance");
                            parameters.Remove(s1 + ".HardTolerance");
                            continue;
                        }

                        int ignoreTime = SC.GetValue<int>(chamberId + ".RecipeToleranceIgnoreTime");
                        var softTolerance = parameters.ContainsKey(s1 + ".SoftTolerance") ? parameters[s1 + ".SoftTolerance"] : "0";
                        var hardTolerance = parameters.ContainsKey(s1 + ".HardTolerance") ? parameters[s1 + ".HardTolerance"] : "0";
                        toleranceCommands[s1 + ".SetRecipeTolerance"] = new object[] { ignoreTime, softTolerance, hardTolerance };
                        parameters.Remove(s1 + ".SoftTolerance");
                        parameters.Remove(s1 + ".HardTolerance");
                    }

                    step.ToleranceCommands = toleranceCommands;

                    // These keys describe the step itself and were consumed above. Every key still
                    // left, including the derived on/off flags, becomes a recipe command.
                    parameters.Remove("StepNo");
                    parameters.Remove("Name");
                    parameters.Remove("Loop");
                    parameters.Remove("Time");
                    parameters.Remove("EndBy");
                    parameters.Remove("Rf.SetPowerOnTime");

                    foreach (string key in parameters.Keys)
                        step.RecipeCommands.Add(key, parameters[key]);
                }
            }
            catch (Exception ex)
            {
                // File loading, XML errors, missing or duplicate keys and number parsing failures
                // all end here and fail the whole recipe.
                LOG.Write(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads "Key=Value" pairs separated by semicolons into a config with one parameter column,
        /// and every recognised key writes to Columns[0]. Empty entries, entries without exactly
        /// one '=' and unknown keys are skipped, and a repeated key overwrites the earlier value.
        /// For example, "ExposureTime=100;WaveLengthA=500;AlgorithmType=Gradient" sets an exposure
        /// of 100, wavelength[0] 500 and ALG_GRADIENT. Keys are matched exactly, so " BinningA=2"
        /// after a "; " separator is ignored. A value that fails to parse is logged, its message is
        /// passed to EV.PostMessage, and the method returns false.
        /// </summary>
        private static bool ParseEPD(string config, out EPInterface.Datas.EPDConfig epdConfig)
        {
            epdConfig = new EPInterface.Datas.EPDConfig();
            try
            {
                epdConfig.nParameterCount = 1;

                string[] ss = config.Split(';');
                foreach (var item in ss)
                {
                    if (string.IsNullOrEmpty(item)) continue;
                    var ss1 = item.Split('=');
                    if (ss1.Length != 2) continue;
                    switch (ss1[0])
                    {
                        case "ExposureTime":
                            epdConfig.Columns[0].nCCDExposureTime = int.Parse(ss1[1]);
                            break;
                        case "WaveLengthA":
                            // The suffixes A to D select indices 0 to 3 of the wavelength and
                            // binning arrays.
                            epdConfig.Columns[0].nWaveLength[0] = ushort.Parse(ss1[1]);
                            break;
                        case "BinningA":
                            epdConfig.Columns[0].nBinning[0] = ushort.Parse(ss1[1]);
                            break;
                        case "WaveLengthB":
                            epdConfig.Columns[0].nWaveLength[1] = ushort.Parse(ss1[1]);
                            break;
                        case "BinningB":
                            epdConfig.Columns[0].nBinning[1] = ushort.Parse(ss1[1]);
                            break;
                        case "WaveLengthC":
                            epdConfig.Columns[0].nWaveLength[2] = ushort.Parse(ss1[1]);
                            break;
                        case "BinningC":
                            epdConfig.Columns[0].nBinning[2] = ushort.Parse(ss1[1]);
                            break;
                        case "WaveLengthD":
                            epdConfig.Columns[0].nWaveLength[3] = ushort.Parse(ss1[1]);
                            break;
                        case "BinningD":
                            epdConfig.Columns[0].nBinning[3] = ushort.Parse(ss1[1]);
                            break;
                        case "Fd":
                            epdConfig.Columns[0].cFunc = ss1[1];
                            break;
                        case "PrefilterTime":
                            epdConfig.Columns[0].nPreFilterTime = int.Parse(ss1[1]);
                            break;
                        case "PostfilterTime":
                            epdConfig.Columns[0].nPostFilterTime = int.Parse(ss1[1]);
                            break;
                        case "AlgorithmType":
                            epdConfig.Columns[0].algorithmType = MapType(ss1[1]);
                            break;
                        case "Criteria":
                            // The float and int values are parsed with the current culture.
                            epdConfig.Columns[0].nCriteria = float.Parse(ss1[1]);
                            break;
                        case "DelayTime":
                            epdConfig.Columns[0].nDelayTime = int.Parse(ss1[1]);
                            break;
                        case "ValidationTime":
                            epdConfig.Columns[0].nValidationTime = int.Parse(ss1[1]);
                            break;
                        case "ValidationValue":
                            epdConfig.Columns[0].nValidationValue = int.Parse(ss1[1]);
                            break;
                        case "TimeWindow":
                            epdConfig.Columns[0].nTimeWindow = int.Parse(ss1[1]);
                            break;
                        case "MinimalTime":
                            epdConfig.Columns[0].nMinimalTime = int.Parse(ss1[1]);
                            break;
                        case "PostponeTime":
                            epdConfig.Columns[0].nPostponeTime = int.Parse(ss1[1]);
                            break;
                        case "Control":
                            // Convert.ToBoolean accepts only "true" or "false" in any letter case,
                            // so "1" throws and invalidates the config.
                            epdConfig.Columns[0].bControl = Convert.ToBoolean(ss1[1]);
                            break;
                        case "Normalization":
                            epdConfig.Columns[0].bNormalization = Convert.ToBoolean(ss1[1]);
                            break;
                        case "EnablePostponePercent":
                            epdConfig.Columns[0].bPostponePercent = Convert.ToBoolean(ss1[1]);
                            break;
                        case "EnableCriterialPercent":
                            epdConfig.Columns[0].bCriteriaPercent = Convert.ToBoolean(ss1[1]);
                            break;
                        case "EnableEventTrigger":
                            epdConfig.Columns[0].bEvtTrigger = Convert.ToBoolean(ss1[1]);
                            break;
                        case "IsFaultIfNoTrigger":
                            epdConfig.FaultIfNoEPDTrigger = Convert.ToBoolean(ss1[1]);
                            break;
                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.DefaultRecipeError, "EPD config input not valid, ", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive. "Unknown" and any unrecognised name both give
        /// ALG_NONE instead of an error.
        /// </summary>
        private static EPInterface.Datas.AlgorithmType MapType(string type)
        {
            switch (type)
            {
                case "Unknown":
                    return EPInterface.Datas.AlgorithmType.ALG_NONE;
                case "Above_ABS_Value":
                    return EPInterface.Datas.AlgorithmType.ALG_RISE_VALUE;
                case "Below_ABS_Value":
                    return EPInterface.Datas.AlgorithmType.ALG_FALL_VALUE;
                case "Drop_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_FALL_PERCENT;
                case "Up_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_RISE_PERCENT;
                case "Range_In":
                    return EPInterface.Datas.AlgorithmType.ALG_RANGE_IN;
                case "Gradient":
                    return EPInterface.Datas.AlgorithmType.ALG_GRADIENT;
                case "Peek":
                    return EPInterface.Datas.AlgorithmType.ALG_PEAK;
                case "Valley":
                    return EPInterface.Datas.AlgorithmType.ALG_VALLEY;
                case "Min_Drop_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MIN_FALL_PERCENT;
                case "Min_Up_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MIN_RISE_PERCENT;
                case "Max_Drop_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MAX_FALL_PERCENT;
                case "Max_Up_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MAX_RISE_PERCENT;
                case "Rise_Fall":
                    return EPInterface.Datas.AlgorithmType.ALG_RISE_FALL;
                case "Fall_Rise":
                    return EPInterface.Datas.AlgorithmType.ALG_FALL_RISE;
                default:
                    return EPInterface.Datas.AlgorithmType.ALG_NONE;
            }
        }
    }
}
