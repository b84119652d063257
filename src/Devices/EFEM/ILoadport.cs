using Torrozo.Sorter.Common;

namespace VirgoRT.Devices.EFEM
{
    /// <summary>
    /// A load port of the EFEM, as the queued actions and the load-port module see it.
    /// </summary>
    internal interface ILoadport
    {
        DeviceState Status { get; set; }
        bool HasCassette { get; }
        bool IsMapped { get; }
        bool IsThicknessValid { get; }

        void OnHomed();
        void OnLoaded();
        void OnLoadFailed(string data);
        void OnUnloaded();
        void OnUnloadFailed(string data);
        void OnClamped(bool isUnloadClamp);
        void OnClampFailed(string data);
        void OnUnclamped();
        void OnUnclampFailed(string data);
        void OnDocked();
        void OnDockFailed(string data);
        void OnCarrierIDRead(string data);
        void OnCarrierIDReadFailed(string data);
        void OnCarrierIDWrite(string data);
        void OnCarrierIDWriteFailed(string data);
        void OnTagDataRead(string data);
        void OnTagDataReadFailed(string data);
        void OnTagDataWrite(string data);
        void OnTagDataWriteFailed(string data);

        void NoteJobStart();
        void NoteJobComplete();
    }

    /// <summary>
    /// Lamps of the signal tower; the names go on the wire.
    /// </summary>
    public enum LightType
    {
        RED,
        YELLOW,
        GREEN,
        WHITE,
        BLUE,
        BUZZER1,
    }

    public enum LightStatus
    {
        ON,
        OFF,
        BLINK,
    }
}
