using System.Windows.Forms;

namespace TransferConnector.Controls
{
    /// <summary>
    /// List view painted through a back buffer, so its owner-drawn rows do not flicker.
    /// </summary>
    public class MyListView : ListView
    {
        public MyListView()
        {
            DoubleBuffered = true;
        }
    }
}
