/*
 * Lets the user pick a firmware text file and detects a serial port whose WMI Description matches
 * a fixed string, enabling the update button only when both are known. The device path is set in
 * two ways: a one-off WMI query on a pool thread, and a WMI event watcher that reports ports being
 * added, removed or changed. Both write _devicePath and then marshal updateUI onto the UI thread.
 * Browse_Click accepts a file only if its first character is '@'. UpdateFirmware_Click runs a
 * modal StatusWindow and reports its LastError.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Reflection;
using System.Windows;

namespace BurnShotMaxx
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full path of the chosen firmware file. Empty means none has been accepted, which
        /// updateUI tests by Length.
        /// </summary>
        private string _firmwarePath;
        /// <summary>
        /// WMI DeviceID of the matched serial port, or empty when none is present. It is written
        /// from a pool thread and from the WMI event thread, and read on the UI thread.
        /// </summary>
        private string _devicePath;
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // FileVersion is read from the version resource of the executing assembly's file on
            // disk.
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = versionInfo.FileVersion;

            // Both paths start empty rather than null, so the Length checks in updateUI work
            // before any scan result or file choice.
            _firmwarePath = string.Empty;
            _devicePath = string.Empty;
            VersionLabel.Content = string.Format("{0} {1}", Localized.String("Version"), version);
            DeviceLabel.Content = Localized.String("Device:");
            DeviceValue.Content = Localized.String("Not Found");
            DeviceValue.Foreground = System.Windows.Media.Brushes.Red;
            FirmwareLabel.Content = Localized.String("Firmware:");
            FirmwareValue.Text = _firmwarePath;
            UpdateButton.Content = Localized.String("Update Firmware");
            UpdateButton.IsEnabled = false;

            // The watcher is started before the one-off scan, so a port that appears while the
            // scan runs can still be reported by an event.
            setupDeviceScan();
            scanDevice();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".txt";
            openFileDialog.Filter = "Text Files (*.txt)|*.txt";

            bool? result = openFileDialog.ShowDialog();
            // A null or false result means the dialog was cancelled, and nothing changes.
            if (result ?? false)
            {
                string fileName = openFileDialog.FileName;
                try
                {
                    using (StreamReader reader = new StreamReader(fileName))
                    {
                        // Only the first character is checked. An empty file gives -1 and any
                        // other first character is rejected. Both, like an exception while opening
                        // the file, fall through to the error message below.
                        int ch = reader.Read();
                        reader.Close();
                        if (ch == '@')
                        {
                            _firmwarePath = fileName;
                            FirmwareValue.Text = Path.GetFileName(_firmwarePath);
                            updateUI();
                            return;
                        }
                    }
                }
                catch { }
                // Reached on every path except an accepted file, including when the read throws.
                MessageBox.Show(Localized.String("The selected file does not appear to be a valid firmware file."), Localized.String("Error"));
            }
        }

        /// <summary>
        /// Recomputes the label and button state from both paths. It touches controls, so the
        /// background and WMI callers reach it through Dispatcher.Invoke.
        /// </summary>
        private void updateUI()
        {
            if (_devicePath.Length > 0)
            {
                DeviceValue.Content = Localized.String("Found");
                DeviceValue.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                DeviceValue.Content = Localized.String("Not Found");
                DeviceValue.Foreground = System.Windows.Media.Brushes.Red;
            }
            // Both must be non-empty; for example, a firmware file chosen with no port found keeps
            // the button disabled.
            UpdateButton.IsEnabled = _firmwarePath.Length > 0 && _devicePath.Length > 0;
        }

        private void scanDevice()
        {
            // The WMI query runs on a pool thread so the window stays responsive while it runs.
            System.Threading.Tasks.Task.Factory.StartNew(() => 
            {
                var scope = new ManagementScope("root\\CIMV2");
                var query = new ObjectQuery("SELECT * FROM Win32_SerialPort");
                var searcher = new ManagementObjectSearcher(scope, query);

                var en = searcher.Get();
                // The first port whose Description matches exactly wins. If none matches,
                // _devicePath is left as it was.
                foreach (var x in en)
                {
                    var desc = x["Description"];
                    if (desc.ToString() == "Silicon Labs CP210x USB to UART Bridge")
                    {
                        _devicePath = x["DeviceID"].ToString();

                        break;
                    }
                }
                en.Dispose();
                searcher.Dispose();

                // Invoke blocks this worker until updateUI has run on the UI thread.
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    updateUI();
                }));
            });
        }

        private void setupDeviceScan()
        {
            var scope = new ManagementScope("root\\CIMV2");
            var query = new WqlEventQuery();
            // __InstanceOperationEvent matches creation, deletion and modification events, so all
            // three reach watcher_EventArrived.
            query.EventClassName = "__InstanceOperationEvent";
            query.Condition = "TargetInstance ISA 'Win32_SerialPort' and TargetInstance.Description = 'Silicon Labs CP210x USB to UART Bridge'";
            // WMI polls for changes at this interval, so a plug or unplug can be reported up to
            // about a second late.
            query.WithinInterval = TimeSpan.FromSeconds(1);
            var watcher = new ManagementEventWatcher(scope, query);
            watcher.EventArrived += watcher_EventArrived;
            watcher.Start();
            // The watcher is local and only these closures keep it. Stopping it on close ends
            // event delivery, and the handler is detached once Stopped fires.
            this.Closing += (object sender, CancelEventArgs e) =>
            {
                watcher.Stopped += (object sender2, StoppedEventArgs e2) => 
                {
                    watcher.EventArrived -= watcher_EventArrived;
                };
                watcher.Stop();
            };
        }

        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var wmiObj = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            // A deletion event clears the path. Creation and modification events both store the
            // DeviceID of the target instance.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                _devicePath = string.Empty;
            }
            else
            {
                _devicePath = wmiObj["DeviceID"].ToString();
            }

            this.Dispatcher.Invoke(new System.Action(() =>
            {
                updateUI();
            }));
        }

        /// <summary>
        /// updateFirmware starts the background work and returns at once, so it must come before
        /// ShowDialog, which blocks until closeDialog closes the window. An empty LastError
        /// afterwards is taken as success.
        /// </summary>
        private void UpdateFirmware_Click(object sender, RoutedEventArgs e)
        {
            StatusWindow Status = new StatusWindow();
            Status.Owner = this;
            Status.updateFirmware(_devicePath, _firmwarePath);
            Status.ShowDialog();

            if (Status.LastError.Length > 0)
            {
                MessageBox.Show(Status.LastError, Localized.String("Flashing Error"));
            }
            else
            {
                MessageBox.Show(Localized.String("The device was flashed successfully"), Localized.String("Flashing Success"));
            }
        }
    }
}
