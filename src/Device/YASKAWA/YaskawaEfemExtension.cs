/*
 * Parses incoming EFEM controller text into EfemMessage objects, and converts modules, slot
 * positions and enum values into the strings the controller uses. ToMessage keeps the text up to
 * the first ';' and splits it on Constant.delimiters. It reads the first token as the message
 * head, then fills Operation, Port, Factor and Data according to the head kind. Port lookups go
 * through ToModule, which accepts only keys of Constant.StringModule, while outgoing conversions
 * read Constant.ModuleString. A failure inside parsing is logged as an alarm rather than thrown,
 * so callers can receive a partly filled message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Torrozo.Core.RT.Event;
using MECF.Framework.Common.Equipment;
using VirgoCommon;

namespace VirgoRT.Device.YASKAWA
{
    public static class Extension
    {
        private const string ERROR_MSG = "hardware message invalid";
        public static EfemMessage ToMessage(this String context)
        {
            // Input that is null, empty or shorter than three characters throws here, before the
            // try block, so this ArgumentNullException reaches the caller instead of being logged;
            // ERROR_MSG is passed as the parameter name.
            if (String.IsNullOrEmpty(context) || context.Length < 3)
                throw new ArgumentNullException(ERROR_MSG);
            // Direct is set to From for every parsed message, and Data starts as an empty list so
            // each branch below can Add to it directly.
            EfemMessage message = new EfemMessage() {RawString = context,Direct = MsgDirection.From, Data = new List<string>()};
            // Only the text up to and including the first ';' is parsed. With no ';', IndexOf
            // gives -1 and head becomes an empty string, so the index reads below fail and the
            // catch logs the input.
            string head = context.Substring(0, context.IndexOf(';') + 1);

            try
            {
            // Example: "INF:CLP/P1/X;" splits into ["INF", "CLP", "P1", "X", ""], giving the head
            // at index 0, the operation at 1 and the module id at 2; the trailing empty token
            // comes from the final ';'.
            string[] headArray = head.Split(Constant.delimiters);
            string cmdHead = headArray[0];
            string cmdHeadOperation = headArray[1];
            string moduleId = headArray[2];

                EfemMessage.MsgHead mhead;
                // The match ignores case. An unrecognised head leaves message.Head at the value
                // the EfemMessage initializer gave it.
                if (Enum.TryParse(cmdHead, true, out mhead))
                {
                    message.Head = mhead;
                }

            switch (message.Head)
            {
                case EfemMessage.MsgHead.MOV:
                        case EfemMessage.MsgHead.ACK:
                        case EfemMessage.MsgHead.INF:
                        case EfemMessage.MsgHead.EVT:
                message.Operation = EfemConstant.ToOperation(cmdHeadOperation);
                        //模组行为消息, 表明动作ID
                            if (Regex.IsMatch(moduleId, "P[123]$"))
                            {
                                // A module id ending in P1, P2 or P3 is resolved through ToModule,
                                // which throws into the catch for any id that is not an exact key
                                // of Constant.StringModule.
                                message.Port = moduleId.ToModule();
                            }
                            else if (Regex.IsMatch(moduleId, @"ALIGN\d?", RegexOptions.IgnoreCase))
                            {
                                // This pattern is unanchored and ignores case, but ToModule still
                                // needs an exact key, so only ALIGN, ALIGN2, ALIGN3 and ALIGN4
                                // resolve to a module.
                                message.Port = moduleId.ToModule();
                            }
                            else
                            {
                                // Ids matching neither pattern, such as ALL or ROB, are reported
                                // against ModuleName.System.
                                message.Port = ModuleName.System;
                            }
                           switch (message.Operation)
                           {
                               case EfemOperation.CLP:
                               case EfemOperation.CLM: 
                               case EfemOperation.Mapping:
                               case EfemOperation.Track:
                                   // Stores the fourth token, so "INF:CLP/P1/X;" gives Data ["X"];
                                   // a reply with fewer tokens throws IndexOutOfRangeException
                                   // into the catch.
                                   message.Data.Add(headArray[3]);
                                   break;

                               case EfemOperation.CID:
                                   // Reads RawString rather than head, skips a fixed prefix as
                                   // long as "INF:CSTID/P1/" (13 characters) and trims trailing
                                   // ';'. "INF:CSTID/P2/ABC;" therefore yields "ABC".
                                   message.Data.Add(message.RawString.Substring("INF:CSTID/P1/".Length).TrimEnd(';'));
                                   break;
                               case EfemOperation.RSVSMPL:
                               case EfemOperation.LPStatusChanged:
                                   // Stores the module id token and the two tokens after it, in
                                   // that order.
                                   message.Data.Add(headArray[2]);
                                   message.Data.Add(headArray[3]);
                                   message.Data.Add(headArray[4]);
                                   break;
                               case EfemOperation.CANCELRSVSMPL:
                                   message.Data.Add(headArray[2]);
                                   break;
                               // The switch has no default, so these two operations and any
                               // operation not listed leave Data empty.
                               case EfemOperation.HDREAD:
                                   break;
                               case EfemOperation.HDWRITE:
                                   break;
                           }

                            break;
                        //应答消息
                        case EfemMessage.MsgHead.NAK:
                            message.Operation = EfemConstant.ToOperation(cmdHeadOperation);
                            //模组行为消息, 表明动作ID
                            if (Regex.IsMatch(moduleId, "P[123]$"))
                            {
                                message.Port = moduleId.ToModule();
                            }
                            else if (Regex.IsMatch(moduleId, @"ALIGN\d?", RegexOptions.IgnoreCase))
                            {
                                message.Port = moduleId.ToModule();
                            }
                            else
                            {
                                message.Port = ModuleName.System;
                            }
                            // For NAK, Factor is the second token, which is the same text
                            // converted to Operation, and Data holds the module id; "NAK:A/P1;"
                            // gives Factor "A" and Data ["P1"].
                            message.Factor = headArray[1];
                            message.Data.Add(headArray[2]);
                            message.Operation = EfemConstant.ToOperation(cmdHeadOperation);
                    break;

                //取消指令发送回来的消息
                case EfemMessage.MsgHead.CAN:
                            message.Operation = EfemConstant.ToOperation(cmdHeadOperation);
                            if (Regex.IsMatch(moduleId, "P[123]$"))
                            {
                                message.Port = moduleId.ToModule();
                            }
                            else if (Regex.IsMatch(moduleId, @"ALIGN\d?", RegexOptions.IgnoreCase))
                            {
                                message.Port = moduleId.ToModule();
                            }
                            else
                {
                                message.Port = ModuleName.System;
                            }

                            //case CAN:MOV:P1/WID:20190708011;/0
                            //多个参数, WID/ID 这种格式
                            var colonIndex = head.IndexOf(':');
                            var codeIndex = head.IndexOf(';');
                            var rpIndex = head.IndexOf('|');
                            //lock id
                            if (rpIndex > 0)
                            {
                                // When a '|' is present, Data gets the text between the first ':'
                                // and '|', and Factor gets the text between '|' and ';'. For head
                                // "CAN:MOV/P1|BUSY;", colonIndex is 3, rpIndex is 10 and codeIndex
                                // is 15, giving Data ["MOV/P1"] and Factor "BUSY".
                                message.Data.Add(head.Substring(colonIndex + 1, rpIndex- colonIndex - 1));
                                message.Factor = head.Substring(rpIndex + 1, codeIndex - rpIndex - 1);
                            }
                            //factor
                            else
                            {
                // Without a '|', Factor is the module id token and Data stays empty.
                message.Factor = headArray[2];
                            }
                    break;
                case EfemMessage.MsgHead.ABS:
                            message.Operation = EfemConstant.ToOperation(cmdHeadOperation);
                            if (Regex.IsMatch(moduleId, "P[123]$"))
                            {
                                message.Port = moduleId.ToModule();
                            }
                            else if (Regex.IsMatch(moduleId, @"ALIGN\d?", RegexOptions.IgnoreCase))
                            {
                                message.Port = moduleId.ToModule();
                            }
                            else
                            {
                message.Port = ModuleName.System;
                            }
                            //args[0] is Id
                            //args[1] is error reason
                            //args[2] is error code
                            var lbIndex = head.IndexOf('|');
                            var kIndex = head.IndexOf(';');
                            // Takes the text between '|' and ';'. Without a '|', lbIndex is -1, so
                            // the whole head before ';' is taken, including its head and operation
                            // tokens.
                            var sAbs = head.Substring(lbIndex + 1, kIndex - lbIndex - 1);
                            var args = sAbs.Split(new char[] { '/', '|' });
                            // Example: head "ABS:X/ALL|A/B/C;" gives sAbs "A/B/C", so Factor
                            // becomes "A" and Data becomes ["B", "C"]. Fewer than three parts
                            // raises an exception that the catch below logs.
                            if (args.Length < 3)
                            {
                                throw new ApplicationException("ABS 格式错误 " + sAbs);
                }
                            message.Factor = args[0];
                            message.Data.Add(args[1]);
                            message.Data.Add(args[2]);

                    break;
            }
            }
            catch (Exception ex)
            {
                // Any parsing failure, including the ABS format check and an unknown module id, is
                // posted as a level 2 alarm with the raw text and the exception message. It is not
                // rethrown, so the message comes back with whatever fields were set before the
                // failure.
                EV.PostAlarmLog(ModuleName.System.ToString(), "收到[" + context + "],解析出错[" + ex.Message + "]", 2);
            }

            return message;
        }

        /// <summary>
        /// Modules for which IsAligner or IsCooling is true are addressed without a slot. Any other
        /// module gets its name plus the zero-based slot as a one-based, two-digit number, so a
        /// module named "P1" with slot 0 gives "P101" and slot 11 gives "P112". A module missing
        /// from ModuleString throws KeyNotFoundException.
        /// </summary>
        public static string ToHWString(this Position pos)
        {
            string str = string.Empty;
            if (pos.Module.IsAligner() || pos.Module.IsCooling())
            {
                str = Constant.ModuleString[pos.Module];
            }
            else
            {
                string start = Constant.ModuleString[pos.Module];
                var s = pos.Slot + 1; 
                string end = s.ToString("D2");
                str = start + end;
            }

            return str;
        }

        /// <summary>
        /// Several modules share one string (LP1, LPA and LoadPort1 all give "P1"), so this mapping
        /// cannot be inverted one-to-one; a module with no entry throws KeyNotFoundException.
        /// </summary>
        public static string ToHWString(this ModuleName mod)
        {
            return Constant.ModuleString[mod];
        }

        /// <summary>
        /// Matches case-sensitively against StringModule only, so "P1" always returns LoadPort1
        /// whichever module produced it; any other string throws ApplicationException naming the
        /// input.
        /// </summary>
        public static ModuleName ToModule(this string str)
        {
            if (Constant.StringModule.ContainsKey(str))
                return Constant.StringModule[str];
            throw new ApplicationException("Cannot translate " + str);
        }


        /// <summary>
        /// Finds the enum value's field by name and returns the Member of its first
        /// HardwareCmdAttribute, or the plain enum name when the field has no such attribute.
        /// </summary>
        public static string HardwareCmd(this Enum val)
        {
            var item = val.GetType().GetField(val.ToString());
            var attributes = item.GetCustomAttributes(typeof(HardwareCmdAttribute), false) as HardwareCmdAttribute[];
            return (attributes == null || attributes.Length == 0) ? val.ToString() : attributes[0].Member;
        }

        /// <summary>
        /// Works the same way as HardwareCmd but reads InterpretationAttribute, returning its
        /// Comment or the enum name.
        /// </summary>
        public static string Interpretation(this Enum val)
        {
            var item = val.GetType().GetField(val.ToString());
            var attributes = item.GetCustomAttributes(typeof(InterpretationAttribute), false) as InterpretationAttribute[];
            return (attributes == null || attributes.Length == 0) ? val.ToString() : attributes[0].Comment;
        }
    }

    public class Constant
    {
        public const string ALL = "ALL";
        public const string MAP = "MAPDT";
        public const string SYS = "SYSTEM";
        /// <summary>
        /// All five characters split equally in ToMessage, so the positions of ':' and '|' are lost
        /// after Split; this is why the CAN and ABS branches scan head again with IndexOf.
        /// </summary>
        public static readonly char[] delimiters = new char[] { ':', '/', '>','|',';' };

        public const string STOWER = "STOWER";

        /// <summary>
        /// Outgoing direction, from module to controller name. Many modules share a name: Robot,
        /// RB1 and EfemRobot all map to "ROB", and System and EFEM both map to ALL.
        /// </summary>
        public static readonly Dictionary<ModuleName, string> ModuleString = new Dictionary<ModuleName, string> ()
        {
            { ModuleName.System, ALL },
            { ModuleName.Robot, "ROB" },
            { ModuleName.PM1, "P1" },
            { ModuleName.PM2, "P2" },
            { ModuleName.LLA, "LLA" },
            { ModuleName.LLB, "LLB" },
            { ModuleName.Aligner3, "ALIGN3" },
            { ModuleName.Aligner4, "ALIGN4" },
            { ModuleName.BM1, "ALIGN" },
            { ModuleName.BM2, "ALIGN2" },
            { ModuleName.EFEM, ALL },
            { ModuleName.RB1, "ROB" },
            { ModuleName.EfemRobot, "ROB" },
            { ModuleName.LoadPort1, "P1" },
            { ModuleName.LoadPort2, "P2" },
            { ModuleName.LPA, "P1" },
            { ModuleName.LPB, "P2" },
            { ModuleName.LP1, "P1" },
            { ModuleName.LP2, "P2" },
            { ModuleName.Aligner1, "ALIGN" },
            { ModuleName.Aligner2, "ALIGN2" },
            { ModuleName.AL1, "ALIGN" },
            { ModuleName.AL2, "ALIGN2" },
            { ModuleName.ALN3, "ALIGN3" },
            { ModuleName.ALN4, "ALIGN4" },
            { ModuleName.Cooling1, "COOL1" },
            { ModuleName.Cooling2, "COOL2" },
            { ModuleName.PMA, "PMA" },
            { ModuleName.PMB, "PMB" },
        };

        /// <summary>
        /// Incoming direction, used by ToModule. It holds only system, load port, load lock and
        /// aligner names, and each string maps back to a single module, for example "ALIGN" to BM1
        /// rather than Aligner1 or AL1.
        /// </summary>
        public static readonly Dictionary<string, ModuleName> StringModule = new Dictionary<string, ModuleName>()
        {
            { ALL, ModuleName.System },
            { "System", ModuleName.System },
            { "P1", ModuleName.LoadPort1 },
            { "P2", ModuleName.LoadPort2 },
            { "LLA", ModuleName.LLA },
            { "LLB", ModuleName.LLB },
            { "ALIGN", ModuleName.BM1 },
            { "ALIGN2", ModuleName.BM2 },
            { "ALIGN3", ModuleName.Aligner3 },
            { "ALIGN4", ModuleName.Aligner4 },
        };

        /// <summary>
        /// Hand A maps to ARM2 and hand B to ARM1, with AB mapping to ARM3.
        /// </summary>
        public static readonly Dictionary<Torrozo.Sorter.Common.Hand, string> ArmString = new Dictionary<Torrozo.Sorter.Common.Hand, string>()
        {
            { Torrozo.Sorter.Common.Hand.A, "ARM2" },
            { Torrozo.Sorter.Common.Hand.B, "ARM1" },
            { Torrozo.Sorter.Common.Hand.AB, "ARM3" }
        };

        public static readonly Dictionary<ExtendPos, string> ExtendPosString = new Dictionary<ExtendPos, string>()
        {
            };

        /// <summary>
        /// Maps controller factor codes to readable English text; keys use the default
        /// case-sensitive comparer.
        /// </summary>
        public static readonly Dictionary<string, string> FactorString = new Dictionary<string, string>()
        {
            {"MSG","Message error"},
            {"NOREAD","Communication not established"},
            {"NOINITCMPL","Initialization not completed"},
            {"NOORGCMPL","Not org finished"},
            {"VAC","Vac error"},
            {"AIR","Air error"},
            {"EMS","EMS pushed"},
            {"ERROR","Has Error"},
            {"BUSY","Busy (Module in use)"},
            {"CMPL","Already Completed"},
            {"NOMAPCMPL","Not Mapped"},
            {"NONWAF","NO wafer on the position"},
            {"WAFER","Wafer already existed"},
            {"NONPOD","No Pod"},
            {"POD","Pod Exist"},
            {"NOTINMOTION","Not in Motion"},
            {"HOLD","Holded"},
            {"NOHOLD","Not hold"},
            {"LLCLOSE","LL door closed state"},
            {"LLNOEXTEND","LL not extended"},
            {"REMOVE","remove"},
            {"MAINTENANCE","In maintain mode or EFEM offline"},
            {"NOLINK","not config"},
            {"ARMEXTEND","arm extended"},
            {"POWER","power off"},
            {"PRTWAF","TODO"},
            {"NOPOS","Not at valid position"},
            {"NOFUNC","not support"},
            {"PARAM_NG","Invalid parameters are included"},
        };

        /// <summary>
        /// Maps SYSTEM_FF error codes to readable descriptions of robot faults.
        /// </summary>
        public static readonly Dictionary<string, string> ABS_PARA1 = new Dictionary<string, string>()
        {
            {"SYSTEM_FF01","No specific route data or malfunction"},
            {"SYSTEM_FF10","Operation time out"},
            {"SYSTEM_FF11","Communication time out between PC for robot control and controller"},
            {"SYSTEM_FF12","Encoder battery error"},
            {"SYSTEM_FF13","Loss of encoder information"},
            {"SYSTEM_FF20","No data file of route"},
            {"SYSTEM_FF21","Serial number in route data is wrong"},
            {"SYSTEM_FF22","No line for serial number in route data"},
            {"SYSTEM_FF23","Discrepancy in serial number between route data and teaching data"},
            {"SYSTEM_FF30","Failure of pre-operation movement at the wrist in the robot"},
            {"SYSTEM_FF83","Inability of the robot to return origin"},
            {"SYSTEM_FFB0","Operation malfunction at fan in robot"},
            {"SYSTEM_FFF0","Alarm at Z-axis driver in the robot"},
            {"SYSTEM_FFFF","Robot control program malfunction"}
        };
    }
}
