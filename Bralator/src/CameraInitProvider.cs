/*
 * Builds the shell command that starts mjpg_streamer with the raspicam input plugin and the HTTP
 * output plugin, using camera settings held as strings. Callers set the settings properties, but
 * the colour effect U and V values are read directly from two text boxes on the RaspiControl given
 * to the constructor. GetInitString does all of its assembly inside a synchronous Invoke on that
 * control's dispatcher, so the text boxes are read and corrected on the UI thread. The command is
 * complete by the time the method returns it.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace Bralator
{
    public class CameraInitProvider
    {
        /// <summary>
        /// Resolution value: Width x Height
        /// </summary>
        public string Resolution { get; set; }

        /// <summary>
        /// Framerate in fps
        /// </summary>
        public string Framerate { get; set; }

        /// <summary>
        /// Appended after -q in GetInitString, with single quotes stripped.
        /// </summary>
        public string Quality { get; set; }

        /// <summary>
        /// Exposure settings
        /// </summary>
        public string Exposure { get; set; }

        /// <summary>
        /// IFX: Image FXs
        /// </summary>
        public string IFX { get; set; }

        /// <summary>
        /// AWB : Auto White Balance
        /// </summary>
        public string AWB { get; set; }

        /// <summary>
        /// Rotation: Rotation effect
        /// </summary>
        public string Rotation { get; set; }

        /// <summary>
        /// Supplies both the dispatcher that GetInitString runs on and the cfxUTb and cfxVTb text
        /// boxes it reads and may rewrite.
        /// </summary>
        private RaspiControl _raspiCtrl;

        // ctor
        public CameraInitProvider(RaspiControl rp)
        {
            _raspiCtrl = rp;
        }

        /// <summary>
        /// Removes single quotes so a value cannot leave the quoted shell argument.
        /// </summary>
        private static string Sanitize(string value)
        {
            // For example, 5'0 becomes 50. A null value passes through, and string concatenation
            // then appends nothing for it.
            return value == null ? null : value.Replace("'", string.Empty);
        }

        /// <summary>
        /// Returns the assigned properties in an mjpg start-up string.
        /// </summary>
        public string GetInitString()
        {
            // The LD_LIBRARY_PATH prefix applies only to this one command. The single quote opened
            // here wraps every input option and is closed at the start of the output part near the
            // end.
            var result = "LD_LIBRARY_PATH=/opt/mjpg-streamer/ /opt/mjpg-streamer/mjpg_streamer -i 'input_raspicam.so ";

            // Invoke blocks until the delegate finishes, so result holds the whole command when it
            // is returned below.
            _raspiCtrl.Dispatcher.Invoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
            {
                // update settings from UI
                double width, height;
                // Any string not listed, including null, falls to the default of 640 by 480.
                switch (Resolution)
                {
                    case "2592x1944":
                        width = 2592;
                        height = 1944;
                        break;
                    case "320x240":
                        width = 320;
                        height = 240;
                        break;
                    case "1024x768":
                        width = 1024;
                        height = 768;
                        break;
                    case "1280x720":
                        width = 1280;
                        height = 720;
                        break;
                    case "1920x1080":
                        width = 1920;
                        height = 1080;
                        break;
                    default: // "640x480"
                        width = 640;
                        height = 480;
                        break;
                }

                result += " -fps " + Sanitize(Framerate);
                result += " -q " + Sanitize(Quality);
                result += " -x " + width;
                result += " -y " + height;

                // Exposure
                result += " -ex " + Sanitize(Exposure);

                // AWB
                result += " -awb " + Sanitize(AWB);

                // IFX
                result += " -ifx " + Sanitize(IFX);

                var u = 0;
                var v = 0;

                // If the U box holds text that does not parse as an integer, the box is reset to
                // the letter U and u becomes -1, which keeps -cfx out of the command.
                try
                {
                    u = int.Parse(_raspiCtrl.cfxUTb.Text);
                }
                catch (System.FormatException)
                {
                    _raspiCtrl.cfxUTb.Text = "U";
                    u = -1;
                }
                catch (System.OverflowException)
                {
                    // Beyond the int range: clamped below if positive, dropped if negative.
                    u = _raspiCtrl.cfxUTb.Text.Trim().StartsWith("-") ? -1 : 256;
                }
                try
                {
                    v = int.Parse(_raspiCtrl.cfxVTb.Text);
                }
                catch (System.FormatException)
                {
                    _raspiCtrl.cfxVTb.Text = "V";
                    v = -1;
                }
                catch (System.OverflowException)
                {
                    v = _raspiCtrl.cfxVTb.Text.Trim().StartsWith("-") ? -1 : 256;
                }

                // Values above 255 are clamped and written back to the box. For example, 300
                // becomes 255 and the box then shows 255.
                if (u > 255)
                {
                    u = 255;
                    _raspiCtrl.cfxUTb.Text = u.ToString();
                }
                if (v > 255)
                {
                    v = 255;
                    _raspiCtrl.cfxVTb.Text = v.ToString();
                }


                // -cfx is added only when both values are zero or more. For example, boxes holding
                // 300 and 128 give -cfx 255:128, while -5 in either box leaves the option out.
                if (u.ToString() != "U" && v.ToString() != "V" && u >= 0 && v >= 0)
                {
                    result += " -cfx " + u + ":" + v;
                }

                // Rotation
                if (Rotation != "0")
                {
                    result += " -rot " + Sanitize(Rotation);
                }

                // Closes the input plugin's quoted argument and adds the HTTP output on port 9000.
                // The trailing ampersand makes the shell run the streamer in the background.
                result += "' -o 'output_http.so -p 9000 -w /opt/mjpg-streamer/www'" + " &";
            }, null);
            
            return result;
        }
    }
}
