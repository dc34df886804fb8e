using System.Runtime.InteropServices;
using System.Windows;

namespace ITMultiTool.Helpers;

/// <summary>
/// Sets clipboard text, retrying briefly because another process may hold the clipboard open.
/// </summary>
public static class ClipboardHelper
{
    public static bool TrySetText(string text)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (COMException)
            {
                // CLIPBRD_E_CANT_OPEN: another process has it; wait and try again.
                Thread.Sleep(50);
            }
            catch
            {
                return false;
            }
        }
        return false;
    }
}
