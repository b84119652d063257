namespace VirgoRT.Devices
{
    /// <summary>
    /// Bias match mode as a recipe or the RF power operation gives it (name or number): Auto
    /// tunes itself, Position drives C1/C2 to given positions, Preset uses the preset positions.
    /// </summary>
    public enum BiasRfMatchMode
    {
        Auto = 0,
        Position = 1,
        Preset = 2
    }
}
