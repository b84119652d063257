/*
 * Sends messages to the front end, parses what comes back and raises events, while keeping a
 * running list of the exchange. Send hands a message to the device's communication object and then
 * appends it to the list. ReceiveMessage splits incoming text on carriage returns, parses each
 * non-blank line with ToMessage and, based on its head, raises CommandUpdated, EventUpdated or
 * ErrorOccurred. IsCompleted reads only the last list entry, so the order of appends matters. The
 * list is only ever appended to here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Common.Util;

namespace VirgoRT.Device.YASKAWA
{
    using VirgoCommon;

    internal sealed class MessageHandler : IMessageHandler
    {
        private readonly VirgoRT.Devices.EFEM.EfemBase _efem;
        public event EventHandler<EfemActionArgs> CommandUpdated;

        public event EventHandler<EfemEventArgs> EventUpdated;

        public event EventHandler<EfemErrorArgs> ErrorOccurred;

        /// <summary>
        /// Holds sent messages, received ACKs and, for each INF, the ACK reply followed by the INF;
        /// EVT, NAK, CAN and ABS lines are not added.
        /// </summary>
        readonly IList<EfemMessage> _msgQueue = new List<EfemMessage>();

        /// <summary>
        /// Completed means the last queued message is an INF from the front end. ReceiveMessage
        /// queues an INF after the ACK it sends back for it, so this holds until the next send.
        /// </summary>
        public bool IsCompleted => _msgQueue.Count > 0 && EfemMessage.MsgHead.INF == _msgQueue[_msgQueue.Count - 1].Head;

        public MessageHandler(VirgoRT.Devices.EFEM.EfemBase device)
        {
            _efem = device;
        }

        public void Send(IEfemMessage msg)
        {
            _efem.Comm.SendTo(msg);
            // The message is appended only after SendTo returns, so a send that throws (such as an
            // empty translation in EfemComm) is not recorded.
            _msgQueue.Add(msg as EfemMessage);
        }

        public void ReceiveMessage(string sRec)
        {
            // One chunk can carry several lines; empty pieces, such as the one after a trailing
            // "\r", are skipped.
            var split = sRec.Split('\r');
            foreach (var s in split)
            {
                if (string.IsNullOrWhiteSpace(s))
                    continue;

                var msg = s.ToMessage();
                // Heads not listed below, such as MOV, GET or SET, are parsed but produce no
                // event.
                switch (msg.Head)
                {
                    case EfemMessage.MsgHead.ACK:
                        // Appending the ACK before raising RecACK makes IsCompleted false for
                        // handlers of this event.
                        _msgQueue.Add(msg);
                        OnCommandUpdated(new EfemActionArgs
                        {
                            Module = msg.Port,
                            CommandType = msg.Operation,
                            Status = ActionStatus.RecACK,
                        });
                        break;
                    case EfemMessage.MsgHead.INF:
                        // RecINF is raised before the reply is sent or anything is appended, so
                        // its handlers still see the previous list state.
                        OnCommandUpdated(new EfemActionArgs
                        {
                            Module = msg.Port,
                            CommandType = msg.Operation,
                            Status = ActionStatus.RecINF,
                        });
                        // An INF is acknowledged by sending the same text with the head changed to
                        // ACK, and the ACK is logged as outgoing, followed by the INF.
                        int at = msg.RawString.IndexOf("INF", StringComparison.OrdinalIgnoreCase);
                        // Only the first occurrence of INF, matched case-insensitively, is
                        // replaced; "INF:OP/A;" becomes "ACK:OP/A;".
                        string reply = msg.RawString.Remove(at, 3).Insert(at, "ACK");
                        _efem.Comm.SendTo(reply);
                        var ack = reply.ToMessage();
                        // The direction is forced to To so the reply is recorded as outgoing,
                        // whatever value the parser gave it.
                        ack.Direct = MsgDirection.To;
                        _msgQueue.Add(ack);
                        // The INF goes last, so IsCompleted is already true when the Completed
                        // event below is raised.
                        _msgQueue.Add(msg);
                        OnCommandUpdated(new EfemActionArgs
                        {
                            Module = msg.Port,
                            CommandType = msg.Operation,
                            Status = ActionStatus.Completed,
                            Data = msg.Data.Count > 0 ? msg.Data.First() : string.Empty,
                        });
                        break;
                    case EfemMessage.MsgHead.EVT:
                        OnEventUpdated(new EfemEventArgs
                        {
                            EvtStr = msg.ToParamString(),
                            Module = msg.Port,
                            CommandType = msg.Operation,
                            DataList = msg.Data,
                        });
                        break;
                    case EfemMessage.MsgHead.NAK:
                        OnErrorOccurred(new EfemErrorArgs
                        {
                            Factor = msg.Factor,
                            Description = Constant.FactorString.ContainsKey(msg.Factor) ? Constant.FactorString[msg.Factor] : msg.Factor,
                            CommandType = msg.Operation,
                            Module = msg.Port
                        });
                        break;
                    case EfemMessage.MsgHead.CAN:
                        OnErrorOccurred(new EfemErrorArgs
                        {
                            Factor = msg.Factor,
                            Description = Constant.FactorString.ContainsKey(msg.Factor) ? Constant.FactorString[msg.Factor] : msg.Factor,
                            Message = msg.Data[0],
                            CommandType = msg.Operation,
                            Module = msg.Port,
                        });
                        break;
                    case EfemMessage.MsgHead.ABS:
                        OnErrorOccurred(new EfemErrorArgs
                        {
                            Factor = msg.Factor,
                            Description = string.Format("{0}, {1}", msg.Data[0], msg.Data[1]),
                            CommandType = msg.Operation,
                            Module = msg.Port,
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// With no subscribers the null-conditional call does nothing, and the message is
        /// effectively dropped.
        /// </summary>
        private void OnCommandUpdated(EfemActionArgs args)
        {
            CommandUpdated?.Invoke(this, args);
        }

        private void OnEventUpdated(EfemEventArgs args)
        {
            EventUpdated?.Invoke(this, args);
        }

        private void OnErrorOccurred(EfemErrorArgs args)
        {
            ErrorOccurred?.Invoke(this, args);
        }
    }

}
