/*
 * Opens or closes a process module's slit door by posting the matching message, with this action's
 * ID, to the PMA or PMB entity from the route manager. Nothing happens after the move ends.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using VirgoRT.Modules;
using MECF.Framework.Common.Equipment;
using VirgoRT.Module;

namespace VirgoRT.Devices
{
    /// <summary>
    /// PM 的 slit door 动作，继承 PMActionBase
    /// </summary>
    internal class SlitDoorAction : PmActionBase
    {
        private readonly bool _isOpen;

        public PMEntity PmEntity { get; set; }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="mod">PM模块名称</param>
        /// <param name="pm"> PM 设备指针</param>
        /// <param name="isOpen">打开还是关闭 slit door</param>
        public SlitDoorAction(ModuleName mod, JetPM pm, bool isOpen) : base(mod, pm)
        {
            _isOpen = isOpen;
        }

        /// <summary>
        /// 重新定义非抽象类的ACTION execute 方法
        /// </summary>
        public override void Execute()
        {
            // For modules other than PMA and PMB, PmEntity keeps its previous value, and when that
            // is null nothing is posted.
            if (this.Module == ModuleName.PMA)
                PmEntity = Singleton<RouteManager>.Instance.PMA;
            else if (this.Module == ModuleName.PMB)
                PmEntity = Singleton<RouteManager>.Instance.PMB;
            if (PmEntity != null)
            {
                // Only the request is posted here; the door moves through the entity's own message
                // handling.
                if (_isOpen)
                {
                    PmEntity.PostMsg(PMEntity.MSG.OpenSlitDoor, new object[] { ID });
                }
                else
                {
                    PmEntity.PostMsg(PMEntity.MSG.CloseSlitDoor, new object[] { ID });
                }
            }

        }

        /// <summary>
        /// No wafer changes place during a door move, so there is no tracking to update.
        /// </summary>
        public override void OnPostWork(string data=null)
        {
        }
    }
}
