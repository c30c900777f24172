/*
 * Puts text on the clipboard, retrying while another program holds it open.
 */
using System.Windows;

namespace CyteVel.Services;

public static class ClipboardService
{
    /// <summary>
    /// Tries up to attempts times, waiting delayMilliseconds between tries. With attempts set to 0
    /// or less, it never tries and returns false. With attempts 3, failures 1 and 2 are logged as
    /// info and retried, and failure 3 is logged as an error and false is returned.
    /// </summary>
    public static async Task<bool> TrySetTextAsync(string text, int attempts, int delayMilliseconds)
    {
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                // Null text is put on the clipboard as empty text instead.
                Clipboard.SetText(text ?? string.Empty);
                return true;
            }
            catch (Exception ex) when (attempt < attempts)
            {
                AppLogger.Info($"ClipboardService retry. attempt={attempt}, error={ex.Message}");
                await Task.Delay(delayMilliseconds);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClipboardService.TrySetTextAsync failed.", ex);
            }
        }

        return false;
    }
}
