using System.Collections.ObjectModel;

namespace MacroRecorder
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Moves an item by removing it and reinserting it, which raises a Remove and then an Add
        /// notification.
        /// </summary>
        public static void Move<T>(this ObservableCollection<T> collection, int oldIndex, int newIndex)
        {
            if (oldIndex == newIndex)
                return;

            var item = collection[oldIndex];
            collection.RemoveAt(oldIndex);
            // newIndex counts positions after removal. For example, Move(0, 2) on [A,B,C] gives
            // [B,C,A].
            collection.Insert(newIndex, item);
        }
    }
}
