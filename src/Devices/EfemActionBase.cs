/*
 * A base for EFEM actions that binds each action to the EFEM module and keeps the EFEM device it
 * acts on; the parameterless constructor leaves that device null.
 */
using Torrozo.Core.RT.Event;
using MECF.Framework.Common.Equipment;

namespace VirgoRT.Devices
{
    internal abstract class EfemActionBase : ActionBase
    {
        protected readonly EFEM.EfemBase _efem;
        public VirgoCommon.EfemOperation Type { get; protected set; }
        protected EfemActionBase() :
            this(null)
        { }

        protected EfemActionBase(EFEM.EfemBase efem) : base(ModuleName.EFEM)
        {
            _efem = efem;
        }
    }
}
