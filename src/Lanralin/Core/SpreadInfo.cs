/*
 * Defines the data-contract enums and classes exchanged with the service, all under an empty XML
 * namespace, plus CoreToken, which writes session fields as one delimited string and reads them
 * back. ToString(false) joins eight fields with '!'; TryParse reads them by pattern, can check a
 * salted SHA1 hash carried in the last field, and parses the expiry against DateFormats. A
 * non-empty static PassKey is mixed into every hash check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
  [DataContract(Namespace = "")]
  public enum StanceType
  {
    [EnumMember]
    None,
    [EnumMember]
    RelativeWithEmphasis,
    [EnumMember]
    Relative,
    [EnumMember]
    AbsoluteWithEmphasis,
    [EnumMember]
    Absolute,
    [EnumMember]
    Lookup,
  }; // class StanceType

  [DataContract(Namespace = "")]
  public enum StanceValue
  {
    [EnumMember]
    None,
    [EnumMember]
    Up,
    [EnumMember]
    Down,
    [EnumMember]
    StrongUp,
    [EnumMember]
    StrongDown
  }
  public static class StanceValueExtension
  {
    /// <summary>
    /// Maps None to null and any other value to its enum name, e.g. StrongDown gives "StrongDown".
    /// </summary>
    public static string StyleString(this StanceValue sv)
    {
      if(sv==StanceValue.None) return null;
      return sv.ToString();
    }
  }
  [DataContract(Namespace = "")]
  public class Stance
  {
    [DataMember]
    public StanceType Type;
    [DataMember]
    public string CompareField;

    public Stance()
      : this(StanceType.None, "")
    { }

    public Stance(StanceType st, string f)
    {
      Type = st;
      CompareField = f;
    }
  } // class Stance

  [DataContract(Namespace = "")]
  public class ArrayResponse
  {
    [DataMember]
    public StringArray Values;
    [DataMember]
    public string Error = String.Empty;

    public ArrayResponse()
    {
    }
  } // class ArrayResponse

  [CollectionDataContract(Namespace = "")]
  public class StringArray : List<String>
  {
    public StringArray()
    {
    }
  }

  [DataContract(Namespace = "")]
  public class ClusterSearchResponse
  {
    [DataMember]
    public String ClusterId;
    [DataMember]
    public int RowIndex;
    /// <summary>
    /// Defaults RowIndex to -1 rather than 0 when no row is given.
    /// </summary>
    public ClusterSearchResponse() { RowIndex = -1; }
    public ClusterSearchResponse(String cid, int row) { ClusterId = cid;  RowIndex = row; }
  }

  [DataContract(Namespace = "")]
  public class SessionUser
  {
    [DataMember]
    public String Name;
    [DataMember]
    public string Software;
    [DataMember]
    public string Version;
    [DataMember]
    public string Ip;
    [DataMember]
    public DateTime StartTime;
    [DataMember]
    public DateTime LastUpdate;
  }

  public class CoreToken
  {
    public static string PassKey = "";

    /// <summary>
    /// ToString always writes the expiry with the first format, while TryParse accepts any of the
    /// three.
    /// </summary>
    private static string[] DateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss.ff", "dd/MM/yyyy HH:mm:ss.ff" };

    public bool Valid = false;
    public string ServerId = "";
    public string CoreId = "";
    public string UserId = "";
    public string Software = "";
    public string Version = "";
    public string Machine = "";
    public DateTime ExpiresAt = DateTime.MinValue;

    public CoreToken()
    {
    }
    public CoreToken(string server, string user, string core, string software, string version, string machine, DateTime expire)
    {
      ServerId = server;
      UserId = user;
      CoreId = core;
      Software = software;
      Version = version;
      Machine = machine;
      ExpiresAt = expire;
    }

    public string ToString(bool secure)
    {
      if (secure)
        throw new NotImplementedException("FIXME ADDME add hashcode");

      const string hash = "0000";

      var expire = ExpiresAt.ToString(DateFormats[0], CultureInfo.InvariantCulture);

      return string.Format("{0}!{1}!{2}!{3}!{4}!{5}!{6}!{7}", ServerId, UserId, Software, Version, CoreId, Machine, expire, hash);
    }

    public static bool TryParse(string s, out CoreToken tok, bool secure, bool validate)
    {
      // The pattern expects eight fields split by '-'; when the input has a '!' after its first
      // character every separator becomes '!', the form ToString writes. The outer first group
      // spans the first seven fields together.
      var test = "(([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*)-([^-]*))-(.+)";
      if (s.IndexOf("!") > 0) test = test.Replace('-', '!');
      tok = null;
      if (s != (rx)test)
      {
        Logger.WriteError("Error Parse Token \"{0}\"", s);
        return false;
      }

      var password = rx.D1;
      tok = new CoreToken();
      tok.ServerId = rx.D2;
      tok.UserId = rx.D3;
      tok.Software = rx.D4;
      tok.Version = rx.D5;
      tok.CoreId = rx.D6;
      tok.Machine = rx.D7;
      var expire_s = rx.D8;
      var salt = rx.D9;



      // With validate set, a failed hash check rejects the token when secure is set or the last
      // field is not "0000"; a last field of exactly "0000", as ToString(false) writes, passes
      // unchecked but leaves Valid false, so Valid is true only after a real hash passed.
      if (validate && !ValidatePassword(password, salt))
      {
        if (secure || salt != "0000") return false;
      }
      tok.Valid = validate && salt != "0000";

      // The expiry is parsed last, so an unreadable date returns false with tok already assigned,
      // as do the earlier rejections after tok is created.
      if (!DateTime.TryParseExact(expire_s, DateFormats, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out tok.ExpiresAt)) return false;

      return true;
    }

    //============================================================================//
    //============================================================================//
    private static bool ValidatePassword(string password, string saltedHash)
    {
      // The last field holds the hash followed by a 24-character salt, so it must be longer than
      // 24; e.g. a 64-character field gives a 40-character hash, compared with the SHA1 hex of
      // password, PassKey and salt joined in that order.
      if (saltedHash.Length <= 24) return false;
      string salt = saltedHash.Substring(saltedHash.Length - 24);
      string hash = saltedHash.Substring(0, saltedHash.Length - 24);

      if (!string.IsNullOrEmpty(PassKey)) password += PassKey;
      string passwordSalt = password + salt;
      string passwordHash = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(passwordSalt, "SHA1");

      return (hash.CompareTo(passwordHash) == 0);
    }

  }  // CoreToken class
}
