/*
 * Runs shell commands on a Raspberry Pi over SSH and shows their output in a console window.
 * Connect checks the address typed in the RaspiControl window, opens an SshClient with its login
 * and password, and then runs the CameraInitProvider's init string on a BackgroundWorker; Refresh
 * and OnDisconnectSSH kill mjpg_streamer first. Every command goes through RunCommand, which
 * streams output while the command runs and disposes the command at the end. Output reaches the
 * text box only through WriteLine, which posts to the Dispatcher so worker threads can call it.
 */
#region

using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Renci.SshNet;
using System.ComponentModel;
using System.IO;

#endregion

namespace Bralator
{
    public partial class Console
    {
        #region Properties

        private SshClient _sshClient;
        private CameraInitProvider _camProv;
        private RaspiControl _raspiCtrl;

        public bool IsConnected
        {
            get { return _sshClient != null && _sshClient.IsConnected; }
        }

        #endregion

        #region Constructor

        public Console(CameraInitProvider cip, RaspiControl rc)
        {
            InitializeComponent();
            _camProv = cip;
            _raspiCtrl = rc;
        }

        #endregion

        #region Reactions to Events

        public void Connect()
        {
            // Any previous session is closed and dropped first, so each reconnect starts from a
            // new client.
            if (_sshClient != null)
            {
                _sshClient.Disconnect();
                _sshClient.Dispose();
                _sshClient = null;
            }

            // check validity of ip address
            var text = _raspiCtrl.ipAddressTb.Text;

            var match = Regex.Match(text, @"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");
            if (match.Success)
            {
                OnConnectSSH();
            }
        }

        private void InitBackWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread; _sshClient was set by OnConnectSSH before this
            // worker started.
            var cmd = _sshClient.CreateCommand(_camProv.GetInitString());
            RunCommand(cmd, sender as BackgroundWorker);
        }

