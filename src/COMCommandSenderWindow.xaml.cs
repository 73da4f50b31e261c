/*
 * Sends a typed hex command over the shared controller link and shows the reply as spaced hex
 * bytes, for example "02 00 01".
 */
using System;
using System.Windows;

namespace SyneFen
{
    /// <summary>
    /// Interaction logic for COMCommandSenderWindow.xaml
    /// </summary>
    public partial class COMCommandSenderWindow : Window
    {
        public COMCommandSenderWindow()
        {
            InitializeComponent();
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            byte[] response;
            // Only a failed exchange (bad token, closed port, timeout) shows the error text; a
            // controller error code still arrives as bytes.
            if (OptoSpinCOMInterface.Instance.TrySendCommandAndGetResponse(txtCommand.Text, out response))
                txtResponse.Text = BitConverter.ToString(response).Replace('-', ' ');
            else
                txtResponse.Text = OptoSpinCOMInterface.Instance.GetLastError();
        }
    }
}
