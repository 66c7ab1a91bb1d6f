/*
 * Wraps an XPath navigator over one XML file: openXmlForRead loads it, returning false on any
 * error, and must succeed before the query methods, which use the navigator.
 */
using System;
using System.Xml.XPath;

namespace Welvidor.Solribex
{
  public class CXmlParser : IDisposable
  {
    public XPathNavigator navigator;

    public bool openXmlForRead(string path)
    {
      try
      {
        navigator = new XPathDocument(path).CreateNavigator();
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }

    public void moveToRoot()
    {
      navigator.MoveToRoot();
      navigator.MoveToChild(XPathNodeType.Element);
    }

    /// <summary>
    /// When nothing matches, value keeps its old content.
    /// </summary>
    public bool queryStringValue(string xpath, ref string value)
    {
      XPathNavigator node = navigator.SelectSingleNode(xpath);
      if (node == null)
      {
        return false;
      }
      value = node.Value;
      return true;
    }

    public void Dispose()
    {
      navigator = null;
    }
  }
}
