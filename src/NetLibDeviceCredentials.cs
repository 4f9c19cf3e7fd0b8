/*
 * Holds the credentials for reaching a device: the admin user and password, the SNMP v1/v2
 * community names, the SNMPv3 user, context, passwords and protocols, other device passwords, a
 * TLS certificate flag and one status per credential kind. DsmpManager reads AdminUserName,
 * AdminPassword and RequireValidTLSCertificate when it posts requests, and it builds its device
 * cache keys from the admin name and password. Most string setters throw
 * EapInvalidSnmpV3CredentialsException on null, but the two community name setters fall back to
 * "public" instead. The copy constructor copies every field, so the copy can change without
 * affecting its source.
 */
namespace GalneVex
{
  public class NetLibDeviceCredentials
  {
    /// <summary>
    /// Untried is 0, so every status field of a new instance, or of one copied from null, reads
    /// Untried until a caller sets it.
    /// </summary>
    public enum NetLibCredentialStatus
    {
      Untried = 0,
      Reading,
      NotReading,
      Writing,
      NotWriting,
      Validating
    }

    /// <summary>
    /// The supported SNMPv3 authentication protocols
    /// </summary>
    public enum SnmpV3AuthenticationProtocolType
    {
      /// <summary>
      /// MD5 is the zero member, so a new instance uses MD5 until SnmpV3AuthenticationProtocol is
      /// set.
      /// </summary>
      MD5,
      SHA
    } //AuthenticationProtocolType

    /// <summary>
    /// The supported snmpv3 privacy protocols
    /// </summary>
    public enum SnmpV3PrivacyProtocolType
    {
      /// <summary>
      /// DES is the zero member, so it is the privacy protocol of a new instance.
      /// </summary>
      DES,
      AES
    } //PrivacyProtocolType

    private NetLibCredentialStatus snmpV1V2ReadStatus;
    private NetLibCredentialStatus snmpV1V2ReadWriteReadStatus;
    private NetLibCredentialStatus snmpV1V2ReadWriteWriteStatus;
    private NetLibCredentialStatus snmpV3Status;
    private NetLibCredentialStatus adminStatus;
    /// <summary>
    /// Password fields start empty rather than null, and their setters refuse null, so
    /// HasSnmpV3Credentials can read Length without a null check.
    /// </summary>
    private string bootLoaderPass = string.Empty;
    private string cryptoDiskPass = string.Empty;
    private string fileSystemPass = string.Empty;
    private string pjlPass = string.Empty;
    private string remoteConfigPass = string.Empty;
    /// <summary>
    /// Both community names start as "public", the value of DefaultSnmpV1V2CommunityName, which
    /// their setters also use as the fallback.
    /// </summary>
    private string snmpReadCommunity = "public";
    private string snmpReadWriteCommunity = "public";
    private string snmpV3Username = string.Empty;
    private string snmpV3AuthenticationPass = string.Empty;
    private string snmpV3Context = "Jetdirect";
    private SnmpV3AuthenticationProtocolType snmpV3AuthenticationProto;
    private string snmpV3PrivacyPass = string.Empty;
    private SnmpV3PrivacyProtocolType snmpV3PrivacyProto;
    /// <summary>
    /// The admin user defaults to "admin" with an empty password. DsmpManager sends both as request
    /// credentials and joins them into its device cache key, so changing either one makes later
    /// lookups miss documents cached under the old pair.
    /// </summary>
    private string unifiedUser = "admin";
    private string unifiedPass = string.Empty;

    public const string DefaultSnmpV1V2CommunityName = "public";

    /// <summary>
    /// Leaves every field at the defaults above, and RequireValidTLSCertificate false.
    /// </summary>
    public NetLibDeviceCredentials() { }


