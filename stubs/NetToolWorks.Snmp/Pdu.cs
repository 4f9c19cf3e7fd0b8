// Our own small replacement of the NetToolWorks SNMP library, written from the calls that
// GalneVex makes (see README). This file: PDUs (RFC 1157, RFC 3416) and their enums.
using System;
using System.Linq;

namespace NetToolWorks.Snmp
{
    /// <summary>error-status values; 0 means no error and the names are shown to callers.</summary>
    public enum SnmpErrorStatus
    {
        NoError = 0, TooBig, NoSuchName, BadValue, ReadOnly, GenErr, NoAccess, WrongType, WrongLength,
        WrongEncoding, WrongValue, NoCreation, InconsistentValue, ResourceUnavailable, CommitFailed, UndoFailed,
        AuthorizationError, NotWritable, InconsistentName
    }

    /// <summary>PDU types with their BER tags.</summary>
    public enum PduType { Get = 0xA0, GetNext, Response, Set, Trap, GetBulk, Inform, TrapV2, Report }

    /// <summary>msgFlags bits of RFC 3412.</summary>
    [Flags]
    public enum SnmpMessageFlags { None = 0, Authenticated = 1, Private = 2, Reportable = 4 }

    public abstract class CommonPduBase
    {
        public int RequestID { get; set; }

        public SnmpErrorStatus ErrorStatus { get; set; }

        public int ErrorIndex { get; set; }

        public SnmpVariableCollection Variables { get; set; } = new SnmpVariableCollection();

        public abstract PduType Type { get; }

        internal virtual byte[] Encode()
        {
            return Ber.Sequence((byte)Type, Ber.Integer(RequestID), Ber.Integer((int)ErrorStatus), Ber.Integer(ErrorIndex), Variables.Encode());
        }

        internal static CommonPduBase Decode(BerReader reader)
        {
            BerReader content = reader.ReadSequence(out byte tag);
            CommonPduBase pdu;
            switch ((PduType)tag)
            {
                case PduType.Get: pdu = new GetPdu(); break;
                case PduType.GetNext: pdu = new GetNextPdu(); break;
                case PduType.Response: pdu = new ResponsePdu(); break;
                case PduType.Set: pdu = new SetPdu(); break;
                case PduType.Inform: pdu = new InformPdu(); break;
                case PduType.TrapV2: pdu = new TrapV2Pdu(); break;
                case PduType.Report: pdu = new ReportPdu(); break;
                case PduType.Trap:
                    // enterprise, agent-addr, generic-trap, specific-trap and time-stamp precede the varbinds
                    var trap = new TrapV1Pdu();
                    for (int i = 0; i < 5; i++) content.Read(out byte _);
                    trap.Variables = SnmpVariableCollection.Decode(content.ReadSequence());
                    return trap;
                default: throw new SnmpException(string.Format("Unsupported PDU tag 0x{0:X2}", tag));
            }
            pdu.RequestID = (int)content.ReadInteger();
            pdu.ErrorStatus = (SnmpErrorStatus)content.ReadInteger();
            pdu.ErrorIndex = (int)content.ReadInteger();
            pdu.Variables = SnmpVariableCollection.Decode(content.ReadSequence());
            return pdu;
        }

        public override string ToString()
        {
            return string.Format("{0} RequestID={1} ErrorStatus={2} ErrorIndex={3} [{4}]", Type, RequestID, ErrorStatus, ErrorIndex,
                string.Join(", ", Variables.Select(v => v.ObjectIdentifier + "=" + v)));
        }
    }

    public class GetPdu : CommonPduBase { public override PduType Type => PduType.Get; }

    public class GetNextPdu : CommonPduBase { public override PduType Type => PduType.GetNext; }

    public class SetPdu : CommonPduBase { public override PduType Type => PduType.Set; }

    public class ResponsePdu : CommonPduBase { public override PduType Type => PduType.Response; }

    public class ReportPdu : CommonPduBase { public override PduType Type => PduType.Report; }

    public class InformPdu : CommonPduBase { public override PduType Type => PduType.Inform; }

    public class TrapV2Pdu : CommonPduBase { public override PduType Type => PduType.TrapV2; }

    /// <summary>The SNMPv1 Trap-PDU, which has its own layout.</summary>
    public class TrapV1Pdu : CommonPduBase
    {
        public override PduType Type => PduType.Trap;

        /// <summary>An enterpriseSpecific trap of enterprise 0.0 from agent 0.0.0.0 at time 0, with the varbinds.</summary>
        internal override byte[] Encode()
        {
            return Ber.Sequence((byte)Type, Ber.Oid("0.0"), Ber.Tlv(0x40, new byte[4]), Ber.Integer(6), Ber.Integer(0), Ber.Unsigned(0, 0x43), Variables.Encode());
        }
    }
}
