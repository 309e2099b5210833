using System.Globalization;
using System.Xml.Linq;

namespace RTSPTools.Onvif;

/// <summary>
/// The motion grid a camera exposes through the ONVIF analytics service: which
/// cells watch for motion, how sensitive that is, and for how long it must happen
/// to count.
///
/// The grid's size and sensitivity come from the cell motion engine (an analytics
/// module); the active cells, minimum count and alarm delays come from the cell
/// motion rule. The cells arrive as a run-length-encoded bit string packed most
/// significant bit first; writing sends the same encoding back.
///
/// Cameras differ in what they accept, so the write reads the grid back and
/// reports what the camera did not keep instead of claiming success.
/// </summary>
public static class OnvifMotionGrid
{
    private const string Tt = "http://www.onvif.org/ver10/schema";
    private const string CellEngine = "CellMotionEngine";
    private const string CellRule = "CellMotionDetector";

    /// <summary>
    /// Reads the camera's cell grid. Throws NotSupportedException when the camera
    /// has no cell motion detection through ONVIF.
    /// </summary>
    public static MotionGrid Read(OnvifSoapClient c)
        => Read(c, out _, out _);

    private static MotionGrid Read(OnvifSoapClient c, out XElement module, out XElement rule)
    {
        if (c.ServicePath("http://www.onvif.org/ver20/analytics/wsdl") is null)
            throw new NotSupportedException("The camera does not offer ONVIF analytics, so its motion grid cannot be set from here.");

        (string manufacturer, string model) = DeviceInformation(c);

        // The engine's settings are found through a video analytics configuration;
        // each listed one is tried until one holds a cell motion engine.
        foreach (string token in AnalyticsConfigurationTokens(c))
        {
            // The token is escaped because it is placed into the request as raw XML text.
            string tokenXml = "<ConfigurationToken>" + System.Net.WebUtility.HtmlEncode(token) + "</ConfigurationToken>";
            XDocument analytics;
            try { analytics = c.Call("http://www.onvif.org/ver20/analytics/wsdl", "GetAnalyticsModules",
                      $"<GetAnalyticsModules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">{tokenXml}</GetAnalyticsModules>"); }
            catch (InvalidOperationException) { continue; }

            XElement? mod = analytics.Descendants().FirstOrDefault(e => e.Name.LocalName == "AnalyticsModule"
                                                                        && IsType(e, CellEngine));
            if (mod is null) continue;

            XDocument rules = c.Call("http://www.onvif.org/ver20/analytics/wsdl", "GetRules",
                $"<GetRules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">{tokenXml}</GetRules>");

            XElement? r = rules.Descendants().FirstOrDefault(e => e.Name.LocalName == "Rule"
                                                              && IsType(e, CellRule));
            // A token with an engine but no rule stops the search instead of trying further
            // tokens.
            if (r is null)
                throw new NotSupportedException("The camera has a motion engine but no motion rule through ONVIF. Turn motion detection on in the camera's own settings first.");

            XElement? layout = mod.Descendants().FirstOrDefault(e => e.Name.LocalName == "CellLayout");
            int columns = Int(layout?.Attribute("Columns")?.Value);
            int rows = Int(layout?.Attribute("Rows")?.Value);
            if (columns <= 0 || rows <= 0)
                throw new NotSupportedException("The camera's motion grid has no size.");

            module = mod;
            rule = r;
            return new MotionGrid
            {
                Columns = columns,
                Rows = rows,
                Sensitivity = Int(Item(mod, "Sensitivity")),
                MinCount = Int(Item(r, "MinCount")),
                AlarmOnDelayMs = Int(Item(r, "AlarmOnDelay")),
                AlarmOffDelayMs = Int(Item(r, "AlarmOffDelay")),
                Cells = DecodeCells(Item(r, "ActiveCells") ?? "", columns * rows),
                ConfigurationToken = token,
                ModuleName = (string?)mod.Attribute("Name") ?? "",
                RuleName = (string?)r.Attribute("Name") ?? "",
                Manufacturer = manufacturer,
                Model = model,
            };
        }

        throw new NotSupportedException("The camera has no cell motion detection through ONVIF (no tt:CellMotionEngine).");
    }

    /// <summary>
    /// Sends the changed parameters back and reports what the camera kept.
    /// Cameras accept a Modify without applying one of its fields, so the response
    /// to the write is not the result and a clean fault is not proof.
    /// </summary>
    public static MotionGrid Write(OnvifSoapClient c, MotionGrid grid)
    {
        // The fresh read supplies the current module and rule elements to edit, so fields this
        // code does not set go back to the camera as it holds them.
        MotionGrid before = Read(c, out XElement module, out XElement rule);

        // A grid of another size would map the cells to the wrong positions, so the caller must
        // read again first.
        if (before.Columns != grid.Columns || before.Rows != grid.Rows)
            throw new InvalidOperationException(
                $"The camera's grid is {before.Columns} x {before.Rows} now, not {grid.Columns} x {grid.Rows}: read it again.");
        if (grid.Cells.Length != grid.Columns * grid.Rows)
            throw new ArgumentException("The cells do not match the grid's size.");

        string key = "<ConfigurationToken>" + System.Net.WebUtility.HtmlEncode(before.ConfigurationToken) + "</ConfigurationToken>";

        // The module is only rewritten when the sensitivity changed, sparing a call cameras may
        // reject.
        if (grid.Sensitivity != before.Sensitivity)
        {
            XElement m = Detached(module);
            SetItem(m, "Sensitivity", grid.Sensitivity.ToString(CultureInfo.InvariantCulture));
            c.Call("http://www.onvif.org/ver20/analytics/wsdl", "ModifyAnalyticsModules",
                $"<ModifyAnalyticsModules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">{key}{Xml(m)}</ModifyAnalyticsModules>");
        }

        // The rule is always sent, since cells, minimum count and delays all live in it.
        XElement r = Detached(rule);
        SetItem(r, "ActiveCells", EncodeCells(grid.Cells));
        SetItem(r, "MinCount", grid.MinCount.ToString(CultureInfo.InvariantCulture));
        SetItem(r, "AlarmOnDelay", grid.AlarmOnDelayMs.ToString(CultureInfo.InvariantCulture));
        SetItem(r, "AlarmOffDelay", grid.AlarmOffDelayMs.ToString(CultureInfo.InvariantCulture));
        c.Call("http://www.onvif.org/ver20/analytics/wsdl", "ModifyRules",
            $"<ModifyRules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">{key}{Xml(r)}</ModifyRules>");

        // The result comes from reading back, not from the Modify responses.
        MotionGrid after = Read(c);

        var notKept = new List<string>();
        if (after.Sensitivity != grid.Sensitivity) notKept.Add($"sensitivity {after.Sensitivity} (not {grid.Sensitivity})");
        if (!after.Cells.SequenceEqual(grid.Cells)) notKept.Add($"{after.Cells.Count(x => x)} cells on (not {grid.Cells.Count(x => x)})");

        // A camera that kept neither the sensitivity nor the cells does not apply
        // ONVIF motion settings, and a quiet success would hide that.
        if (notKept.Count > 0)
            throw new InvalidOperationException(
                "The camera accepted the change but kept " + string.Join(", ", notKept)
                + ". It may not apply ONVIF motion settings; use its own settings page.");

        // Values the camera replaced with its own are not treated as failures; they are listed on
        // the returned grid for the caller to show.
        if (after.MinCount != grid.MinCount) after.NotKept.Add($"its own minimum of {after.MinCount} cells");
        if (after.AlarmOnDelayMs != grid.AlarmOnDelayMs) after.NotKept.Add($"its own start delay of {after.AlarmOnDelayMs} ms");
        if (after.AlarmOffDelayMs != grid.AlarmOffDelayMs) after.NotKept.Add($"its own end delay of {after.AlarmOffDelayMs} ms");
        return after;
    }

    // --- cells -------------------------------------------------------------------

    /// <summary>
    /// Decodes the run-length-encoded bit string into cells, packed most
    /// significant bit first. A control byte of 0x80 is skipped; a string that is
    /// not base64 leaves every cell off.
    /// </summary>
    public static bool[] DecodeCells(string base64, int count)
    {
        var cells = new bool[count];
        byte[] data;
        try { data = Convert.FromBase64String(base64.Trim()); }
        catch (FormatException) { return cells; }

        var bytes = new List<byte>();
        for (int i = 0; i < data.Length;)
        {
            // The control byte is read as signed: 0 to 127 means the next control+1 bytes are
            // literal, -127 to -1 means the next byte repeats 1-control times, so -3 gives 4
            // copies.
            sbyte control = unchecked((sbyte)data[i++]);
            if (control >= 0)
            {
                // A literal run cut short by the end of the data keeps only the bytes that are
                // there.
                for (int run = 0; run <= control && i < data.Length; run++)
                    bytes.Add(data[i++]);
            }
            else if (control != unchecked((sbyte)0x80) && i < data.Length)
            {
                byte value = data[i++];
                for (int run = 0; run < 1 - control; run++)
                    bytes.Add(value);
            }
        }

        // Cell i sits in byte i/8 at bit 7-(i%8), so cell 9 is bit 0x40 of the second byte; cells
        // past the decoded bytes stay off.
        for (int i = 0; i < count && (i >> 3) < bytes.Count; i++)
            cells[i] = (bytes[i >> 3] & (0x80 >> (i & 7))) != 0;
        return cells;
    }

    public static string EncodeCells(bool[] cells)
    {
        // Rounds up to whole bytes, so 22 cells take 3 bytes and the last two bits stay zero.
        var bytes = new byte[(cells.Length + 7) / 8];
        for (int i = 0; i < cells.Length; i++)
        {
            if (cells[i]) bytes[i >> 3] |= (byte)(0x80 >> (i & 7));
        }

        var code = new List<byte>();
        int pos = 0;
        while (pos < bytes.Length)
        {
            int run = 1;
            while (pos + run < bytes.Length && run < 128 && bytes[pos + run] == bytes[pos]) run++;
            if (run >= 2)
            {
                // A run of 5 equal bytes becomes control -4 (0xFC) and the byte once.
                code.Add(unchecked((byte)(sbyte)(1 - run)));
                code.Add(bytes[pos]);
                pos += run;
            }
            else
            {
                int start = pos;
                int len = 0;
                // A literal run ends before the first byte that equals its successor, leaving that
                // pair to start a repeat run.
                while (pos < bytes.Length && len < 128 && (pos + 1 >= bytes.Length || bytes[pos + 1] != bytes[pos]))
                {
                    pos++;
                    len++;
                }
                // Cannot stay zero in practice, but guarantees pos advances so the loop always
                // ends.
                if (len == 0) { pos++; len = 1; }
                // A literal control of len-1, so 3 literal bytes are sent as 2 followed by the
                // three bytes.
                code.Add((byte)(len - 1));
                for (int i = 0; i < len; i++) code.Add(bytes[start + i]);
            }
        }
        return Convert.ToBase64String(code.ToArray());
    }

    // --- SOAP helpers ------------------------------------------------------------

    private static (string Manufacturer, string Model) DeviceInformation(OnvifSoapClient c)
    {
        try
        {
            XDocument d = c.Call("http://www.onvif.org/ver10/device/wsdl", "GetDeviceInformation",
                "<GetDeviceInformation xmlns=\"http://www.onvif.org/ver10/device/wsdl\"/>");
            string V(string n) => d.Descendants().FirstOrDefault(i => i.Name.LocalName == n)?.Value.Trim() ?? "";
            return (V("Manufacturer"), V("Model"));
        }
        catch (InvalidOperationException) { return ("", ""); }
    }

    /// <summary>
    /// The video analytics configuration tokens the camera lists, each worth a
    /// GetAnalyticsModules. Media v1 first; Media v2's list of all configurations
    /// when v1 gives none.
    /// </summary>
    private static List<string> AnalyticsConfigurationTokens(OnvifSoapClient c)
    {
        var tokens = new List<string>();

        // Duplicate and empty tokens are dropped so each configuration is queried once.
        void Take(XDocument d)
        {
            foreach (XElement e in d.Descendants().Where(e => e.Name.LocalName == "Configurations"))
            {
                var token = (string?)e.Attribute("token");
                if (!string.IsNullOrEmpty(token) && !tokens.Contains(token))
                    tokens.Add(token);
            }
        }

        if (c.ServicePath("http://www.onvif.org/ver10/media/wsdl") != null)
        {
            try { Take(c.Call("http://www.onvif.org/ver10/media/wsdl", "GetVideoAnalyticsConfigurations",
                          "<GetVideoAnalyticsConfigurations xmlns=\"http://www.onvif.org/ver10/media/wsdl\"/>")); }
            catch (InvalidOperationException) { }
        }

        // Media v2 is asked only when Media v1 gave no token.
        if (tokens.Count == 0 && c.ServicePath("http://www.onvif.org/ver20/media/wsdl") != null)
        {
            try { Take(c.Call("http://www.onvif.org/ver20/media/wsdl", "GetAnalyticsConfigurations",
                          "<GetAnalyticsConfigurations xmlns=\"http://www.onvif.org/ver20/media/wsdl\"/>")); }
            catch (InvalidOperationException) { }
        }

        if (tokens.Count == 0)
            throw new NotSupportedException("The camera lists no video analytics configuration.");
        return tokens;
    }

    private static bool IsType(XElement e, string localType)
    {
        var type = (string?)e.Attribute("Type") ?? "";
        // Matches the type with or without a namespace prefix, so "tt:CellMotionEngine" and
        // "CellMotionEngine" both count.
        return type == localType || type.EndsWith(":" + localType, StringComparison.Ordinal);
    }

    private static string? Item(XElement parent, string name)
        => parent.Descendants().FirstOrDefault(e => e.Name.LocalName == "SimpleItem"
                                                    && (string?)e.Attribute("Name") == name)?.Attribute("Value")?.Value;

    private static void SetItem(XElement parent, string name, string value)
    {
        XElement? existing = parent.Descendants().FirstOrDefault(e => e.Name.LocalName == "SimpleItem"
                                                                      && (string?)e.Attribute("Name") == name);
        // An item the element lacks is added at the front of its Parameters; with no Parameters
        // element the value is silently dropped.
        if (existing != null) { existing.SetAttributeValue("Value", value); return; }

        XElement? parameters = parent.Elements().FirstOrDefault(e => e.Name.LocalName == "Parameters");
        if (parameters is null) return;

        // An unqualified Parameters element gets the new item in the ONVIF schema namespace.
        XNamespace ns = parameters.Name.Namespace == XNamespace.None ? Tt : parameters.Name.Namespace;
        parameters.AddFirst(new XElement(ns + "SimpleItem",
            new XAttribute("Name", name), new XAttribute("Value", value)));
    }

    /// <summary>A copy that still carries the namespace declarations of the parts it was cut from.</summary>
    private static XElement Detached(XElement original)
    {
        // The copy keeps the original untouched and loses its ancestors, so prefixes declared
        // higher up are copied onto it to keep names such as "tt:" resolvable when serialised
        // alone.
        var element = new XElement(original);
        for (XElement? ancestor = original; ancestor != null; ancestor = ancestor.Parent)
        {
            foreach (XAttribute a in ancestor.Attributes().Where(a => a.IsNamespaceDeclaration))
            {
                // The nearest declaration of a prefix wins because ancestors are walked outward
                // and existing ones are not overwritten.
                if (element.Attribute(a.Name) == null) element.Add(new XAttribute(a.Name, a.Value));
            }
        }
        return element;
    }

    private static string Xml(XElement e) => e.ToString(SaveOptions.DisableFormatting);

    private static int Int(string? s)
    {
        // Values written as decimals, such as "50.0", are rounded; anything unparseable, null
        // included, becomes 0.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return 0;
            return (int)Math.Round(d);
        }
        return v;
    }
}
