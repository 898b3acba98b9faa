/*
 * Shows a one-time welcome card for a ribbon panel, then runs that panel's command. Ribbon
 * commands are wrapped by Wrap, and the Gate it returns calls Show before handing the real command
 * to Later. Show opens the card modally unless the key was already handled this session or a
 * per-key "off" file exists. The card's text comes from Panels and its animated picture from
 * Drawings. Art turns the drawing entries into staggered fade and stroke animations. Closing the
 * card with the checkbox ticked writes the off file that suppresses it in later sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Path = System.Windows.Shapes.Path;

namespace Elvabex.Plugin;

/// <summary>The short orientation card that pops up the first time a panel is opened.</summary>
internal sealed partial class PanelIntro : Window
{
    /// <summary>
    /// Content for one panel's card. Key links it to Drawings, Tags and the off file, Page is
    /// appended to the guide link, and Lines is shown as one ticked row per entry.
    /// </summary>
    internal sealed class Info
    {
        public string Key, Title, Page, Headline;
        public string[] Lines;
        /// <summary>
        /// Start-button text used unless a panel sets its own, as the "area" entry does.
        /// </summary>
        public string Cta = "יאללה, מתחילים";
    }

    /// <summary>
    /// Looked up by Key in Show, so a key with no entry here never opens a card.
    /// </summary>
    internal static readonly List<Info> Panels =
    [
        new()
        {
            Key = "site", Title = "SITE", Page = "site", Headline = "הכל מתחיל כאן, ורוב הכלים חינם",
            Lines =
            [
                "הכלים בלשונית ELVABEX עובדים אצלכם בתוך השרטוט, ואת רובם אפשר להפעיל בלי להירשם.",
                "כשאתם מתחברים לחשבון ELVABEX, אפשר למשוך לשרטוט את המידע של הפרויקט שלכם: קו כחול, חלקות וטבלאות.",
                "ההתחברות פותחת גם את עוזר ה-AI. החלקים האלה בתשלום בקיובים, וחשבון חדש מקבל קיובים במתנה."
            ]
        },
        new()
        {
            Key = "import", Title = "ייבוא", Page = "import", Headline = "המפה של האזור נכנסת לשרטוט",
            Lines =
            [
                "תב״עות, גושים וחלקות, מבנים, דרכים וקווי גובה של האזור שבחרתם נכנסים לשרטוט, ותצלום אוויר נפרש מתחתיו.",
                "הכל נופל במקום האמיתי שלו על המפה, גם קובץ SHP שלכם מהמחשב, וכל נושא יושב בשכבה משלו, אז קל להדליק ולכבות.",
                "מחפשים תוכנית? תכתבו את המספר או השם שלה בחיפוש, והיא אצלכם בשרטוט."
            ]
        },
        new()
        {
            Key = "tools", Title = "כלים", Page = "tools", Headline = "מהשרטוט לגליון מוכן להדפסה",
            Lines =
            [
                "תמונה, סריקה, PDF או שרטוט אחר נכנסים לשרטוט שלכם בקנה המידה הנכון ובמקום הנכון.",
                "אתם מקבלים גליון עם מקרא, חץ צפון וסרגל קנה מידה, מהיר או מהתבניות של המשרד שלכם.",
                "כל הבלוקים של המשרד יושבים במקום אחד, וכשצריך להראות ללקוח, יוצאת מצגת PowerPoint מהשרטוט."
            ]
        },
        new()
        {
            Key = "mvat", Title = "מבא״ת", Page = "mvat", Headline = "תכנית שמוכנה להגשה במבא״ת",
            Lines =
            [
                "התוסף נותן לכם את השכבות והגופנים של מבא״ת, ומלווה אתכם בשרטוט הקו הכחול ותאי השטח, שלב אחרי שלב.",
                "לפני שמגישים, הבדיקה עוברת על השרטוט ומראה מה צריך לתקן, ויש תיקון בלחיצה.",
                "בסוף אתם מקבלים קובץ ZIP שמוכן להעלאה למבא״ת."
            ]
        },
        new()
        {
            Key = "area", Title = "חישוב שטחים", Page = "area", Headline = "חישוב השטחים מגיע בגרסה הבאה",
            Cta = "הבנתי",
            Lines =
            [
                "הכלי הזה יכין את השרטוט שלכם לרובוט חישוב השטחים של רישוי זמין.",
                "הוא עדיין בעבודה, ולכן בגרסה הזאת הכפתור רק מודיע על זה.",
                "בינתיים כל שאר הכלים בלשונית עובדים כרגיל."
            ]
        },
        new()
        {
            Key = "ai", Title = "עוזר AI", Page = "ai", Headline = "כותבים מה לשרטט, והוא משרטט",
            Lines =
            [
                "תכתבו בעברית, למשל ״חדר 4 על 3 מטר עם דלת״, והעוזר משרטט את זה בתוך השרטוט שלכם.",
                "תסמנו ריבוע בשרטוט, ותקבלו ממנו שכבות נקיות, תמונה חדה יותר או עיצוב חדש לפי מה שתבקשו.",
                "זה דורש חשבון ELVABEX ועולה קיובים. אתם רואים את העלות תוך כדי, ואפשר לעצור בכל רגע."
            ]
        }
    ];

    /// <summary>
    /// Keys already handled in this AutoCAD session. A key is added even when no card ends up
    /// showing, so Show does its checks at most once per key per session.
    /// </summary>
    private static readonly HashSet<string> shown = [];

    /// <summary>
    /// Only the existence of this file is checked, under Folders.Data/intro, named after the key.
    /// The timestamp written into it is never read here.
    /// </summary>
    private static string OffFile(string key) => System.IO.Path.Combine(Folders.Data, "intro", key + ".off");

    // Command wrapper: shows the panel's intro once, then runs the command when AutoCAD is idle.
    public static ICommand Wrap(string key, ICommand inner) => new Gate { Key = key, Inner = inner };

    /// <summary>
    /// Always executable and never raises CanExecuteChanged. Execute shows the card first, which
    /// blocks because it is modal, and then queues the wrapped command.
    /// </summary>
    private sealed class Gate : ICommand
    {
        public string Key = "";
        public ICommand? Inner;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p)
        {
            Show(Key);
            // The wrapped command is deferred to the next idle event rather than run inside the
            // click handler, and it runs whether or not a card was shown.
            Later(() => Inner?.Execute(p));
        }
    }

    /// <summary>
    /// Runs the action once on AutoCAD's next Idle event. The handler unsubscribes itself before
    /// calling the action, so it cannot fire again even if the action throws. Exceptions are logged
    /// under a "ribbon:" prefix rather than propagated.
    /// </summary>
    internal static void Later(Action a)
    {
        EventHandler? once = null;
        once = (s, e) =>
        {
            Application.Idle -= once;
            try { a(); } catch (Exception ex) { Log.Write("ribbon: " + ex.Message); }
        };
        Application.Idle += once;
    }

    private static void Show(string key)
    {
        try
        {
            // HashSet.Add returns false for a key seen before, which short-circuits the file check
            // on repeat clicks.
            if (!shown.Add(key) || File.Exists(OffFile(key))) return;
            var info = Panels.Find(i => i.Key == key);
            // PluginApp.Dark() is read when the card opens, so the card follows whatever theme is
            // current at that moment.
            if (info is not null) Application.ShowModalWindow(new PanelIntro(PluginApp.Dark(), info));
        }
        catch (Exception ex) { Log.Write("intro: " + ex.Message); }
    }

    /// <summary>
    /// Only read by Art, where it raises the alpha of colour-tagged fills.
    /// </summary>
    private readonly bool dark;
    private readonly CheckBox off = new() { Content = "אל תציג לי שוב", Margin = new(0, 0, 0, 12) };

    /// <summary>
    /// Each entry is "tag|data", split at the first bar. s is an accent outline, f a muted fill
    /// with an outline, F a solid accent fill, and w, d and x are wall, dimension and dashed sketch
    /// lines. B is the blue line, h is hatching, t and T are "x,y|text" labels, and K is a check
    /// badge at "x,y". Any other tag is parsed as a colour for a fill. Coordinates are in the 300
    /// by 300 drawing area.
    /// </summary>
    private static readonly Dictionary<string, string[]> Drawings = new()
    {
        // Site panel: a plot with its parcel, a dimension, a north arrow and turning arrows.
        ["site"] =
        [
            "f|M58,205 L88,92 L212,70 L244,182 L150,236 Z",
            "F|M112,132 L170,122 L180,172 L122,182 Z",
            "d|M58,262 L244,262 M58,254 L58,270 M244,254 L244,270",
            "t|134,266|24.00",
            "F|M262,30 L274,72 L262,64 L250,72 Z",
            "T|257,8|N",
            "s|M30,58 A26,26 0 0 1 80,50 M80,50 L82,38 M80,50 L68,48",
            "s|M82,70 A26,26 0 0 1 32,78 M32,78 L30,90 M32,78 L44,80"
        ],
        // Import panel: stacked map layers coming down onto a sheet at scale.
        ["import"] =
        [
            "f|M70,24 L210,24 L250,64 L110,64 Z",
            "s|M98,42 C130,32 170,52 222,40 M112,56 C145,46 185,62 236,54",
            "f|M70,82 L210,82 L250,122 L110,122 Z",
            "s|M120,82 L160,122 M165,82 L205,122 M90,102 L230,102",
            "f|M70,140 L210,140 L250,180 L110,180 Z",
            "w|M84,168 C130,150 175,175 236,156",
            "d|M160,190 L160,210 M152,202 L160,210 L168,202",
            "s|M44,218 L256,218 L256,288 L44,288 Z",
            "s|M58,238 C100,228 140,246 180,236 M64,262 C110,248 150,272 186,256",
            "d|M196,262 L256,262 M196,262 L196,288",
            "t|202,268|1:1250"
        ],
        // Tools panel: a picture placed on a titled sheet with scale bar and North.
        ["tools"] =
        [
            "s|M36,30 L264,30 L264,244 L36,244 Z",
            "d|M48,42 L252,42 L252,232 L48,232 Z M186,198 L252,198 M186,198 L186,232",
            "f|M70,72 L162,72 L162,166 L70,166 Z",
            "d|M70,58 L162,58 M70,52 L70,64 M162,52 L162,64",
            "F|M222,62 L232,94 L222,88 L212,94 Z",
            "s|M64,214 L148,214 L148,222 L64,222 Z",
            "F|M64,214 L85,214 L85,222 L64,222 Z M106,214 L127,214 L127,222 L106,222 Z",
            "t|192,206|1:100",
            "f|M30,260 L270,260 L270,288 L30,288 Z",
            "d|" + Ticks()
        ],
        // Mvat panel: area cells inside the blue line, with a check mark.
        ["mvat"] =
        [
            "#66F5D547|M50,70 L140,60 L150,150 L54,155 Z",
            "#66E8964A|M140,60 L230,50 L266,168 L150,150 Z",
            "#6672C26B|M54,155 L150,150 L131,248 L58,240 Z",
            "#66F5D547|M150,150 L266,168 L204,256 L131,248 Z",
            "t|96,112|101",
            "t|190,110|102",
            "t|104,192|103",
            "t|192,196|104",
            "B|M50,70 L230,50 L266,168 L204,256 L58,240 Z",
            "K|246,246"
        ],
        // Area panel: a plan with one hatched room and its area tag.
        ["area"] =
        [
            "h|M52,62 L150,62 L150,170 L52,170 Z",
            "w|M50,60 L250,60 L250,240 L50,240 Z M150,60 L150,170 M50,170 L200,170 M200,170 L200,240",
            "d|M50,40 L250,40 M50,32 L50,48 M250,32 L250,48",
            "t|130,22|12.00",
            "F|M66,102 L136,102 L136,128 L66,128 Z"
        ],
        // Ai panel: a pencilled sketch turned into clean lines, with two sparks.
        ["ai"] =
        [
            "x|M38,204 C44,160 40,136 47,122 L96,82 C112,96 126,108 142,124 C138,150 144,180 139,206 Z M62,206 C64,184 60,170 66,160 C76,162 86,158 92,162 C90,180 94,194 92,206",
            "w|M168,206 L168,124 L214,84 L260,124 L260,206 Z M198,206 L198,162 L230,162 L230,206",
            "d|M106,240 C140,262 170,262 204,240 M194,238 L204,240 L200,250",
            "F|M214,10 Q217,30 236,33 Q217,36 214,56 Q211,36 192,33 Q211,30 214,10 Z",
            "F|M252,46 Q254,56 264,58 Q254,60 252,70 Q250,60 240,58 Q250,56 252,46 Z"
        ]
    };

    /// <summary>
    /// An extra label per key, drawn after all of that key's drawing entries, in the same
    /// "x,y|text" form.
    /// </summary>
    private static readonly Dictionary<string, string> Tags = new() { ["area"] = "72,107|39.6 m²" };

    /// <summary>
    /// Builds 19 vertical ticks at x = 42, 54, … 258 along y = 260. A tick is long (to 276) when
    /// i*12 is a multiple of 60, so at i = 0, 5, 10 and 15. For example, i = 5 gives x = 102 ending
    /// at 276, and i = 1 gives x = 54 ending at 268.
    /// </summary>
    private static string Ticks() => string.Concat(
        Enumerable.Range(0, 19).Select(i => $"M{42 + i * 12},260 L{42 + i * 12},{(i * 12 % 60 == 0 ? 276 : 268)} "));
    /// <summary>
    /// Invariant culture, so "24.00" or "134" parse the same on machines whose locale uses a
    /// decimal comma.
    /// </summary>
    private static double Num(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    private Canvas Art(string key)
    {
        Brush R(string n) => (Brush)FindResource(n);
        TextBlock Label(string at, Brush bg, double size, FontWeight w)
        {
            // The label string is "x,y|text", so for "134,266|24.00" the text block is placed at
            // left 134, top 266 with text 24.00.
            var xy = at.Split('|')[0].Split(',');
            var t = new TextBlock { Text = at.Split('|')[1], FontFamily = Theme.Mono, FontSize = size,
                FontWeight = w, Foreground = bg };
            Canvas.SetLeft(t, Num(xy[0])); Canvas.SetTop(t, Num(xy[1]));
            return t;
        }
        // The background grid spans 300 by 430. Vertical lines fall every 20 from 0 to 300, and
        // horizontal lines every 20 from 5 to 425.
        var c = new Canvas { Width = 300, Height = 430 };
        var sb = new StringBuilder();
        for (int x = 0; x <= 300; x += 20) sb.Append($"M{x},0 L{x},430 ");
        for (int y = 5; y <= 430; y += 20) sb.Append($"M0,{y} L300,{y} ");
        c.Children.Add(new Path { Data = Geometry.Parse(sb.ToString()), Stroke = R("Line"), StrokeThickness = 0.6, Opacity = 0.7 });
        // The 300 by 300 drawing sits 65 below the top, which leaves 65 above and below inside the
        // 430-high canvas.
        var a = new Canvas { Width = 300, Height = 300 }; Canvas.SetTop(a, 65); c.Children.Add(a);
        // A key without a drawing still gets the grid background.
        if (!Drawings.TryGetValue(key, out var cmds)) return c;
        int i = 0;
        foreach (string cmd in cmds)
        {
            int bar = cmd.IndexOf('|');
            string t = cmd[..bar], arg = cmd[(bar + 1)..];
            // Every entry advances i, labels included, so the nth entry starts n × 50 ms after the
            // first.
            var delay = TimeSpan.FromMilliseconds(Stagger * i++);
            if (t == "t") { a.Children.Add(Fade(Label(arg, R("Dim"), 11, FontWeights.Normal), delay)); continue; }
            if (t == "T") { a.Children.Add(Fade(Label(arg, R("Accent"), 13, FontWeights.Bold), delay)); continue; }
            if (t == "K")
            {
                var xy = arg.Split(',');
                double x = Num(xy[0]), y = Num(xy[1]);
                a.Children.Add(Fade(new Path { Data = new EllipseGeometry(new Point(x, y), 22, 22), Fill = R("Accent") }, delay));
                // The check mark is built from the badge centre, starting 10 left of it, and
                // begins 250 ms after the circle.
                a.Children.Add(Stroke(new Path { Data = Geometry.Parse(FormattableString.Invariant($"M{x - 10},{y} L{x - 3},{y + 8} L{x + 11},{y - 8}")),
                    Stroke = R("AccentText"), StrokeThickness = 3.5 }, delay + TimeSpan.FromMilliseconds(250)));
                continue;
            }
            // Every remaining tag, including colour tags, carries path markup.
            var g = Geometry.Parse(arg);
            switch (t)
            {
                case "s":
                    a.Children.Add(Stroke(new Path { Data = g, Stroke = R("Accent"), StrokeThickness = 2.5 }, delay));
                    break;
                case "f":
                    a.Children.Add(Fade(new Path { Data = g, Fill = R("AccentMuted") }, delay));
                    a.Children.Add(Stroke(new Path { Data = g, Stroke = R("Accent"), StrokeThickness = 2.5 }, delay));
                    break;
                case "F":
                    a.Children.Add(Fade(new Path { Data = g, Fill = R("Accent") }, delay));
                    break;
                case "w":  // wall
                    a.Children.Add(Stroke(new Path { Data = g, Stroke = R("Text"), StrokeThickness = 4.5 }, delay));
                    break;
                case "d":  // dimension line
                    a.Children.Add(Stroke(new Path { Data = g, Stroke = R("Dim"), StrokeThickness = 1.2 }, delay));
                    break;
                case "x":  // dashed hand sketch
                    a.Children.Add(Fade(new Path { Data = g, Stroke = R("Dim"), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 3, 2 } }, delay));
                    break;
                case "B":  // the blue line
                    a.Children.Add(Stroke(new Path { Data = g, Stroke = new SolidColorBrush(Color.FromRgb(47, 107, 255)), StrokeThickness = 4.5 }, delay));
                    break;
                case "h":  // hatching clipped to the shape
                {
                    var hb = new StringBuilder();
                    // Diagonals are laid out across the shape's bounding box and then clipped to
                    // the shape itself.
                    var hr = g.Bounds;
                    // Each line rises 45° from the bottom edge, with offsets running from -height
                    // to the width in steps of 10. For the area room's 98-wide, 108-high box,
                    // offsets go -108, -98, … 92, giving 21 lines.
                    for (double off = -hr.Height; off < hr.Width; off += 10)
                        hb.Append(FormattableString.Invariant($"M{hr.Left + off},{hr.Bottom} L{hr.Left + off + hr.Height},{hr.Top} "));
                    a.Children.Add(Fade(new Path { Data = g, Fill = R("AccentMuted") }, delay));
                    // Fade keeps the 0.55 set here as the end opacity, so the hatching fades in to
                    // that level rather than to full.
                    a.Children.Add(Fade(new Path { Data = Geometry.Parse(hb.ToString()), Clip = g, Stroke = R("Accent"), StrokeThickness = 1, Opacity = 0.55 }, delay));
                    break;
                }
                default:  // fill in the colour given by the tag, more opaque on a dark theme
                    // ColorConverter accepts hex strings such as the "#AARRGGBB" tags in the mvat
                    // drawing.
                    Color c2 = (Color)ColorConverter.ConvertFromString(t);
                    if (dark) c2.A = 140;
                    a.Children.Add(Fade(new Path { Data = g, Fill = new SolidColorBrush(c2), Stroke = R("Dim"), StrokeThickness = 1 }, delay));
                    break;
            }
        }
        if (Tags.TryGetValue(key, out string? tag))
            a.Children.Add(Fade(Label(tag, R("AccentText"), 12, FontWeights.Bold), TimeSpan.FromMilliseconds(Stagger * i)));
        return c;
    }

    // Each piece of the drawing appears in turn, Stagger ms after the one before.
    private const int Stagger = 50;
    /// <summary>
    /// Duration of each fade, shared by every piece of the drawing.
    /// </summary>
    private static readonly Duration Draw = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Fades from 0 up to the element's own opacity as set before the call, 150 ms after the given
    /// delay. It returns the element so calls can be nested inside Children.Add.
    /// </summary>
    private static T Fade<T>(T e, TimeSpan delay) where T : UIElement
    {
        double v = e.Opacity; e.Opacity = 0;
        e.BeginAnimation(OpacityProperty, new DoubleAnimation(0, v, Draw) { BeginTime = delay + TimeSpan.FromMilliseconds(150) });
        return e;
    }
    /// <summary>
    /// Measures the total drawn length of a geometry. Flattening turns curves into line pieces,
    /// then the distances between consecutive points are summed per figure, plus the closing edge
    /// for closed figures. For example, M0,0 L10,0 L10,10 L0,10 Z gives 10 + 10 + 10 + 10 = 40.
    /// </summary>
    private static double Length(Geometry g)
    {
        double len = 0;
        foreach (var fig in g.GetFlattenedPathGeometry().Figures)
        {
            Point last = fig.StartPoint;
            foreach (PathSegment seg in fig.Segments)
            {
                // WPF bakes lines flat: only polylines and line seqments have points to step through
                IEnumerable<Point> pts = seg is PolyLineSegment poly ? poly.Points
                    : seg is LineSegment ln ? [ln.Point] : [];
                foreach (Point p in pts) { len += (p - last).Length; last = p; }
            }
            if (fig.IsClosed) len += (fig.StartPoint - last).Length;
        }
        return len;
    }

    public PanelIntro(bool dark, Info info)
    {
        // Theme.Apply runs before any content is built, so the resource lookups below (Accent,
        // Dim, Card) can resolve against its theme.
        Theme.Apply(this, info.Title + " - ELVABEX", dark);
        this.dark = dark;
        // Width is fixed at 760 and height follows the content, but never below 500.
        SizeToContent = SizeToContent.Height;
        Width = 760;
        MinHeight = 500;

        var root = new DockPanel();
        var bar = Theme.TitleBar(this, "elvabex");
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The right column is fixed at 330 for the drawing, and the left takes the rest for text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        root.Children.Add(grid);

        var body = new DockPanel { Margin = new(30, 30, 26, 22) };
        var foot = new StackPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        // The footer is docked to the bottom and added before the text, so the text fills whatever
        // height remains above it.
        body.Children.Add(foot);
        var text = new StackPanel();
        body.Children.Add(text);

        // Checks for characters in the Unicode Hebrew block. "SITE" has none and gets the mono
        // font, while a Hebrew title such as the import panel's gets the UI font.
        bool hebrew = info.Title.Any(ch => ch is >= '\u0590' and <= '\u05FF');  // Hebrew titles use the UI font
        var title = new TextBlock
        {
            Text = info.Title, FontFamily = hebrew ? Theme.Ui : Theme.Mono, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Margin = new(0, 0, 0, 10)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        text.Children.Add(title);
        text.Children.Add(new TextBlock
        {
            Text = info.Headline, FontSize = 24, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, LineHeight = 32, Margin = new(0, 0, 0, 22)
        });
        foreach (string line in info.Lines)
        {
            var row = new DockPanel { Margin = new(0, 0, 0, 14) };
            var tick = new Path
            {
                Data = Geometry.Parse("M4,0 L8,4 L4,8 L0,4 Z"), Width = 8, Height = 8,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            tick.SetResourceReference(System.Windows.Shapes.Path.FillProperty, "Accent");
            // Round 22 × 22 badge in the muted accent colour with the diamond tick centred in it.
            var dot = new Border
            {
                Width = 22, Height = 22, CornerRadius = new(11), VerticalAlignment = VerticalAlignment.Top,
                Margin = new(0, 0, 0, 0), Child = tick
            };
            dot.SetResourceReference(Border.BackgroundProperty, "AccentMuted");
            row.Children.Add(dot);
            row.Children.Add(new TextBlock
            {
                Text = line, FontSize = 14.5, LineHeight = 22, TextWrapping = TextWrapping.Wrap, Margin = new(12, 0, 0, 0)
            });
            text.Children.Add(row);
        }

        var actions = new DockPanel { Margin = new(0, 0, 0, 12), LastChildFill = false };
        var go = Theme.Styled(new Button
        {
            Content = info.Cta, Height = 42, MinWidth = 170, Padding = new(20, 0, 20, 0), FontSize = 14,
            IsDefault = true
        }, "Primary");
        go.Click += (s, e) => Close();
        actions.Children.Add(go);
        var more = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new(20, 0, 0, 0) };
        var link = new Hyperlink(new Run("מדריך באתר"));
        // Guide page address is the fixed site prefix followed by the panel's Page value.
        string url = "https://vendor.example/plugins/" + info.Page;
        link.Click += (o, e) => SiteWindow.Browse(url);
        link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
        more.Inlines.Add(link);
        actions.Children.Add(more);
        foot.Children.Add(actions);
        // Zeroes the bottom margin from the checkbox's initializer; the actions row above keeps
        // its own 12 gap.
        off.Margin = new(0);
        off.SetResourceReference(Control.ForegroundProperty, "Dim");
        foot.Children.Add(off);
        grid.Children.Add(body);

        // The drawing box is forced left to right so path coordinates and labels keep their
        // orientation whatever flow direction the window uses. The Viewbox scales the 300 by 430
        // canvas into the column.
        var border = new Border
        {
            Margin = new(20, 20, 0, 20), CornerRadius = new(12), BorderThickness = new(1),
            FlowDirection = FlowDirection.LeftToRight,
            Child = new Viewbox { Margin = new(18), Child = Art(info.Key) }
        };
        border.SetResourceReference(Border.BackgroundProperty, "Card");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        Grid.SetColumn(border, 1);
        grid.Children.Add(border);
        Content = root;
        Closed += (s, e) =>
        {
            // Leaves no file when the box is unticked, so the card can show again in a later
            // session.
            if (off.IsChecked != true) return;
            // Creates the intro folder first because it may not exist yet. Any IO error is logged
            // under "intro:" rather than thrown from the window's close.
            try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(OffFile(info.Key))!); File.WriteAllText(OffFile(info.Key), DateTime.Now.ToString("s")); }
            catch (Exception ex) { Log.Write("intro: " + ex.Message); }
        };
    }
}
