// Stand-in for the missing framework: the process-chamber device base (registered under its module
// name, e.g. "PMA"). Derived chambers supply the checks; the base answers "not ready" by default.
using MECF.Framework.Common.Schedulers;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.SCCore;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.PMs
{
    public abstract class PM : BaseDevice, IDevice
    {
        protected PM(string module) : base(module, module, module, module)
        {
        }

        /// <summary>Config "System.{Module}IsInstalled".</summary>
        public bool IsInstalled => SC.ContainsItem($"System.{Name}IsInstalled") && SC.GetValue<bool>($"System.{Name}IsInstalled");

        public virtual bool IsError => false;
        public virtual bool IsIdle { get; }
        public virtual double ChamberPressure => 0;
        public virtual double ChamberPressurePressure => 0;

        public virtual void Home() { }

        public virtual bool CheckWaterLeak() => false;
        public virtual bool CheckCDAOK() => false;
        public virtual bool CheckCoolantInletTCOK() => false;
        public virtual bool CheckCoolantOutletTCOK() => false;
        public virtual bool CheckArmExtendOK() => false;
        public virtual bool CheckAtm() => false;
        public virtual bool CheckVacuum() => false;
        public virtual bool CheckEnableTransfer(EnumTransferType type) => false;
        public virtual void TransferHandoff(EnumTransferType type) { }
    }
}
