/*
 * Builds the XML messages a client sends to a license server and reads the ones it gets back.
 * Every outgoing message starts from CreateRootElement, which puts the protocol version and the
 * caller's id on a root element in a fresh XmlDocument. The message builders then add leaf
 * elements or a license child, and CreateBytes turns the document into UTF-16 bytes. Incoming
 * bytes go through DecodeReceivedBytes, and the decode methods accept a message only when its root
 * element has the expected name. The public static strings hold the element and attribute names
 * both directions use.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.License;
using JetBrains.Util;

namespace JetBrains.UI.Application.License
{
  internal static class LicenseServerMessage
  {
    [NotNull]
    public static byte[] CreateLicenseRequest([NotNull] string id, int productId, int appVersion)
    {
      // The request root carries v and i attributes; the two numbers become leaf child elements,
      // formatted with the invariant culture so the text does not follow the current culture.
      XmlElement element = CreateRootElement(LICENSE_REQUEST, id);
      element.CreateLeafElementWithValue(APP_VERSION, appVersion.ToString(CultureInfo.InvariantCulture));
      element.CreateLeafElementWithValue(PRODUCT_ID, productId.ToString(CultureInfo.InvariantCulture));
      return CreateBytes(element);
    }

    // ReSharper disable AssignNullToNotNullAttribute, IdentifierTypo

    private static XmlElement CreateRootElement([NotNull] string elementName, [NotNull] string id)
    {
      // Each message gets its own document, and CreateBytes later finds it again through
      // OwnerDocument, so the root must come from this document.
      XmlDocument document = new XmlDocument();
      XmlElement rootElement = XmlUtil.CreateElement(document, elementName);
      // Every outgoing root states PROTOCOL_VERSION, currently 3, in its v attribute.
      rootElement.CreateAttributeWithValue(VERSION, PROTOCOL_VERSION.ToString(CultureInfo.InvariantCulture));
      rootElement.CreateAttributeWithValue(ID, id);
      return rootElement;
    }

    [NotNull]
    private static byte[] CreateBytes([NotNull] XmlElement element)
    {
      XmlDocument document = element.OwnerDocument;

      // The whole owner document is saved, not just the element passed in, and
      // Encoding.Unicode.GetBytes yields UTF-16 little-endian bytes with no byte order mark.
      StringWriter writer = new StringWriter();
      document.Save(writer);
      string xml = writer.GetStringBuilder().ToString();
      return Encoding.Unicode.GetBytes(xml);
    }

    [CanBeNull]
    private static XmlDocument DecodeReceivedBytes([NotNull] byte[] receivedBytes)
    {
      // licenserver doesn't send unicode
      string xmlAsString = new string(Encoding.Default.GetChars(receivedBytes));
      // Only XmlException is turned into null here; any other exception from loading reaches the
      // caller.
      try
      {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xmlAsString);
        return doc;
      }
      catch (XmlException)
      {
        // invalid message from licenseserver?
        return null;
      }
    }

    public static bool DecodeLicense([NotNull] byte[] receivedBytes, out string userName, out string licenseKey)
    {
      // Both outputs are set first so they hold empty strings on every false return.
      userName = string.Empty;
      licenseKey = string.Empty;

      XmlDocument document = DecodeReceivedBytes(receivedBytes);
      if (document == null)
        return false;

      XmlElement element = document.DocumentElement;
      // A parsable message with any other root, such as licensePoll, is rejected.
      if (element == null || element.Name != LICENSE_RESPONSE)
        return false;

      // Only the short child name L is looked up here, not LICENSE_OLD; true then means just that
      // this element exists.
      XmlElement licenseElement = element.SelectElement(LICENSE);
      if (licenseElement == null)
        return false;

      userName = licenseElement.GetAttribute(NAME, NO_LICENSE_AVAILABLE);
      licenseKey = licenseElement.GetAttribute(KEY, NO_LICENSE_AVAILABLE);
      return true;
    }

    [NotNull]
    public static byte[] CreateLicenseUsedMessage([NotNull] string id, [NotNull] LicenseData licenseData)
    {
      // The used message has the short root name U, while the unused message below uses
      // licenseUnused.
      return CreateLicenseMessage(LICENSE_USED, id, licenseData);
    }

    [NotNull]
    public static byte[] CreateLicenseUnusedMessage([NotNull] string id, [NotNull] LicenseData licenseData)
    {
      return CreateLicenseMessage(LICENSE_UNUSED, id, licenseData);
    }

    [NotNull]
    private static byte[] CreateLicenseMessage([NotNull] string elementName, [NotNull] string id,
                                               [NotNull] LicenseData licenseData)
    {
      // The license goes into a child L element, with the user name in attribute n and the key in
      // attribute k.
      XmlElement rootElement = CreateRootElement(elementName, id);
      XmlElement licenseElement = rootElement.CreateElement(LICENSE);
      licenseElement.CreateAttributeWithValue(NAME, licenseData.UserName);
      licenseElement.CreateAttributeWithValue(KEY, licenseData.LicenseKey);
      return CreateBytes(rootElement);
    }

    /// <summary>
    /// Returns true only when the bytes parse and the root element is licensePoll; nothing inside
    /// it is read.
    /// </summary>
    public static bool DecodeLicensePoll([NotNull] byte[] receivedBytes)
    {
      XmlDocument document = DecodeReceivedBytes(receivedBytes);
      if (document == null)
        return false;

      XmlElement element = document.DocumentElement;
      return element != null && element.Name == LICENSE_POLL;
    }

    // ReSharper restore AssignNullToNotNullAttribute, IdentifierTypo

    public static string NO_LICENSE_AVAILABLE = "NO_LICENSE_AVAILABLE";

    /// <summary>
    /// Outgoing messages use the short forms; the _OLD strings hold the longer names next to them.
    /// </summary>
    public static string LICENSE_USED = "U";
    public static string LICENSE_USED_OLD = "licenseUsed";

    public static string LICENSE_UNUSED = "licenseUnused";
    public static string LICENSE_REQUEST = "licenseRequest";
    public static string LICENSE_POLL = "licensePoll";

    public static string SERVER_POLL = "serverPoll";
    public static string SERVER_RESPONSE = "serverResponse";

    public static string LICENSE = "L";
    public static string LICENSE_OLD = "license";

    public static string ID = "i";
    public static string TAG_OLD = "tag";

    public static string LICENSE_RESPONSE = "licenseResponse";


    public static string NAME = "n";
    public static string NAME_OLD = "name";

    public static string KEY = "k";
    public static string KEY_OLD = "key";

    public static string VERSION = "v";

    public static string APP_VERSION = "appVersion";

    public static string PRODUCT_ID = "productId";

    /// <summary>
    /// CreateRootElement writes this into the v attribute of every outgoing message.
    /// </summary>
    public static int PROTOCOL_VERSION = 3;
  }
}
