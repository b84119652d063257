/*
 * Holds a recipe's header fields. Every field is a string with a public getter and setter, with no
 * parsing or validation here, so any numeric or flag value such as base pressure must be converted
 * by the code that reads it.
 */
namespace VirgoRT.Modules
{
    public class RecipeHead
    {
        public string RecipeVariation { get; set; }
        public string CreationTime { get; set; }
        public string LastRevisionTime { get; set; }
        public string CreatedBy { get; set; }
        public string LastModifiedBy { get; set; }
        public string PressureMode { get; set; }
        public string Description{ get; set; }
        public string Barcode { get; set; }
        public string BasePressure { get; set; }
        public string PumpDownLimit { get; set; }
        public string PurgeActive { get; set; }
        public string MatchPositionC1 { get; set; }
        public string MatchPositionC2 { get; set; }
        public string SubstrateTemp { get; set; }
        public string PumpingPinState { get; set; }
        public string NotToPurgeOrVent { get; set; }
        public string VentingPinState { get; set; }
        public string PinDownPressure { get; set; }
    }
}
