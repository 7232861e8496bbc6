/*
 * Extension that copies any sequence into a new ObservableCollection, keeping enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ExchangeOnlineUtilityWPFGUI.Converters;

public static class CollectionExtensions
{
    public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
    {
        // A null source throws ArgumentNullException instead of yielding an empty collection.
        return source == null
            ? throw new ArgumentNullException(nameof(source))
            : new ObservableCollection<T>(source);
    }
}
