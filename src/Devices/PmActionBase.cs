/*
 * Base for actions run on a process module. It pairs the module name passed to ActionBase with the
 * chamber device that subclasses can reach.
 */
using Torrozo.Core.RT.Device.Unit;
using MECF.Framework.Common.Equipment;

namespace VirgoRT.Devices
{
    /// <summary>
    /// PM上的机械模块的基类，继承action模块  
    /// </summary>
    internal abstract class PmActionBase : ActionBase
    {
        protected internal JetPM _chamber;

        protected PmActionBase(ModuleName mod, JetPM pm) : base(mod)
        {
            _chamber = pm;
        }
    }
}
