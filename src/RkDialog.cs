/*
 * Builds a modal dialog with a bold title, wrapped text and one button for each label that is not
 * null, and returns which label slot was clicked.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElmeRo;

/// <summary>Okno z tytułem, tekstem i do trzech przycisków.</summary>
public static class RkDialog
{
    /// Indeks klikniętego przycisku (0, 1, 2) albo -1, gdy okno zamknięto inaczej.
    /// Enter wybiera pierwszy przycisk, Esc ostatni.
    public static int Show(IWin32Window? owner, string title, string text, string? first, string? second, string? third)
    {
        var result = -1;
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
        var labels = new[] { first, second, third };
        for (var i = 0; i < labels.Length; i++)
        {
            if (labels[i] is null) continue;
            // A for loop shares one variable across iterations, so each handler needs its own
            // copy. The index is the slot, so with only the second and third labels given, the
            // buttons return 1 and 2.
            var index = i;
            var button = new Button { Text = labels[i], AutoSize = true };
            button.Click += (_, _) => { result = index; form.Close(); };
            buttons.Controls.Add(button);
            form.AcceptButton ??= button;
            // This is overwritten for every button shown, so Esc clicks the last one and returns
            // its index rather than -1, while AcceptButton keeps the first.
            form.CancelButton = button;
        }
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(form.Font.FontFamily, 11, FontStyle.Bold) });
        // A zero height in MaximumSize leaves the height free while the text wraps at 380 pixels.
        layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(3, 8, 3, 16) });
        layout.Controls.Add(buttons);
        form.Controls.Add(layout);
        form.ShowDialog(owner);
        return result;
    }
}
