/*
 * Wraps one item with a selection flag, a problem text and an error flag for binding. Each setter
 * raises SelectionChanged after SetField, even when the value is unchanged.
 */
using System;

namespace LORVEVEL
{
    internal class SelectionViewModel<T>(bool isSelected, T item, bool isError) : ViewModel
    {
        private bool isSelected = isSelected;
        private readonly T item = item;
        private string problem = "";
        private bool isError = isError;

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                SetField(ref isSelected, value);
                SelectionChanged?.Invoke();
            }
        }
        public string Problem
        {
            get => problem;
            set
            {
                SetField(ref problem, value);
                SelectionChanged?.Invoke();
            }
        }
        public bool IsError
        {
            get => isError;
            set
            {
                SetField(ref isError, value);
                SelectionChanged?.Invoke();
            }
        }
        /// <summary>
        /// Fixed at construction; only the flags and problem text can change.
        /// </summary>
        public T Item => item;

        public event Action? SelectionChanged;
    }
}
