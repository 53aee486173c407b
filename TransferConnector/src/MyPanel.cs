using System.Windows.Forms;

namespace TransferConnector.Controls
{
    /// <summary>
    /// Panel painted through a back buffer, so its owner-drawn content does not flicker.
    /// </summary>
    public class MyPanel : Panel
    {
        public MyPanel()
        {
            DoubleBuffered = true;
        }
    }
}
