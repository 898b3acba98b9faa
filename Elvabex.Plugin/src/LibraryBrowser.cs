using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.Geometry; /* Point2d for the outline */
using Elvabex.Core;

namespace Elvabex.Plugin;

/* Each block of a saved file, with its thumbnail and the lines of its outline. */
sealed class LibBlock
{
    public string File, Name, Category, Block;
    public BitmapSource Thumb;
    public List<List<Point2d>> Lines = new List<List<Point2d>>();
}

/* One saved layout, with its thumbnail. */
sealed class LibLayout
{
    public string File, FileName, Category, Layout;
    public BitmapSource Thumb;
}
