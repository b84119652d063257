// Stand-in for the missing framework: the module (station) names of the tool and helpers that
// parse and classify them. Every member has its own value, because ToString() of a member builds
// operation, data and wire names. LoadPort1 = 1 and LoadPort2 = 2, as callers index by them.
using System;

namespace MECF.Framework.Common.Equipment
{
    public enum ModuleName
    {
        System = 0,
        LoadPort1 = 1,
        LoadPort2 = 2,
        NONE,
        EFEM,
        Robot,
        EfemRobot,
        AtmRobot,
        TMRobot,
        RB1,
        PMA,
        PMB,
        PM1,
        PM2,
        LP1,
        LP2,
        LPA,
        LPB,
        Port1,
        Port2,
        Aligner,
        Aligner1,
        Aligner2,
        Aligner3,
        Aligner4,
        AL,
        AL1,
        AL2,
        ALN3,
        ALN4,
        Cooling1,
        Cooling2,
        CoolingStage1,
        CoolingStage2,
        LoadLock,
        LLA,
        LLB,
        BM1,
        BM2,
        pEquipment,
    }

    /// <summary>Parses module names and tells what kind of station a module is.</summary>
    public static class ModuleHelper
    {
        /// <summary>Module of that name (case ignored); NONE for an unknown or empty name.</summary>
        public static ModuleName Converter(this string module)
        {
            if (string.IsNullOrWhiteSpace(module))
                return ModuleName.NONE;
            module = module.Trim();
            if (char.IsDigit(module[0]) || module[0] == '-')
                return ModuleName.NONE;
            return Enum.TryParse(module, true, out ModuleName name) ? name : ModuleName.NONE;
        }

        public static bool IsLoadPort(this ModuleName module)
        {
            switch (module)
            {
                case ModuleName.LoadPort1: case ModuleName.LoadPort2:
                case ModuleName.LP1: case ModuleName.LP2:
                case ModuleName.LPA: case ModuleName.LPB:
                case ModuleName.Port1: case ModuleName.Port2:
                    return true;
            }
            return false;
        }

        public static bool IsPm(this ModuleName module)
        {
            return module == ModuleName.PMA || module == ModuleName.PMB || module == ModuleName.PM1 || module == ModuleName.PM2;
        }

        public static bool IsAligner(this ModuleName module)
        {
            switch (module)
            {
                case ModuleName.Aligner: case ModuleName.Aligner1: case ModuleName.Aligner2:
                case ModuleName.Aligner3: case ModuleName.Aligner4:
                case ModuleName.AL: case ModuleName.AL1: case ModuleName.AL2:
                case ModuleName.ALN3: case ModuleName.ALN4:
                    return true;
            }
            return false;
        }

        public static bool IsCooling(this ModuleName module)
        {
            return module == ModuleName.Cooling1 || module == ModuleName.Cooling2
                || module == ModuleName.CoolingStage1 || module == ModuleName.CoolingStage2;
        }
    }

    /// <summary>String to module name, as the EFEM entity parses operator arguments.</summary>
    public static class ModuleNameString
    {
        public static ModuleName ToEnum(string value)
        {
            return ModuleHelper.Converter(value);
        }
    }
}
