/*
 * Shows a folder dialog on its own STA thread and blocks the caller until it closes. Returns the
 * chosen path, or null on cancel.
 */
namespace SroRemote.CompanionApp;

/// <summary>
/// Thin wrapper over the WinForms folder dialog. Blocking, so it must run on its own STA thread.
/// </summary>
public static class FolderPicker
{
    public static string? Pick(string? startDir)
    {
        string? result = null;
        var t = new Thread(() =>
        {
            // An invisible, topmost owner form keeps the dialog in front of other windows.
            using var owner = new System.Windows.Forms.Form { TopMost = true, ShowInTaskbar = false, Width = 0, Height = 0, FormBorderStyle = System.Windows.Forms.FormBorderStyle.None, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen };
            try
            {
                owner.Show(); owner.Activate();
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Silkroad client klasörünü seç (içinde Media.pk2 olan klasör)",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = false
                };
                // A start folder is used only if it exists.
                if (!string.IsNullOrEmpty(startDir) && Directory.Exists(startDir)) dlg.InitialDirectory = startDir;
                if (dlg.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK) result = dlg.SelectedPath;
                owner.Close();
            }
            finally { owner?.Dispose(); }
        });
        t.SetApartmentState(ApartmentState.STA);
        // Join blocks until the dialog thread ends, so result is set before it is returned.
        t.Start(); t.Join();
        return result;
    }
}
