using System.Windows;
using System.Windows.Controls;
using System.Net.Sockets;

namespace ChatAppWpf
{
    /// <summary>
    /// An unassigned field of this type reads as PartiallyDelivered, the zero value.
    /// </summary>
    public enum MessageDeliveryStatus
    {
        PartiallyDelivered,
        Delivered,
        Undelivered
    }
}
