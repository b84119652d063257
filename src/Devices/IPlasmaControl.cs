using Torrozo.Core.Common.DeviceData;

namespace VirgoRT.Devices
{
    /// <summary>
    /// An interface for plasma power control
    /// </summary>
    internal interface IPlasmaControl
    {
        /// <summary>
        /// Gets the reflecting power
        /// </summary>
        float ReflectPower { get; }

        /// <summary>
        /// Sets the power
        /// </summary>
        /// <param name="val">The value of power in watts</param>
        void SetPower(ushort val);

        /// <summary>
        /// Turns the power on or off and returns the result in case of failure
        /// </summary>
        /// <param name="on">True to turn on</param>
        /// <param name="str">Returned string of the device's failure</param>
        /// <returns>True on success</returns>
        bool SetPowerOnOff(bool on, out string str);

        /// <summary>
        /// Sets the match mode
        /// </summary>
        /// <param name="mode">The mode to set</param>
        void SetMatchWorkMode(EnumRfMatchTuneMode mode);

        /// <summary>
        /// Sets the position of the match
        /// </summary>
        /// <param name="c1">The position of the first controller</param>
        /// <param name="c2">The position of the second controller</param>
        void SetPosition(byte c1, byte c2);
    }
}
