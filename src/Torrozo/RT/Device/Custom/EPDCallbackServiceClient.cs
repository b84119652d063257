/*
 * Registers and unregisters an EPD callback object with the duplex EPD callback service, and
 * identifies this client by a Guid that it makes on each Register.
 */
namespace Torrozo.RT.Device.Custom
{
    using System;
    using Torrozo.Core.Util;
    using EPInterface;
    using EPInterface.Data;
    using Torrozo.Core.WCF;
    using System.ServiceModel;
    using System.Collections.Concurrent;

    /// <summary>
    /// EPD 回调客户端
    /// </summary>
    public class EPDCallbackServiceClient : DuplexChannelServiceClientWrapper<IEPDCallbackService>
    {
        /// <summary>
        /// 当前回调客户端编号
        /// </summary>
        Guid _clientId = Guid.Empty;

        /// <summary>
        /// 构造函数
        /// </summary>
        public EPDCallbackServiceClient(IEPDCallback callback)
            : base(new InstanceContext(callback), "Client_IEPDCallbackService", "IEPDCallbackService")
        { }

        /// <summary>
        /// 注册
        /// </summary>
        public void Register()
        {
            // A repeat Register first unregisters the old id and then sends a new one.
            if (_clientId != Guid.Empty)
                UnRegister();
            _clientId = Guid.NewGuid();
            this.Invoke(x => x.Register(_clientId));
        }

        /// <summary>
        /// 撤销注册
        /// </summary>
        public void UnRegister()
        {
            // _clientId is not cleared here, so a later Register unregisters this id again before
            // it makes a new one.
            this.Invoke(x => x.UnRegister(_clientId));
        }
    }
}
