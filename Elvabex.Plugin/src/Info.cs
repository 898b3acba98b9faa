/*
 * Adds the RTPTF_INFO command, which describes one picked object. Run checks for a document and
 * model space, asks the user to pick an entity, moves the picked point into world coordinates and
 * reads everything shown through InfoDb.Read into an InfoData. InfoWindow then lays that data out
 * in three sections: layer and source, a scrollable list of properties, and the pick point's
 * coordinates with copy buttons. The ribbon button is kept in a static field so SetIcon can
 * re-render it when the theme changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin;

public class InfoCommands
{
    [CommandMethod("RTPTF", "RTPTF_INFO", CommandFlags.Modal)]
    public void InfoCmd() => InfoRun.Run();
}

/// <summary>
/// «מידע»: בוחרים אובייקט ורואים את המקור שלו (שכבת ה-SITE שלו), המאפיינים
/// שלו, וקואורדינטות הנקודה שנבחרה: רשת ישראל ו-WGS84, כל אחת עם העתקה.
/// </summary>
internal static class InfoRun
{
    /// <summary>הכפתור בפאנל. הסמל מוקצה כשנכנסים ומתעדכן בזמן הריצה.</summary>
    private static RibbonButton? button;

    /// <summary>כפתור המידע בפאנל.</summary>
    public static RibbonButton Button()
    {
        RibbonButton b = new()
        {
            Text = "מידע",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            ToolTip = "מידע על אובייקט: המקור, המאפיינים והקואורדינטות (RTPTF_INFO)",
            CommandParameter = "_RTPTF_INFO ",
            CommandHandler = new Ribbon.Handler(),
        };
        // SetIcon restyles only this stored button and does nothing before Button has run.
        button = b;
        return b;
    }

    /// <summary>אייקון לפי בהירות הרקע: מוקצה כשנכנסים ומתעדכן בזמן הריצה.</summary>
    public static void SetIcon(bool dark)
    {
        if (button == null)
            return;
        button.Image = Icons.Render("info", dark, 16);      // מידע: אייקון הכפתור
        button.LargeImage = Icons.Render("info", dark, 32);
    }

    public static void Run()
    {
        Log.Write("cmd: info");
        try
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            if (!Placement.InModel())
            {
                SheetBar.Say("עברו למרחב המודל (או לחלון של סצנה) ובחרו שם אובייקט.");
                return;
            }

            Editor ed = doc.Editor;
            // Any prompt status other than OK, such as a cancel, ends the command without showing
            // anything.
            PromptEntityResult res = ed.GetEntity(new PromptEntityOptions("\nבחרו אובייקט: "));
            if (res.Status != PromptStatus.OK)
                return;

            // PickedPoint is given in the current UCS; transforming it by the UCS matrix gives
            // world coordinates, and only X and Y are passed on.
            Point3d pt = res.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
            InfoData data = InfoDb.Read(doc.Database, res.ObjectId, [pt.X, pt.Y]);
            Application.ShowModalWindow(new InfoWindow(PluginApp.Dark(), data));
        }
        catch (System.Exception ex)
        {
            // As with the import commands, failures are logged, reported and shown instead of
            // escaping into AutoCAD.
            Log.Write("info failed: " + ex);
            ErrorReport.Send("elvabex", "info", ex.ToString());
            SheetBar.Say("המידע לא נקרא: " + ex.Message);
        }
    }
}

/// <summary>מידע על אובייקט שנבחר: הוא בדיוק מה שמוצג בחלון.</summary>
internal sealed class InfoData
{
    public string Layer;
    public string Kind;
    /// <summary>שכבת ה-SITE והחלק שלו, או כלום אם אינה של המקור.</summary>
    public (string Layer, string Part)? Source;
    public EntityInfo? Tags;
    public readonly List<KeyValuePair<string, string>> Attributes = [];
    public string? Block;
    /// <summary>קואורדינטות נקודת הבחירה, כשיש לשרטוט עוגן ברשת ישראל.</summary>
    public double[]? Itm;
    public double[]? Wgs;
}

/// <summary>חלון המידע, עם שורה לכל קואורדינטה שניתן להעתיק.</summary>
internal sealed class InfoWindow : Window
{
    public InfoWindow(bool dark, InfoData d)
    {
        Theme.Apply(this, "מידע על אובייקט - ELVABEX", dark);
        // Never lower than 480: a 1040-high work area gives 960, while a 500-high area still gives
        // 480.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

        DockPanel root = new();
        FrameworkElement bar = Theme.TitleBar(this, "site");    // שורת הכותרת
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        StackPanel body = new();

        StackPanel source = new();
        source.Children.Add(new TextBlock { Text = Sheet.LegendName(d.Layer) + " · " + d.Kind, TextWrapping = TextWrapping.Wrap });
        // The source line joins the SITE layer with a part suffix; "fill" and "labels" add a
        // suffix and any other part adds nothing.
        source.Children.Add(Theme.Note(d.Source == null ? "שכבה שאינה של ELVABEX"
            : "שכבת SITE: " + d.Source.Value.Layer + Part(d.Source.Value.Part)));
        body.Children.Add(Theme.Section("שכבה ומקור", source));

        // מאפיינים: מזהה, מאפייני המקור, שם הבלוק והאטריביוטים שלו.
        List<KeyValuePair<string, string>> props = [];
        // The id row is added only when the id is non-empty, and always comes first. It is
        // followed by the source properties, the block name and then the block's attributes.
        if (d.Tags != null && d.Tags.FeatureId.Length > 0)
            props.Add(new("מזהה", d.Tags.FeatureId));
        if (d.Tags != null)
            props.AddRange(d.Tags.Props);
        if (d.Block != null)                                    // שם הבלוק
            props.Add(new("בלוק", d.Block));
        props.AddRange(d.Attributes);

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < props.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each property takes one auto-height row: the key in the first column, the value in
            // the column that takes the remaining width.
            TextBlock key = Theme.Styled(new TextBlock { Text = props[i].Key, Margin = new Thickness(0, 2, 12, 2) }, "FieldLabel");
            // A borderless read-only TextBox, not a TextBlock, so the value can be selected and
            // copied.
            TextBox val = new()
            {
                Text = props[i].Value,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                TextWrapping = TextWrapping.Wrap,            // ערכים ארוכים ניתנים
                Margin = new Thickness(0, 2, 0, 2),          // לעטיפה ולבחירה
            };
            // A resource reference, not a fixed brush, so the value's colour follows the theme's
            // "Text" resource.
            val.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Text");
            Grid.SetRow(key, i);
            Grid.SetRow(val, i);
            Grid.SetColumn(val, 1);
            grid.Children.Add(key);
            grid.Children.Add(val);
        }

        // With no properties, a note explains why: either the object has no ELVABEX source data,
        // or a fill, label or table was picked instead of the outline.
        FrameworkElement propsView = props.Count > 0 ? grid
            : Theme.Note(d.Source == null ? "אין לאובייקט נתוני מקור של ELVABEX."
                  : "לאובייקט הזה אין מאפיינים (מילוי, תווית או טבלה: בחרו את קו המתאר).");
        // המאפיינים ניתנים לגלילה, שאובייקט עם הרבה מאפיינים לא ימלא את החלון.
        if (props.Count > 0)
        {
            // The grid chosen above is wrapped here so that only the properties section scrolls,
            // up to 280 high.
            propsView = new ScrollViewer { Content = grid, MaxHeight = 280, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        }
        body.Children.Add(Theme.Section("מאפיינים", propsView));

        // הקואורדינטות של נקודת הבחירה, כל אחת עם כפתור העתקה.
        TextBlock status = Theme.Note("");
        StackPanel coords = new();
        if (d.Itm == null)
            coords.Children.Add(Theme.Note("לשרטוט אין עוגן ברשת ישראל: ייבאו אליו שכבה מ-ELVABEX קודם."));
        else
        {
            coords.Children.Add(Coord("רשת ישראל (ITM) מזרח, צפון", EntityInfo.ItmText(d.Itm), status));
            if (d.Wgs != null)
                coords.Children.Add(Coord("WGS84 רוחב, אורך", EntityInfo.WgsText(d.Wgs), status));
        }
        coords.Children.Add(status);
        body.Children.Add(Theme.Section("נקודת הבחירה", coords));

        // כל הגוף נגלל מתחת לשורת הכותרת.
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        Content = root;
    }

    /// <summary>
    /// Maps a source part to its suffix on the SITE line; an unknown part adds nothing.
    /// </summary>
    private static string Part(string part) => part switch
    {
        "fill" => " (מילוי)",
        "labels" => " (תוויות)",
        _ => "",
    };

    /// <summary>שורת קואורדינטה: תווית, שדה לקריאה וכפתור העתקה.</summary>
    private static UIElement Coord(string label, string value, TextBlock status)
    {
        StackPanel row = new() { Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(Theme.Styled(new TextBlock { Text = label }, "FieldLabel"));

        DockPanel line = new() { Margin = new Thickness(0, 4, 0, 0) };
        Button copy = new()
        {
            Content = "העתק",
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Each button copies the value captured when its row was built.
        copy.Click += (_, _) =>
        {
            try
            {
                // Setting the clipboard can throw, for example when another process holds it; the
                // error is shown in the status line instead of escaping.
                System.Windows.Clipboard.SetText(value);
                status.Text = "הועתק: " + value;
            }
            catch (System.Exception e)
            {
                status.Text = "ההעתקה נכשלה: " + e.Message;
            }
        };
        // Docked right and added first, so the TextBox added last fills the rest of the line.
        DockPanel.SetDock(copy, Dock.Right);        // העתק כפתור, ימנית לתיבת הנתונים
        line.Children.Add(copy);

        line.Children.Add(new TextBox
        {
            Text = value,
            IsReadOnly = true,
            Height = 32,
            FontFamily = Theme.Mono,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        });

        row.Children.Add(line);
        return row;
    }
}
