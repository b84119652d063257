// Stand-in for the missing framework: small data classes shared by devices, routines and the host
// link - the robot's last motion (action and target) and one fault-detection summary item of a
// recipe step.
namespace MECF.Framework.Common.CommonData
{
    public enum RobotAction
    {
        Home,
        Complete,
    }

    /// <summary>What the robot did last and where its blade went.</summary>
    public class RobotMoveInfo
    {
        public RobotAction Action { get; set; }
        public string BladeTarget { get; set; }
    }

    /// <summary>Statistics of one value sampled during a recipe step.</summary>
    public class FdcDataItem
    {
        public string Name { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public float MeanValue { get; set; }
        public float SetPoint { get; set; }
        public float StdValue { get; set; }
        public int SampleCount { get; set; }
    }
}
