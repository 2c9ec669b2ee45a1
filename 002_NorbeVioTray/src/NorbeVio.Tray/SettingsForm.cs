/*
 * A fixed-size settings dialog laid out in a one-column, four-row table: heading, options, note
 * and buttons. Only the start-with-Windows checkbox is live; the other two options are disabled
 * and unchecked. Save does not close the form. It raises SaveRequested, and the handler reads
 * Settings, which builds a new TraySettings from the checkbox and the language captured at
 * construction. SetStartWithWindows lets the owner change the checkbox afterwards. Auto-sized
 * labels and checkboxes get a maximum width that follows their column on every layout pass, so
 * long text wraps instead of running past the dialog edge.
 */
using System.Linq;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace NorbeVio.Tray;

internal sealed class SettingsForm : WinForms.Form
{
    private static readonly Drawing.Color BackgroundColor = Drawing.Color.FromArgb(9, 13, 18);
    private static readonly Drawing.Color SurfaceColor = Drawing.Color.FromArgb(17, 24, 34);
    private static readonly Drawing.Color BorderColor = Drawing.Color.FromArgb(45, 58, 75);
    private static readonly Drawing.Color TextColor = Drawing.Color.FromArgb(241, 245, 249);
    private static readonly Drawing.Color MutedTextColor = Drawing.Color.FromArgb(148, 163, 184);

    private readonly WinForms.CheckBox _startWithWindowsCheckBox;
    /// <summary>
    /// The language is not editable here. It is kept only so that Settings can return it unchanged.
    /// </summary>
    private readonly string _language;

    public SettingsForm(TraySettings settings, Drawing.Icon windowIcon)
    {
        Icon = windowIcon;
        _language = settings.Language;
        // Declaring the baseline DPI with Dpi auto-scaling lets WinForms scale the pixel sizes
        // below, such as the 420x270 client area and the paddings, on displays with a higher DPI.
        AutoScaleDimensions = new Drawing.SizeF(TrayDpiLayout.BaselineDpi, TrayDpiLayout.BaselineDpi);
        AutoScaleMode = WinForms.AutoScaleMode.Dpi;
        Text = TrayResources.Get("SettingsWindowTitle");
        StartPosition = WinForms.FormStartPosition.CenterParent;
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Drawing.Size(420, 270);
        BackColor = BackgroundColor;
        ForeColor = TextColor;
        Font = new Drawing.Font("Segoe UI", 10F);

        // The FixedSize grow style means adding a control past row 3 throws instead of adding a
        // new row.
        var root = new WinForms.TableLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill,
            AutoScroll = true,
            BackColor = BackgroundColor,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new WinForms.Padding(TrayVisualStyle.OuterPadding),
            GrowStyle = WinForms.TableLayoutPanelGrowStyle.FixedSize
        };

