/*
 * Extends a move with a cooling time. EfemRobotMover reads this time and sets it to zero when it
 * starts cooling at a cooling-station destination after the wafer arrives.
 */
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;

namespace VirgoRT.Modules
{
    public class MoveItemEx : MoveItem
    {
        public int CoolingTime { get; set; }
        public MoveItemEx(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot, int coolingTime, Hand blade) 
            : base(sourceModule, sourceSlot, destinationModule, destinationSlot, blade)
        {
            CoolingTime = coolingTime;
        }
    }
}
