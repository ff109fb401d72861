/*
 * Filters and orders download rows for display, then pushes the result into the bound Rows
 * collection. Refresh runs Project, which keeps rows that pass the current view and the trimmed
 * filename query and sorts them with Compare. It then appends rows that failed only the query but
 * appear in SmartHits, ranked by score. View, Query, SortMode, SortDescending and SmartHits are
 * read on each call, so set them before Refresh.
 */
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public sealed class DownloadListView
{
    public DownloadCollection Rows { get; } = new();
    public string View { get; set; } = "all";
    public string Query { get; set; } = "";
    public string SortMode { get; set; } = "added";
    public bool SortDescending { get; set; } = true;

    public IReadOnlyDictionary<ulong, Models.SearchHitDto> SmartHits { get; set; } =
        new Dictionary<ulong, Models.SearchHitDto>();

    public IReadOnlyList<DownloadItemViewModel> Refresh(IReadOnlyList<DownloadItemViewModel> all)
    {
        var projected = Project(all);
        Rows.SyncTo(projected);
        return projected;
    }

    public List<DownloadItemViewModel> Project(IReadOnlyList<DownloadItemViewModel> all)
    {
        var query = Query.Trim();
        var result = new List<DownloadItemViewModel>(all.Count);
        var smartOnly = new List<DownloadItemViewModel>();
        foreach (var row in all)
        {
            // Smart-only rows need a non-empty query, a SmartHits entry and a pass on the view
            // alone, and they are kept out of the sorted block.
            if (Matches(row, View, query)) result.Add(row);
            else if (query.Length > 0 && SmartHits.ContainsKey(row.Id) && Matches(row, View, ""))
                smartOnly.Add(row);
        }
        result.Sort(Compare);
        if (smartOnly.Count > 0)
        {
            // Higher Score comes first, then higher Id; scores 0.9 and 0.4 put the 0.9 row first.
            smartOnly.Sort((a, b) =>
            {
                var score = SmartHits[b.Id].Score.CompareTo(SmartHits[a.Id].Score);
                return score != 0 ? score : b.Id.CompareTo(a.Id);
            });
            result.AddRange(smartOnly);
        }
        return result;
    }

    public bool IsSmartOnly(DownloadItemViewModel row)
    {
        var query = Query.Trim();
        // True only for model-flagged hits whose filename lacks the query, which separates
        // smart-search rows from plain text matches.
        return query.Length > 0
            && SmartHits.TryGetValue(row.Id, out var hit)
            && hit.ByModel
            && !row.Filename.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    public static bool Matches(DownloadItemViewModel row, string view, string query)
    {
        var inView = view switch
        {
            "unfinished" => row.IsUnfinished,
            "finished" => row.Status == "completed",
            "compressed" or "programs" or "pictures" or "documents" or "music" or "video" => row.Category == view,
            _ => true,
        };
        return inView && (query.Length == 0 || row.Filename.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private int Compare(DownloadItemViewModel a, DownloadItemViewModel b)
    {
        var directed = SortDescending ? -1 : 1;
        var ordering = SortMode switch
        {
            "name" => directed * string.Compare(a.Filename, b.Filename, StringComparison.OrdinalIgnoreCase),
            "size" => a.TotalBytes is null
                ? (b.TotalBytes is null ? 0 : 1)
                : b.TotalBytes is null ? -1
                : directed * a.TotalBytes.Value.CompareTo(b.TotalBytes.Value),
            "status" => directed * StatusRank(a.Status).CompareTo(StatusRank(b.Status)),
            _ => -directed * a.NaturalOrder.CompareTo(b.NaturalOrder),
        };
        // Ties fall back to higher Id first, whatever the direction.
        return ordering != 0 ? ordering : b.Id.CompareTo(a.Id);
    }

    /// <summary>
    /// Unknown statuses rank 6 and sort after cancelled.
    /// </summary>
    public static int StatusRank(string status) => status switch
    {
        "downloading" => 0,
        "paused" => 1,
        "queued" => 2,
        "failed" => 3,
        "completed" => 4,
        "cancelled" => 5,
        _ => 6,
    };
}
