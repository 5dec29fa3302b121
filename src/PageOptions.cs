/*
 * Holds page settings: a title, a note, a limit and two flags that feed the derived IsActivated
 * value.
 */
using System.Runtime.CompilerServices;

namespace App.Stages
{
    public class PageOptions
    {
        private bool _isExecuting;
        private bool _isWarning;
        private int _limit;

        public string Title { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;

        public bool IsPremium { get => _isExecuting; set => _isExecuting = value; }
        public bool IsTrial { get => _isWarning; set => _isWarning = value; }
        public int Limit { get => _limit; set => _limit = value; }
        /// <summary>
        /// Computed on each read, so it follows later changes to either flag.
        /// </summary>
        public bool IsActivated => IsPremium && !IsTrial;
    }
}
