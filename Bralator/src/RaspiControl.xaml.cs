/*
 * Drives a control panel for a camera reached over SSH. It keeps named connections, one XML file
 * each, in a RaspiConnections folder under the app data path, and fills the form from the selected
 * one. It also copies the camera combo values into a CameraInitProvider that the SSH Console uses.
 * Setup runs in the Loaded handler, not the constructor, so Conns, _console and _camProvider are
 * null until the window has loaded. Saving writes the file and then rereads the whole folder,
 * rebuilding Conns and the connection combo. A one-second timer refreshes the SSH status label,
 * and closing only hides the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
using Bralator.Media;
using Renci.SshNet;

namespace Bralator
{	
	/// <summary>
	/// Raspi Control Panel
	/// </summary>
	public partial class RaspiControl : Window
	{
		/// <summary>
		/// Supplies the app data path through IOExt and becomes the owner of the console window.
		/// </summary>
		MainWindow _mWnd;
		
		/// <summary>
		/// List of the connections
		/// </summary>
		public List<RaspiConnection> Conns { get; set; }
		
		/// <summary>
		/// Path to the app data folder
		/// </summary>
		string _appDataPath;
		
		/// <summary>
		/// All three are created in RaspiControlLoaded. The provider is built first because the
		/// Console constructor takes it.
		/// </summary>
		CameraInitProvider _camProvider;
		Console _console;
		DispatcherTimer _timer;
	
		/// <summary>
		/// Returns false before the window has loaded as well as while disconnected.
		/// </summary>
		public bool IsConnected {
			get {
				if (_console == null)
					return false;
				return _console.IsConnected;
			}
		}
		
		/// <summary>
		/// Raspi Control = RaspiControl(MainWindow-Bralator)
		/// </summary>
		public RaspiControl(MainWindow mw)
		{
			InitializeComponent();
			_mWnd = mw;
		}
		
		void RaspiControlLoaded(object sender, RoutedEventArgs e)
		{
			_appDataPath = _mWnd.IOExt.AppDataPath;
			Conns = new List<RaspiConnection>();
			
			_camProvider = new CameraInitProvider(this);
			// The combos' starting selections were made before the provider existed.
			OnParamsChanged();
			_console = new Console(_camProvider, this);
			_console.Owner = _mWnd;
			
			_timer = new DispatcherTimer();
			// TimerTick refreshes the status label once per second.
			_timer.Interval = new TimeSpan(0, 0, 0, 1);
			_timer.Tick += TimerTick;
			_timer.Start();
			
			// The folder is read only after Conns exists. UpdateConnectionsCombo then selects the
			// first saved connection, if there is any.
			ReadConnections();
			UpdateConnectionsCombo();
		}
		
		void ConsoleBtnClick(object sender, RoutedEventArgs e)
		{
			_console.Visibility = (_console.Visibility != Visibility.Visible) ? Visibility.Visible : Visibility.Hidden;
		}
		
		void OnParamsChanged(object sender, SelectionChangedEventArgs e)
		{
			// Combo selection events can fire during InitializeComponent, before the provider
			// exists. This guard skips them, and RaspiControlLoaded applies the values once the
			// provider is created.
			if (_camProvider == null) return;
			OnParamsChanged();
		}
		
		void OnParamsChanged()
		{
			// Passes the text of each combo's selected ComboBoxItem, so every combo needs a
			// selected item when this runs.
			_camProvider.Resolution = ((ComboBoxItem)resolutionCb.SelectedValue).Content.ToString();
			_camProvider.Framerate = ((ComboBoxItem)fpsCb.SelectedValue).Content.ToString();
			_camProvider.Quality = ((ComboBoxItem)qCb.SelectedValue).Content.ToString();
			_camProvider.Exposure = ((ComboBoxItem)expCb.SelectedValue).Content.ToString();
			_camProvider.IFX = ((ComboBoxItem)fxCb.SelectedValue).Content.ToString();
			_camProvider.AWB = ((ComboBoxItem)awbCb.SelectedValue).Content.ToString();
			_camProvider.Rotation = ((ComboBoxItem)rotationCb.SelectedValue).Content.ToString();
		}
		
		void ConnectionCbSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// With no saved connections, the login fields are blanked and the camera combos keep
			// their current choices.
			if (Conns.Count == 0) {
				ipAddressTb.Text = string.Empty;
				loginTb.Text = string.Empty;
				passTb.Text = string.Empty;
				return;
			}
			string selectedConnection = (string)connNameCb.SelectedItem;
			// Matches by name only. If two entries share a name, the last one fills the form. The
			// numeric fields are combo indices, restored as SelectedIndex.
			foreach (RaspiConnection conn in Conns) {
				if (selectedConnection == conn.Name) {
					ipAddressTb.Text = conn.IPAddress;
					loginTb.Text = conn.Login;
					passTb.Text = conn.Password;
					resolutionCb.SelectedIndex = conn.Resolution;
					fpsCb.SelectedIndex = conn.FPS;
					qCb.SelectedIndex = conn.Quality;
					expCb.SelectedIndex = conn.Exposure;
					fxCb.SelectedIndex = conn.IFX;
					awbCb.SelectedIndex = conn.AWB;
					rotationCb.SelectedIndex = conn.Rotation;
					cfxUTb.Text = conn.CFXU.ToString();
					cfxVTb.Text = conn.CFXV.ToString();
				}
			}
		}
		
		/// <summary>
		/// Read the connections from the app data folder
		/// </summary>
		public void ReadConnections()
		{			
			// A missing folder means nothing has been saved yet, and Conns is left as it is.
			if (!Directory.Exists(_appDataPath + "\\RaspiConnections"))
				return;
			
			string[] fileEntries = Directory.GetFiles(_appDataPath + "\\RaspiConnections");
			
			Conns.Clear();
			
			foreach (string file in fileEntries) {
				// One reader per file. DTDs are prohibited, so a file that has one throws, and the
				// outer catch handles it.
				XmlTextReader reader = new XmlTextReader(file);
				reader.DtdProcessing = DtdProcessing.Prohibit;
				
				string name = string.Empty;
				string address = string.Empty;
				string login = string.Empty;
				string password = string.Empty;
				int resolution = 0;
				int fps = 0;
				int quality = 0;
				int exposure = 0;
				int ifx = 0;
				int awb = 0;
				int rotation = 0;
				string cfxu = string.Empty;
				string cfxv = string.Empty;
				bool read = false;
				
				try {
					reader.Read();
					
					while (reader.Read()) {
						reader.MoveToElement();
						if (reader.ReadString() == string.Empty) continue;
						
						if (reader.Name == "Name")
							name = reader.ReadString();
						if (reader.Name == "IP")
							address = reader.ReadString();
						if (reader.Name == "Login")
							login = reader.ReadString();
						if (reader.Name == "Password")
							password = reader.ReadString();
						
						int val = 0;
						
						// Numeric elements hold combo indices. A value that is not a number skips
						// to the next node and keeps the earlier value, 0 by default.
						if (reader.Name == "FrameResolution") {
							try {
								val = Convert.ToInt32(reader.ReadString());
							} catch (FormatException) {
								continue;
							}
							resolution = val;
						}
						if (reader.Name == "FPS") {
							try {
								val = Convert.ToInt32(reader.ReadString());
							} catch (FormatException) {
								continue;
							}
							fps = val;
						}
						if (reader.Name == "Quality") {
							try {
								val = Convert.ToInt32(reader.ReadString());
							} catch (FormatException) {
								continue;
							}
							quality = val;
						}
						if (reader.Name == "Exposure") {
							try {
								val = Convert.ToInt32(reader.ReadString());
							} catch (FormatException) {
								continue;
							}
							exposure = val;
						}
						
						if (reader.Name == "Rotation") {
							try {
								val = Convert.ToInt32(reader.ReadString());
							} catch (FormatException) {
								continue;
							}
							rotation = val;
						}
						
						if (reader.Name == "AWB") {
							try {
								val = Convert.ToInt32(reader.ReadString());
							} catch (FormatException) {
								continue;
							}
							awb = val;
						}
						if (reader.Name == "ImageFX") {
							try {
								val = Convert.ToInt32(reader.ReadString());
							} catch (FormatException) {
								continue;
							}
							ifx = val;
						}
						if (reader.Name == "CFXU") {
							cfxu = reader.ReadString();
						}
						// CFXV is the last element WriteConnection writes, so reaching it marks a
						// record as complete.
						if (reader.Name == "CFXV") {
							cfxv = reader.ReadString();
							read = true;
						}
						
						// Builds one connection from the values gathered so far in this file.
						if (read) {
							RaspiConnection conn = new RaspiConnection();
						
							conn.Name = name;
							conn.IPAddress = address;
							conn.Login = login;
							conn.Password = password;
							conn.Resolution = resolution;
							conn.FPS = fps;
							conn.Quality = quality;
							conn.Exposure = exposure;
							conn.AWB = awb;
							conn.IFX = ifx;
							conn.Rotation = rotation;
							conn.CFXU = cfxu;
							conn.CFXV = cfxv;

							Conns.Add(conn);
							
							// Only the four strings are reset here. The index values and CFXU are
							// carried over.
							name = address = login = password = string.Empty;
							read = false;
						}
					}
				} catch(Exception ex) {
					// Reports the error and stops reading any remaining files. Connections already
					// added stay in Conns.
					Message.Error(ex.ToString());
					break;
				} finally {
					// Runs once for each file read, even after an error, so the combo reflects
					// whatever has loaded so far.
					reader.Close();
					UpdateConnectionsCombo();
				}
			}
		}
		
		/// <summary>
		/// Write the connection to files after the change
		/// </summary>
		public void WriteConnection(RaspiConnection c)
		{
			try {
				// The folder is created on the first save. A failure here is reported but the
				// method goes on.
				if (!Directory.Exists(_appDataPath + "\\RaspiConnections"))
					Directory.CreateDirectory(_appDataPath + "\\RaspiConnections");
			} catch (Exception err) {
				Message.Error(err.Message);
			}
			
			string[] fileEntries = Directory.GetFiles(_appDataPath + "\\RaspiConnections");
			
			if (fileEntries.Contains(_appDataPath + "\\RaspiConnections" + c.Name))
				File.Delete(_appDataPath + "\\RaspiConnections" + c.Name);
			
			// The file is named after the connection plus ".xml". This writer creates the file,
			// replacing one that already has that name.
			XmlTextWriter writer = new XmlTextWriter(_appDataPath + "\\RaspiConnections\\" + c.Name + ".xml", System.Text.Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			
			writer.WriteStartDocument();
			writer.WriteStartElement("Connection");
			writer.WriteStartElement("Name"); writer.WriteString(c.Name); writer.WriteEndElement();
			writer.WriteStartElement("IP"); writer.WriteString(c.IPAddress); writer.WriteEndElement();
			writer.WriteStartElement("Login"); writer.WriteString(c.Login); writer.WriteEndElement();
			writer.WriteStartElement("Password"); writer.WriteString(c.Password); writer.WriteEndElement();
			// The camera settings come from the combos' current indices and the CFX text boxes,
			// not from the fields of c.
			writer.WriteStartElement("FrameResolution"); writer.WriteString(resolutionCb.SelectedIndex.ToString()); writer.WriteEndElement();
			writer.WriteStartElement("FPS"); writer.WriteString(fpsCb.SelectedIndex.ToString()); writer.WriteEndElement();
			writer.WriteStartElement("Quality"); writer.WriteString(qCb.SelectedIndex.ToString()); writer.WriteEndElement();
			writer.WriteStartElement("Exposure"); writer.WriteString(expCb.SelectedIndex.ToString()); writer.WriteEndElement();
			writer.WriteStartElement("Rotation"); writer.WriteString(rotationCb.SelectedIndex.ToString()); writer.WriteEndElement();
			writer.WriteStartElement("AWB"); writer.WriteString(awbCb.SelectedIndex.ToString()); writer.WriteEndElement();
			writer.WriteStartElement("ImageFX"); writer.WriteString(fxCb.SelectedIndex.ToString()); writer.WriteEndElement();
			writer.WriteStartElement("CFXU"); writer.WriteString(cfxUTb.Text); writer.WriteEndElement();
			writer.WriteStartElement("CFXV"); writer.WriteString(cfxVTb.Text); writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			
			writer.Flush();
			writer.Close();
			
			// Rereads every file so that Conns and the combo mirror what is on disk.
			Conns.Clear();
			ReadConnections();
		}
		
		void SaveConnBtnClick(object sender, RoutedEventArgs e)
		{		
			// An existing entry is updated only when the typed text equals the selected name.
			// Example: with "lab" selected and the text changed to "lab2", the loop finds no match
			// and "lab2" is saved as a new connection, while "lab" stays.
			string selectedConnection = (string)connNameCb.SelectedItem;
			string tbName = connNameCb.Text;
			
			foreach (RaspiConnection conn in Conns) {
				if (selectedConnection == conn.Name && tbName == conn.Name) {
					// Write to the existing the connection
					conn.IPAddress = ipAddressTb.Text;
					conn.Login = loginTb.Text;
					conn.Password = passTb.Text;
					WriteConnection(conn);
					return;
				}
			}
			
			// Save new connection
			RaspiConnection newConn = new RaspiConnection();
			newConn.Name = tbName;
			newConn.IPAddress = ipAddressTb.Text;
			newConn.Login = loginTb.Text;
			newConn.Password = passTb.Text;
			// WriteConnection rebuilds Conns from disk, so the object added here is replaced by
			// the one read back from its file.
			Conns.Add(newConn);
			WriteConnection(newConn);
			UpdateConnectionsCombo();
		}
		
		void DelConnBtnClick(object sender, RoutedEventArgs e)
		{
			// Deleting is refused while the SSH session is open.
			if (_console.IsConnected) {
				Message.Error("SSH client is still connected, before deleting connection, disconnect it first.");
				return;
			}
			if (Message.ErrorQuestion("You are about to delete connection " + connNameCb.SelectedItem + ". Continue?") == MessageBoxResult.No)
				return;
			
			RaspiConnection c = null;
			foreach (RaspiConnection conn in Conns) {
				// Matches on both the selected name and the IP now in the text box. If the IP has
				// been edited and not saved, nothing matches and the method returns without a
				// message.
				if ((string)connNameCb.SelectedItem == conn.Name && ipAddressTb.Text == conn.IPAddress)
					c = conn;
			}
			if (c == null)	return;
			
			Conns.Remove(c);
			
			// Built the same way WriteConnection names the file.
			string fileWithConnection = _appDataPath + "\\RaspiConnections\\" + c.Name + ".xml";
			if (File.Exists(fileWithConnection)) {
				try {
					File.Delete(fileWithConnection);
				}
				catch (Exception err) {
					Message.Error(err.Message);
				}
			}
			UpdateConnectionsCombo();
		}
		
		/// <summary>
		/// Update the comboboxed according the available options
		/// </summary>
		public void UpdateConnectionsCombo()
		{
			connNameCb.Items.Clear();
			foreach (RaspiConnection conn in Conns) {
				connNameCb.Items.Add(conn.Name);
			}
			if (Conns.Count > 0) {
				// The first connection is selected whenever any exist.
				connNameCb.SelectedIndex = 0;
			}
		}
		
		void TimerTick(object sender, EventArgs e)
		{
			if (!_console.IsConnected) {
				statusSSHLbl.Content = "SSH Disconnected";
				return;
			}
			
			// Shows the address currently in the text box, which may differ from the one used to
			// connect if it was edited afterwards.
			statusSSHLbl.Content = "Connected via SSH to " + ipAddressTb.Text;
		}
		
		void ConnectionBtnClick(object sender, RoutedEventArgs e)
		{
			_console.Connect();
		}
		
		void DisconnBtnClick(object sender, RoutedEventArgs e)
		{
			_console.OnDisconnectSSH();
		}
		
		void RefreshBtnClick(object sender, RoutedEventArgs e)
		{
			if (!_console.IsConnected) {
				Message.Error("SSH connection is not established, click Connect first.");
				return;
			}
			_console.Refresh();
		}
		
		void RaspiControlClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing only hides the panel, so its timer, console and connection list live on and
			// the window can be shown again.
			e.Cancel = true;
			Hide();
		}
	}
	
	/// <summary>
	///  Connections RaspberryPi Object
	/// </summary>
	public class RaspiConnection
	{
		/// <summary>
		/// Name of connections in Raspi Connections ComboBox
		/// </summary>
		public string Name { get; set; }
		
		/// <summary>
		///  Facility IP Address
		/// </summary>
		public string IPAddress { get; set; } 
		
		/// <summary>
		///  Raspi login
		/// </summary>
		public string Login { get; set; }
		
		/// <summary>
		///  Raspi password
		/// </summary>
		public string Password { get; set; }
		
		/// <summary>
		/// Selected item in Resolution ComboBox
		/// </summary>
		public int Resolution { get; set; }
		
		/// <summary>
		/// Selected item in FPS ComboBox
		/// </summary>
		public int FPS { get; set; }
		
		/// <summary>
		/// Selected item in Quality ComboBox
		/// </summary>
		public int Quality { get; set; }
		
		/// <summary>
		/// Selected item in Exposure ComboBox
		/// </summary>
		public int Exposure { get; set; }
		
		/// <summary>
		/// Selected item in Image ImageFX ComboBox
		/// </summary>
		public int IFX { get; set; }
		
		/// <summary>
		/// Selected item in AWB ComboBox
		/// </summary>
		public int AWB { get; set; }
		
		/// <summary>
		/// Selected item in Rotation ComboBox
		/// </summary>
		public int Rotation { get; set; }
		
		/// <summary>
		/// Input in V TextBox
		/// </summary>
		public string CFXV { get; set; }
		
		/// <summary>
		/// Input in U TextBox
		/// </summary>
		public string CFXU { get; set; }
	}
}
