namespace Torrozo.RT.Device.Custom
{
    using System;
    using Torrozo.Core.Util;
    using Torrozo.Core.WCF;
    using EPInterface;
    using EPInterface.Data;

    /// <summary>
    /// EPD 回调函数对象
    /// </summary>
    public class EPDCallbackClient : Singleton<EPDCallbackClient>, IEPDCallback
    {
        /// <summary>
        /// WCF service
        /// </summary>
        private EPDCallbackServiceClient _service;

        /// <summary>
        /// 构造函数
        /// </summary>
        public EPDCallbackClient()
        {
            // Passing this object as the InstanceContext makes the service's callbacks arrive in
            // OnNotify and OnTrigger.
            _service = new EPDCallbackServiceClient(this);
        }

        /// <summary>
        /// 注册回调
        /// </summary>
        public void Init()
        {
            // EPDDevice calls this on each new connection, so it must tolerate repeated calls.
            // Register handles that itself.
            _service.Register();
        }
        
        /// <summary>
        /// 反注册
        /// </summary>
        public void Stop()
        {
            _service.UnRegister();
        }

        /// <summary>
        /// 当EPD出现异常时，EPD通知客户端
        /// </summary>
        public event Action<int, string> Notify;
        public void OnNotify(int channel, EPDEventType EventType, String message)
        {
            // With no handlers attached, the notification is dropped.
            if (Notify != null)
            {
                // Handlers receive "<EventType>:<message>", so they can split on the first ':'.
                Notify(channel, string.Format("{0}:{1}", EventType, message));
            }
        }

        /// <summary>
        /// EPD 通知客户端发生了TRIGGER
        /// </summary>
        public event Action<int, TriggerEventArgs> Trigger;
        public void OnTrigger(int channel, string name, Int64 ticket)
        {
            if (Trigger != null)
            {
                // The channel goes both as the first argument and inside the args. Ticket is
                // passed through as received from the service.
                Trigger(channel, new TriggerEventArgs() { Channel = channel, Name = name, Ticket = ticket });
            }
        }
    }

    /// <summary>
    /// Trigger 触发器参数
    /// </summary>
    public class TriggerEventArgs
    {
        /// <summary>
        /// Get or Set Channel
        /// </summary>
        public int Channel { get; set; }
        /// <summary>
        /// Get or Set Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Get or Set Ticket
        /// </summary>
        public Int64 Ticket { get; set; }
    }
}
