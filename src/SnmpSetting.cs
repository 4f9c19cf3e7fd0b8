/*
 * Holds the parameters of one SNMP operation: OID, value type, version, get operation, raw value
 * bytes and timeout, on top of the Value and Verify members inherited from Setting. The
 * parameterless constructor sets every default. The other constructors chain through it, each
 * adding one or two fields and assigning through the properties, so OID trimming applies to every
 * constructor.
 */
using System;
using NetToolWorks.Snmp;

namespace GalneVex
{
    public class SnmpSetting : Setting
	{
		private string oid;

        private SnmpOidType oidtype;
        public SnmpOidType Oidtype {
            get {return oidtype;}
            set {oidtype = value;}
        }

        private SnmpVersionType version;
        public SnmpVersionType Version {
            get {return version;}
            set {version = value;}
        }

        private SnmpGetOperationType operation;
        public SnmpGetOperationType GetOperation
        {
            get { return operation; }
            set { operation = value; }
        }

		public string Oid {
			get {return oid;}
			// Leading dots are stripped, so ".1.3.6" is stored as "1.3.6". A null value is kept as
			// null.
			set {
				oid = value;
				if (oid != null) {
					oid = value.TrimStart('.');
				}
			}
		}
		
		private byte[] valueBytes;
        public byte[] ValueByteArray
        {
            get { return valueBytes; }
            set { valueBytes = value; }
        }
		
		private SnmpTimeout timeout;
		public SnmpTimeout Timeout {
			get {return timeout;}
			set {
			    // A null value is ignored, so the timeout keeps its previous value and cannot
			    // become null after construction.
			    if (value != null) {
			        timeout = value;
			    }
			}
		}

        #region Constructor(s)

		public SnmpSetting() {
			// Starts as a one-element zero array rather than null.
			valueBytes = new byte[1];
			oidtype = SnmpOidType.Null;
			version = SnmpVersionType.SnmpVersion1;
		    operation = SnmpGetOperationType.SnmpGet;
            // Assigned through the field directly, so a default timeout exists before any setter
            // runs.
            timeout = SnmpTimeout.CreateWithMilliseconds(SnmpTimeout.DefaultMillis);
		}

        public SnmpSetting(string oid)
            : this()
        {
            // Set through the property so that leading dots are trimmed.
            Oid = oid;
        }

        public SnmpSetting(string oid, SnmpOidType oidtype)
            : this(oid)
        {
            Oidtype = oidtype;
        }

        public SnmpSetting(string oid, SnmpOidType oidtype, string value)
            : this(oid, oidtype)
        {
            Value = value;
        }

        public SnmpSetting(string oid, SnmpVersionType version,
                           SnmpOidType oidtype, string value)
            : this(oid, oidtype, value)
        {
            // Version is assigned after the chained constructors run, replacing the SnmpVersion1
            // default.
            Version = version;
        }

        public SnmpSetting(string oid, SnmpOidType oidtype, bool verify,
                           string value)
            : this(oid, oidtype, value)
        {
            Verify = verify;
        }

        public SnmpSetting(string oid, SnmpVersionType version,
                           SnmpOidType oidtype, bool verify, string value)
            : this(oid, version, oidtype, value)
        {
            // Chains through the version overload, so the OID, type, value and version are set
            // first and Verify is assigned last.
            Verify = verify;
        }

		#endregion
	}
}
