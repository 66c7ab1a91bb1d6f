// Stand-in for the ExSelect configurator web server: exselect/start computes a selection from the flows (l/s), pressure
// drops (Pa) and heat exchanger type of its query and keeps it for the mcsid; exselect/temp/{mcsid}.xml serves it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

class CExSelectServer
{
  static void Main(string[] args)
  {
    Dictionary<string, string> selections = new Dictionary<string, string>();
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add(args[0]);
    listener.Start();
    while (true)
    {
      HttpListenerContext context = listener.GetContext();
      string path = context.Request.Url.AbsolutePath, answer = null;
      NameValueCollection query = context.Request.QueryString;
      Console.WriteLine("GET {0} {1}", path, string.Join(", ", query.AllKeys.Select(key => key + "=" + query[key])));
      if (path.EndsWith("/exselect/start"))
      {
        selections[query["mcsid"] ?? string.Empty] = select(query);
        answer = "<html><body>ExSelect selection done</body></html>";
      }
      else if (path.Contains("/exselect/temp/"))
      {
        selections.TryGetValue(Path.GetFileNameWithoutExtension(path), out answer);
      }
      byte[] body = Encoding.UTF8.GetBytes(answer ?? "Not Found");
      context.Response.StatusCode = answer == null ? 404 : 200;
      context.Response.OutputStream.Write(body, 0, body.Length);
      context.Response.Close();
    }
  }

  static string select(NameValueCollection query)
  {
    Func<string, double> number = key => double.TryParse(query[key], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
    // The side in mm, in steps of 50, of a square section that carries the flow at the velocity in m/s.
    Func<double, double, double> side = (flow_ls, velocity) => 50 * Math.Ceiling(Math.Sqrt(flow_ls / 1000 / velocity) * 20);
    double supply = number("supqv");
    if (supply <= 0)
    {
      return "<ExSelect><Error>Supply air flow is missing</Error></ExSelect>";
    }
    // Flows not given take the supply flow. Decks carry 2.5 m/s, connections 5 m/s.
    Func<string, double> flow = key => number(key) > 0 ? number(key) : supply;
    double extract = flow("extqv"), outdoor = flow("outqv"), exhaust = flow("exhqv");
    double deck = side(new[] { supply, extract, outdoor, exhaust }.Max(), 2.5) + 200;
    double length = query["hex"] == "Counterflow" ? 3600 : (query["hex"] == "Plate" ? 3000 : 2400);
    string xml = new[] { "supdp", "extdp", "outdp", "exhdp" }.Any(key => number(key) > 300) ? "<Warning>A pressure drop is over 300 Pa</Warning>" : string.Empty;
    xml += "<Unit id='AHU1' description='Air handling unit' componentDistance='500'>" + part(length, deck, 0) + part(length, deck, deck) +
      connection("CONN_SUPPLY", length, deck, 1.5 * deck, 1, side(supply, 5), "C1 C2") + connection("CONN_OUTDOOR", 0, deck, 1.5 * deck, -1, side(outdoor, 5), "") +
      connection("CONN_EXTRACT", length, deck, deck / 2, 1, side(extract, 5), "") + connection("CONN_EXHAUST", 0, deck, deck / 2, -1, side(exhaust, 5), "C3") + "</Unit>";
    return "<ExSelect>" + xml + component("C1", "Silencer", "CONN_SUPPLY", 1000, side(supply, 5)) + component("C2", "Cooling unit", "CONN_SUPPLY", 800, side(supply, 5)) +
      component("C3", "Silencer", "CONN_EXHAUST", 1000, side(exhaust, 5)) + "</ExSelect>";
  }

  static string part(double length, double size, double z)
  {
    return string.Format(CultureInfo.InvariantCulture, "<Part x='0' y='0' z='{0}' dx='{1}' dy='{2}' dz='{2}'/>", z, length, size);
  }

  static string connection(string type, double x, double width, double z, int dirX, double size, string components)
  {
    return string.Format(CultureInfo.InvariantCulture, "<Connection type='{0}' x='{1}' y='{2}' z='{3}' dirX='{4}' dirY='0' dirZ='0' width='{5}' height='{5}' diameter='0' components='{6}'/>",
      type, x, width / 2, z, dirX, size, components);
  }

  // A component box around its connection size, its _IN side facing -X and its _OUT side facing +X.
  static string component(string id, string description, string type, double length, double size)
  {
    return "<Component id='" + id + "' description='" + description + "'>" + part(length, size + 200, 0) +
      connection(type + "_IN", 0, size + 200, size / 2 + 100, -1, size, "") + connection(type + "_OUT", length, size + 200, size / 2 + 100, 1, size, "") + "</Component>";
  }
}
