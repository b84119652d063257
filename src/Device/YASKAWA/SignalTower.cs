/*
 * Keeps the on/off state of five tower lights and one buzzer in memory and publishes it as the
 * System.SignalTower data item. Every poll of that item builds a new AITSignalTowerData from the
 * current dictionary, so a change made through ChangeLightStatus appears on the next read. No
 * hardware is driven from this class.
 */
using System;
using System.Collections.Generic;

namespace VirgoRT.Device.YASKAWA
{
    using Torrozo.Core.Common.DeviceData;
    using Torrozo.Core.RT.DataCenter;
    using VirgoCommon;
    using VirgoRT.Devices.EFEM;

    internal sealed class SignalTower
    {
        /// <summary>
        /// The capacity of 5 is only an initial size; the constructor adds six entries and the
        /// dictionary grows to hold them.
        /// </summary>
        private readonly Dictionary<LightType, LightStatus> _lights = new Dictionary<LightType, LightStatus>(5);

        public SignalTower()
        {
            _lights.Add(LightType.RED, LightStatus.OFF);
            _lights.Add(LightType.YELLOW, LightStatus.OFF);
            _lights.Add(LightType.BLUE, LightStatus.OFF);
            _lights.Add(LightType.GREEN, LightStatus.OFF);
            _lights.Add(LightType.WHITE, LightStatus.OFF);

            // Every light and the buzzer start OFF until ChangeLightStatus is called.
            _lights.Add(LightType.BUZZER1, LightStatus.OFF);

            DATA.Subscribe(string.Format("{0}.SignalTower", MECF.Framework.Common.Equipment.ModuleName.System),
                () => new AITSignalTowerData()
                {
                    IsGreenLightOn = _lights[LightType.GREEN] == LightStatus.ON,
                    IsRedLightOn = _lights[LightType.RED] == LightStatus.ON,
                    IsYellowLightOn = _lights[LightType.YELLOW] == LightStatus.ON,
                    IsWhiteLightOn = _lights[LightType.WHITE] == LightStatus.ON,
                    IsBlueLightOn = _lights[LightType.BLUE] == LightStatus.ON,
                    IsBuzzerOn = _lights[LightType.BUZZER1] == LightStatus.ON,
                });
        }
        public void ChangeLightStatus(LightType light, LightStatus st)
        {
            // Only the six keys added in the constructor are accepted; any other LightType throws
            // with the light's name in the message.
            if (!_lights.ContainsKey(light))
                throw new ApplicationException(string.Format("NO {0} configured", light));

            _lights[light] = st;
        }
    }
}
