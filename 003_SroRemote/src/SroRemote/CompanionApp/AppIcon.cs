using System.Drawing;
using System.Linq;
using System.Reflection;


// Uygulama ikonu — projeye gömülü .ico kaynağı. Form ve
// bildirim (tepsi) simgesi buradan alınır.
namespace SroRemote.CompanionApp;

internal static class AppIcon
{
    private static Icon? _i;
    public static Icon Get()
    {
        // Loaded once and cached, so every later call returns the same instance, whether from the
        // resource or the fallback.
        if (_i is not null) return _i;
        try
        {
            using var s = typeof(AppIcon).Assembly.GetManifestResourceStream(
                typeof(AppIcon).Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".ico")) ?? "");
            if (s is not null) return _i = new Icon(s);
        }
        catch { /* varsayılan uygulama ikonu */ }
        // The system application icon is used when no .ico resource exists or loading it fails.
        return _i = SystemIcons.Application;
    }
}
