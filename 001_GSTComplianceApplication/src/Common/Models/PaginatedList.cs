/*
 * Holds one page of items already sliced by the caller, along with the paging figures; only the
 * page count and the previous and next flags are derived.
 */
namespace GSTCompliance.Application.Common.Models;

public class PaginatedList<T>
{
    public IReadOnlyList<T> Items { get; }
    public int PageNumber { get; }
    public int TotalPages { get; }
    public int TotalCount { get; }
    public int PageSize { get; }
    public bool HasPreviousPage => PageNumber > 1;
    public bool HasNextPage => PageNumber < TotalPages;

    public PaginatedList(IReadOnlyList<T> items, int totalCount, int pageNumber, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        PageNumber = pageNumber;
        PageSize = pageSize;
        // Rounds up: 45 items at 20 per page gives 2.25, so 3 pages.
        TotalPages = (int)Math.Ceiling((double)totalCount / (double)pageSize);
    }
}
