using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Cytaren.Core;
using Cytaren.Ops;
using Microsoft.Win32;
using WF = System.Windows.Forms;
using Path = System.IO.Path;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
}
