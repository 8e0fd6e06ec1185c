/*
 * Keeps a WinForms window's controls fitted to its current width. The constructor hooks the form's
 * Shown, SizeChanged, FontChanged and DpiChanged events and walks the control tree, recording each
 * control's starting height and each SplitContainer's starting orientation; controls added later
 * are picked up the same way. Every trigger goes through Queue, which merges bursts of events into
 * one ApplyNow posted to the UI thread. ApplyNow suspends layout, lets Fit adjust each container
 * and its children depth-first, resumes layout, then asks an EmployeeForm to fit its scrollable
 * page. The queued and applying flags keep passes from piling up or re-entering while a pass is
 * itself resizing controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Engineering.Employee
{
    /// <summary>
    /// Automatic resizable layout for the WinForms window.
    /// Invariants:
    ///   1. every container's clients fit its client width by wrapping or resizing
    ///      fill children;
    ///   2. the window is clamped to the working area of its screen;
    ///   3. docked labels reserve real wrapped height instead of overlapping;
    ///   4. grid columns keep their fill weights and get header-wide minimum widths.
    /// </summary>
    internal sealed class ResponsiveWindowLayout
    {
        private readonly Form owner;
        /// <summary>
        /// Stays true from the BeginInvoke until the posted callback runs, so any number of events
        /// before then cost only one pass.
        /// </summary>
        private bool queued;
        /// <summary>
        /// Fit changes sizes and adds nothing back to the queue: the SizeChanged and ControlAdded
        /// events it raises call Queue while this is true and are dropped.
        /// </summary>
        private bool applying;
        private readonly HashSet<Control> attached = new HashSet<Control>();
        /// <summary>
        /// Height at attach time; it serves as a floor for docked labels, so wrapping can make them
        /// taller but never shorter than they started.
        /// </summary>
        private readonly Dictionary<Control, int> originalHeights = new Dictionary<Control, int>();
        /// <summary>
        /// Orientation when first attached; only splits that started Vertical are ever switched by
        /// Fit.
        /// </summary>
        private readonly Dictionary<SplitContainer, Orientation> orientations = new Dictionary<SplitContainer, Orientation>();

        internal ResponsiveWindowLayout(Form form)
        {
            owner = form;
            Attach(form);
            form.Shown += (s, e) =>
                    {
                        // A default minimum of 450x340 is set only for sizable windows that have
                        // none of their own.
                        if (form.FormBorderStyle == FormBorderStyle.Sizable && form.MinimumSize.IsEmpty)
                            form.MinimumSize = new Size(450, 340);
                        ClampToScreen();
                        Queue();
                    };
            form.SizeChanged += (s, e) => Queue();
            form.FontChanged += (s, e) => Queue();
            // Mono's WinForms has no DpiChanged (TypeLoadException); there a DPI change needs no relayout.
            try { WatchDpi(form); } catch (TypeLoadException) { }
            // Dropping every tracked control on dispose lets the whole tree be collected with the
            // form.
            form.Disposed += (s, e) => { attached.Clear(); originalHeights.Clear(); orientations.Clear(); };
        }

        /// <summary>
        /// Keeps the DpiChanged reference in its own non-inlined method, so a missing event type
        /// fails at the guarded call in the constructor rather than when the constructor itself is
        /// compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void WatchDpi(Form form) { form.DpiChanged += (s, e) => Queue(); }

        private void Attach(Control control)
        {
            // HashSet.Add returns false for a control already seen, so no handler is ever hooked
            // twice.
            if (!attached.Add(control)) return;
            originalHeights[control] = control.Height;
            var split = control as SplitContainer;
            if (split != null) orientations[split] = split.Orientation;
            // A control added later is attached with its whole subtree, and the layout is redone
            // to include it.
            control.ControlAdded += (s, e) => { Attach(e.Control); Queue(); };
            var tabs = control as TabControl;
            if (tabs != null) tabs.SelectedIndexChanged += (s, e) => Queue();
            foreach (Control child in control.Controls) Attach(child);
            // Forgets a disposed control so the maps hold no dead entries.
            control.Disposed += (s, e) =>
            {
                attached.Remove(control);
                originalHeights.Remove(control);
                if (split != null) orientations.Remove(split);
            };
        }

        private void ClampToScreen()
        {
            System.Drawing.Rectangle area = Screen.FromControl(owner).WorkingArea;
            // Usable size is the working area less a 24x32 margin, never below 320x280; for
            // example a 1366x728 area gives 1342x696.
            int width = Math.Max(320, area.Width - 24);
            int height = Math.Max(280, area.Height - 32);
            // The minimum size is lowered first, since a minimum larger than the clamped size
            // would keep the window from shrinking to it.
            owner.MinimumSize = new Size(Math.Min(owner.MinimumSize.Width, width),
                                         Math.Min(owner.MinimumSize.Height, height));
            // Maximized or minimized windows keep their size; only a normal window is resized and
            // moved.
            if (owner.WindowState == FormWindowState.Normal)
            {
                owner.Size = new Size(Math.Min(owner.Width, width), Math.Min(owner.Height, height));
                // Moves the window back inside the right and bottom edges, but never past the
                // area's left or top.
                if (owner.Right > area.Right) owner.Left = Math.Max(area.Left, area.Right - owner.Width);
                if (owner.Bottom > area.Bottom) owner.Top = Math.Max(area.Top, area.Bottom - owner.Height);
            }
        }

        internal void Queue()
        {
            // BeginInvoke needs a window handle; before one exists the request is dropped, and the
            // Shown handler queues a pass later.
            if (queued || applying || owner.IsDisposed || !owner.IsHandleCreated) return;
            queued = true;
            try
            {
                // The posted pass runs after the current event handlers return, so one pass sees
                // the final size of a drag or font change.
                owner.BeginInvoke((Action)(() =>
                                    {
                                        queued = false;
                                        if (!owner.IsDisposed) ApplyNow();
                                    }));
            }
            catch (InvalidOperationException)
            {
                // A failed post clears the flag so later events can still queue a pass.
                queued = false;
            }
        }

        internal void ApplyNow()
        {
            if (applying || owner.IsDisposed) return;
            applying = true;
            try
            {
                // Suspending layout batches every size change in the walk; ResumeLayout(true) then
                // performs a single layout.
                owner.SuspendLayout();
                Fit(owner);
                owner.ResumeLayout(true);
                var form = owner as EmployeeForm;
                if (form != null) form.FitScrollablePage();
            }
            finally
            {
                applying = false;
            }
        }

        private static int WidthOf(Control parent)
        {
            // Usable width is client width less padding and, when shown, the vertical scrollbar,
            // never below 1; for example 600 - 20 - 17 gives 563.
            return Math.Max(1, parent.ClientSize.Width - parent.Padding.Horizontal -
                            (parent is ScrollableControl && ((ScrollableControl)parent).VerticalScroll.Visible
                             ? SystemInformation.VerticalScrollBarWidth : 0));
        }

        private void Fit(Control parent)
        {
            if (parent.IsDisposed) return;
            int width = WidthOf(parent);

            var flow = parent as FlowLayoutPanel;
            // A horizontal flow docked to the top or bottom wraps its items and grows in height
            // instead of scrolling sideways.
            if (flow != null && (flow.FlowDirection == FlowDirection.LeftToRight ||
                flow.FlowDirection == FlowDirection.RightToLeft) &&
                (flow.Dock == DockStyle.Top || flow.Dock == DockStyle.Bottom))
            {
                flow.WrapContents = true;
                flow.AutoScroll = false;
                flow.AutoSize = true;
                flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            }

            // A one-column TableLayoutPanel fills the client width.
            var table = parent as TableLayoutPanel;
            if (table != null && table.ColumnCount == 1)
            {
                if (table.ColumnStyles.Count == 0)
                    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                else
                {
                    table.ColumnStyles[0].SizeType = SizeType.Percent;
                    table.ColumnStyles[0].Width = 100f;
                }
            }

            var split = parent as SplitContainer;
            // Splits narrower than 220 are left unchanged.
            if (split != null && width >= 220)
            {
                // A split with a TreeView in its first panel keeps its orientation.
                bool containsTree = split.Panel1.Controls.OfType<TreeView>().Any();
                Orientation original;
                if (!containsTree && orientations.TryGetValue(split, out original) && original == Orientation.Vertical)
                {
                    // Below 850 pixels the panels are stacked; at a width of 700, for example, the
                    // split becomes Horizontal.
                    Orientation desired = width < 850 ? Orientation.Horizontal : Orientation.Vertical;
                    if (split.Orientation != desired)
                    {
                        // Both minimum panel sizes are zeroed first so the new, shorter axis
                        // cannot conflict with them.
                        split.Panel1MinSize = 0;
                        split.Panel2MinSize = 0;
                        split.Orientation = desired;
                        int axis = desired == Orientation.Horizontal ? split.ClientSize.Height : split.ClientSize.Width;
                        if (axis > 100)
                            split.SplitterDistance = Math.Max(30, (axis - split.SplitterWidth) / 2);
                    }
                }
            }

            foreach (Control child in parent.Controls)
            {
                if (child.IsDisposed) continue;
                // Under 80 pixels the children are not resized, but the recursion below still
                // reaches them.
                if (width >= 80)
                {
                    // A top-down flow scrolls vertically and stretches each child to the usable
                    // width less its margins.
                    if (flow != null && flow.FlowDirection == FlowDirection.TopDown)
                    {
                        flow.AutoScroll = true;
                        flow.WrapContents = false;
                        child.Width = Math.Max(40, width - child.Margin.Horizontal);
                    }
                    var label = child as Label;
                    if (label != null && label.AutoSize)
                    {
                        // A maximum height of 0 leaves height free, so the autosized label wraps
                        // at the given width.
                        label.MaximumSize = new Size(Math.Max(40, width - child.Margin.Horizontal), 0);
                    }
                    else if (label != null && (label.Dock == DockStyle.Top || label.Dock == DockStyle.Bottom))
                    {
                        // A docked fixed-size label is measured with word wrap at its own width
                        // and made tall enough for the wrapped text.
                        Size text = TextRenderer.MeasureText(label.Text, label.Font,
                            new Size(Math.Max(40, label.ClientSize.Width - label.Padding.Horizontal), int.MaxValue),
                            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                        int wrapped = text.Height + label.Padding.Vertical;
                        int original;
                        // A label not recorded yet leaves original at 0, so only the measured
                        // height counts.
                        originalHeights.TryGetValue(label, out original);
                        label.Height = Math.Max(original, wrapped);
                    }
                    var button = child as Button;
                    if (button != null && button.AutoSize && flow != null)
                        button.MaximumSize = new Size(Math.Max(60, width - button.Margin.Horizontal), 0);
                    var combo = child as ComboBox;
                    if (combo != null)
                    {
                        // Drop-down width is the widest item plus 42 pixels, never narrower than
                        // the box and capped at the screen's working width less 24.
                        int needed = combo.Width;
                        foreach (object item in combo.Items)
                            needed = Math.Max(needed, TextRenderer.MeasureText(Convert.ToString(item), combo.Font).Width + 42);
                        combo.DropDownWidth = Math.Min(Screen.FromControl(owner).WorkingArea.Width - 24, needed);
                    }
                    var grid = child as DataGridView;
                    if (grid != null)
                    {
                        // The fill weights are copied before minimum widths change and put back
                        // afterwards, so the final weights are the ones read here.
                        var weights = new List<float>();
                        foreach (DataGridViewColumn column in grid.Columns) weights.Add(column.FillWeight);
                        foreach (DataGridViewColumn column in grid.Columns)
                        {
                            System.Drawing.Font headerFont = column.HeaderCell.InheritedStyle.Font ?? grid.Font;
                            // Each column's minimum is raised, never lowered, to fit its header
                            // text plus padding and 24 pixels.
                            int headerNeed = TextRenderer.MeasureText(column.HeaderText, headerFont).Width +
                                             column.HeaderCell.InheritedStyle.Padding.Horizontal + 24;
                            column.MinimumWidth = Math.Max(column.MinimumWidth, headerNeed);
                        }
                        for (int index = 0; index < grid.Columns.Count; index++) grid.Columns[index].FillWeight = weights[index];
                        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                    }
                }
                Fit(child);
            }
        }
    }

    /// <summary>Base class: derived pages get resize layout automatically.</summary>
    internal class ResponsiveForm : Form
    {
        /// <summary>
        /// Holding the layout for the form's lifetime keeps its event handlers tied to this form.
        /// </summary>
        private readonly ResponsiveWindowLayout layout;
        internal ResponsiveForm() { layout = new ResponsiveWindowLayout(this); }
    }
}
