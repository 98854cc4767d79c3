/*
 * Parses a small SVG subset into GDI+ paths and rasterises it into a square ARGB bitmap, swapping
 * palette colours in for class references. Render loads the XML with DTDs and external resolution
 * disabled, maps the viewBox onto the bitmap, then walks the element tree through RenderChildren.
 * RenderChildren resolves inherited style for each element, applies group transforms between Save
 * and Restore, and turns each drawable element into a GraphicsPath through BuildShape. Path data
 * goes through AddPath, which drives the PathTokens cursor and turns quadratic and arc segments
 * into cubic Béziers. One element counter, passed by reference, is shared by the whole traversal
 * and caps its size. Unsupported elements, transforms, path commands and unknown colours raise
 * SvgException; ClassesUsed is a separate scan that only lists the class names a document
 * references.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Lorledor.UI
{
    /// <summary>
    /// Minimal static SVG-to-bitmap renderer for the curated 24x24-grid corpus,
    /// backed by System.Drawing.Common (already a Control dependency).
    ///
    /// The outline corpus uses only a tiny subset of SVG: a viewBox, <path>, simple
    /// shapes (<circle>, <rect>, <ellipse>, <line>, <polygon>, <polyline>), basic
    /// presentation attributes (fill, stroke, stroke-width, linecap, linejoin,
    /// fill-rule, opacity), group transforms, hex colours and palette classes.
    ///
    /// This is not a general SVG engine: there is no CSS cascade, clipping, masking,
    /// filters, text, markers, gradients or <use>. An unsupported element, transform
    /// or path command throws SvgException rather than being guessed.
    ///
    /// Path curves (Q, T, A) are converted to cubic segments; relative commands are
    /// resolved against the current point.
    /// </summary>
    public static class StratumSvg
    {
        // --------------------------------------------------------------- errors

        /// <summary>Raised on unsupported syntax, unknown colours or malformed input.</summary>
        public sealed class SvgException : Exception
        {
            public SvgException(string message) : base(message) { }
        }

        // -------------------------------------------------------------- palette

        /// <summary>
        /// The closed (light, dark) colour palette the component renders glyphs
        /// against, keyed by the CSS class names used in the theme styles. A strict
        /// colour-substitution design: every class the renderer meets must be here,
        /// and a class outside this table fails loud.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, (Color light, Color dark)> Palette =
            new Dictionary<string, (Color, Color)>
            {
                // Keys are matched with the dictionary's default case-sensitive comparer, so
                // "Accent" is not found; the star entry has the same colour in both modes.
                ["ink"        ] = (Color.FromArgb( 59,  68,  80), Color.FromArgb(213, 218, 225)),
                ["paper"      ] = (Color.FromArgb(255, 255, 255), Color.FromArgb( 42,  48,  56)),
                ["surface"    ] = (Color.FromArgb(255, 255, 255), Color.FromArgb(242, 244, 247)),
                ["muted"      ] = (Color.FromArgb(138, 147, 159), Color.FromArgb(156, 164, 175)),
                ["line"       ] = (Color.FromArgb(201, 206, 214), Color.FromArgb(107, 115, 126)),
                ["accent"     ] = (Color.FromArgb( 43, 108, 176), Color.FromArgb( 76, 143, 214)),
                ["accent_soft"] = (Color.FromArgb(185, 215, 244), Color.FromArgb( 93, 134, 179)),
                ["success"    ] = (Color.FromArgb( 46, 139,  62), Color.FromArgb( 72, 168,  88)),
                ["error"      ] = (Color.FromArgb(200,  50,  58), Color.FromArgb(224,  78,  85)),
                ["warning"    ] = (Color.FromArgb(227, 139,  32), Color.FromArgb(240, 158,  58)),
                ["star"       ] = (Color.FromArgb(242, 193,  78), Color.FromArgb(242, 193,  78)),
                ["violet"     ] = (Color.FromArgb(122,  79, 181), Color.FromArgb(156, 117, 214)),
            };

        // ----------------------------------------------------------- public API

        /// <summary>Rasterise an SVG document to a square <paramref name="size"/>-pixel bitmap.</summary>
        public static Bitmap Render(string svg, int size, bool dark = false)
        {
            // Out-of-range sizes are pulled into 8..MaxSize: a request for 4 renders at 8 and one
            // for 1000 at 256.
            size = Math.Clamp(size, 8, MaxSize);

            // No external resolution and no DTD processing: the document must stay self-contained.
            var doc = new XmlDocument { XmlResolver = null };
            // Prohibit makes the reader throw on any DOCTYPE, so no entity declarations are
            // processed, and the null resolvers mean nothing outside the string is fetched.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            using (var textReader = new StringReader(svg))
            using (var xmlReader = XmlReader.Create(textReader, settings))
            {
                // Malformed XML surfaces here as an XmlException, not an SvgException.
                doc.Load(xmlReader);
            }

            XmlElement? root = doc.DocumentElement;
            // Only the local name is compared, so the root element's namespace is not checked.
            if (root is null || root.LocalName != "svg")
                throw new SvgException("not an svg document");

            // --- viewBox (explicit, falling back to width/height) ---
            var (vbX, vbY, vbW, vbH) = ReadViewBox(root);

            // --- rasterise ---
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            // The bitmap is created before the try so the catch can dispose it: a failure during
            // drawing, such as a bad attribute, an unsupported element or the element cap, leaves
            // the caller with an exception and no image.
            try
            {
                using var g = Graphics.FromImage(bitmap);
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.PixelOffsetMode   = PixelOffsetMode.HighQuality;
                // The smaller axis ratio wins so the whole viewBox fits: viewBox 0 0 24 12 at size
                // 48 gives min(2, 4) = 2.
                float scale = Math.Min(size / vbW, size / vbH);          // aspect-preserving fit
                // The leftover space is split evenly to centre the drawing; in the 24x12 example
                // the content is 48x24, so it is shifted down by (48 - 24) / 2 = 12.
                g.TranslateTransform((size - vbW * scale) / 2f, (size - vbH * scale) / 2f);
                g.ScaleTransform(scale, scale);
                // GDI+ prepends each transform, so points are shifted by the viewBox origin first,
                // then scaled, then centred: with viewBox 2 2 20 20 at size 40, the point (2,2)
                // lands on (0,0).
                g.TranslateTransform(-vbX, -vbY);

                // --- draw ---
                int elementCount = 0;
                // elementCount is passed by ref through every recursion level, so MaxElements
                // limits the whole document rather than each group.
                RenderChildren(g, root, Style.Root, dark, ref elementCount);
            }
            catch
            {
                bitmap.Dispose();      // a half-drawn bitmap must not leak
                throw;
            }
            return bitmap;
        }

        // ------------------------------------------------------ theme-class scan

        /// <summary>
        /// Every class name the document's elements reference, in document order
        /// (repeats included).
        /// </summary>
        public static IEnumerable<string> ClassesUsed(string svg)
        {
            var doc = new XmlDocument { XmlResolver = null };
            // Because this is an iterator, the document is parsed only when enumeration starts, so
            // an XmlException appears at the first MoveNext and not at the call.
            doc.LoadXml(svg);
            foreach (XmlElement e in doc.GetElementsByTagName("*"))
            {
                string classes = e.GetAttribute("class");
                // Only the space character separates names, and empty entries are dropped; every
                // occurrence is yielded, so class="a b a" gives a, b, a.
                if (classes is { Length: > 0 })
                    foreach (string c in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        yield return c;
            }
        }

        // ------------------------------------------------------------- viewBox

        public const int MaxSize = 256;
        /// <summary>
        /// Counts every child element RenderChildren visits, including groups and title/desc/defs;
        /// elements inside defs are never visited and so are not counted.
        /// </summary>
        public const int MaxElements = 500;

        /// <summary>
        /// A viewBox that is present must be exactly four numbers with positive width and height;
        /// "0 0 24 24" gives (0,0,24,24), while "0 0 24" or "0 0 0 24" throws rather than falling
        /// back to width/height.
        /// </summary>
        private static (float x, float y, float w, float h) ReadViewBox(XmlElement root)
        {
            string vb = root.GetAttribute("viewBox");
            if (!string.IsNullOrWhiteSpace(vb))
            {
                var nums = NumberList(vb).ToList();
                if (nums.Count == 4 && nums[2] > 0f && nums[3] > 0f)
                    return (nums[0], nums[1], nums[2], nums[3]);
                throw new SvgException($"viewBox must be 4 numbers, got \"{vb}\"");
            }
            // No viewBox: fall back to width/height (assume 0,0 origin).
            float fw = (float)Attr(root, "width", 0f);
            float fh = (float)Attr(root, "height", 0f);
            // width and height go through Attr, so "24px" is accepted; a zero or missing value on
            // either axis ends in the exception below.
            if (fw > 0f && fh > 0f) return (0f, 0f, fw, fh);
            throw new SvgException("svg has neither a viewBox nor width/height");
        }

        // --------------------------------------------------------------- style

        /// <summary>
        /// The resolved style the subset carries from parent to child. Only the
        /// attributes the corpus actually uses are modelled.
        /// </summary>
        private sealed record Style(
            string?              Fill,
            string?              Stroke,
            float                StrokeWidth,
            LineCap              Cap,
            LineJoin             Join,
            FillMode             Rule,
            float                Opacity,
            string?              Class)
        {
            /// <summary>The root default: black fill (the SVG spec default), opaque.</summary>
            public static readonly Style Root = new Style("#000000", null, 1f, LineCap.Flat, LineJoin.Miter, FillMode.Winding, 1f, null);
        }

        /// <summary>
        /// Every field is inherited from the parent unchanged unless this element overrides it, so
        /// a stroke set on a group reaches all its descendants.
        /// </summary>
        private static Style ResolveStyle(XmlElement el, Style parent)
        {
            Style s = parent;

            // `class` holds a palette reference; the last listed one wins.
            string cls = el.GetAttribute("class");
            // Only the last listed class is kept: class="ink accent" resolves colours against
            // accent.
            if (cls.Length > 0)
                s = s with { Class = cls.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() };

            foreach (var (name, val) in PresentationAttrs(el))
            {
                switch (name)
                {
                    case "fill":         s = s with { Fill = val }; break;
                    case "stroke":       s = s with { Stroke = val }; break;
                    // Number trims trailing 'x' and 'p' characters, so "1.5px" parses as 1.5; a
                    // zero or negative width later suppresses the stroke instead of failing.
                    case "stroke-width": s = s with { StrokeWidth = Number(val) }; break;
                    case "stroke-linecap":
                        // Any value other than round or square, including SVG's butt, maps to
                        // Flat.
                        s = s with { Cap = val switch { "round" => LineCap.Round, "square" => LineCap.Square, _ => LineCap.Flat } }; break;
                    case "stroke-linejoin":
                        s = s with { Join = val switch { "round" => LineJoin.Round, "bevel" => LineJoin.Bevel, _ => LineJoin.Miter } }; break;
                    case "fill-rule":
                        // evenodd maps to GDI+ Alternate; every other value, nonzero included,
                        // maps to Winding.
                        s = s with { Rule = val == "evenodd" ? FillMode.Alternate : FillMode.Winding }; break;
                    case "opacity":
                        // The element's opacity multiplies the parent's effective opacity, so 0.5
                        // inside a 0.5 group gives 0.25; values outside 0..1 are clamped before
                        // multiplying.
                        s = s with { Opacity = Math.Clamp(Number(val), 0f, 1f) * parent.Opacity }; break;
                    // no other property is supported; ignored silently
                }
            }
            return s;
        }

        /// <summary>
        /// Presentation attributes are yielded before style declarations, so when both set the same
        /// property ResolveStyle applies the style value last and it wins.
        /// </summary>
        private static IEnumerable<(string name, string value)> PresentationAttrs(XmlElement el)
        {
            // Only these seven names are read as attributes; their values are trimmed but
            // otherwise passed through as written.
            foreach (string name in new[] { "fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin", "fill-rule", "opacity" })
                if (el.HasAttribute(name)) yield return (name, el.GetAttribute(name).Trim());

            string style = el.GetAttribute("style");
            // A missing style attribute reads as an empty string, which splits into nothing.
            foreach (string decl in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int idx = decl.IndexOf(':');
                // A declaration with no colon, or with nothing before the colon, is skipped; names
                // are not lower-cased, so "Fill:red" is ignored by ResolveStyle.
                if (idx <= 0) continue;
                yield return (decl[..idx].Trim(), decl[(idx + 1)..].Trim());
            }
        }

        // -------------------------------------------------------------- colour

        /// <summary>
        /// The current rendering is a sanctioned palette substitution: the geometry's
        /// colour strings are swapped for the matching token's light/dark value, with
        /// opacity kept.
        /// </summary>
        private static Color? ResolveColor(string? name, string? contextColor, bool dark, float opacity)
        {
            // A null paint means the fill or stroke is not drawn at all.
            if (name is null || name == "none") return null;

            // currentColor and the internal "class" marker both resolve to the element's class, or
            // to ink when there is none.
            string key = name is "currentColor" or "class" ? (contextColor ?? "ink") : name;

            Color color;
            // A palette name can also be written directly as a fill or stroke value, e.g.
            // fill="accent".
            if (Palette.TryGetValue(key, out var rgb))
            {
                color = dark ? rgb.dark : rgb.light;
            }
            else if (key.StartsWith('#') && TryParseHex(key, out Color hex))
            {
                color = hex;
            }
            else
            {
                // Named CSS colours such as "red" end up here, as does any hex form TryParseHex
                // rejects.
                throw new SvgException($"colour \"{key}\" is not in the palette and is not a hex colour (known: {string.Join(", ", Palette.Keys)})");
            }

            // Opacity only lowers alpha: at 0.5 a fully opaque colour gets alpha Math.Round(127.5)
            // = 128; at 1 the colour is returned untouched.
            return opacity >= 1f ? color : Color.FromArgb((int)Math.Round(color.A * opacity), color);
        }

        private static bool TryParseHex(string s, out Color c)
        {
            c = Color.Empty;
            // The leading '#' was checked by the caller.
            string h = s[1..];
            // Three-digit shorthand doubles each digit: "#3af" becomes "33aaff".
            if (h.Length == 3) h = string.Concat(h.Select(ch => new string(ch, 2)));
            // Any length other than 3 or 6 after expansion, such as an 8-digit colour with alpha,
            // is rejected.
            if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
            // Hex colours are always opaque; transparency comes only from opacity.
            c = Color.FromArgb(255, (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
            return true;
        }

        // -------------------------------------------------------------- render

        private static void RenderChildren(Graphics g, XmlElement container, Style parentStyle, bool dark, ref int elementCount)
        {
            // Text, whitespace and comment nodes are skipped before counting, so only elements
            // count toward the cap.
            foreach (XmlNode node in container.ChildNodes)
            {
                if (node is not XmlElement child) continue;
                if (++elementCount > MaxElements)
                    throw new SvgException($"glyph exceeds the {MaxElements}-element safety cap");

                // Style is resolved before the switch, so a group passes its own resolved style
                // down to its children.
                Style s = ResolveStyle(child, parentStyle);

                switch (child.LocalName)
                {
                    case "g":
                    {
                        // Group transforms apply to the group's children only.
                        GraphicsState state = g.Save();
                        ApplyTransform(g, child.GetAttribute("transform"));
                        RenderChildren(g, child, s, dark, ref elementCount);
                        g.Restore(state);
                        break;
                    }
                    // These elements and everything inside them are neither drawn nor counted
                    // further.
                    case "title": case "desc": case "defs":
                        // Non-drawing elements are skipped.
                        break;
                    default:
                    {
                        using GraphicsPath gp = BuildShape(child);
                        // When the fill is still the black default and a class is set, the class
                        // colour is used instead; an explicit fill="#000000" on a classed element
                        // is handled the same way.
                        Color? fill   = ResolveColor(s.Fill   == "#000000" && s.Class is { } ? "class" : s.Fill,   s.Class, dark, s.Opacity);
                        // The stroke has no class fallback: it stays undrawn unless a stroke value
                        // is set somewhere up the tree.
                        Color? stroke = ResolveColor(s.Stroke, s.Class, dark, s.Opacity);
                        // The fill rule is set on the path before filling, so evenodd shapes with
                        // inner sub-paths leave holes.
                        gp.FillMode = s.Rule;
                        // Fill is drawn before stroke, so the stroke sits on top of the fill edge.
                        if (fill is { } fcol)
                        {
                            using SolidBrush brush = new SolidBrush(fcol);
                            g.FillPath(brush, gp);
                        }
                        if (stroke is { } scol && s.StrokeWidth > 0f)
                        {
                            using Pen pen = new Pen(scol, s.StrokeWidth) { StartCap = s.Cap, EndCap = s.Cap, LineJoin = s.Join };
                            g.DrawPath(pen, gp);
                        }
                        break;
                    }
                }
            }
        }

        private static void ApplyTransform(Graphics g, string transform)
        {
            // A missing transform attribute reads as an empty string and leaves the group
            // untransformed.
            if (string.IsNullOrWhiteSpace(transform)) return;
            // Splitting on ')' leaves pieces like "translate(2 3" whose arguments follow the '(';
            // pieces are applied left to right, each prepended by GDI+, which matches SVG's
            // composition order.
            foreach (string command in transform.Split(')', StringSplitOptions.RemoveEmptyEntries))
            {
                int open = command.IndexOf('(');
                // A piece with no '(' such as trailing whitespace is skipped.
                if (open < 0) continue;
                string name = command[..open].Trim();
                var values = NumberList(command[(open + 1)..]).ToList();
                switch (name)
                {
                    case "translate" when values.Count >= 1:
                        g.TranslateTransform(values[0], values.Count > 1 ? values[1] : 0f);
                        break;
                    case "scale" when values.Count >= 1:
                        // A single scale value scales both axes equally: scale(2) acts as scale(2
                        // 2).
                        g.ScaleTransform(values[0], values.Count > 1 ? values[1] : values[0]);
                        break;
                    case "rotate" when values.Count == 1:
                        g.RotateTransform(values[0]);
                        break;
                    // A rotation about (cx, cy) is built as translate, rotate, translate back, so
                    // rotate(90 12 12) keeps the point (12,12) fixed.
                    case "rotate" when values.Count == 3:
                        g.TranslateTransform(values[1], values[2]);
                        g.RotateTransform(values[0]);
                        g.TranslateTransform(-values[1], -values[2]);
                        break;
                    default:
                        // matrix, skewX, skewY and wrong argument counts, such as rotate with two
                        // values, all throw.
                        throw new SvgException($"unsupported transform \"{command.Trim()}\"");
                }
            }
        }

        /// <summary>
        /// The returned path is owned by the caller, which disposes it; on an unsupported element
        /// the path is disposed here before the throw.
        /// </summary>
        private static GraphicsPath BuildShape(XmlElement el)
        {
            var gp = new GraphicsPath();
            switch (el.LocalName)
            {
                case "path":
                    AddPath(gp, el.GetAttribute("d"));
                    break;
                case "rect":
                {
                    float x = Attr(el, "x", 0f), y = Attr(el, "y", 0f);
                    float width = Attr(el, "width", 0f), height = Attr(el, "height", 0f);
                    // -1 marks an absent radius so a radius given on only one axis can be copied
                    // to the other.
                    float rx = Attr(el, "rx", -1f), ry = Attr(el, "ry", -1f);
                    if (rx < 0) rx = ry; if (ry < 0) ry = rx;
                    if (width <= 0 || height <= 0) break;
                    // Radii are clamped to half the side: rx=3 with no ry on a 10x4 rect gives
                    // ry=3, then ry is clamped to 2.
                    rx = Math.Clamp(rx, 0, width / 2); ry = Math.Clamp(ry, 0, height / 2);
                    // A zero radius on either axis falls back to a plain rectangle; a zero or
                    // negative size earlier left the path empty.
                    if (rx <= 0 || ry <= 0) gp.AddRectangle(new RectangleF(x, y, width, height));
                    else
                    {
                        // The four quarter arcs run clockwise from the top-left corner, and GDI+
                        // joins consecutive arcs with straight edges.
                        gp.AddArc(x, y, rx * 2, ry * 2, 180, 90);
                        gp.AddArc(x + width - rx * 2, y, rx * 2, ry * 2, 270, 90);
                        gp.AddArc(x + width - rx * 2, y + height - ry * 2, rx * 2, ry * 2, 0, 90);
                        gp.AddArc(x, y + height - ry * 2, rx * 2, ry * 2, 90, 90);
                        gp.CloseFigure();
                    }
                    break;
                }
                case "circle":
                {
                    float r = Attr(el, "r", 0f);
                    // A zero or negative radius leaves the path empty, so nothing is drawn for
                    // that circle.
                    if (r <= 0) break;
                    gp.AddEllipse(Attr(el, "cx", 0f) - r, Attr(el, "cy", 0f) - r, r * 2, r * 2);
                    break;
                }
                case "ellipse":
                {
                    float rx = Attr(el, "rx", 0f), ry = Attr(el, "ry", 0f);
                    if (rx <= 0 || ry <= 0) break;
                    gp.AddEllipse(Attr(el, "cx", 0f) - rx, Attr(el, "cy", 0f) - ry, rx * 2, ry * 2);
                    break;
                }
                case "line":
                    gp.AddLine(Attr(el, "x1", 0f), Attr(el, "y1", 0f), Attr(el, "x2", 0f), Attr(el, "y2", 0f));
                    break;
                case "polygon": case "polyline":
                {
                    var pts = NumberList(el.GetAttribute("points")).ToList();
                    // Coordinates are taken in pairs and an odd trailing value is dropped: five
                    // numbers give two points.
                    PointF[] pts2 = Enumerable.Range(0, pts.Count / 2).Select(i => new PointF(pts[i * 2], pts[i * 2 + 1])).ToArray();
                    // A single point adds nothing; polylines are left open.
                    if (pts2.Length >= 2) gp.AddLines(pts2);
                    if (el.LocalName == "polygon" && pts2.Length >= 3) gp.CloseFigure();
                    break;
                }
                default:
                    gp.Dispose();
                    throw new SvgException($"unsupported shape <{el.LocalName}>");
            }
            return gp;
        }

        // ----------------------------------------------------- path data parse

        /// <summary>
        /// Minimal SVG <path d=""> interpreter. Supports M, L, H, V, C, S, Q, T, A, Z
        /// on absolute and relative variants. Curves/arcs are converted to cubic segments
        /// and fed straight to GraphicsPath.AddBezier, so rendering honours the declared fill-rule.
        /// </summary>
        private static void AddPath(GraphicsPath gp, string d)
        {
            // cur is the pen position, start the current sub-path's first point (for Z), ctrl the
            // last control point (for S/T reflection), and prev the command just handled.
            var toks = new PathTokens(d);
            PointF cur = PointF.Empty, start = PointF.Empty, ctrl = PointF.Empty;
            char cmd = ' ';
            char prev = ' ';
            bool figureOpen = false;

            // Each pass consumes one parameter set; if the next token is a number rather than a
            // letter, the previous command repeats, so "L 1 2 3 4" draws two lines.
            while (toks.More())
            {
                // Numbers with no command before them, or numbers after a close command, throw
                // instead of being guessed.
                if (toks.NextIsCommand(out char c)) cmd = c;
                else if (cmd == ' ') throw new SvgException($"path data starts with a command-less number: \"{Truncate(d)}\"");
                else if (cmd is 'Z' or 'z') throw new SvgException($"path data has a number after a close command: \"{Truncate(d)}\"");

                // Lower-case letters are relative to the pen position and upper-case ones
                // absolute.
                bool rel = char.IsLower(cmd);
                char C = char.ToUpperInvariant(cmd);

                switch (C)
                {
                    case 'M':   // moveTo — starts a new figure
                    {
                        // Starting a new figure keeps separate sub-paths from being joined by a
                        // line, which also matters for evenodd holes.
                        if (figureOpen) gp.StartFigure();
                        // A relative first moveto is resolved against (0,0), so "m 3 4" starts at
                        // (3,4).
                        cur = start = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        figureOpen = true;
                        // Extra coordinate pairs after a moveto draw lines, keeping its relative
                        // or absolute form; this also makes prev read as a lineto.
                        cmd = rel ? 'l' : 'L';   // subsequent moves are implicit linetos
                        break;
                    }
                    case 'L':
                    {
                        PointF p = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        gp.AddLine(cur, p);
                        cur = p; break;
                    }
                    case 'H':
                    {
                        float toX = toks.Number();
                        PointF p = new PointF(rel ? cur.X + toX : toX, cur.Y);
                        gp.AddLine(cur, p); cur = p; break;
                    }
                    case 'V':
                    {
                        float toY = toks.Number();
                        PointF p = new PointF(cur.X, rel ? cur.Y + toY : toY);
                        gp.AddLine(cur, p); cur = p; break;
                    }
                    case 'C':
                    {
                        PointF p1 = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        PointF p2 = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        PointF p  = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        // Relative control points are all resolved against the segment's start,
                        // since cur changes only after the segment is added.
                        gp.AddBezier(cur, p1, p2, p);
                        ctrl = p2; cur = p; break;
                    }
                    case 'S':
                    {
                        // The first control point mirrors the previous cubic's second control
                        // point only when the previous command was C or S; otherwise it collapses
                        // onto the pen position.
                        PointF p1 = char.ToUpperInvariant(prev) is 'C' or 'S' ? Reflect(ctrl, cur) : cur;
                        PointF p2 = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        PointF p  = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        gp.AddBezier(cur, p1, p2, p);
                        ctrl = p2; cur = p; break;
                    }
                    case 'Q':
                    {
                        PointF p1 = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        PointF p  = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        // The quadratic's control point is kept in ctrl so a following T can
                        // mirror it.
                        AddQuad(gp, cur, p1, p);       // exact as a cubic
                        ctrl = p1; cur = p; break;
                    }
                    case 'T':
                    {
                        // Mirrors the last quadratic control point only after Q or T; otherwise
                        // the segment has its control on the pen, which makes it a straight line.
                        PointF p1 = char.ToUpperInvariant(prev) is 'Q' or 'T' ? Reflect(ctrl, cur) : cur;
                        PointF p  = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        AddQuad(gp, cur, p1, p);
                        ctrl = p1; cur = p; break;
                    }
                    case 'A':
                    {
                        float rx = toks.Number(), ry = toks.Number(), rot = toks.Number();
                        // Flags are single characters, so packed forms such as "a2 2 0 014 4" read
                        // large-arc 0 and sweep 1 without separators.
                        bool largeArc = toks.Flag(), sweep = toks.Flag();
                        PointF p = Resolve(toks.Number(), toks.Number(), ref cur, rel);
                        AddArc(gp, cur, rx, ry, rot, largeArc, sweep, p);
                        cur = p; break;
                    }
                    case 'Z':
                    {
                        gp.CloseFigure();
                        // Closing returns the pen to the sub-path's start, so a following relative
                        // command is measured from there.
                        cur = start;
                        figureOpen = false;
                        break;
                    }
                    default:
                        // Any other letter, such as B or R, throws.
                        throw new SvgException($"unsupported path command '{cmd}' in \"{Truncate(d)}\"");
                }

                // prev records the letter actually handled, which after a moveto is already its
                // implied lineto.
                prev = cmd;
                // for repeated implicit commands (e.g. "L 1 2 3 4" after "M"), subsequent
                // pairs keep the same command type — cmd is unchanged above already.
            }
        }

        /// <summary>
        /// Mirrors a through b: reflecting (4,0) about (6,2) gives (8,4).
        /// </summary>
        private static PointF Reflect(PointF a, PointF b) => new PointF(2 * b.X - a.X, 2 * b.Y - a.Y);

        /// <summary>Quadratic Bézier (P0, P1, P2) expressed as a cubic (P0, C1, C2, P2).</summary>
        private static void AddQuad(GraphicsPath gp, PointF p0, PointF p1, PointF p2)
        {
            // Each cubic control sits two thirds of the way from an endpoint to the quadratic
            // control: P0 (0,0), P1 (3,3), P2 (6,0) give C1 (2,2) and C2 (4,2).
            gp.AddBezier(p0,
                new PointF(p0.X + 2f / 3f * (p1.X - p0.X), p0.Y + 2f / 3f * (p1.Y - p0.Y)),
                new PointF(p2.X + 2f / 3f * (p1.X - p2.X), p2.Y + 2f / 3f * (p1.Y - p2.Y)),
                p2);
        }

        // ----------------------------------------------------- arc conversion

        /// <summary>
        /// SVG endpoint-parameterised elliptical arc converted to center-parameterised,
        /// then approximated by up-to-90° cubic Béziers (per SVG 1.1 spec §F.6.5..F.6.6).
        /// </summary>
        private static void AddArc(GraphicsPath gp, PointF start, float rx, float ry, float angleDeg,
                                   bool largeArc, bool sweep, PointF end)
        {
            // Identical endpoints draw nothing, and zero radii draw a straight line, as the SVG
            // arc rules require.
            if (start == end) return;            // no-op, per spec
            rx = Math.Abs(rx); ry = Math.Abs(ry);
            if (rx == 0 || ry == 0) { gp.AddLine(start, end); return; }

            double phi = angleDeg * Math.PI / 180.0;
            double cosPhi = Math.Cos(phi), sinPhi = Math.Sin(phi);
            // The half-chord is rotated by -phi into the ellipse's own axes, giving the primed
            // start point.
            double dx2 = (start.X - end.X) / 2.0, dy2 = (start.Y - end.Y) / 2.0;
            double x1p =  cosPhi * dx2 + sinPhi * dy2;
            double y1p = -sinPhi * dx2 + cosPhi * dy2;

            double rx2 = (double)rx * rx, ry2 = (double)ry * ry;
            // lambda above 1 means the radii cannot span the endpoints, so both are scaled up by
            // its square root.
            double lambda = x1p * x1p / rx2 + y1p * y1p / ry2;
            double rxd = rx, ryd = ry;
            // Example: (0,0) to (10,0) with rx = ry = 2 gives x1p = -5, lambda = 25/4 = 6.25, so
            // both radii become 2 * 2.5 = 5.
            if (lambda > 1) { rxd = rx * Math.Sqrt(lambda); ryd = ry * Math.Sqrt(lambda); }

            double x1p2 = x1p * x1p, y1p2 = y1p * y1p, rxd2 = rxd * rxd, ryd2 = ryd * ryd;
            double num = rxd2 * ryd2 - rxd2 * y1p2 - ryd2 * x1p2;
            double den = rxd2 * y1p2 + ryd2 * x1p2;
            // The centre lies on the side chosen by the flags; num / den is clamped at zero so
            // rounding cannot produce the square root of a negative; in the example above num is
            // 0, so the centre is the chord midpoint (5,0).
            double coef = (largeArc == sweep ? -1 : 1) * Math.Sqrt(Math.Max(0, num / den));
            double cxp = coef * rxd * y1p / ryd;
            double cyp = coef * -ryd * x1p / rxd;

            // Rotates the primed centre back by phi and shifts it by the chord midpoint into user
            // space.
            double cx = cosPhi * cxp - sinPhi * cyp + (start.X + end.X) / 2;
            double cy = sinPhi * cxp + cosPhi * cyp + (start.Y + end.Y) / 2;

            // u and v are the start and end points relative to the centre, normalised by the
            // radii, so their angles are parameter angles on a unit circle.
            double ux = (x1p - cxp) / rxd, uy = (y1p - cyp) / ryd;
            double vx = (-x1p - cxp) / rxd, vy = (-y1p - cyp) / ryd;
            double a1 = AngleBetween(1, 0, ux, uy);
            double da = AngleBetween(ux, uy, vx, vy);
            // The sweep flag fixes direction: a clockwise sweep needs a positive delta, so a
            // negative one gets a full turn added, and the reverse for counter-clockwise.
            if (!sweep && da > 0) da -= 2 * Math.PI;
            else if (sweep && da < 0) da += 2 * Math.PI;

            // Split into arc segments <= 90° and emit a cubic per segment.
            int segments = (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 2));
            // Segment count is ceil(|delta| / 90°): a half circle (delta = pi) becomes two
            // segments of pi/2 each.
            double step = da / segments;
            // For a pi/2 step, k = 4/3 * tan(pi/8), about 0.5523, the usual quarter-circle handle
            // length.
            double k = 4.0 / 3.0 * Math.Tan(step / 4);       // control-point distance along the tangents
            PointF prev = start;
            for (int s = 0; s < segments; s++)
            {
                double t1 = a1 + s * step, t2 = t1 + step;
                PointF q1 = ArcTangent(t1, rxd, ryd, cosPhi, sinPhi);
                PointF q2 = ArcTangent(t2, rxd, ryd, cosPhi, sinPhi);
                // The final segment ends exactly on the requested endpoint, so float error in the
                // arc maths cannot leave a gap before the next command.
                PointF c1 = (s == segments - 1) ? end : ArcPoint(t2, rxd, ryd, cosPhi, sinPhi, cx, cy);
                gp.AddBezier(prev,
                    new PointF(prev.X + (float)k * q1.X, prev.Y + (float)k * q1.Y),
                    new PointF(c1.X - (float)k * q2.X, c1.Y - (float)k * q2.Y),
                    c1);
                // Each segment starts where the previous one ended, the first one at the exact
                // start point.
                prev = c1;
            }
        }

        internal static double AngleBetween(double ux, double uy, double vx, double vy)
        {
            // Signed angle from u to v in (-pi, pi], taken from the cross product (sine) and dot
            // product (cosine).
            return Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
        }

        /// <summary>
        /// Point on the rotated ellipse at parameter t, the inverse of the primed-coordinate
        /// transform.
        /// </summary>
        private static PointF ArcPoint(double t, double rx, double ry, double cosPhi, double sinPhi, double cx, double cy) =>
            new PointF((float)(cx + rx * Math.Cos(t) * cosPhi - ry * Math.Sin(t) * sinPhi),
                       (float)(cy + rx * Math.Cos(t) * sinPhi + ry * Math.Sin(t) * cosPhi));

        /// <summary>
        /// Derivative of ArcPoint with respect to t, used as the tangent direction for the Bézier
        /// handles.
        /// </summary>
        private static PointF ArcTangent(double t, double rx, double ry, double cosPhi, double sinPhi) =>
            new PointF((float)(-rx * Math.Sin(t) * cosPhi - ry * Math.Cos(t) * sinPhi),
                       (float)(-rx * Math.Sin(t) * sinPhi + ry * Math.Cos(t) * cosPhi));

        // ------------------------------------------------------- number parsing

        private static float Attr(XmlElement el, string name, float fallback)
        {
            // A missing attribute reads as an empty string, which returns the fallback.
            string raw = el.GetAttribute(name).Trim();
            if (raw.Length == 0) return fallback;
            // Only a "px" suffix is stripped, so "24px" is 24 while "24em" or "50%" throws.
            if (raw.EndsWith("px", StringComparison.Ordinal)) raw = raw[..^2];
            // NaN and infinities are rejected along with unparsable text, so geometry values are
            // always finite.
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || !float.IsFinite(v))
                throw new SvgException($"{el.LocalName}.{name} is not a number: \"{raw}\"");
            return v;
        }

        private static float Number(string v)
        {
            // TrimEnd removes any trailing run of 'x' and 'p' characters, so "2px" parses as 2.
            if (!float.TryParse(v.Trim().TrimEnd('x', 'p'), NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.IsFinite(x))
                throw new SvgException($"not a number: \"{v}\"");
            return x;
        }

        private static IEnumerable<float> NumberList(string s)
        {
            // The list is lazy and uses the path tokeniser, so "1,2 3" yields 1, 2, 3, and any
            // letter in the list makes Number throw.
            var tok = new PathTokens(s);
            while (tok.More()) yield return tok.Number();
        }

        /// <summary>
        /// Keeps exception messages short: strings over 40 characters are cut to 40 plus an
        /// ellipsis.
        /// </summary>
        private static string Truncate(string s) => s.Length > 40 ? s[..40] + "…" : s;

        // ------------------------------------------------------------- helpers

        private static PointF Resolve(float x, float y, ref PointF cur, bool rel) =>
            rel ? new PointF(cur.X + x, cur.Y + y) : new PointF(x, y);

        // ---------------------------------------------------------- tokeniser

        /// <summary>
        /// Hand-rolled tokeniser for SVG path data and number lists: whitespace and
        /// commas separate tokens, and a command letter is reported only where the
        /// next token is not a number.
        /// </summary>
        private sealed class PathTokens
        {
            /// <summary>
            /// The whole input string; the tokeniser reads it only through the i cursor.
            /// </summary>
            private readonly string s;
            /// <summary>
            /// Position of the next unread character; it only moves forward.
            /// </summary>
            private int i;

            /// <summary>
            /// A null input is treated as empty, so More returns false at once.
            /// </summary>
            public PathTokens(string s) => this.s = s ?? string.Empty;

            /// <summary>
            /// Commas count as whitespace, so "1,2", "1 2" and "1,,2" all tokenise the same way.
            /// </summary>
            private void Ws()
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
            }

            /// <summary>
            /// Skips separators first, so trailing spaces or commas do not count as remaining
            /// input.
            /// </summary>
            public bool More()
            {
                Ws();
                return i < s.Length;
            }

            public bool NextIsCommand(out char c)
            {
                Ws();
                c = i < s.Length ? s[i] : ' ';
                // Any letter except e/E is consumed as a command, so an unknown letter still
                // reaches AddPath's default case and throws there.
                if (char.IsLetter(c) && c is not 'E' and not 'e')   // "e"/"E" belong to a number's exponent
                {
                    i++;
                    return true;
                }
                return false;
            }

            public bool Flag()
            {
                Ws();
                // Reads exactly one character, so "11" is two flags rather than one number.
                if (i < s.Length && (s[i] == '0' || s[i] == '1')) return s[i++] == '1';
                throw new SvgException($"expected arc flag (0/1) at offset {i} in \"{StratumSvg.Truncate(s)}\"");
            }

            public float Number()
            {
                Ws();
                int start = i;
                // A sign is allowed only at the start, so "-1-2" reads as -1 and then -2.
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                bool dot = false, exp = false;
                while (i < s.Length)
                {
                    char c = s[i];
                    // A second dot ends the number, so "0.5.5" reads as 0.5 and then .5; a dot
                    // after the exponent also ends it.
                    if (char.IsDigit(c)) i++;
                    else if (c == '.' && !dot && !exp) { dot = true; i++; }
                    else if ((c == 'E' || c == 'e') && !exp)
                    {
                        // An exponent may carry its own sign, as in "1e-3".
                        exp = true; i++;
                        if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                    }
                    else break;
                }
                // The scanned span is validated by float.TryParse, so an empty span at the end of
                // input, a lone sign or "1e" throws with the offset where the number began.
                if (float.TryParse(s.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v))
                    return v;
                throw new SvgException($"bad number at offset {start} in \"{StratumSvg.Truncate(s)}\"");
            }
        }
    }
}
