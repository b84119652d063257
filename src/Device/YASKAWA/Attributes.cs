/*
 * Two attributes, allowed on enums and on fields, that each keep the single string given to their
 * constructor: HardwareCmdAttribute stores it as Member and InterpretationAttribute as Comment.
 */
using System;

namespace VirgoRT.Device.YASKAWA
{
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
    public class HardwareCmdAttribute : Attribute
    {
        public string Member { get; set; }
        public HardwareCmdAttribute(string str)
        {
            Member = str;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
    public class InterpretationAttribute : Attribute
    {
        public string Comment
        {
            get;
            set;
        }

        public InterpretationAttribute(string str)
        {
            Comment = str;
        }
    }

}
