/*
 * Builds the license dialog in code: one top-down panel holds the title, instructions, an optional
 * red reason, the machine ID row with a copy button, the license box, an error label, buttons and
 * contact line. Activation is left entirely to the tryActivate callback, whose result decides
 * whether the dialog closes with OK or stays open showing the returned message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SroRemote.Companion;
namespace SroRemote.CompanionApp;
// Lisans penceresi: makine kimliğini gösterir, satıcıdan gelen
// lisans metni yapıştırılır. Geçerliyse OK sonucu ile kapanır.
internal sealed class LicenseForm : System.Windows.Forms.Form
{
    /// <summary>
    /// reason is shown only when non-null; tryActivate gets the raw pasted text and must return
    /// null on success or an error message otherwise.
    /// </summary>
    public LicenseForm(string? reason, Func<string, string?> tryActivate)
    {
        Text = "SroRemote — Lisans";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        AutoSize = true;
        // With AutoSize and GrowAndShrink the form takes its size from the flow panel, so no
        // explicit Size is set.
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        Padding = new Padding(14);
        Font = new Font("Segoe UI", 9.5f);
        Icon = AppIcon.Get();

        // WrapContents false keeps every child in one column instead of wrapping into a second
        // one.
        var col = new FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        col.Controls.Add(new System.Windows.Forms.Label { Text = "SroRemote", Font = new Font("Segoe UI", 16f, FontStyle.Bold), AutoSize = true });
        col.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Bu program lisansla çalışır. Aşağıdaki Makine Kimliğini satıcıya gönder, sana bu bilgisayara özel bir lisans verilecek.",
            AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 6, 3, 6)
        });
        if (reason is not null)
            col.Controls.Add(new System.Windows.Forms.Label { Text = reason, ForeColor = Color.Firebrick, AutoSize = true });

        var idRow = new FlowLayoutPanel { AutoSize = true };
        var id = new TextBox { Text = LicenseGate.MachineId(), ReadOnly = true, Width = 200, Font = new Font("Consolas", 11f) };
        var copy = new Button { Text = "Kopyala", AutoSize = true };
        // The button text changes to the copied state once and is never reset.
        copy.Click += (_, _) => { Clipboard.SetText(id.Text); copy.Text = "Kopyalandı"; };
        idRow.Controls.Add(new System.Windows.Forms.Label { Text = "Makine Kimliği:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
        idRow.Controls.Add(id); idRow.Controls.Add(copy);
        col.Controls.Add(idRow);

        col.Controls.Add(new System.Windows.Forms.Label { Text = "Lisans:", AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
        var lic = new TextBox { Multiline = true, Width = 460, Height = 80, Font = new Font("Consolas", 9f), ScrollBars = ScrollBars.Vertical };
        col.Controls.Add(lic);
        var msg = new System.Windows.Forms.Label { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(460, 0) };
        col.Controls.Add(msg);

        var btns = new FlowLayoutPanel { AutoSize = true };
        var activate = new Button { Text = "Etkinleştir", AutoSize = true };
        var quit = new Button { Text = "Çıkış", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        btns.Controls.Add(activate); btns.Controls.Add(quit);
        col.Controls.Add(btns);
        col.Controls.Add(new System.Windows.Forms.Label { Text = "İletişim: " + LicenseGate.Contact, AutoSize = true, ForeColor = Color.SteelBlue, Margin = new Padding(3, 10, 3, 0) });
        Controls.Add(col);
        // Enter triggers activation and Escape triggers quit, whose Cancel DialogResult closes the
        // modal dialog with that result.
        AcceptButton = activate; CancelButton = quit;

        activate.Click += (_, _) =>
        {
            var error = tryActivate(lic.Text);
            // DialogResult OK is what ShowDialog returns to the caller; on failure the form stays
            // open and the label keeps the message until the next attempt replaces it.
            if (error is null) { DialogResult = System.Windows.Forms.DialogResult.OK; Close(); }
            else msg.Text = error;
        };
    }
}
