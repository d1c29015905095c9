/*
 * A modal progress window that runs the flashing on a background task. Its setters wrap each
 * change in Dispatcher.Invoke, so the worker thread can call them. The caller calls
 * updateFirmware, then ShowDialog, and after the dialog closes it reads LastError, where empty
 * means success.
 */
namespace BurnShotMaxx
{
    /// <summary>
    /// Interaction logic for StatusWindow.xaml
    /// </summary>
    public partial class StatusWindow : System.Windows.Window
    {
        public StatusWindow()
        {
            InitializeComponent();
        }

        public void setMessage(string message)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                StatusLabel.Content = message;
            }));
        }

        /// <summary>
        /// A negative value switches the bar to indeterminate mode. Any other value sets Value and
        /// leaves indeterminate mode.
        /// </summary>
        public void setProgress(double progress)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                if (progress < 0)
                {
                    StatusProgress.IsIndeterminate = true;
                    return;
                }

                StatusProgress.Value = progress;
                if (StatusProgress.IsIndeterminate)
                {
                    StatusProgress.IsIndeterminate = false;
                }
            }));
        }

        public void setMinMax(double min, double max)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                StatusProgress.Minimum = min;
                StatusProgress.Maximum = max;
            }));
        }

        /// <summary>
        /// Reset to empty when updateFirmware starts, and set to the exception message if flashing
        /// fails.
        /// </summary>
        public string LastError { get; set; }
        public void updateFirmware(string devicePath, string firmwarePath)
        {
            setMessage(Localized.String("Updating Firmware - Please Wait"));
            setProgress(-1);
            LastError = string.Empty;

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    FirmwareFile firmware = new FirmwareFile(firmwarePath);
                    // A firmware file that yields no data blocks is treated as an error before the
                    // device is opened.
                    if (firmware.DataBlocks.Count <= 0)
                    {
                        throw new System.Exception(Localized.String("No data found in firmware file!"));
                    }

                    // The using block disposes bsl whether flashing finishes or throws.
                    using (BSLComm bsl = new BSLComm(devicePath))
                    {
                        // Progress is mapped onto the bar. A negative value means indeterminate. A
                        // value of 0 first sets the range, so a total of 512 gives a range of 0 to
                        // 512 and the bar starts at 0. Later values move the bar.
                        bsl.FlashFirmware(firmware, (int progress, int total) => 
                        {
                            if (progress < 0)
                            {
                                setProgress(-1);
                                return;
                            }
                            if (progress == 0)
                            {
                                setMinMax(progress, total);
                            }
                            setProgress(progress);
                        });
                    }

                    closeDialog();
                }
                catch(System.Exception ex)
                {
                    // Every exception, including the no-data one above, ends up here as LastError,
                    // and the dialog still closes.
                    LastError = ex.Message;
                    closeDialog();
                }
            });
        }

        /// <summary>
        /// Setting DialogResult on a window shown with ShowDialog closes it. Invoke is used because
        /// the worker thread calls this method.
        /// </summary>
        public void closeDialog()
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                DialogResult = false;
            }));
        }
    }
}
