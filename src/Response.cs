using System.Xml.Linq;

namespace keymanagerScep
{
  internal class Response
  {
    public string Body { get; set; }
    /// <summary>
    /// Returns the body re-indented when it parses as XML, and otherwise the body unchanged,
    /// including null.
    /// </summary>
    public string ParsedBody { get { return TryParseXml(Body); } }
    string TryParseXml(string src)
    {
      try
      {
        var xml = XDocument.Parse(src);
        return xml.ToString();
      }
      catch (System.Exception)
      {
        return src;
      }
    }
  }
}
