/*
 * Manages a window of saved stream connections. The list comes from the main window's IOExt when
 * the window is built, and every add or delete writes the whole list back through IOExt. The combo
 * box is refilled from that list, so a combo index and a list index always point to the same
 * entry. Connect hands the selected Connection to the main window's MediaCtrl. The window switches
 * between a 200-high list view and a 400-high view for entering a new connection, and closing only
 * hides it, so the instance and its list are reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Bralator
{
    public partial class Connections
    {
        private MainWindow _mWnd;

        private List<Connection> _connections;

        public Connections(MainWindow mw)
        {
            InitializeComponent();
            _mWnd = mw;
            // The list is read once per instance; because closing only hides the window, it lives
            // as long as the window does.
            _connections = _mWnd.IOExt.ReadConnections();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Height = 200;
            FillCb(false);
        }

        #region GUI functionality

        private void NewConnBtnClick(object sender, RoutedEventArgs e)
        {
            Height = 400;
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            newConnTb.Text = string.Empty;
            Height = 200;
        }

        private void DelConnBtnClick(object sender, RoutedEventArgs e)
        {
            // This is an index into _connections, valid because FillCb adds names in list order;
            // it is -1 when the box is empty.
            var sel = connectionsCb.SelectedIndex;
            if (Message.WarningQuestion("You are about to delete connection " + connectionsCb.SelectedItem +
                                        " permanently. Continue anyway?") == MessageBoxResult.No)
                return;

            if (sel < 0) return;

            _connections.RemoveAt(sel);
            // The whole remaining list is written back, then the box is refilled and its first
            // entry selected.
            _mWnd.IOExt.WriteConnections(_connections);
            FillCb(false);
        }

        private void SaveBtnClick(object sender, RoutedEventArgs e)
        {
            OnNewConnection();
        }

        private void OnNewConnection()
        {
            var con = new Connection();
            var name = newConnTb.Text.Trim();
            var address = newConnAddressTb.Text.Trim();
            var streamType = streamTypeCb1.SelectedIndex;

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(address))
            {
                Message.Error("Both Name and Address must be entered");
                return;
            }
            con.Name = name;
            con.Address = address;
            con.StreamType = streamType;

            _connections.Add(con);
            _mWnd.IOExt.WriteConnections(_connections);
            // The list is replaced by what IOExt reads back, so the box shows what was stored
            // rather than the in-memory copy.
            _connections = _mWnd.IOExt.ReadConnections();
            FillCb(true);
            newConnTb.Text = string.Empty;
            newConnAddressTb.Text = string.Empty;
            streamTypeCb1.SelectedIndex = 0;
            Height = 200;
        }

        private void FillCb(bool end)
        {
            connectionsCb.Items.Clear();

            // The address label is overwritten for each entry; setting SelectedIndex below raises
            // SelectionChanged, which sets the label to the selected entry's address.
            foreach (var connection in _connections)
            {
                connectionsCb.Items.Add(connection.Name);
                connAddressLbl.Text = connection.Address;
            }
            if (connectionsCb.Items.Count > 0)
            {
                // When end is true the last entry is selected, as after a save; otherwise the
                // first. With 3 items this gives index 2 or 0.
                if (end) connectionsCb.SelectedIndex = connectionsCb.Items.Count - 1;
                else connectionsCb.SelectedIndex = 0;
            }
            else connAddressLbl.Text = string.Empty;
        }

        private void CloseBtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ConnectBtnClick(object sender, RoutedEventArgs e)
        {
            var index = connectionsCb.SelectedIndex;
            if (index < 0) return;
            _mWnd.MediaCtrl.OnIPCameraAdd(_connections[index], null);
        }
        #endregion

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Height = 200;
            Visibility = Visibility.Hidden;
        }

        private void ConnectionsCbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (connectionsCb.SelectedItem == null) return;

            // Taken by index, as Connect does, so duplicate names cannot pick another entry.
            var connection = _connections[connectionsCb.SelectedIndex];
            connAddressLbl.Text = connection.Address;
            streamTypeCb2.SelectedIndex = connection.StreamType;
        }
    }
}
