using System;

namespace GalneVex
{
  /// <summary>
  /// Addresses one value in the device's MfpRecord document. Element is a dot-separated path, and
  /// Attribute is null when the element's own text is meant.
  /// </summary>
  public class DsmpSetting : Setting
  {
    public DsmpSetting(string element, string atribute)
    {
      Element = element;
      Attribute = atribute;
    }

    public DsmpSetting(string element, string attribute, string value) : this(element, attribute)
    {
      Value = value;
    }

    /// <summary>
    /// Key for the per-device cache of requested values, for example "A.B" and "Port" give
    /// "A.B.Port". Two settings with the same element and attribute replace each other in that
    /// cache.
    /// </summary>
    public string Id
    {
      get
      {
        return element + "." + attribute;
      }
    }

    public string Element
    {
      get
      {
        return element;
      }
      set
      {
        element = value;
      }
    }

    public string Attribute
    {
      get
      {
        return attribute;
      }
      set
      {
        attribute = value;
      }
    }

    /// <summary>
    /// Name of the Kerberos domain whose element and attribute this setting
    /// addresses. When set, the xpath used for the setting is restricted to the
    /// Domain element with this name.
    /// </summary>
    public string DomainNameHint
    {
      get
      {
        return domainNameHint;
      }
      set
      {
        domainNameHint = value;
      }
    }

    /// <summary>
    /// Position of the Kerberos domain whose element and attribute this setting
    /// addresses. Used when no DomainNameHint is given.
    /// </summary>
    public int DomainIndexHint
    {
      get
      {
        // A value of 0 or 1 leaves the xpath unchanged, which selects every Domain element rather
        // than a single one.
        return indexHint;
      }
      set
      {
        indexHint = value;
      }
    }

    private string element;
    private string attribute;
    private string domainNameHint;
    private int indexHint;
  }
}
