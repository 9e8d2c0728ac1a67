/*
 * Holds one changed byte range of a page as start and end positions, which NextPageChange can link
 * into a chain.
 */
namespace Database.NET.Engine.Core
{
    class PageChange
    {
        public PageChange(int startPosition, int endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public int StartPosition { get; set; }
        public int EndPosition { get; set; }
        public PageChange NextPageChange { get; set; }
    }
}
