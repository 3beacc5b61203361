using System;

namespace LORVEVEL
{
    /// <summary>
    /// Wraps an item of type T with a selected flag and a problem message for list display.
    /// </summary>
    class SelectionViewModel<T> : ViewModel
    {
        public event Action? SelectionChanged;

        private bool isSelected;
        /// <summary>
        /// SelectionChanged fires on any change to selection, problem or error state, so listeners
        /// recompute from all three.
        /// </summary>
        public bool IsSelected { get => isSelected; set { SetField(ref isSelected, value); SelectionChanged?.Invoke(); } }

        private readonly T item;

        private String problem = "";
        public String Problem { get => problem; set { SetField(ref problem, value); SelectionChanged?.Invoke(); } }

        private bool isError;
        public bool IsError { get => isError; set { SetField(ref isError, value); SelectionChanged?.Invoke(); } }

        public T Item => item;

        public SelectionViewModel(bool isSelected, T item, bool isError)
        {
            this.isSelected = isSelected;
            this.item = item;
            // A new item always starts with no problem text, whatever its error flag says.
            this.problem = "";
            this.isError = isError;
        }
    }
}
