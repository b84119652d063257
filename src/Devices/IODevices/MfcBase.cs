using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;

namespace VirgoRT.Devices.IODevices
{
    /// <summary>
    /// Base of the mass flow controllers: the flow interface the gas sticks and the MFC
    /// verification use, and the store of verification results (one entry per checked flow),
    /// published as "{Module}.{Name}.VerificationResult".
    /// </summary>
    public abstract class MfcBase : BaseDevice, IDevice
    {
        /// <summary>
        /// One verified point: set flow, calculated flow, time of the pressure rise (s),
        /// deviation (%) and whether it is within the allowed deviation.
        /// </summary>
        public class VerificationPoint
        {
            public float SetFlow { get; set; }
            public float ActualFlow { get; set; }
            public double ElapsedSeconds { get; set; }
            public double Deviation { get; set; }
            public bool Success { get; set; }
        }

        private readonly object _lockerVerification = new object();
        private readonly SortedDictionary<float, VerificationPoint> _verificationResult = new SortedDictionary<float, VerificationPoint>();

        public abstract double Scale { get; }
        public abstract double SetPoint { get; set; }
        public abstract double FeedBack { get; }
        public abstract bool IsOutOfTolerance { get; }
        public virtual string DisplayName => Display;

        /// <summary>
        /// True when the last verification finished and every point passed.
        /// </summary>
        public bool IsVerificationPassed { get; private set; }

        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.VerificationResult", () =>
            {
                lock (_lockerVerification)
                    return _verificationResult.Values.ToList();
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.IsVerificationPassed", () => IsVerificationPassed, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        public abstract void Ramp(int time);

        public abstract void Ramp(double target, int time);

        public abstract void StopRamp();

        /// <summary>
        /// Clears the results before a new verification.
        /// </summary>
        public void ResetVerificationData()
        {
            lock (_lockerVerification)
            {
                _verificationResult.Clear();
                IsVerificationPassed = false;
            }
        }

        /// <summary>
        /// Stores one verified point; the point with the same set flow is replaced. With the last
        /// point the overall result is logged.
        /// </summary>
        public void SetVerificationResult(float flow, float actualFlow, bool isLastPoint, double elapsedSeconds, double deviation, bool success)
        {
            lock (_lockerVerification)
            {
                _verificationResult[flow] = new VerificationPoint
                {
                    SetFlow = flow,
                    ActualFlow = actualFlow,
                    ElapsedSeconds = elapsedSeconds,
                    Deviation = deviation,
                    Success = success
                };

                if (!isLastPoint)
                    return;

                IsVerificationPassed = _verificationResult.Values.All(x => x.Success);
            }

            EV.PostInfoLog(Module, $"{DisplayName} verification {(IsVerificationPassed ? "passed" : "failed")}");
        }
    }
}
