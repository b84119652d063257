/*
 * A serializable message exchanged with the front end: a head such as MOV or ACK, an operation, a
 * port, parameter and data lists, a factor, the raw text and a direction that defaults to To.
 * ToString builds the outgoing text from head, operation and parameters and ends it with a
 * semicolon. Clone copies both lists into new List instances, so changing a clone's lists leaves
 * the source untouched.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.Common;

namespace VirgoRT.Device.YASKAWA
{
    using MECF.Framework.Common.Equipment;
    using VirgoCommon;

    [Serializable]
    public sealed class EfemMessage : IEfemMessage, IHardwareMessage, ICloneable
    {
        public enum MsgHead
        {
            MOV = 0,

            GET,

            ACK,

            INF,

            SET,

            CAN,

            ABS,

            EVT,

            NAK,
        }

        public const char EOF = ';';

        public EfemOperation Operation { get; set; }

        public MsgHead Head { get; set; }

        public ModuleName Port { get; set; }

        public IList<string> Data { get; set; }

        public IList<string> Parameters { get; set; }

        public string RawString { get; set; }

        public string Factor { get; set; }

        public override string ToString()
        {
            string pars = ToParamString();
            string op = VirgoCommon.EfemConstant.OperationString[Operation];
            // Head is formatted by its enum name; for example Head MOV, operation text "OP" and
            // parameters ["A", "1"] give "MOV:OP/A/1;".
            string result = string.Format("{0}:{1}{2}", Head, op, pars);
            result += ";";

            return result;
        }

        public string ToParamString()
        {
            string pars = string.Empty;
            // A null or empty Parameters list yields an empty string, so the message text is just
            // "HEAD:OP;".
            if (Parameters == null || Parameters.Count <= 0)
                return pars;

            foreach (string str in Parameters)
            {
                pars += "/" + str;
            }
            return pars;
        }

        public object Clone()
        {
            return new EfemMessage
            {
                Operation = Operation,
                Head = Head,
                Port = Port,
                Data = Data == null ? null : new List<string>(Data),
                Parameters = Parameters == null ? null : new List<string>(Parameters),
                RawString = RawString,
                Factor = Factor,
                Direct = Direct,
            };
        }

        public MsgDirection Direct { get; set; } = MsgDirection.To;
    }

}