        root.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));

        var heading = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Fill,
            AutoSize = true,
            Text = TrayResources.Get("SettingsHeading"),
            Font = new Drawing.Font("Segoe UI Semibold", 18F, Drawing.FontStyle.Bold),
            ForeColor = TextColor,
            Margin = new WinForms.Padding(0)
        };

        var optionsLayout = new WinForms.TableLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
            BackColor = BackgroundColor,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new WinForms.Padding(0, 12, 0, 0),
            GrowStyle = WinForms.TableLayoutPanelGrowStyle.FixedSize
        };
        optionsLayout.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
        // Adds one auto-size row per checkbox, matching RowCount = 3 above.
        for (var rowIndex = 0; rowIndex < 3; rowIndex++)
        {
            optionsLayout.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        }

        _startWithWindowsCheckBox = CreateCheckBox(
            TrayResources.Get("SettingsStartWithWindows"),
            settings.StartWithWindows);
        // These placeholders are never read by Settings, so their state has no effect.
        var customDnsCheckBox = CreateCheckBox(TrayResources.Get("SettingsCustomDnsComingLater"), isChecked: false);
        customDnsCheckBox.Enabled = false;
        var killSwitchCheckBox = CreateCheckBox(TrayResources.Get("SettingsKillSwitchComingLater"), isChecked: false);
        killSwitchCheckBox.Enabled = false;
        // Without this width cap, an AutoSize checkbox with long localized text would grow wider
        // than the column instead of wrapping.
        ConstrainAutoSizedControlToCell(_startWithWindowsCheckBox, optionsLayout, column: 0, columnSpan: 1);
        ConstrainAutoSizedControlToCell(customDnsCheckBox, optionsLayout, column: 0, columnSpan: 1);
        ConstrainAutoSizedControlToCell(killSwitchCheckBox, optionsLayout, column: 0, columnSpan: 1);

        optionsLayout.Controls.Add(_startWithWindowsCheckBox, 0, 0);
        optionsLayout.Controls.Add(customDnsCheckBox, 0, 1);
        optionsLayout.Controls.Add(killSwitchCheckBox, 0, 2);

        var note = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Fill,
            AutoSize = true,
            Text = TrayResources.Get("SettingsFutureOptionsNote"),
            ForeColor = MutedTextColor,
            Margin = new WinForms.Padding(0, 10, 0, 0)
        };
        // The heading and the note are capped against the root table, because that is the layout
        // they are added to.
        ConstrainAutoSizedControlToCell(heading, root, column: 0, columnSpan: 1);
        ConstrainAutoSizedControlToCell(note, root, column: 0, columnSpan: 1);

        var actions = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
            FlowDirection = WinForms.FlowDirection.RightToLeft,
            BackColor = BackgroundColor,
            WrapContents = true,
            Margin = new WinForms.Padding(0),
            Padding = new WinForms.Padding(0, 8, 0, 0)
        };

        var saveButton = CreateButton(TrayResources.Get("ActionSave"));
        // No DialogResult is set, so the form stays open unless the SaveRequested handler closes
        // it.
        saveButton.Click += (_, _) => SaveRequested?.Invoke(this, EventArgs.Empty);
        var cancelButton = CreateButton(TrayResources.Get("ActionCancel"));
        // A DialogResult on the button closes a modal dialog. Because it is also the CancelButton,
        // Escape does the same.
        cancelButton.DialogResult = WinForms.DialogResult.Cancel;
        actions.Controls.Add(saveButton);
        actions.Controls.Add(cancelButton);

        // With AcceptButton set, Enter clicks Save and so raises SaveRequested.
        AcceptButton = saveButton;
        CancelButton = cancelButton;

        // With RightToLeft flow, Save was added first and sits rightmost, with Cancel to its left.
        root.Controls.Add(heading, 0, 0);
        root.Controls.Add(optionsLayout, 0, 1);
        root.Controls.Add(note, 0, 2);
        root.Controls.Add(actions, 0, 3);

        Controls.Add(root);
    }

    /// <summary>
    /// Each read returns a new instance, so changing it does not affect the form.
    /// </summary>
    public TraySettings Settings => new()
    {
        StartWithWindows = _startWithWindowsCheckBox.Checked,
        Language = _language
    };

    public event EventHandler? SaveRequested;

    public void SetStartWithWindows(bool enabled)
    {
        _startWithWindowsCheckBox.Checked = enabled;
    }

    private static WinForms.CheckBox CreateCheckBox(string text, bool isChecked)
    {
        return new WinForms.CheckBox
        {
            Dock = WinForms.DockStyle.Fill,
            AutoSize = true,
            Text = text,
            Checked = isChecked,
            BackColor = BackgroundColor,
            ForeColor = TextColor,
            FlatStyle = WinForms.FlatStyle.Flat,
            Margin = new WinForms.Padding(0, 0, 0, 4)
        };
    }

    /// <summary>
    /// AutoSize with GrowAndShrink lets the button widen for longer text but never shrink below the
    /// minimum width and the 34 px height.
    /// </summary>
    private static WinForms.Button CreateButton(string text)
    {
        var button = new WinForms.Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
            MinimumSize = new Drawing.Size(TrayVisualStyle.ButtonMinimumWidth, 34),
            Padding = new WinForms.Padding(12, 0, 12, 0),
            FlatStyle = WinForms.FlatStyle.Flat,
            BackColor = SurfaceColor,
            ForeColor = TextColor,
            Margin = new WinForms.Padding(8, 0, 0, 0),
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = BorderColor;
        button.FlatAppearance.MouseOverBackColor = Drawing.Color.FromArgb(25, 35, 48);
        button.FlatAppearance.MouseDownBackColor = Drawing.Color.FromArgb(34, 45, 60);
        return button;
    }

    /// <summary>
    /// Subscribes to the table's Layout event. On each pass it sums the widths of the spanned
    /// columns, subtracts the control's horizontal margin, and sets that as the control's maximum
    /// width. A height of 0 leaves the height unlimited, so the AutoSize control wraps its text and
    /// grows taller instead of wider. Example: a 380 px column and a margin of (8,0,8,0) give a cap
    /// of 364.
    /// </summary>
    private static void ConstrainAutoSizedControlToCell(
        WinForms.Control control,
        WinForms.TableLayoutPanel layout,
        int column,
        int columnSpan = 1)
    {
        layout.Layout += (_, _) =>
        {
            var columnWidths = layout.GetColumnWidths();
            // When the columns are not yet measured, or the span falls outside them, the pass is
            // skipped and the existing cap is kept.
            if (column < 0 || columnSpan <= 0 || column + columnSpan > columnWidths.Length)
            {
                return;
            }

            var cellWidth = columnWidths
                .Skip(column)
                .Take(columnSpan)
                .Sum() - control.Margin.Horizontal;
            // Skips non-positive widths, so a margin wider than the cell never sets a zero or
            // negative cap. It also skips an unchanged width, so layout passes do not keep
            // reassigning the same size.
            if (cellWidth <= 0 || control.MaximumSize.Width == cellWidth)
            {
                return;
            }

            control.MaximumSize = new Drawing.Size(cellWidth, 0);
        };
    }
}
