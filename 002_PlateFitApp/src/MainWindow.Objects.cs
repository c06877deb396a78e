using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Cytaren.Ops.Arrange;

namespace PlateFit.App;

/// The objects panel: one row per object, or one per group of objects of the same
/// design on this plate, each with steppers that add or take away copies.
public partial class MainWindow
{
    /// The objects a row stands for: its one object, the whole list of a group row,
    /// or none.
    static IEnumerable<Item> ItemsOf(ListBoxItem li)
        => li.Tag is Item one ? new[] { one }
         : li.Tag is List<Item> g ? g
         : Array.Empty<Item>();

    /// A closed group row is selected when any of its objects is; an open one only
    /// when all of them are.
    bool RowSelected(ListBoxItem li)
    {
        if (li.Tag is Item one) return Canvas.Selection.Contains(one);
        // An empty group is never selected, and the check keeps g[0] from throwing.
        if (li.Tag is not List<Item> { Count: > 0 } g) return false;
        return openGroups.Contains(g[0].Design) ? g.All(Canvas.Selection.Contains) : g.Any(Canvas.Selection.Contains);
    }

    void ListSelectionChanged(SelectionChangedEventArgs e)
    {
        foreach (var li in e.RemovedItems.OfType<ListBoxItem>())
            foreach (var one in ItemsOf(li)) Canvas.Selection.Remove(one);
        foreach (var li in e.AddedItems.OfType<ListBoxItem>())
            foreach (var one in ItemsOf(li)) Canvas.Selection.Add(one);
        // Taking off an open group row above also took off objects whose own child rows are still
        // selected, so every single-object row still selected is put back here.
        foreach (var li in ObjectsList.SelectedItems.OfType<ListBoxItem>())
            if (li.Tag is Item one) Canvas.Selection.Add(one);
        // Only objects on the current plate stay selected, whatever the rows held.
        Canvas.Selection.RemoveWhere(i => i.Plate != Canvas.PlateId);

        // Setting IsSelected below raises SelectionChanged again. The flag is restored to its
        // earlier value rather than cleared, so a caller that had already set it keeps it set.
        bool was = loadingUi; loadingUi = true;
        foreach (ListBoxItem li in ObjectsList.Items)
        {
            // The list follows RowSelected, so an open group row ends up selected only when all of
            // its objects are.
            bool want = RowSelected(li);
            if (li.IsSelected != want) li.IsSelected = want;
        }
        loadingUi = was;
    }

    /// True when the click landed inside a button on the row, so the row leaves it
    /// to the button.
    static bool InButton(DependencyObject at) => Within<ButtonBase>(at);

