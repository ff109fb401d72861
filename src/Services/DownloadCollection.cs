using System.Collections.ObjectModel;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI.Services;

/// <summary>
/// A bound list of download rows that can be brought to a new order in place, so the view keeps
/// its selection and scroll position instead of seeing the whole list replaced.
/// </summary>
public sealed class DownloadCollection : ObservableCollection<DownloadItemViewModel>
{
    /// <summary>
    /// Makes the collection hold exactly <paramref name="rows"/>, in that order: rows not in it
    /// are removed, the others are moved into place and new ones inserted. Rows already in place
    /// raise nothing.
    /// </summary>
    public void SyncTo(IReadOnlyList<DownloadItemViewModel> rows)
    {
        var wanted = new HashSet<DownloadItemViewModel>(rows, ReferenceEqualityComparer.Instance);
        for (var i = Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(this[i]))
            {
                RemoveAt(i);
            }
        }
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (i < Count && ReferenceEquals(this[i], row))
            {
                continue;
            }
            var at = IndexOf(row);
            if (at >= 0)
            {
                Move(at, i);
            }
            else
            {
                Insert(i, row);
            }
        }
    }
}
