// Stand-in for the missing framework: transfer types and the move/slot items of the schedulers.
// Callers name the same transfer several ways; those names share one value (a pick is a wafer
// leaving the station for the robot, a place a wafer arriving from the robot). LPA_PICK and
// LPA_PLACE are separate cases in a chamber's switch, so they have their own values.
using MECF.Framework.Common.Equipment;
using Torrozo.Sorter.Common;

namespace MECF.Framework.Common.Schedulers
{
    public enum EnumTransferType
    {
        Pick = 0, PICK = 0, ToRobot = 0, LoadPortToRobot = 0, RetrieveSubstrate = 0, ARM_PICK_WAFER = 0,
        Place = 1, PLACE = 1, FromRobot = 1, RobotToLoadPort = 1, PlaceSubstrate = 1, PlaceFromRobot = 1, ARM_PLACE_WAFER = 1,
        LPA_PICK = 2,
        LPA_PLACE = 3,
    }

    /// <summary>One wafer move: from a station slot to a station slot with a robot hand.</summary>
    public class MoveItem
    {
        public ModuleName SourceModule { get; set; }
        public int SourceSlot { get; set; }
        public ModuleName DestinationModule { get; set; }
        public int DestinationSlot { get; set; }
        public Hand RobotHand { get; set; }

        public MoveItem(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot, Hand hand)
        {
            SourceModule = sourceModule;
            SourceSlot = sourceSlot;
            DestinationModule = destinationModule;
            DestinationSlot = destinationSlot;
            RobotHand = hand;
        }
    }

    /// <summary>A station slot.</summary>
    public class SlotItem
    {
        public ModuleName Module { get; set; }
        public int Slot { get; set; }

        public SlotItem(ModuleName module, int slot)
        {
            Module = module;
            Slot = slot;
        }
    }
}
