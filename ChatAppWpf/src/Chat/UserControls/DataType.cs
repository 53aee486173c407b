/*
 * Names five kinds of chat data: text messages, delivery and typing notifications, close requests
 * and nickname updates.
 */
using System.Net.Sockets;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


using System.Runtime.CompilerServices;

namespace Chat.UserControls
{
    internal enum DataType
    {
        Text,
        DeliveryNotification,
        TypingNotification,
        CloseRequest,
        NickUpdate
    }
}
