/*
 * Enables visual styles, then runs OverlayForm's message loop until it closes.
 */
namespace TorlaRo;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new OverlayForm());
    }
}
