/*
 * Moves a process module's lift pins by posting a message to that module's entity. Afterwards it
 * updates wafer tracking when the move hands a wafer between the robot and the chamber. Execute
 * resolves the PMA or PMB entity from the route manager and posts the move with the position,
 * action ID, pick flag and delay flag. OnPostWork then records where the wafer now is.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using VirgoRT.Modules;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoRT.Module;
using Torrozo.Sorter.Common;
using VirgoCommon;

namespace VirgoRT.Devices
{
    /// <summary>
    /// PM 的 PIN 动作
    /// </summary>
    internal class PinAction : PmActionBase
    {
        private readonly bool _isTransferWafer;
        /// <summary>
        /// Chooses the robot slot in tracking: Blade1 is slot 0, and any other hand is slot 1.
        /// </summary>
        private Hand _Blade;
        private bool _isPick;
        private bool _delay;

        public PMEntity PmEntity { get; set; }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="mod">PM模块名称</param>
        /// <param name="pm"> PM 设备指针</param>
        /// <param name="pos">动作位置</param>        
        /// <param name="isTransferWafer">确认该动作是否涉及wafer传递判断</param>  
        /// <param name="blade">当前的叶片（wafer环）</param>
        /// <param name="isPick">是否得片 true: 得片，false:放片</param>
        /// <param name="isDelay">delay</param>  
        public PinAction(ModuleName mod, JetPM pm, MovementPosition pos, bool isTransferWafer, Hand blade, bool isPick, bool isDelay)
            : base(mod, pm)
        {
            Pos = pos;
            _isTransferWafer = isTransferWafer;
            _Blade = blade;
            _isPick = isPick;
            _delay = isDelay;
        }

        /// <summary>
        /// 动作的位置
        /// </summary>
        public MovementPosition Pos { get; }

        /// <summary>
        /// 动作是否涉及到wafer的传递动作 判断
        /// </summary>
        public bool IsWaferTransfered { get { return _isTransferWafer; } }

        /// <summary>
        /// 重新定义非抽象类的ACTION execute 方法
        /// </summary>
        public override void Execute()
        {
            // Only PMA and PMB are resolved. For any other module PmEntity keeps whatever was
            // assigned to it, and if that is null nothing is posted.
            if (this.Module == ModuleName.PMA)
                PmEntity = Singleton<RouteManager>.Instance.PMA;
            else if (this.Module == ModuleName.PMB)
                PmEntity = Singleton<RouteManager>.Instance.PMB;
            if (PmEntity != null)
            {
                EV.PostInfoLog(Module.ToString(), "开始执行  Delayrecorder");
                // Execute only posts the request and returns; the move itself is carried out by
                // the entity's message handling.
                PmEntity.PostMsg(PMEntity.MSG.MoveLiftPin, new object[] { Pos, ID, _isPick, _delay });
            }

        }

        /// <summary>
        /// 如果涉及到 wafer的传递重写 该virtual method
        /// </summary>
        public override void OnPostWork(string data = null)
        {
            if (IsWaferTransfered)
            {
                // WaferUp moves the wafer from the robot slot chosen by the blade to chamber slot
                // 0. Any other position moves it from chamber slot 0 back to that robot slot. For
                // example, Blade2 with WaferUp moves robot slot 1 to chamber slot 0.
                if (Pos == MovementPosition.WaferUp)
                {
                    Singleton<WaferManager>.Instance.WaferMoved(ModuleName.Robot, _Blade == Hand.Blade1 ? 0 : 1, Module, 0);
                }
                else
                {
                    Singleton<WaferManager>.Instance.WaferMoved(Module, 0, ModuleName.Robot, _Blade == Hand.Blade1 ? 0 : 1);
                }
            }
        }

    }
}