    /// Up to five round swatches, one per colour this object has. The border stays
    /// so a white swatch shows.
    FrameworkElement Dots(Item it)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        foreach (int id in it.Filaments.Take(5))
        {
            var f = proj.FilamentById(id);
            Color c;
            // An unknown filament id shows as mid grey. A colour string that does not parse falls
            // back to Gray.
            try { c = (Color)ColorConverter.ConvertFromString(f != null ? f.Color : "#808080"); }
            catch { c = Colors.Gray; }
            sp.Children.Add(new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5),
                Background = new SolidColorBrush(c),
                BorderBrush = (Brush)FindResource("LineStrong"), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 2, 0),
            });
        }
        return sp;
    }

    // A small flat step button for a row. Handled, so the click does its own job
    // and never reaches the row.
    Button Step(string glyph, string tip, string id, bool on, Func<Task> act)
    {
        var b = new Button
        {
            Style = (Style)FindResource("Ghost"), Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(1, 0, 0, 0), ToolTip = tip,
            IsEnabled = on, Focusable = false, VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("Icons"), FontSize = 10 },
        };
        // The button shows only a glyph, so screen readers get the tooltip as its name.
        AutomationProperties.SetName(b, tip);
        AutomationProperties.SetAutomationId(b, id);
        b.Click += async (s, e) => { e.Handled = true; await act(); };
        return b;
    }

    /// Minus and plus for one design on this plate: take a copy off, add one on.
    /// Minus is hidden while the group holds no copy to take off.
    FrameworkElement Stepper(List<Item> group)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The template is the first of the project's own objects, falling back to the first copy.
        // The group must not be empty, or group[0] throws.
        var template = group.FirstOrDefault(i => !i.IsCopy) ?? group[0];
        var less = Step("\uE738", "One copy fewer of " + template.Name + " (-)", "FewerOf" + template.Index, true, () => { RemoveOneOf(group); return Task.CompletedTask; });
        // Hidden rather than Collapsed keeps the button's width, so the plus buttons line up with
        // those of rows that have a minus.
        if (!group.Any(i => i.IsCopy)) less.Visibility = Visibility.Hidden;
        sp.Children.Add(less);
        sp.Children.Add(Step("\uE710", "One more copy of " + template.Name + " on this plate (+)", "MoreOf" + template.Index, true, () => AddOneOf(template)));
        DockPanel.SetDock(sp, Dock.Right);
        return sp;
    }

    /// One row for one object. A child row under an open group is indented and has
    /// no thumbnail, swatches or stepper of its own. The name comes last and takes
    /// the rest of the row.
    ListBoxItem ObjectRow(Item it, List<Item> group, bool child)
    {
        var dock = new DockPanel();
        if (child) { dock.Margin = new Thickness(20, 0, 0, 0); }
        else
        {
            var thumb = new Image
            {
                Source = Canvas.Thumb(it.Design, ThumbPx), Width = ThumbPx, Height = ThumbPx,
                Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(thumb, Dock.Left);
            dock.Children.Add(thumb);
            var dots = Dots(it);
            DockPanel.SetDock(dots, Dock.Left);
            dock.Children.Add(dots);
            // The stepper is docked right before the angle, so it sits at the far right and the
            // angle sits just left of it.
            dock.Children.Add(Stepper(group));
        }
        // The object's angle, after a padlock glyph when its position is locked.
        var ang = new TextBlock
        {
            Style = (Style)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0),
            Text = (it.LockPosition ? "\uE72E " : "") + string.Format(IC, "{0:0}°", it.Angle * 180 / Math.PI),
        };
        // The padlock is drawn from the icon fonts, not as a colour emoji.
        if (it.LockPosition) ang.FontFamily = new FontFamily("Segoe UI, Segoe Fluent Icons, Segoe MDL2 Assets");
        DockPanel.SetDock(ang, Dock.Right);   // last, so the name takes the row
        dock.Children.Add(ang);
        dock.Children.Add(new TextBlock
        {
            Text = it.Name + (it.IsCopy ? " (copy)" : ""), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = string.Format(IC, "{0}\n{1:0.#} x {2:0.#} mm, {3:0.#} mm tall{4}{5}",
                it.Name, it.Design.W, it.Design.D, it.Design.Height,
                it.HasSupports ? "\nprints with supports" : "",
                it.Brim > 0 ? "\nbrim " + it.Brim.ToString("0.#", IC) + " mm" : ""),
        });
        return new ListBoxItem { Content = dock, Tag = it };
    }

    /// One row for all objects of one design on this plate. Tag is the whole list,
    /// so the canvas marks every object and the stepper counts them. The caret opens
    /// it into one row per object and closes it again.
    ListBoxItem GroupRow(List<Item> group, bool open)
    {
        var head = group[0]; var d = head.Design;
        var dock = new DockPanel();
        var caret = new Button
        {
            Style = (Style)FindResource("Ghost"), Padding = new Thickness(3, 2, 3, 2), Margin = new Thickness(-4, 0, 1, 0), Focusable = false,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = open ? "Show these as one row" : "Show each of the " + group.Count + " by itself",
            Content = new TextBlock { Text = open ? "\uE70D" : "\uE76C", FontFamily = (FontFamily)FindResource("Icons"), FontSize = 9 },
        };
        // The caret has no text, so screen readers get the tooltip; its click does
        // not reach the row.
        AutomationProperties.SetName(caret, caret.ToolTip as string);
        // Remove returns false when the design is closed, so the same click opens it. Either way
        // the list is rebuilt.
        caret.Click += (s, e) => { e.Handled = true; if (!openGroups.Remove(d)) openGroups.Add(d); RefreshObjects(); };
        DockPanel.SetDock(caret, Dock.Left); dock.Children.Add(caret);
        var gThumb = new Image
        {
            Source = Canvas.Thumb(d, ThumbPx), Width = ThumbPx, Height = ThumbPx,
            Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(gThumb, Dock.Left);
        dock.Children.Add(gThumb);
        // one dot per colour of the group's first object
        var dots = Dots(head);
        DockPanel.SetDock(dots, Dock.Left);
        dock.Children.Add(dots);
        // minus only takes off copies added here; the project's own objects stay
        dock.Children.Add(Stepper(group));
        var qty = new TextBlock
        {
            Text = "× " + group.Count.ToString(IC), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0),
        };
        DockPanel.SetDock(qty, Dock.Right); dock.Children.Add(qty);
        var copies = group.Count(i => i.IsCopy);
        var pinned = group.Count(i => i.LockPosition);
        var names = group.Select(i => i.Name).Distinct().ToList();
        // With four names A, B, C, D this gives "A, B, C ...". With two it gives "A, B".
        string label = names.Count == 1 ? names[0] : string.Join(", ", names.Take(3)) + (names.Count > 3 ? " ..." : "");
        dock.Children.Add(new TextBlock
        {
            Text = label, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = string.Format(IC, "{0}\n{1} on this plate{2}{3}\n{4:0.#} x {5:0.#} mm, {6:0.#} mm tall",
                label, group.Count,
                copies > 0 ? $", {copies} of them {(copies == 1 ? "a copy" : "copies")} added here" : "",
                pinned > 0 ? $", {pinned} pinned" : "",
                d.W, d.D, d.Height),
        });
        var item = new ListBoxItem { Content = dock, Tag = group };
        AutomationProperties.SetName(item, label + ", " + group.Count + " on this plate");
        // Only closed rows get this. An open group's objects each have their own row.
        if (!open) item.PreviewMouseLeftButtonDown += (s, e) =>
        {
            // Clicks with Ctrl or Shift, clicks in a button, and clicks while busy go to the
            // list's own handling.
            if (busy || Keyboard.Modifiers != ModifierKeys.None || InButton(e.OriginalSource as DependencyObject)) return;
            // A click on a partly selected group selects all of it; a group with none
            // or all of its objects selected is left to the list.
            if (!group.Any(Canvas.Selection.Contains) || group.All(Canvas.Selection.Contains)) return;
            // The selection is changed directly rather than through the list, so the canvas and
            // buttons are refreshed by hand.
            foreach (var x in group) Canvas.Selection.Add(x); Canvas.InvalidateVisual(); UpdateButtons();
        };
        return item;
    }

    /// One more copy of this object on this plate, packed into the gaps while the
    /// other objects keep their places. When no copy fits, the undo step the attempt
    /// left is dropped and the status says so.
    async Task AddOneOf(Item template)
    {
        if (proj is null || busy || template is null) return;
        int plate = Canvas.PlateId;
        var req = Request();
        req.Scope = Scope.Plate; req.Plate = plate; req.Selection = null; req.Overflow = false;
        req.Fill = new FillRequest { Templates = new List<Item> { template }, Count = 1, KeepOthers = true };
        // The undo depth before the run shows whether the attempt pushed a step of its own.
        int steps = undo.Count;
        // This is a snapshot, because the run may change the selection.
        var was = Canvas.Selection.ToList();
        var o = await RunArrange(req, "Finding room for one more " + template.Name + "...", null);
        // After the await, the project may be gone or another plate may be showing. The selection
        // is restored only when neither has happened.
        if (proj is not null && Canvas.PlateId == plate)
        {
            // Put back what was selected before, as far as it is still on this plate.
            Canvas.Selection.Clear();
            foreach (var x in was)
                if (x.Plate == plate && proj.Items.Contains(x)) Canvas.Selection.Add(x);
            SyncSelectionToList(); Canvas.InvalidateVisual();
        }
        // A run that returned but put none of its copies into the project placed nothing.
        if (o is not null && proj is not null && !o.Copies.Any(c => proj.Items.Contains(c)))
        {
            // Only a step pushed by this attempt is popped, so earlier undo history is untouched.
            if (undo.Count > steps) { undo.Pop(); UpdateButtons(); }
            ShowResult(null, null, null);   // a stale result would still count a copy that is not there
            Status($"Plate {plate} has no room for one more {template.Name} with the gaps set. Arrange the plate first, or set a smaller gap.");
        }
    }

    /// One copy off the group at a time. Unlocked copies go first, the newest first;
    /// a locked copy only when no other is left. The project's own objects are never
    /// taken.
    void RemoveOneOf(List<Item> group)
    {
        if (proj is null || busy || group is null) return;
        // The newest copy is the one with the highest Index. A locked copy is picked only when
        // every copy is locked.
        var gone = group.Where(i => i.IsCopy && !i.LockPosition).OrderByDescending(i => i.Index).FirstOrDefault()
                   ?? group.Where(i => i.IsCopy).OrderByDescending(i => i.Index).FirstOrDefault();
        if (gone is null)
        {
            Status("Only copies added here can be taken away: the project's own objects stay.");
            return;
        }
        // The undo step is taken before the object is removed, so undoing brings the object back.
        Push(Take()); proj.Items.Remove(gone); Canvas.Selection.Remove(gone); RefreshAll();
        Status($"One copy of {gone.Name} taken away: {proj.On(Canvas.PlateId).Count(i => i.Design == gone.Design)} on this plate now.");
    }

    /// Plus or minus on whatever is selected on this plate: one copy more or one
    /// fewer for each design the selection covers.
    async Task StepSelected(bool more)
    {
        if (proj is null || busy) return;
        // Each list holds every object of that design on this plate, not just the selected ones,
        // so minus can take off a copy that is not selected.
        var groups = Canvas.Selection.Where(i => i.Plate == Canvas.PlateId).GroupBy(i => i.Design)
            .Select(g => proj.On(Canvas.PlateId).Where(i => i.Design == g.Key).ToList()).ToList();
        if (groups.Count == 0)
        {
            Status("Select an object first: plus adds a copy of it, minus takes one away.");
            return;
        }
        foreach (var g in groups)
        {
            // Each AddOneOf awaits an arrange run. The loop stops if busy is set when the next
            // design comes up.
            if (busy) break;
            // Same template choice as the row stepper: one of the project's own objects before a
            // copy.
            if (more) await AddOneOf(g.FirstOrDefault(i => !i.IsCopy) ?? g[0]);
            else RemoveOneOf(g);
        }
    }
}
