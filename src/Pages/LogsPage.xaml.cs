/*
 * Keeps an app-wide in-memory log and shows it on the logs page. Callers use the static AddLog,
 * which writes to AppLog and stores a timestamped line in a list capped at 500. When a page exists
 * and is not paused, it also queues a redraw on that page's dispatcher. The page renders the list,
 * optionally filtered by a case-insensitive substring taken from the text box or the level picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;

namespace AiBoosterWinUI.Pages
{
    public sealed partial class LogsPage : Page
    {
        /// <summary>
        /// Static and shared; every read and write locks on the list itself.
        /// </summary>
        private static readonly List<string> _logs = new();
        /// <summary>
        /// Last constructed page; AddLog uses it to push redraws and skips them while it is null.
        /// </summary>
        private static LogsPage? _instance;
        private bool _paused;
        private string _filter = "";

        public LogsPage()
        {
            InitializeComponent();
            _instance = this;
            RefreshLogDisplay();
        }

        public static void AddLog(string message)
        {
            AiBoosterWinUI.Core.AppLog.Write(message);
            var ts = $"[{DateTime.Now:HH:mm:ss}] {message}";
            // When a 501st entry arrives the oldest is removed, so the list never holds more than
            // 500 lines.
            lock (_logs) { _logs.Add(ts); if (_logs.Count > 500) _logs.RemoveAt(0); }
            // Pausing only stops redraws; entries are still stored and appear once unpaused.
            if (_instance != null && !_instance._paused)
                _instance.DispatcherQueue.TryEnqueue(() => _instance.RefreshLogDisplay());
        }

        private void RefreshLogDisplay()
        {
            if (LogOutput == null) return;
            lock (_logs)
            {
                // With an empty filter the list itself is joined under the lock; otherwise
                // matching lines are copied first.
                var filtered = string.IsNullOrEmpty(_filter)
                    ? _logs
                    : _logs.Where(l => l.Contains(_filter, StringComparison.OrdinalIgnoreCase)).ToList();
                LogOutput.Text = string.Join("\n", filtered);
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            lock (_logs) { _logs.Clear(); }
            RefreshLogDisplay();
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            _paused = !_paused;
            PauseIcon.Glyph = _paused ? "\uE768" : "\uE769";
            if (!_paused) RefreshLogDisplay();
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _filter = FilterBox.Text;
            RefreshLogDisplay();
        }

        private void LevelFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LevelFilter.SelectedItem is ComboBoxItem item)
            {
                var level = item.Content?.ToString();
                // A level choice replaces any typed filter with the lowercase level in brackets,
                // e.g. "Error" becomes "[error]"; "All" clears it.
                _filter = level == "All" ? "" : "[" + level?.ToLower() + "]";
                RefreshLogDisplay();
            }
        }
    }
}