        private void CommandBackWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // GetCmdText and ClearCmdText go through the Dispatcher because the text box belongs
            // to the UI thread.
            var cmd = _sshClient.CreateCommand(GetCmdText());
            ClearCmdText();
            RunCommand(cmd, sender as BackgroundWorker);
        }

        private void RunCommand(SshCommand cmd, BackgroundWorker bw)
        {
            try
            {
                // The callback runs when the command completes and writes the command line plus
                // its Result; when a worker was passed in, it is cancelled and disposed there.
                var asyncRes = cmd.BeginExecute(ar =>
                {
                    WriteLine(cmd.CommandText);
                    // Locked so the Dispose below cannot free the output while it is read here.
                    lock (cmd)
                        if (!string.IsNullOrEmpty(cmd.Result))
                            WriteLine(cmd.Result);

                    if (bw != null)
                    {
                        bw.WorkerSupportsCancellation = true;
                        bw.CancelAsync();
                        bw.Dispose();
                        bw = null;
                    }
                }, null);

                var reader = new StreamReader(cmd.OutputStream);

                // Meanwhile this thread polls the output stream and writes each non-empty chunk
                // until the command completes.
                while (!asyncRes.IsCompleted)
                {
                    var result = reader.ReadToEnd();
                    if (!string.IsNullOrEmpty(result))
                        WriteLine(result);
                }

                cmd.EndExecute(asyncRes);
            }
            catch (Exception exc)
            {
                // Exceptions raised while starting, reading or ending the command are written to
                // the console and not passed on.
                WriteLine(exc.ToString());
            }
            finally
            {
                // Every command ends here; the callback above may still run on its own thread.
                lock (cmd) cmd.Dispose();
            }
        }

        private void CommandBtnClick(object sender, RoutedEventArgs e)
        {
            var text = GetCmdText();
            if (string.IsNullOrEmpty(text)) return;

            // The command is echoed even when no Pi is connected, and the notice follows it.
            WriteLine(text);

            if (_sshClient == null || !_sshClient.IsConnected)
            {
                WriteLine("No Raspberry Pi Connected...");
                return;
            }

            var bw = new BackgroundWorker();
            bw.DoWork += CommandBackWorkerDoWork;
            bw.RunWorkerAsync();
        }

        private void OnConnectSSH()
        {
            _sshClient = new SshClient(_raspiCtrl.ipAddressTb.Text.Trim(), _raspiCtrl.loginTb.Text.Trim(),
                _raspiCtrl.passTb.Text.Trim());
            try
            {
                // Invoke at Send priority is synchronous, so the wait cursor is set before Connect
                // blocks.
                _raspiCtrl.Dispatcher.Invoke(DispatcherPriority.Send, new SendOrPostCallback(arg => { _raspiCtrl.Cursor = Cursors.Wait; }), null);
                _sshClient.Connect();
            }
            catch (Exception ex)
            {
                // On failure the console is shown so the error is visible, and no init command is
                // started.
                Visibility = Visibility.Visible;
                WriteLine("Connection error:  " + ex.Message + ex.StackTrace);
                return;
            }
            finally
            {
                _raspiCtrl.Cursor = Cursors.Arrow;
            }
            var bw = new BackgroundWorker();
            bw.DoWork += InitBackWorkerDoWork;
            bw.RunWorkerAsync();
        }

        public void OnDisconnectSSH()
        {
            if (_sshClient != null && _sshClient.IsConnected)
            {
                // RunCommand is called directly, so this thread waits for the kill to finish
                // before the session is closed.
                var cmd = _sshClient.CreateCommand("killall mjpg_streamer");
                RunCommand(cmd, null);
                _sshClient.Disconnect();
                _sshClient.Dispose();
                _sshClient = null;
            }
        }

        private void RebootBackWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var cmd = _sshClient.CreateCommand("sudo reboot");
            RunCommand(cmd, sender as BackgroundWorker);
        }

        private void OnRaspiReboot(object sender, RoutedEventArgs e)
        {
            if (_sshClient == null) return;

            // The question is asked only while connected; the reboot runs on a worker so the UI is
            // not blocked.
            if (_sshClient.IsConnected &&
                Message.WarningQuestion("You are about to reboot your Raspberry Pi, continue?") ==
                MessageBoxResult.Yes)
            {
                WriteLine("Raspberry Pi shutdown....");
                var bw = new BackgroundWorker();
                bw.DoWork += RebootBackWorkerDoWork;
                bw.RunWorkerAsync();
            }
        }

        #endregion

        #region BLL and Util

        public void Refresh()
        {
            if (_sshClient != null && _sshClient.IsConnected)
            {
                // The kill runs synchronously on the calling thread, and then the init command is
                // started again on a worker.
                var cmd = _sshClient.CreateCommand("sudo killall mjpg_streamer");
                RunCommand(cmd, null);
                var bw = new BackgroundWorker();
                bw.DoWork += InitBackWorkerDoWork;
                bw.RunWorkerAsync();
            }
        }

        public void WriteLine(string text)
        {
            // BeginInvoke returns at once, so callers on any thread, including RunCommand's
            // callback, do not wait for the UI.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(arg =>
            {
                textBox1.Text += text;
                textBox1.Text += Environment.NewLine;
                scrollViewer1.ScrollToEnd();
            }), null);
        }

        public string GetCmdText()
        {
            var st = string.Empty;

            // Invoke blocks until the lambda has run, so st already holds the text when it is
            // returned.
            Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(arg =>
            {
                st = textBox2.Text;
            }), null);

            return st;
        }

        public void ClearCmdText()
        {
            Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(arg =>
            {
                textBox2.Text = string.Empty;
            }), null);
        }

        #endregion

        #region GUI functionality

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled and the window is hidden, which keeps the SSH client and the
            // output for the next time it is shown.
            e.Cancel = true;
            Hide();
        }

        private void ClearBtnClick(object sender, RoutedEventArgs e)
        {
            textBox1.Text = textBox2.Text = string.Empty;
        }

        #endregion
    }
}
