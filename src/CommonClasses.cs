/*
 * Holds the two ends of a wafer move: Position pairs a module with a slot, and MoveParam keeps one
 * Position for each end, plus the arm and the wafer size. The Src and Dest shortcut properties
 * read through those Position objects. The three constructors fill the positions from ready-made
 * Position objects, from typed values or from raw integers.
 */
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace VirgoRT
{
    public class Position
    {
	    public ModuleName Module{ get; set; }
	    public byte Slot { get; set; }
    }

    class MoveParam
    {
        public ModuleName SrcModule => SrcPos.Module;
        public byte SrcSlot => SrcPos.Slot;
        public ModuleName DestModule => DestPos.Module;
        public byte DestSlot =>  DestPos.Slot;
        public Torrozo.Core.Common.WaferSize WaferSize { get; set; }

        public Hand Arm { get; }
        public Position SrcPos { get; } = new Position();
        public Position DestPos { get; } = new Position();

        public MoveParam(Position src, Position dest)
        {
            SrcPos = src;
            DestPos = dest;
        }

        public MoveParam(ModuleName srcMod, byte srcSlot, ModuleName destMod, byte destSlot, Hand arm, Torrozo.Core.Common.WaferSize ws)
        {
            SrcPos.Module = srcMod;
            SrcPos.Slot = srcSlot;

            DestPos.Module = destMod;
            DestPos.Slot = destSlot;

            Arm = arm;
            WaferSize = ws;
        }

        /// <summary>
        /// These are plain casts with no range check, so srcSlot 300 becomes byte 44, and an
        /// integer outside an enum's defined values is kept as it is.
        /// </summary>
        public MoveParam(int srcModule, int srcSlot, int destModule, int destSlot, int arm, int ws)
        {
            SrcPos.Module = (ModuleName)srcModule;
            SrcPos.Slot =  (byte)srcSlot;
            DestPos.Module = (ModuleName)destModule;            
            DestPos.Slot = (byte)destSlot;            
            Arm = (Hand)arm;            
            WaferSize = (Torrozo.Core.Common.WaferSize)ws;
        }
    }
}
