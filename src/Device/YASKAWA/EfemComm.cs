/*
 * Writes commands to the front end over the base class's socket, taking the address from the
 * EFEM.IPAddress setting. A message object is converted to text, and that text is written with a
 * carriage return appended.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using VirgoRT.Modules;

namespace VirgoRT.Device.YASKAWA
{
    using System;
    using Torrozo.Core.RT.SCCore;

    internal sealed class EfemComm : EfemCommunicationBase
    {
        public EfemComm() : base(SC.GetStringValue("EFEM.IPAddress"))
        {
        }

        public override void SendTo(string str)
        {
            _socket.Write(str + "\r");
        }

        public override void SendTo(IEfemMessage msg)
        {
            // Any IEfemMessage that is not an EfemMessage is ignored, with nothing written.
            var yasMsg = msg as EfemMessage;
            if (yasMsg != null)
            {
                var rawString = yasMsg.ToString();
                if (string.IsNullOrEmpty(rawString))
                    throw new ApplicationException("Yaskawa message translation error");

                // The sent text is kept on the message, so anything that later records or logs it
                // sees the exact bytes written.
                yasMsg.RawString = rawString;
                SendTo(rawString);
            }
        }
    }

}
