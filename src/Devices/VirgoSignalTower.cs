/*
 * Builds a signal tower whose lights are driven through the EFEM controller. VirgoSignalTower
 * takes the EFEM device from the route manager in Initialize and hands it to each light it
 * creates. Each VirgoSignalLight turns the base class's on, off and blinking requests into an EFEM
 * lamp type and status. It sends a command only when the request differs from the last recorded
 * state, or after ResetData.
 */
using System;
using System.Collections.Generic;
using MECF.Framework.Common.CommonData;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Device.Bases;
using VirgoRT.Modules;
using MECF.Framework.Common.Equipment;
using VirgoRT.Devices.EFEM;
using LightStatus = VirgoRT.Devices.EFEM.LightStatus;
using LightType = MECF.Framework.Common.Device.Bases.LightType;

namespace VirgoRT.Devices
{
    internal class VirgoSignalLight : SignalLightBase
    {
        #region Fields
        /// <summary>
        /// True until a command is recorded, so the first request is sent even when it matches
        /// _preState.
        /// </summary>
        private bool _isInit;               // init
        private F_TRIG _trigError = new F_TRIG();
        #endregion

        #region Properties
        public LightType Type { get; set; }
        public Efem EfemController { get; set; }
        /// <summary>
        /// Last state recorded as sent; equal requests are skipped.
        /// </summary>
        private TowerLightStatus _preState = TowerLightStatus.Unknown;
        #endregion

        #region Constructor
        public VirgoSignalLight(string module, string name)
            : base(module, name)
        {
            _isInit = true;
        }
        #endregion

        #region Virtual methods
        protected override void SetOn()
        {
            SetLight(TowerLightStatus.ON);
        }

        protected override void SetOff()
        {
            SetLight(TowerLightStatus.OFF);
        }

        protected override void SetBlinking(bool token)
        {
            // The token is ignored; every blink request sends BLINKING.
            SetLight(TowerLightStatus.BLINKING);
        }

        #endregion
        #region Methods
        /// <summary>
        /// Red and yellow blinking and any unmapped type drive BUZZER1, and unknown states map to
        /// OFF. Always returns true, so a failure shows only as an exception from SetLamp.
        /// </summary>
        private bool SetSignalLight(LightType type, TowerLightStatus setpoint)
        {
            VirgoRT.Devices.EFEM.LightType lampType;
            switch (type)
            {
                case LightType.RED:
                    lampType = VirgoRT.Devices.EFEM.LightType.RED;
                    break;
                case LightType.YELLOW:
                    lampType = VirgoRT.Devices.EFEM.LightType.YELLOW;
                    break;
                case LightType.GREEN:
                    lampType = VirgoRT.Devices.EFEM.LightType.GREEN;
                    break;
                case LightType.WHITE:
                    lampType = VirgoRT.Devices.EFEM.LightType.WHITE;
                    break;
                case LightType.BLUE:
                    lampType = VirgoRT.Devices.EFEM.LightType.BLUE;
                    break;
                case LightType.YELLOW_BLINKING:
                case LightType.RED_BLINKING:
                    lampType = VirgoRT.Devices.EFEM.LightType.BUZZER1;
                    break;
                default:
                    lampType = VirgoRT.Devices.EFEM.LightType.BUZZER1;
                    break;
            }

            LightStatus lampStatus;
            switch (setpoint)
            {
                case TowerLightStatus.BLINKING:
                    lampStatus = LightStatus.BLINK;
                    break;
                case TowerLightStatus.ON:
                    lampStatus = LightStatus.ON;
                    break;
                case TowerLightStatus.OFF:
                    lampStatus = LightStatus.OFF;
                    break;
                default:
                    lampStatus = LightStatus.OFF;
                    break;
            }
            EfemController.SetLamp(lampType, lampStatus);

            return true;
        }

       

        private void SetLight(TowerLightStatus setpoint)
        {
            try
            {
                // The state is recorded only after the trigger's M follows the result; until then
                // the same request is sent again.
                if (setpoint != _preState || _isInit)
                {
                    _trigError.CLK = SetSignalLight(Type, setpoint);

                    if (_trigError.M)
                    {
                        _isInit = false;
                        _preState = setpoint;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, such as a null EfemController, are logged and leave the state
                // unrecorded.
                Torrozo.Core.RT.Log.LOG.Write(ex);
            }
        }

        /// <summary>
        /// Makes the next request be sent even when it is unchanged.
        /// </summary>
        public void ResetData()
        {
            _isInit = true;
        }

        public override void Reset()
        {
            _trigError.RST = true;
            base.Reset();
        }

        #endregion



    }
    public class VirgoSignalTower : SignalTowerBase
    {
        Efem _efem;
        private List<VirgoSignalLight> _lights = new List<VirgoSignalLight>();
        /// <summary>
        /// The base gets empty strings; module, name and display are set afterwards.
        /// </summary>
        public VirgoSignalTower(string module, string name)
            :base("","")
        {
            base.Module = module;
            base.Name = name;
            base.Display = name;
            base.DeviceID = "";
        }

        public override bool Initialize()
        {
            base.Initialize();
            // Fetched once. CreateLight copies it, so it must be set before CustomSignalTower.
            if (_efem == null)
            {
                _efem = Singleton<RouteManager>.Instance.EFEM.EfemDevice;
                
            }
            base.CustomSignalTower();
            return true;
        }

        public void ResetData()
        {
            foreach (var light in _lights)
            {
                light.ResetData();
            }
        }

        public override SignalLightBase CreateLight(LightType type)
        {
            // Lights belong to the System module and are named SignalLight plus the type; a light
            // made before Initialize holds a null controller.
            var light = new VirgoSignalLight(ModuleName.System.ToString(), string.Format("SignalLight{0}", type))
            {
                Type = type,
                EfemController = _efem
            };
            // Kept so that ResetData reaches every light.
            _lights.Add(light);
            return light;

        }

    }
}
