/*
 * Holds one socket connection to the front-end controller and hands everything it receives to the
 * EFEM entity as posted messages. The constructor stores the address, connects the socket (created
 * with an empty first argument and "\r") and attaches the data and error handlers. Received text
 * is posted as RecHwMsg and any socket error as a bare Error message. Sending is left to
 * subclasses through the two virtual SendTo overloads. The three argument classes carry action,
 * event and error details that MessageHandler raises.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using VirgoRT.Modules;

namespace VirgoRT.Device
{
    using System;

    internal class EfemCommunicationBase
    {
        protected readonly AsyncSocket _socket = new AsyncSocket("", "\r");

        private string _ip;

        /// <summary>
        /// Connect runs before the handlers are attached, and Reconnect uses this same socket, so
        /// the handlers are attached exactly once per instance.
        /// </summary>
        protected EfemCommunicationBase(string sIP)
        {
            _ip = sIP;

            _socket.Connect(_ip);
            _socket.OnDataChanged += Hardware_OnDataChanged;
            _socket.OnErrorHappened += Hardware_OnErrorHappened;
        }

        /// <summary>
        /// Reuses the address stored by the constructor and the existing socket object, so no
        /// handlers are added again.
        /// </summary>
        public void Reconnect()
        {
            _socket.Connect(_ip);
        }

        public bool IsConnected => _socket.IsConnected;

        private void Hardware_OnDataChanged(string message)
        {
            // The received chunk is posted as it arrives, with no splitting or parsing at this
            // level.
            Torrozo.Core.Util.Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.RecHwMsg, message);
        }

        private void Hardware_OnErrorHappened(ErrorEventArgs args)
        {
            // The error details in args are dropped; only the Error message kind reaches the
            // entity.
            Torrozo.Core.Util.Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
        }

        /// <summary>
        /// Does nothing in this class; a subclass such as EfemComm must override both overloads for
        /// anything to be written.
        /// </summary>
        public virtual void SendTo(string str)
        {
        }

        public virtual void SendTo(IEfemMessage msg)
        {
        }

    }

    internal class EfemActionArgs : EventArgs
    {
        public ushort ID { get; set; }
        public MECF.Framework.Common.Equipment.ModuleName Module { get; set; }
        public VirgoCommon.EfemOperation CommandType { get; set; }
        public ActionStatus Status { get; set; }
        public string Data { get; set; }

    }

    internal class EfemEventArgs : EventArgs
    {
        public string EvtStr { get; set; }
        public MECF.Framework.Common.Equipment.ModuleName Module { get; set; }
        public VirgoCommon.EfemOperation CommandType { get; set; }
        public System.Collections.Generic.IList<string> DataList { get; set; }
    }

    internal class EfemErrorArgs : EventArgs
    {
        public string Factor { get; set; }
        public string Description { get; set; }
        public MECF.Framework.Common.Equipment.ModuleName Module { get; set; }

        public string Message { get; set; }
        public VirgoCommon.EfemOperation CommandType { get; set; }
        public ActionStatus Status { get; set; }
        public string Data { get; set; }
        public ushort ID { get; set; }
    }
}
