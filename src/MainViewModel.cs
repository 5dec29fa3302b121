using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using App.Resources;

namespace App.Stages
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private double opacity;
        private Stage selectedItem;
        private string query;
        private string caption = StringTable.GetText182();
        private string subtitle = StringTable.GetText30();
        /// <summary>
        /// Created once and never replaced, so after CancelPending the token stays cancelled for
        /// the life of this view model.
        /// </summary>
        private readonly CancellationTokenSource _abortCts = new CancellationTokenSource();
        private int priority = 1;
        private string title = string.Empty;
        private string author = string.Empty;
        private string description = string.Empty;
        private string category = string.Empty;
        private string tag = string.Empty;
        private string notes = string.Empty;
        private string theme = StringTable.GetText56();
        private string locale = StringTable.GetText58();

        /// <summary>
        /// This property and the ones up to Query do not raise PropertyChanged, so a bound view
        /// shows a new value only when it reads the property again.
        /// </summary>
        public int Priority
        { 
            get => priority;
            set => priority = value;
        }

        public string Title
        { 
            get => title;
            set => title = value;
        }

        public string Author
        { 
            get => author;
            set => author = value;
        }

        public string Description
        { 
            get => description;
            set => description = value;
        }

        public string Category
        { 
            get => category;
            set => category = value;
        }

        public string Tag
        { 
            get => tag;
            set => tag = value;
        }

        public string Notes
        {
            get => notes;
            set => notes = value;
        }

        public string Theme
        {
            get => theme;
            set => theme = value;
        }

        public string Locale
        {
            get => locale;
            set => locale = value;
        }

        public string Query
        {
            get => query;
            set => query = value;
        }

        /// <summary>
        /// Every read returns the token of the same source, so all holders see one cancellation.
        /// </summary>
        public CancellationToken AbortSignal => _abortCts.Token;

        public void CancelPending()
        {
            // Any exception from Cancel is ignored, so callers never see a throw from this method.
            try { _abortCts.Cancel(); } catch { }
        }

        public double Opacity
        {
            get => opacity;
            set
            {
                // Changes of 0.01 or less are stored but not announced, so a set from 0.50 to
                // 0.505 changes Opacity silently.
                var old = opacity;
                opacity = value;
                if (Math.Abs(old - value) > 0.01)
                {
                    // The property name is passed explicitly, which overrides the CallerMemberName
                    // default.
                    OnPropertyChanged(StringTable.GetText178());
                }
            }
        }

        public string Caption
        {
            get => caption;
            set
            {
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

        public Stage SelectedItem
        {
            get => selectedItem;
            set
            {
                // Compared with the != operator of Stage, so setting an equal item raises no
                // notification.
                if (selectedItem != value)
                {
                    selectedItem = value;
                    OnPropertyChanged(StringTable.GetText181());
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers this does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
