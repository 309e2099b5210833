using System.Globalization;
using System.Net;
using System.Xml.Linq;

namespace RTSPTools.Onvif;

/// <summary>
/// The motion regions through ONVIF Analytics. The regions are
/// `tt:MotionRegionDetector` rules in the camera's analytics module: they are
/// read with GetRules and GetRuleOptions and written with DeleteRules,
/// ModifyRules and CreateRules, keeping every attribute the camera's own rules
/// carry, then read back to check the camera holds what was asked.
/// </summary>
public static class OnvifMotionRegions
{
    /// <summary>The rule type for motion regions.</summary>
    private const string RegionRule = "MotionRegionDetector";
    /// <summary>The namespace of the `tt:` prefix.</summary>
    private const string Tt = "http://www.onvif.org/ver10/schema";

    /// <summary>Reads the rules and the limits that apply to them.</summary>
    /// <exception cref="NotSupportedException">
    /// The camera has no motion regions through ONVIF.
    /// </exception>
    public static MotionRegionSet Read(OnvifSoapClient c)
        => Read(c, out _, out _);

    /// <summary>
    /// Reads the rules complete: the raw rule elements are what
    /// <see cref="Write"/> needs to keep every camera-specific attribute
    /// the model does not name.
    /// </summary>
    private static MotionRegionSet Read(OnvifSoapClient c,
        out List<XElement> rules, out Space space, Space? known = null)
    {
        if (c.ServicePath("http://www.onvif.org/ver20/analytics/wsdl") == null)
            throw new NotSupportedException("The camera does not offer ONVIF analytics.");
        var configuration = OnvifAnalytics.ConfigurationTokens(c).FirstOrDefault()
            ?? throw new NotSupportedException(
                "The camera lists no video analytics configuration.");
        var tokenXml = "<ConfigurationToken>" + WebUtility.HtmlEncode(configuration) + "</ConfigurationToken>";

        var rulesDoc = c.Call("http://www.onvif.org/ver20/analytics/wsdl", "GetRules",
            "<GetRules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">" + tokenXml + "</GetRules>");
        rules = rulesDoc.Descendants().Where(
            e => e.Name.LocalName == "Rule" && OnvifAnalytics.IsType(e, RegionRule)).ToList();
        // The rules may number zero while the camera still supports the feature:
        // the options below say what is allowed either way.
        if (rules.Count == 0 && !Supports(c, tokenXml))
            throw new NotSupportedException(
                "The camera has no motion regions through ONVIF (no tt:MotionRegionDetector).");

        // Defaults used when the options omit a value: one region, polygons of 3 to 8 points.
        var max = 1;
        var min = 3;
        var maxPoints = 8;
        try
        {
            var opts = c.Call("http://www.onvif.org/ver20/analytics/wsdl", "GetRuleOptions",
                "<GetRuleOptions xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">" +
                $"<RuleType xmlns:tt=\"{Tt}\">tt:{RegionRule}</RuleType>{tokenXml}</GetRuleOptions>");
            int N(string name, int fallback)
                => int.TryParse(opts.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value,
                    out var n) ? n : fallback;
            max = N("MaxRegions", max);
            if (opts.Descendants().FirstOrDefault(e => e.Name.LocalName == "PolygonLimits") is { } lim)
            {
                min = int.TryParse(lim.Elements().FirstOrDefault(e => e.Name.LocalName == "Min")?.Value, out var a) ? a : min;
                maxPoints = int.TryParse(lim.Elements().FirstOrDefault(e => e.Name.LocalName == "Max")?.Value, out var b) ? b : maxPoints;
            }
        }
        catch (InvalidOperationException) { max = Math.Max(1, rules.Count); }

        space = known ?? SpaceOf(c, rules);
        var (mfr, model) = OnvifAnalytics.DeviceInformation(c);
        var set = new MotionRegionSet
        {
            MaxRegions = Math.Max(1, max), MinPoints = Math.Max(3, min),
            MaxPoints = Math.Max(Math.Max(3, min), maxPoints),
            ConfigurationToken = configuration, Manufacturer = mfr, Model = model
        };
        foreach (var rule in rules)
        {
            var config = rule.Descendants().FirstOrDefault(e => e.Name.LocalName == "MotionRegionConfig");
            var region = new MotionRegion
            {
                Name = (string?)rule.Attribute("Name") ?? "",
                Sensitivity = Dbl((string?)config?.Attribute("Sensitivity"), .8)
            };
            foreach (var p in rule.Descendants().Where(e => e.Name.LocalName == "Point"))
                region.Points.Add(ToPicture(space,
                    Dbl((string?)p.Attribute("x"), 0), Dbl((string?)p.Attribute("y"), 0)));
            set.Regions.Add(region);
        }
        return set;
    }

    /// <summary>
    /// Replaces the whole set and reads it back to check it. Regions keep
    /// their name: one named as before is modified in place, a new one is
    /// created, a name the set no longer asks for is deleted.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The camera's capacity or point count is exceeded, or there is nothing to write.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// The camera has no rule to start from, or accepted the change but does not have what was asked.
    /// </exception>
    public static MotionRegionSet Write(OnvifSoapClient c, MotionRegionSet wanted)
    {
        MotionRegionSet current = Read(c, out var rules, out var space);
        if (wanted.Regions.Count == 0)
            throw new ArgumentException("At least one region is needed.");
        if (wanted.Regions.Count > current.MaxRegions)
            throw new ArgumentException($"The camera takes at most {current.MaxRegions} regions.");
        foreach (var region in wanted.Regions)
            if (region.Points.Count < current.MinPoints || region.Points.Count > current.MaxPoints)
                throw new ArgumentException(
                    $"Each region needs {current.MinPoints} to {current.MaxPoints} points.");
        // New rules are copied from one the camera already has, so there
        // must be at least one.
        if (rules.Count == 0)
            throw new InvalidOperationException(
                "The camera has no motion region to start from: add one in its own settings first.");

        var token = "<ConfigurationToken>" + WebUtility.HtmlEncode(current.ConfigurationToken)
            + "</ConfigurationToken>";

        // Each wanted region takes the camera rule of the same name and keeps
        // every attribute it had; a new name copies the first existing rule.
        var existing = rules.ToDictionary(r => (string?)r.Attribute("Name") ?? "", StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        var keepRules = new List<XElement>();
        var newRules = new List<XElement>();
        foreach (var region in wanted.Regions)
        {
            XElement rule;
            if (region.Name.Length > 0 && existing.TryGetValue(region.Name, out var same))
            {
                rule = same;
                keep.Add(region.Name);
                keepRules.Add(Fill(OnvifAnalytics.Detached(rule), region, space));
            }
            else
            {
                // A new region starts as a copy of the first camera rule, so it carries every
                // attribute that rule has, then gets a fresh name and its own points.
                rule = OnvifAnalytics.Detached(rules[0]);
                // The fresh name must avoid both the camera's names and every wanted name,
                // including those of regions still to be processed in this loop.
                var name = FreeName(existing.Keys.Concat(
                    wanted.Regions.Select(r => r.Name)).ToHashSet(),
                    (string?)rules[0].Attribute("Name") ?? "MotionRule-1");
                rule.SetAttributeValue("Name", name);
                // The region takes the chosen name so the read-back below can find it by that
                // name.
                region.Name = name;
                newRules.Add(Fill(rule, region, space));
            }
        }
        // Every camera rule not claimed by name is deleted, including one whose name a wanted
        // region used only as an unmatched new name.
        var gone = existing.Keys.Where(n => !keep.Contains(n)).ToList();
        // Deleting first frees capacity, so creating new rules afterwards does not exceed
        // MaxRegions while old ones still exist.
        if (gone.Count > 0)
            c.Call("http://www.onvif.org/ver20/analytics/wsdl", "DeleteRules",
                "<DeleteRules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">" + token
                + string.Concat(gone.Select(n => "<RuleName>" + WebUtility.HtmlEncode(n) + "</RuleName>"))
                + "</DeleteRules>");
        if (keepRules.Count > 0)
            c.Call("http://www.onvif.org/ver20/analytics/wsdl", "ModifyRules",
                "<ModifyRules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">" + token
                + string.Concat(keepRules.Select(OnvifAnalytics.Xml)) + "</ModifyRules>");
        if (newRules.Count > 0)
            c.Call("http://www.onvif.org/ver20/analytics/wsdl", "CreateRules",
                "<CreateRules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">" + token
                + string.Concat(newRules.Select(OnvifAnalytics.Xml)) + "</CreateRules>");

        // The camera may accept a call yet store something else, so the set is read back and
        // compared rather than trusted - in the frame it was written in, which a camera without
        // bounds would otherwise have guessed anew from the smaller extent just written.
        MotionRegionSet back = Read(c, out _, out _, space);
        var missing = new List<string>();
        if (back.Regions.Count != wanted.Regions.Count)
            missing.Add($"{back.Regions.Count} region(s), not {wanted.Regions.Count}");
        foreach (var region in wanted.Regions)
        {
            var got = back.Regions.FirstOrDefault(r => r.Name == region.Name);
            if (got is null) { missing.Add($"no region '{region.Name}'"); continue; }
            // Sensitivity is written with three decimals and may be stored coarser by the camera,
            // hence a .02 tolerance.
            if (Math.Abs(got.Sensitivity - region.Sensitivity) > .02)
                missing.Add($"'{region.Name}' sensitivity {got.Sensitivity:0.00}");
            // Points are compared in order, so the same polygon starting at a different vertex
            // counts as a different shape.
            var same = got.Points.Count == region.Points.Count
                && !got.Points.Zip(region.Points).Any(
                    p => Math.Abs(p.First.X - p.Second.X) > .01 || Math.Abs(p.First.Y - p.Second.Y) > .01);
            if (!same) missing.Add($"'{region.Name}' a different shape");
        }
        if (missing.Count > 0)
            throw new InvalidOperationException(
                "The camera accepted the change but has " + string.Join(", ", missing) + ".");
        return back;
    }

    /// <summary>
    /// Whether the analytics module supports motion regions:
    /// `GetSupportedRules` names every rule type the module supports.
    /// </summary>
    private static bool Supports(OnvifSoapClient c, string tokenXml)
    {
        try
        {
            var doc = c.Call("http://www.onvif.org/ver20/analytics/wsdl", "GetSupportedRules",
                "<GetSupportedRules xmlns=\"http://www.onvif.org/ver20/analytics/wsdl\">" + tokenXml + "</GetSupportedRules>");
            return doc.Descendants().Any(
                e => e.Name.LocalName == "RuleDescription"
                    && ((string?)e.Attribute("Name") ?? "").EndsWith(RegionRule, StringComparison.Ordinal));
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// What the camera draws the regions on. Coordinates are either normalised
    /// to ±1 with the y axis up or pixels: any point beyond ±1.5 means pixels,
    /// as does a camera with no points but a video source frame. The pixel
    /// frame is the video source bounds when the camera gives them, otherwise
    /// the extent of the points it already has.
    /// </summary>
    private static Space SpaceOf(OnvifSoapClient c, List<XElement> rules)
    {
        var space = new Space();
        var xs = rules.SelectMany(r => r.Descendants().Where(e => e.Name.LocalName == "Point"))
            .SelectMany(p => new[] { Dbl((string?)p.Attribute("x"), 0), Dbl((string?)p.Attribute("y"), 0) })
            .ToList();
        XElement? bounds = null;
        try
        {
            bounds = c.Call("http://www.onvif.org/ver10/media/wsdl", "GetVideoSourceConfigurations",
                "<GetVideoSourceConfigurations xmlns=\"http://www.onvif.org/ver10/media/wsdl\"/>")
                .Descendants().FirstOrDefault(e => e.Name.LocalName == "Bounds");
        }
        catch (InvalidOperationException) { /* the points alone decide */ }
        var width = Dbl((string?)bounds?.Attribute("width"), 0);
        var height = Dbl((string?)bounds?.Attribute("height"), 0);
        // Points beyond ±1.5 cannot be normalised, so they mean pixels; with no points at all, a
        // video source frame alone decides it. Points within ±1.5 and no points both stay
        // normalised even when bounds exist.
        space.Pixels = xs.Any(v => Math.Abs(v) > 1.5) || (xs.Count == 0 && width > 0);
        if (space.Pixels)
        {
            // Without bounds the frame is guessed from the largest x already used plus one, so a
            // camera with points up to x 703 gets width 704 and those points reach exactly 1.
            space.Width = width > 0 ? width
                : Math.Max(1, (xs.Where((_, i) => i % 2 == 0).DefaultIfEmpty(1).Max() + 1));
            space.Height = height > 0 ? height
                : Math.Max(1, (xs.Where((_, i) => i % 2 == 1).DefaultIfEmpty(1).Max() + 1));
            space.X = Dbl((string?)bounds?.Attribute("x"), 0);
            space.Y = Dbl((string?)bounds?.Attribute("y"), 0);
        }
        return space;
    }

    private sealed class Space
    {
        public bool Pixels;
        public double X, Y;
        public double Width = 1, Height = 1;
    }

    /// <summary>A camera point in picture fractions (0..1).</summary>
    private static (double X, double Y) ToPicture(Space s, double x, double y) => s.Pixels
        ? (Math.Clamp((x - s.X) / (s.Width - 1), 0, 1), Math.Clamp((y - s.Y) / (s.Height - 1), 0, 1))
        : (Math.Clamp((x + 1) / 2, 0, 1), Math.Clamp((1 - y) / 2, 0, 1));

    /// <summary>A picture fraction written at the camera's resolution.</summary>
    private static (string X, string Y) ToCamera(Space s, (double X, double Y) p) => s.Pixels
        ? (Math.Round(s.X + p.X * (s.Width - 1)).ToString(CultureInfo.InvariantCulture),
           Math.Round(s.Y + p.Y * (s.Height - 1)).ToString(CultureInfo.InvariantCulture))
        : ((p.X * 2 - 1).ToString("0.######", CultureInfo.InvariantCulture),
           (1 - p.Y * 2).ToString("0.######", CultureInfo.InvariantCulture));

    /// <summary>The rule with the region drawn into it.</summary>
    private static XElement Fill(XElement rule, MotionRegion region, Space space)
    {
        var config = rule.Descendants().FirstOrDefault(e => e.Name.LocalName == "MotionRegionConfig");
        var poly = rule.Descendants().FirstOrDefault(e => e.Name.LocalName == "Polygon");
        // Only the sensitivity and the polygon are rewritten; a rule lacking either cannot be
        // filled.
        if (config == null || poly == null)
            throw new InvalidOperationException("The camera's motion region rule has an unexpected form.");
        config.SetAttributeValue("Sensitivity",
            Math.Clamp(region.Sensitivity, 0, 1).ToString("0.###", CultureInfo.InvariantCulture));
        // New points reuse the element name of the existing first point, so the camera's own
        // namespace and prefix are kept; an empty polygon falls back to Point in the polygon's
        // namespace.
        var pointName = poly.Elements().FirstOrDefault()?.Name
            ?? poly.Name.Namespace + "Point";
        // All old points are removed, so the polygon holds exactly the region's points in its
        // order.
        poly.RemoveNodes();
        foreach (var p in region.Points)
        {
            var (x, y) = ToCamera(space, p);
            poly.Add(new XElement(pointName, new XAttribute("x", x), new XAttribute("y", y)));
        }
        return rule;
    }

    private static string FreeName(HashSet<string> taken, string pattern)
    {
        // Keep the camera's own numbering when there is one to extend.
        var dash = pattern.LastIndexOf('-');
        // "MotionRule-3" gives the stem "MotionRule-" and the lowest free number; a name without a
        // trailing number, or a leading dash, gets "-" appended, so "Zone" becomes "Zone-1".
        string stem = dash > 0 && int.TryParse(pattern[(dash + 1)..], out _)
            ? pattern[..(dash + 1)] : pattern + "-";
        for (var i = 1; ; i++)
            if (!taken.Contains(stem + i))
                return stem + i;
    }

    private static double Dbl(string? s, double fallback)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
