/*
 * Collects trace entries pushed by the connection into a bound list and lets the user clear it,
 * write it to a local text file, or request that all logs and settings be saved to a folder.
 * Entries are added through the application dispatcher, and each addition sets CanClear.
 * UpdateView copies CanClear into CanSaveTraceToFile, so both actions need at least one entry.
 * Saving logs and settings depends on the connection being open, and the _working flag stops a
 * second request from starting while one is pending.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ValsaVex.Common;
using ValsaVex.Framework;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace ValsaVex.ViewModel
{
    public class LoggingViewModel : BaseViewModel
    {
        public LoggingViewModel()
        {
            MainViewModel.ZALDETIXConnection.XAdminUnsolicitedTraceLogEvent += ZALDETIXConnection_OnXAdminUnsolicitedTraceLogEvent;
            MainViewModel.ZALDETIXConnection.ConnectionStateChanged += ZALDETIXConnection_OnConnectionStateChanged;

            TraceLogCollection = new ObservableCollection<TraceLogResponse>();

            ClearCommand = new RelayCommand(Clear, () => CanClear);
            CanClear = false;

            SaveTraceToFileCommand = new RelayCommand(SaveTraceToFile, () => CanSaveTraceToFile);
            // CanSaveAllLogsAndSettings starts false and changes only when a connection state
            // event arrives.
            SaveAllLogsAndSettingsCommand = new RelayCommand(SaveAllLogsAndSettings, () => CanSaveAllLogsAndSettings);

            UpdateView();
        }

        #region DataBindingProperties

        private ObservableCollection<TraceLogResponse> _traceLogCollection;
        public ObservableCollection<TraceLogResponse> TraceLogCollection
        {
            get { return _traceLogCollection; }
            set
            {
                _traceLogCollection = value;
                OnPropertyChanged("TraceLogCollection");
            }
        }

        public RelayCommand ClearCommand { get; private set; }
        public bool CanClear { get; private set; }
        public RelayCommand SaveTraceToFileCommand { get; private set; }
        public bool CanSaveTraceToFile { get; private set; }
        public RelayCommand SaveAllLogsAndSettingsCommand { get; private set; }
        public bool CanSaveAllLogsAndSettings { get; private set; }

        #endregion

        #region Method

        private void Clear(object obj)
        {
            // An empty list returns without asking; answering No keeps the entries, and CanClear
            // stays true.
            if (TraceLogCollection.Count <= 0) return;
            var result = MessageBox.Show("Are you sure you want to clear the tracelog?", "Clear", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                TraceLogCollection.Clear();
                CanClear = false;
            }
            UpdateView();
        }

        private void SaveTraceToFile(object obj)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select a location where, you want to save the trace log."
                };
            var result = folderDialog.ShowDialog();

            var dateTime = DateTime.Now;
            // The name joins the chosen folder, "Debug ", the current time in
            // ApplicationSettings.DateTimeFormatSimple and ".log", giving a path like folder\Debug
            // <time>.log.
            var logFile = folderDialog.SelectedPath + "\\Debug " + dateTime.ToString(ApplicationSettings.DateTimeFormatSimple) + ".log";
            // Writing happens only after OK and only when that file does not exist yet, so a save
            // whose formatted time matches an existing file writes nothing and shows no message.
            if (result == System.Windows.Forms.DialogResult.OK && !File.Exists(logFile))
            {
                using (var sw = File.AppendText(logFile))
                {
                    foreach (var traceLog in TraceLogCollection)
                    {
                        // Each entry becomes one line; for example, source "Core", level Warning
                        // and message "x" give "<timestamp> - Core - Warning - x".
                        sw.WriteLine("{0} - {1} - {2} - {3}",
                                     traceLog.Timestamp.ToString(ApplicationSettings.DateTimeFormat),
                                     traceLog.Source,
                                     traceLog.Level,
                                     traceLog.Message);
                    }
                }
                MessageBox.Show("The trace log was saved in: " + logFile, "Tracelog", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SaveAllLogsAndSettings(object obj)
        {
            // Ignores clicks while a previous request is pending; the flag is set only after a
            // folder is confirmed, so cancelling the dialog leaves it false.
            if (_working) return;
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Select a location where, you want to save all logs and settings."
                };
            var result = folderDialog.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK) return;
            _working = true;
            // The completion lambda runs when the request finishes and resets _working at its end,
            // on both the success and the failure path.
            MainViewModel.ZALDETIXConnection.XBeginAdminLogAndConfiguration(folderDialog.SelectedPath, ar =>
                {
                    Tuple<bool, string> response;
                    try
                    {
                        response = MainViewModel.ZALDETIXConnection.XEndAdminLogAndConfiguration(ar);
                    }
                    catch (Exception ex)
                    {
                        // Turning the exception into a failed tuple lets both outcomes share the
                        // display code below, with the exception text as the message.
                        response = new Tuple<bool, string>(false, ex.Message);
                    }
                    var succes = response.Item1;
                    var message = response.Item2;
                    if (succes)
                    {
                        // Message boxes are posted to the application dispatcher so they show on
                        // the UI thread; on success Item2 is shown as the location of the zip.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("A Zip file with all logs and settings, was saved in " + message,
                                                "Save logs and settings", MessageBoxButton.OK,
                                                MessageBoxImage.Information);
                            }));
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(message, "Save logs and settings", MessageBoxButton.OK,
                                                MessageBoxImage.Error);
                            }));
                    }
                    _working = false;
                }, null);
        }

        private void UpdateView()
        {
            // Saving to file is enabled exactly when clearing is, that is while the list holds
            // entries added since the last clear.
            CanSaveTraceToFile = CanClear;
            ClearCommand.RaiseCanExecuteChanged();
            SaveTraceToFileCommand.RaiseCanExecuteChanged();
            SaveAllLogsAndSettingsCommand.RaiseCanExecuteChanged();
        }

        public void LoggingViewModel_OnInitialized(object sender, EventArgs e)
        {
        }

        public void LoggingViewModel_OnMouseDown(DataGrid dataGrid)
        {
            // Clears the grid selection on a mouse press; a null grid is ignored.
            if (dataGrid != null) dataGrid.UnselectAll();
        }

        private void ZALDETIXConnection_OnXAdminUnsolicitedTraceLogEvent(TraceLevel level, string source, string message)
        {
            try
            {
                var response = new TraceLogResponse(level, source, message);
                // The entry is built on the event's thread but added to the bound collection on
                // the dispatcher thread, where CanClear is set and the commands are refreshed.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TraceLogCollection.Add(response);
                        CanClear = true; 
                        UpdateView();
                    }));
            }
            catch (Exception ex)
            {
            }
        }

        private void ZALDETIXConnection_OnConnectionStateChanged(ZALDETIXConnectionStateChangedEvent state)
        {
            // The flag is set on the event's thread; only the CanExecuteChanged notifications are
            // posted to the dispatcher.
            CanSaveAllLogsAndSettings = state.ConnectionState == ZALDETIXConnectionState.Open;
            Application.Current.Dispatcher.BeginInvoke(new Action(UpdateView));
        }

        private bool _working;

        #endregion
    }
}