    /// <summary>
    /// Constructor. Takes a copy of the credentials provided. 
    /// </summary>
    /// <param name="creds"></param>
    public NetLibDeviceCredentials(NetLibDeviceCredentials creds)
    {
      // A null source is accepted and gives the same defaults as the parameterless constructor.
      if (creds != null)
      {
        // Fields are assigned directly, so the setters' null checks and the community name
        // fallback do not run again.
        bootLoaderPass = creds.bootLoaderPass;
        cryptoDiskPass = creds.cryptoDiskPass;
        fileSystemPass = creds.fileSystemPass;
        pjlPass = creds.pjlPass;
        remoteConfigPass = creds.remoteConfigPass;
        RequireValidTLSCertificate = creds.RequireValidTLSCertificate;
        snmpReadCommunity = creds.snmpReadCommunity;
        snmpReadWriteCommunity = creds.snmpReadWriteCommunity;
        snmpV3AuthenticationPass = creds.snmpV3AuthenticationPass;
        snmpV3AuthenticationProto = creds.snmpV3AuthenticationProto;
        snmpV3Context = creds.snmpV3Context;
        snmpV3PrivacyPass = creds.snmpV3PrivacyPass;
        snmpV3PrivacyProto = creds.snmpV3PrivacyProto;
        snmpV3Username = creds.snmpV3Username;
        unifiedUser = creds.unifiedUser;
        unifiedPass = creds.unifiedPass;
        snmpV1V2ReadStatus = creds.snmpV1V2ReadStatus;
        snmpV1V2ReadWriteReadStatus = creds.snmpV1V2ReadWriteReadStatus;
        snmpV1V2ReadWriteWriteStatus = creds.snmpV1V2ReadWriteWriteStatus;
        snmpV3Status = creds.snmpV3Status;
        adminStatus = creds.adminStatus;
      }
    }


    /// <summary>
    /// Only null throws; an empty string passes, so any password or name guarded here can be set
    /// back to empty.
    /// </summary>
    private void AssertOnInvalidCredential(
       object credential,
       string message)
    {
      if (credential == null)
      {
        throw new EapInvalidSnmpV3CredentialsException(message);
      }
    }


    public string BootLoaderPassword
    {
      get
      {
        return bootLoaderPass;
      }
      set
      {
        AssertOnInvalidCredential(value, "BootLoaderPassword is null");
        bootLoaderPass = value;
      }
    }

    public string CryptoDiskPassword
    {
      get
      {
        return cryptoDiskPass;
      }
      set
      {
        AssertOnInvalidCredential(value, "CryptoDiskPassword is null");
        cryptoDiskPass = value;
      }
    }

    public string FileSystemPassword
    {
      get
      {
        return fileSystemPass;
      }
      set
      {
        AssertOnInvalidCredential(value, "FileSystemPassword is null");
        fileSystemPass = value;
      }
    }

    public string PjlPassword
    {
      get
      {
        return pjlPass;
      }
      set
      {
        AssertOnInvalidCredential(value, "PjlPassword is null");
        pjlPass = value;
      }
    }

    public string RemoteConfigPassword
    {
      get
      {
        return remoteConfigPass;
      }
      set
      {
        AssertOnInvalidCredential(value, "RemoteConfigPassword is null");
        remoteConfigPass = value;
      }
    }

    public string SnmpReadCommunityName
    {
      get
      {
        return snmpReadCommunity;
      }
      set
      {
        // Null or empty input stores "public": assigning "" and reading back returns "public", so
        // this name is never empty.
        snmpReadCommunity =
          string.IsNullOrEmpty(value) ? DefaultSnmpV1V2CommunityName : value;
      }
    }

    public string SnmpReadWriteCommunityName
    {
      get
      {
        return snmpReadWriteCommunity;
      }
      set
      {
        snmpReadWriteCommunity =
            string.IsNullOrEmpty(value) ? DefaultSnmpV1V2CommunityName : value;
      }
    }

    /// <summary>
    /// True when a SNMPv3 user name, authentication password and privacy
    /// password are all present.
    /// </summary>
    public bool HasSnmpV3Credentials
    {
      // All three must be non-empty. For example, user "ops" with authentication password "a1" and
      // privacy password "" gives false. The context name and the protocols are not checked.
      get
      {
        return (SnmpV3AuthenticationPassword.Length > 0 &&
            SnmpV3PrivacyPassword.Length > 0 &&
            SnmpV3Username.Length > 0);
      }
    }

