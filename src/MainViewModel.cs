/*
 * Holds the state of one item and its processing run for a bound view: the descriptive fields set
 * directly, and the Progress, Caption, Subtitle and Stage values that notify listeners through
 * PropertyChanged. A single cancellation source backs AbortSignal, and CancelPending trips it, so
 * every consumer that took the token sees the same abort.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using App.Resources;

namespace App.Stages
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private double progress;
        private Stage stage;
        private string outputPath;
        private string caption = StringTable.GetText182();
        private string subtitle = StringTable.GetText30();
        /// <summary>
        /// Created once per view model and never replaced, so after CancelPending the token stays
        /// cancelled and any later work given AbortSignal starts already cancelled.
        /// </summary>
        private readonly CancellationTokenSource _abortCts = new CancellationTokenSource();
        private int number = 1;
        private string id = string.Empty;
        private string title = string.Empty;
        private string url = string.Empty;
        private string thumbnail = string.Empty;
        private string channel = string.Empty;
        private string duration = string.Empty;
        private string format = StringTable.GetText56();
        private string quality = StringTable.GetText58();

        /// <summary>
        /// This property and the ones up to OutputPath do not raise PropertyChanged, so a bound view
        /// shows a new value only when it reads the property again.
        /// </summary>
        public int Number
        { 
            get => number;
            set => number = value;
        }

        public string Id
        { 
            get => id;
            set => id = value;
        }

        public string Title
        { 
            get => title;
            set => title = value;
        }

        public string Url
        { 
            get => url;
            set => url = value;
        }

        public string Thumbnail
        { 
            get => thumbnail;
            set => thumbnail = value;
        }

        public string Channel
        { 
            get => channel;
            set => channel = value;
        }

        public string Duration
        {
            get => duration;
            set => duration = value;
        }

        public string Format
        {
            get => format;
            set => format = value;
        }

        public string Quality
        {
            get => quality;
            set => quality = value;
        }

        public string OutputPath
        {
            get => outputPath;
            set => outputPath = value;
        }

        public CancellationToken AbortSignal => _abortCts.Token;

        public void CancelPending()
        {
            // Every exception from Cancel, such as one thrown by a registered callback, is
            // discarded so the caller never fails here; repeated calls have no further effect.
            try { _abortCts.Cancel(); } catch { }
        }

        public double Progress
        {
            get => progress;
            set
            {
                // Changes of 0.01 or less are stored but not announced, so a set from 0.50 to
                // 0.505 changes Progress silently.
                var old = progress;
                progress = value;
                // The test compares against the last stored value, not the last announced one, so
                // steps of 0.005 from 0.50 to 0.505 to 0.51 are never announced.
                if (Math.Abs(old - value) > 0.01)
                {
                    // The property name comes from the string table rather than from
                    // CallerMemberName, so listeners receive whatever name that entry holds.
                    OnPropertyChanged(StringTable.GetText178());
                }
            }
        }

        public string Caption
        {
            get => caption;
            set
            {
                // Assigning an equal value raises no event; strings compare by content here.
                if (caption != value)
                {
                    caption = value;
                    OnPropertyChanged(StringTable.GetText179());
                }
            }
        }

        public string Subtitle
        {
            get => subtitle;
            set
            {
                if (subtitle != value)
                {
                    subtitle = value;
                    OnPropertyChanged(StringTable.GetText180());
                }
            }
        }

        public Stage Stage
        {
            get => stage;
            set
            {
                // Setting the current stage again raises no event.
                if (stage != value)
                {
                    stage = value;
                    OnPropertyChanged(StringTable.GetText181());
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers this does nothing; a handler that throws propagates to the
            // setter that raised it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
