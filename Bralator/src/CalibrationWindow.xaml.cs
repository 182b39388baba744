/*
 * Manages a dialog for named calibrations, each a source value, a destination value and a units
 * label, stored as text in Calibration.xml under the application data Settings folder.
 * ReadCalibrations loads the file into _calibrations and lists the names in calNameCmb behind one
 * blank entry, so combo index i always refers to _calibrations[i - 1]; Fill and the delete handler
 * depend on that offset. CalSave parses the text boxes, sets Ratio = Dest / Source, rewrites the
 * file through SaveCalibration, tells the main window's workspace, then reloads the list. Closing
 * only hides the window, so one instance and its loaded list stay in use.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Bralator
{
    /// <summary>
    ///   Interaction logic for CalibrationWindow.xaml
    /// </summary>
    public partial class CalibrationWindow
    {
        /// <summary>
        /// Stored calibrations in file order, kept in step with calNameCmb's items minus the blank
        /// first one; null until ReadCalibrations first runs.
        /// </summary>
        private ArrayList _calibrations;
        private MainWindow _mWnd;

        /// <summary>
        /// Keeps every field as the raw text from the XML; numbers are parsed from the text boxes
        /// in CalSave, not from these fields.
        /// </summary>
        private struct Cal
        {
            public string name;
            public string source;
            public string dest;
            public string units;
        }

        #region Properties

        public string Name { get; private set; }
        public double Source { get; private set; }
        public double Dest { get; private set; }
        public double Ratio { get; private set; }
        public string Units { get; private set; }
        #endregion

        public CalibrationWindow(MainWindow m)
        {
            InitializeComponent();
            _mWnd = m;
            Reset();
        }

        /// <summary>
        /// Restores an identity calibration (ratio 1, name "None", units "pixels") and clears the
        /// value boxes; the combo boxes are left as they are.
        /// </summary>
        public void Reset()
        {
            calSourceTb.Text = string.Empty;
            calDestTb.Text = string.Empty;
            Source = 1;
            Dest = 1;
            Ratio = 1;
            Name = "None";
            Units = "pixels";
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            ReadCalibrations();
        }

        private void CalSaveBtnClick(object sender, RoutedEventArgs e)
        {
            CalSave();
        }

        public void CalSave()
        {
            try
            {
                // An empty or non-numeric box throws FormatException, which the catch below turns
                // into an error message and leaves the window open.
                Source = double.Parse(calSourceTb.Text, CultureInfo.InvariantCulture);
                Dest = double.Parse(calDestTb.Text, CultureInfo.InvariantCulture);

                // A zero source leaves Ratio at its previous value. Example: source 200,
                // destination 50 gives Ratio 0.25.
                if (Source != 0)
                    Ratio = Dest / Source;

                // A zero destination would give ratio 0, so it falls back to 1.
                if (Ratio == 0) Ratio = 1;

                // Items are plain strings, so this cast works; a name typed in rather than picked
                // gives null, and picking the blank entry gives an empty string, both falling back
                // to the combo text.
                Name = (string)calNameCmb.SelectedItem;

                if (string.IsNullOrEmpty(Name))
                    Name = calNameCmb.Text;

                // With nothing selected, Units keeps its earlier value ("pixels" after Reset), so
                // the check below fails only when the chosen item's text is empty.
                var item = (ComboBoxItem)calUnitsCmb.SelectedItem;
                if (item != null)
                    Units = item.Content.ToString();

                if (string.IsNullOrEmpty(Units))
                {
                    Message.Error("Units must be set.");
                    return;
                }

                // The file is written before the workspace is told and before the list is
                // reloaded, so the reload picks up a newly added name.
                SaveCalibration(false);
                _mWnd.WSpace.SetCalibration();
                ReadCalibrations();
            }
            catch (FormatException)
            {
                Message.Error("Invalid characters in source and/or destination text box");
                return;
            }
            // Reached only after a successful save; WindowClosing turns this into Hide.
            Close();
        }

        public void ReadCalibrations()
        {
            _calibrations = new ArrayList();
            // A missing or unreadable file shows up on the first Read below, which then leaves
            // _calibrations empty and calNameCmb untouched.
            var reader = new XmlTextReader(_mWnd.IOExt.AppDataPath + @"\Settings\Calibration.xml")
                             {XmlResolver = null};
            // These hold field values across loop passes and are only turned into a record once
            // all four are non-empty, then cleared for the next record.
            string name = string.Empty,
                   source = string.Empty,
                   dest = string.Empty,
                   units = string.Empty;

            try
            {
                reader.Read();
            }
            catch (Exception)
            {
                reader.Close();
                return;
            }

            while (reader.Read())
            {
                reader.MoveToElement();
                if (reader.ReadString() == string.Empty) continue;

                if (reader.Name == "Name")
                    name = reader.ReadString();

                if (reader.Name == "Source")
                    source = reader.ReadString();

                if (reader.Name == "Destination")
                    dest = reader.ReadString();

                if (reader.Name == "Units")
                    units = reader.ReadString();

                if (name == string.Empty ||
                    source == string.Empty ||
                    dest == string.Empty ||
                    units == string.Empty)
                    continue;

                var cal = new Cal {name = name, source = source, dest = dest, units = units};
                _calibrations.Add(cal);
                name = source = dest = units = string.Empty;
            }

            reader.Close();

            // fill combobox
            calNameCmb.Items.Clear();
            // Blank first entry, so index 0 means no stored calibration is chosen.
            calNameCmb.Items.Add(string.Empty);
            foreach (Cal c in _calibrations)
                calNameCmb.Items.Add(c.name);
        }

        /// <summary>
        /// Rewrites the whole file from _calibrations, then appends the text-box values as a new
        /// record when del is false and the trimmed combo text matches no stored name; with del
        /// true only the remaining entries are written.
        /// </summary>
        private void SaveCalibration(bool del)
        {
            try
            {
                // A failure to create the folder is reported, but writing still goes ahead.
                if (!File.Exists(_mWnd.IOExt.AppDataPath + @"\Settings\Calibration.xml") &&
                    !Directory.Exists(_mWnd.IOExt.AppDataPath + @"\Settings"))
                    Directory.CreateDirectory(_mWnd.IOExt.AppDataPath + @"\Settings");
            }
            catch (Exception e)
            {
                Message.Error(e.ToString());
            }


            var writer = new XmlTextWriter(_mWnd.IOExt.AppDataPath + @"\Settings\Calibration.xml", Encoding.UTF8)
                             {Formatting = Formatting.Indented};

            writer.WriteStartDocument();
            writer.WriteStartElement("Calibrations");

            bool isNewName = true;
            string name = calNameCmb.Text;
            foreach (Cal c in _calibrations)
            {
                writer.WriteStartElement("Calibration");

                writer.WriteStartElement("Name");
                string storedName = c.name;
                // The match ignores surrounding spaces, but a new name is written exactly as
                // typed.
                if (name.Trim() == storedName.Trim())
                    isNewName = false;
                writer.WriteString(storedName);
                writer.WriteEndElement();

                writer.WriteStartElement("Source");
                writer.WriteString(c.source);
                writer.WriteEndElement();

                writer.WriteStartElement("Destination");
                writer.WriteString(c.dest);
                writer.WriteEndElement();

                writer.WriteStartElement("Units");
                writer.WriteString(c.units);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }

            if (isNewName && !del)
            {
                writer.WriteStartElement("Calibration");
                writer.WriteStartElement("Name");
                writer.WriteString(name);
                writer.WriteEndElement();
                writer.WriteStartElement("Source");
                writer.WriteString(calSourceTb.Text);
                writer.WriteEndElement();
                writer.WriteStartElement("Destination");
                writer.WriteString(calDestTb.Text);
                writer.WriteEndElement();
                writer.WriteStartElement("Units");
                var item = (ComboBoxItem)calUnitsCmb.SelectedItem;
                // With no units item selected, the current Units property is written instead.
                writer.WriteString(item != null ? item.Content.ToString() : Units);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();

            // Writer errors are not caught here, so from CalSave they pass through its
            // FormatException handler uncaught.
            writer.Flush();
            writer.Close();
        }

        private void CalNameCmbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Fill();
        }

        public void Fill()
        {
            // With no calibrations loaded the boxes are left unchanged rather than cleared.
            if (_calibrations == null || _calibrations.Count == 0) return;

            int index = calNameCmb.SelectedIndex;

            // Index 0 (the blank entry) or -1 (no selection) clears the boxes instead.
            if (index > 0)
            {
                var cal = (Cal) _calibrations[index - 1];

                calSourceTb.Text = cal.source;
                calDestTb.Text = cal.dest;
                calUnitsCmb.Text = cal.units;
                return;
            }

            calSourceTb.Text = string.Empty;
            calDestTb.Text = string.Empty;
            calUnitsCmb.Text = string.Empty;
        }

        private void CalDelBtnClick(object sender, RoutedEventArgs e)
        {
            if (_calibrations == null || _calibrations.Count == 0) return;

            int index = calNameCmb.SelectedIndex;
            // The blank entry and no selection cannot be deleted.
            if (index <= 0) return;

            var cal = (Cal) _calibrations[index - 1];
            if (Message.WarningQuestion(
                "You are about to delete " + cal.name + " permanently, continue?") ==
                MessageBoxResult.No)
                return;

            // Both removals keep the one-item offset between the list and the combo box.
            _calibrations.RemoveAt(index - 1);
            calNameCmb.Items.RemoveAt(index);

            calSourceTb.Text = string.Empty;
            calDestTb.Text = string.Empty;
            calUnitsCmb.Text = string.Empty;

            SaveCalibration(true);
        }

        private void CalCloseBtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Cancelling and hiding keeps the window object and its state alive to be shown again.
            e.Cancel = true;
            Hide();
        }
    }
}