    /// <exception cref="EapInvalidSnmpV3CredentialsException"></exception>
    public string SnmpV3Username
    {
      get
      {
        return snmpV3Username;
      }
      set
      {
        AssertOnInvalidCredential(value, "SnmpV3Username is null");
        snmpV3Username = value;
      }
    }

    /// <exception cref="EapInvalidSnmpV3CredentialsException"></exception>
    public string SnmpV3AuthenticationPassword
    {
      get
      {
        return snmpV3AuthenticationPass;
      }
      set
      {
        AssertOnInvalidCredential(value, "SnmpV3AuthenticationPassword is null");
        snmpV3AuthenticationPass = value;
      }
    }

    public SnmpV3AuthenticationProtocolType SnmpV3AuthenticationProtocol
    {
      get
      {
        return snmpV3AuthenticationProto;
      }
      set
      {
        snmpV3AuthenticationProto = value;
      }
    }

    /// <exception cref="EapInvalidSnmpV3CredentialsException"></exception>
    public string SnmpV3PrivacyPassword
    {
      get
      {
        return snmpV3PrivacyPass;
      }
      set
      {
        AssertOnInvalidCredential(value, "SnmpV3PrivacyPassword is null");
        snmpV3PrivacyPass = value;
      }
    }

    public SnmpV3PrivacyProtocolType SnmpV3PrivacyProtocol
    {
      get
      {
        return snmpV3PrivacyProto;
      }
      set
      {
        snmpV3PrivacyProto = value;
      }
    }

    /// <exception cref="EapInvalidSnmpV3CredentialsException"></exception>
    public string AdminPassword
    {
      get
      {
        return unifiedPass;
      }
      set
      {
        // An empty password passes the check, and DsmpManager still sends it in its network and
        // basic credentials.
        AssertOnInvalidCredential(value, "AdminPassword is null");
        unifiedPass = value;
      }
    }

    /// <exception cref="EapInvalidSnmpV3CredentialsException"></exception>
    public string AdminUserName
    {
      get
      {
        return unifiedUser;
      }
      set
      {
        AssertOnInvalidCredential(value, "AdminUserName is null");
        unifiedUser = value;
      }
    }

    public string SnmpV3ContextName
    {
      get
      {
        return snmpV3Context;
      }
      set
      {
        // Only null is refused, so the non-empty default can be replaced by any string, including
        // an empty one.
        AssertOnInvalidCredential(value, "SnmpV3ContextName is null");
        snmpV3Context = value;
      }
    }

    /// <summary>
    /// The status properties store any value without checks; nothing in this class changes a status
    /// by itself.
    /// </summary>
    public NetLibCredentialStatus SnmpV1V2ReadStatus
    {
      get
      {
        return snmpV1V2ReadStatus;
      }
      set
      {
        snmpV1V2ReadStatus = value;
      }
    }

    public NetLibCredentialStatus SnmpV1V2ReadWriteReadStatus
    {
      get
      {
        return snmpV1V2ReadWriteReadStatus;
      }
      set
      {
        snmpV1V2ReadWriteReadStatus = value;
      }
    }

    public NetLibCredentialStatus SnmpV1V2ReadWriteWriteStatus
    {
      get
      {
        return snmpV1V2ReadWriteWriteStatus;
      }
      set
      {
        snmpV1V2ReadWriteWriteStatus = value;
      }
    }

    public NetLibCredentialStatus SnmpV3Status
    {
      get
      {
        return snmpV3Status;
      }
      set
      {
        snmpV3Status = value;
      }
    }

    public NetLibCredentialStatus AdminStatus
    {
      get
      {
        return adminStatus;
      }
      set
      {
        adminStatus = value;
      }
    }


    /// <summary>
    /// Gets/sets boolean value indicating whether TLS certificate must be valid or not
    /// </summary>
    public bool RequireValidTLSCertificate { get; set; }
  }
}
