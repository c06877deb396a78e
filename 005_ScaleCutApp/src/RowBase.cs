/*
 * Supplies a base for view rows that keep bound UI in step: a subclass updates its value, then
 * calls Raise with the property's name, and Raise passes that name to every attached
 * PropertyChanged listener.
 */
using System.ComponentModel;
using System.IO.Compression;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Binding = System.Windows.Data.Binding;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Window = System.Windows.Window;
using Keyboard = System.Windows.Input.Keyboard;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using DataGridLength = System.Windows.Controls.DataGridLength;
using Cytaren.Core;
using Cytaren.Formats;

namespace ScaleCut.App
{
    public abstract class RowBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Raise(string n)
        {
            // The null-conditional call makes raising a no-op while nothing is bound to the row
            // yet.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
